using System.Text.Json.Serialization;

namespace Bridge.Terminal.Contracts;

// SIZE — the columns and rows the panel measured, used to open a session and to resize
// one; calling them that keeps the deserialised handle readable (`p.Cols`).
public sealed class TerminalSize
{
    /// <summary>
    /// Nullable because open sends only cols and rows, while resize needs the id as well.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("cols")]
    public int Cols { get; set; }

    [JsonPropertyName("rows")]
    public int Rows { get; set; }
}

public sealed class TerminalId
{
    /// <summary>
    /// A missing id reads as "", which matches no session, so close and input do nothing.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
}

// DATA IN OR OUT — the same shape both ways, which is the whole protocol: text.
public sealed class TerminalData
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("data")]
    public string Data { get; set; } = "";
}
