namespace Bridge.Kit.Storage;

// One timestamped line a call, to standard error: standard output carries the protocol.
public static class Log
{
    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    /// <summary>
    /// Local time to the millisecond. A message holding newlines, such as an exception, spans
    /// several lines.
    /// </summary>
    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
}
