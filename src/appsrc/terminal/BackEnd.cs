/*
 * Routes terminal RPC calls by method name to one Sessions instance, deserialising each JSON
 * parameter object into a contract type. Session output and shell exit go back to the host as
 * notifications through the Notify event. Every call finishes synchronously.
 */
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Terminal.Contracts;

namespace Bridge.Terminal;

// Terminal's back end: opens shell(s) and shuttles bytes. It runs no install script:
// a shell is not a package.
internal sealed class BackEnd : IBackEnd, IDisposable
{
    private readonly Sessions _sessions;

    public event Action<string, object?>? Notify;

    public BackEnd()
    {
        // These callbacks raise Notify from the Sessions reader and flush paths, and only when a
        // handler is attached.
        _sessions = new Sessions(
            (id, data) => Notify?.Invoke(Methods.TerminalOutput, new TerminalData { Id = id, Data = data }),
            id => Notify?.Invoke(Methods.TerminalExit, new TerminalId { Id = id }));
    }

    /// <summary>
    /// A missing or non-object parameter, or one that deserialises to null, throws the same Plain
    /// message.
    /// </summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        param is { ValueKind: JsonValueKind.Object } p
            ? JsonSerializer.Deserialize<T>(p, Rpc.Json) ?? throw new Plain("That couldn't be read. Try again.")
            : throw new Plain("That couldn't be read. Try again.");

    public Task<object?> Call(string method, JsonElement? param)
    {
        switch (method)
        {
            case Methods.TerminalOpen:
            {
                var p = Read<TerminalSize>(param);
                return Task.FromResult<object?>(_sessions.Open(p.Cols, p.Rows));
            }

            case Methods.TerminalInput:
            {
                var p = Read<TerminalData>(param);
                _sessions.Input(p.Id, p.Data);
                return Task.FromResult<object?>(null);
            }

            case Methods.TerminalResize:
            {
                var p = Read<TerminalSize>(param);
                // A resize without an id is ignored, not reported as an error.
                if (p.Id is not null) _sessions.Resize(p.Id, p.Cols, p.Rows);
                return Task.FromResult<object?>(null);
            }

            case Methods.TerminalClose:
                _sessions.Close(Read<TerminalId>(param).Id);
                return Task.FromResult<object?>(null);

            default:
                // Any unknown method name ends up here.
                throw new Plain("That isn't something Terminal does.");
        }
    }

    /// <summary>
    /// Closes every session that is still open.
    /// </summary>
    public void Dispose() => _sessions.Dispose();
}
