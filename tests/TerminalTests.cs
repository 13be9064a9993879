/*
 * Runs the built Terminal program through Panel and checks its answers. The protocol tests cover
 * unreadable lines, unknown methods, bad parameters and shutdown when stdin closes. The session
 * tests drive real PowerShell sessions through open, input, resize and close, and check that
 * sessions stay apart.
 */
using Xunit;

namespace Bridge.Terminal.Tests;

public class ProtocolTests
{
    [Fact]
    public void MistakesAreAnsweredInPlainWords()
    {
        using var panel = new Panel();
        // An unreadable line gets no answer, and the calls after it show that the loop keeps
        // serving.
        panel.Write("not JSON");
        Assert.Equal("That isn't something Terminal does.", (string?)panel.Call("terminal.nope"));
        Assert.Equal("That couldn't be read. Try again.", (string?)panel.Call("terminal.open"));
        // A parameter of the wrong type gets the generic message that is sent for any error not
        // meant for the person.
        Assert.Equal("That didn't work. Try again.", (string?)panel.Call("terminal.open", new { cols = "wide" }));
    }

    [Fact]
    public void ClosingStdinEndsTheProgram()
    {
        // There is no using here, because Dispose is called directly so that the exit code can be
        // read afterwards.
        var panel = new Panel();
        panel.Dispose();
        // Zero is what AppHost returns once serving ends with stdin.
        Assert.Equal(0, panel.Process.ExitCode);
    }
}

public class SessionTests
{
    [Fact]
    public void TypedCommandsRun()
    {
        using var panel = new Panel();
        var id = panel.Open();
        // The expression is split over two inputs. The echoed text never contains hello, so it
        // appears only when the joined line is evaluated.
        panel.Type(id, "\"hel\"+");
        panel.Type(id, "\"lo\"\r");
        panel.Until(() => panel.Output(id).Contains("hello"));
    }

    [Fact]
    public void ExitEndsTheSession()
    {
        using var panel = new Panel();
        var id = panel.Open();
        panel.Type(id, "exit\r");
        panel.Until(() => panel.Exited(id));
    }

    [Fact]
    public void ResizeReachesTheShellWithinBounds()
    {
        using var panel = new Panel();
        var id = panel.Open();
        panel.Call("terminal.resize", new { id, cols = 100, rows = 30 });
        // The 'w' prefix makes the match come from the evaluated result, not from the echoed
        // command.
        panel.Type(id, "'w' + $Host.UI.RawUI.WindowSize.Width\r");
        panel.Until(() => panel.Output(id).Contains("w100"));
        panel.Call("terminal.resize", new { id, cols = 5, rows = 30 });
        panel.Type(id, "'v' + $Host.UI.RawUI.WindowSize.Width\r");
        // Asking for 5 columns must give a width of 20, the lower bound this test expects.
        panel.Until(() => panel.Output(id).Contains("v20"));
    }

    [Fact]
    public void CloseEndsTheSessionAndLaterInputIsIgnored()
    {
        using var panel = new Panel();
        var id = panel.Open();
        panel.Call("terminal.close", new { id });
        panel.Until(() => panel.Exited(id));
        // A null result, rather than an error message, shows that input to a closed session is
        // ignored without complaint.
        Assert.Null(panel.Call("terminal.input", new { id, data = "exit\r" }));
    }

    [Fact]
    public void SessionsAreSeparate()
    {
        using var panel = new Panel();
        var (one, two) = (panel.Open(), panel.Open());
        Assert.NotEqual(one, two);
        panel.Type(one, "'a' + 1\r");
        panel.Type(two, "'b' + 2\r");
        panel.Until(() => panel.Output(one).Contains("a1") && panel.Output(two).Contains("b2"));
        Assert.DoesNotContain("b2", panel.Output(one));
        Assert.DoesNotContain("a1", panel.Output(two));
    }
}
