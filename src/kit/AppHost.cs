using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;

namespace Bridge.Kit;

// THE START of every Bridge app. `install` and `uninstall` run the app's package scripts;
// any other start serves its back end over stdin/stdout until stdin closes.
public static class AppHost
{
    /// <summary>
    /// Only the first argument picks the mode; anything else, or no arguments at all, serves the
    /// back end.
    /// </summary>
    public static int Run(string[] args, Func<IBackEnd> backEnd, Script? install, Script? uninstall)
    {
        switch (args.FirstOrDefault())
        {
            // The script gets the arguments after the verb, and an app without the script exits 0.
            case "install": return install?.Invoke(args[1..]) ?? 0;
            case "uninstall": return uninstall?.Invoke(args[1..]) ?? 0;
        }

        // Built only when serving, so install and uninstall never construct a back end.
        var app = backEnd();
        // Disposed only if it implements IDisposable; `using` on null does nothing.
        using (app as IDisposable) Rpc.Serve(app, Console.In, Console.Out);
        return 0;
    }
}
