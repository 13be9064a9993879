using Bridge.Kit.Ipc;

namespace Bridge.Terminal;

// THE COMMANDS Terminal speaks. A shell is an open end by design, so there is no closed
// list of verbs to lock in: what runs is whatever PowerShell accepts, typed by the person.
// The contract here is only the four RPCs to manage the session and the two notifications
// that carry it.
public sealed class Methods : global::Bridge.Kit.Ipc.Methods
{
    public const string TerminalOpen = "terminal.open";
    public const string TerminalInput = "terminal.input";
    public const string TerminalResize = "terminal.resize";
    public const string TerminalClose = "terminal.close";

    /// <summary>
    /// These two flow from the back end to the panel as notifications. They are never called.
    /// </summary>
    public const string TerminalOutput = "terminal.output";
    public const string TerminalExit = "terminal.exit";

    /// <summary>
    /// Constants only; nothing constructs this class.
    /// </summary>
    private Methods()
    {
    }
}
