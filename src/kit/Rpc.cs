using System.Text.Encodings.Web;
using System.Text.Json;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Ipc;

// THE LINE PROTOCOL — one JSON object a line each way. In: {"id","method","params"}. Out:
// {"id","result"} or {"id","error":{"message"}} for each, and {"method","params"} for each
// notification, which come from other threads: a line goes out whole or not at all.
public static class Rpc
{
    // Escapes what JSON must (control characters such as a terminal's ESC) and no more, so
    // that a line stays readable to a person.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed record Request(JsonElement? Id, string? Method, JsonElement? Params);

    internal static void Serve(IBackEnd backEnd, TextReader input, TextWriter output)
    {
        void Send(object message)
        {
            var line = JsonSerializer.Serialize(message, Json);
            // Replies and notifications from other threads share this writer, so only the write is
            // locked, after serializing outside it.
            lock (output) output.WriteLine(line);
        }

        // Subscribed before the first read, so notifications raised during any call go out. It is
        // never unsubscribed.
        backEnd.Notify += (method, param) => Send(new { method, @params = param });

        while (input.ReadLine() is { } line)
        {
            Request request;
            try
            {
                // The line "null" deserializes to null and is skipped like any other non-request.
                // With no id known, a skipped line gets no reply.
                request = JsonSerializer.Deserialize<Request>(line, Json) ?? throw new JsonException("null");
            }
            catch (JsonException ex)
            {
                Log.Warn($"rpc: skipped a line that isn't a request: {ex.Message}");
                continue;
            }

            try
            {
                // Blocking keeps replies in request order. A missing method becomes "" for the
                // back end to refuse, and the id is echoed as given, or null.
                Send(new { id = request.Id, result = backEnd.Call(request.Method ?? "", request.Params).GetAwaiter().GetResult() });
            }
            catch (Plain ex)
            {
                // Only Plain messages reach the person verbatim.
                Send(new { id = request.Id, error = new { message = ex.Message } });
            }
            catch (Exception ex)
            {
                // Anything else is logged in full to standard error, and the person sees a fixed
                // message.
                Log.Warn($"rpc: {request.Method}: {ex}");
                Send(new { id = request.Id, error = new { message = "That didn't work. Try again." } });
            }
        }
    }
}
