/*
 * Drives the built program from tests. A background thread reads each stdout line into a shared
 * list and wakes any waiters, while calls write numbered requests and block on that list until the
 * matching answer or notifications arrive. Writes take a lock on the process object, which Dispose
 * also takes, so closing stdin never interleaves with a request. Each session's output and exit
 * notices are picked out of the same list by session id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Bridge.Terminal.Tests;

// The panel's side of the pipe: starts the built program as a child process and talks JSON
// lines to it, answering PowerShell's cursor-position query as an xterm-style terminal does.
internal sealed class Panel : IDisposable
{
    public readonly Process Process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Bridge.Terminal.dll"))
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    })!;

    private readonly List<JsonNode> _lines = new();
    private StreamWriter? _input;
    private int _next;

    public Panel()
    {
        _input = Process.StandardInput;
        new Thread(Listen) { IsBackground = true }.Start();
    }

    private void Listen()
    {
        while (Process.StandardOutput.ReadLine() is { } line)
        {
            var message = JsonNode.Parse(line)!;
            // ESC[6n asks for the cursor position, and ESC[1;1R answers row 1, column 1 into the
            // same session. The reply isn't awaited here, because this thread is the one that
            // reads answers.
            if (((string?)message["params"]?["data"])?.Contains("\u001b[6n") == true)
                Send("terminal.input", new { id = (string?)message["params"]!["id"], data = "\u001b[1;1R" });
            lock (_lines)
            {
                _lines.Add(message);
                // PulseAll wakes every Until waiter, so each one rechecks its condition against
                // the new line.
                Monitor.PulseAll(_lines);
            }
        }
    }

    public void Write(string line)
    {
        // This lock is shared with Dispose. Once _input is null, later writes are dropped,
        // including cursor replies.
        lock (Process) _input?.WriteLine(line);
    }

    private int Send(string method, object? param)
    {
        // Ids start at 1 and stay unique across the test thread and the listener thread.
        var id = Interlocked.Increment(ref _next);
        Write(JsonSerializer.Serialize(new { id, method, @params = param }));
        return id;
    }

    // The answer's result, or its error's message.
    public JsonNode? Call(string method, object? param = null)
    {
        var id = Send(method, param);
        JsonNode? answer = null;
        // Notifications carry no id, so only the answer to this request matches.
        Until(() => (answer = _lines.FirstOrDefault(m => (int?)m["id"] == id)) is not null);
        return answer!["error"]?["message"] ?? answer["result"];
    }

    public void Until(Func<bool> condition)
    {
        // Monitor.Wait releases the lock while waiting. The 30 seconds restart with each new line,
        // and a timeout fails the test with everything received so far.
        lock (_lines)
            while (!condition())
                Assert.True(Monitor.Wait(_lines, TimeSpan.FromSeconds(30)), "Nothing more came. So far:\n" + string.Join("\n", _lines.Select(m => m.ToJsonString())));
    }

    private List<JsonNode> Notices(string method, string id)
    {
        lock (_lines) return _lines.Where(m => (string?)m["method"] == method && (string?)m["params"]!["id"] == id).ToList();
    }

    public string Output(string id) => string.Concat(Notices("terminal.output", id).Select(m => (string?)m["params"]!["data"]));

    public bool Exited(string id) => Notices("terminal.exit", id).Any();

    // Opens a session and waits for PowerShell's prompt.
    public string Open()
    {
        var id = (string)Call("terminal.open", new { cols = 80, rows = 24 })!["id"]!;
        Until(() => Output(id).Contains("PS "));
        return id;
    }

    public void Type(string id, string data) => Call("terminal.input", new { id, data });

    public void Dispose()
    {
        lock (Process)
        {
            _input?.Close();
            _input = null;
        }

        // Closing stdin ends the program's serve loop. If the program hasn't exited within 20
        // seconds, its whole process tree is killed.
        if (!Process.WaitForExit(20_000)) Process.Kill(true);
    }
}
