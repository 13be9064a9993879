using System.Text.Json;

namespace Bridge.Kit.Ipc;

// What an app's back end is to the host: calls in, notifications out.
public interface IBackEnd
{
    /// <summary>
    /// May be raised from any thread; Serve writes each raise as its own line.
    /// </summary>
    event Action<string, object?>? Notify;

    /// <summary>
    /// Answered one at a time; the host waits for each result before reading the next request.
    /// </summary>
    Task<object?> Call(string method, JsonElement? param);
}

// An error whose message is words for the person, shown to them as it is.
public sealed class Plain(string message) : Exception(message);

// The base of an app's list of the method names it speaks.
public abstract class Methods;
