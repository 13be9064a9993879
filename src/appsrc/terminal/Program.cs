/*
 * Runs AppHost with a BackEnd factory and two null arguments.
 */
using Bridge.Kit;
using Bridge.Kit.Packages;

namespace Bridge.Terminal;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) =>
        AppHost.Run(args, () => new BackEnd(), null, null);
}
