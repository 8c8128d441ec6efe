/*
 * Defines the JSON messages that cross the tunnel, each carrying a string Id and a fixed kind tag
 * in T. Every record has a parameterless constructor for the deserializer and a positional one
 * that fills Id and the kind's own fields. The tag is not written by reflection:
 * TunnelProtocol.Serialize puts it in a leading "t" property, and TryParse reads "t" to choose
 * which record type to build.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Tunnel;

public abstract record TunnelFrame
{
    /// <summary>
    /// Kept out of reflection-based JSON so that the tag appears only once, as the "t" property
    /// that TunnelProtocol writes first.
    /// </summary>
    [JsonIgnore]
    public abstract string T { get; }

    /// <summary>
    /// Shared key that ties every frame to one exchange; it stays empty when a JSON input has no
    /// "id".
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;
}

public sealed record ReqFrame : TunnelFrame
{
    public ReqFrame()
    {
    }

    public ReqFrame(string id, string method, string path, Dictionary<string, string>? headers, bool hasBody)
    {
        Id = id;
        Method = method;
        Path = path;
        // A null argument becomes an empty dictionary whose keys match regardless of case, so
        // Headers is never null after this constructor.
        Headers = headers ?? new(StringComparer.OrdinalIgnoreCase);
        HasBody = hasBody;
    }

    [JsonIgnore]
    public override string T => "req";

    [JsonPropertyName("method")]
    public string Method { get; init; } = "GET";

    [JsonPropertyName("path")]
    public string Path { get; init; } = "/";

    [JsonPropertyName("headers")]
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True tells the receiver that body data follows this request rather than the request having
    /// no body.
    /// </summary>
    [JsonPropertyName("hasBody")]
    public bool HasBody { get; init; }
}

public sealed record ChunkFrame : TunnelFrame
{
    public ChunkFrame()
    {
    }

    public ChunkFrame(string id, int seq, string dataB64, bool End)
    {
        Id = id;
        Seq = seq;
        DataB64 = dataB64;
        // The parameter shares the property's name, so this. is needed to assign the property and
        // not the parameter itself.
        this.End = End;
    }

    [JsonIgnore]
    public override string T => "chunk";

    /// <summary>
    /// Zero-based position of this slice within its body; ChunkBody numbers slices 0, 1, 2 and so
    /// on.
    /// </summary>
    [JsonPropertyName("seq")]
    public int Seq { get; init; }

    [JsonPropertyName("dataB64")]
    public string DataB64 { get; init; } = string.Empty;

    /// <summary>
    /// Marks the last slice; an empty body is sent as one frame with seq 0, empty data and end
    /// true.
    /// </summary>
    [JsonPropertyName("end")]
    public bool End { get; init; }
}

public sealed record ResFrame : TunnelFrame
{
    public ResFrame()
    {
    }

    public ResFrame(string id, int status, Dictionary<string, string>? headers)
    {
        Id = id;
        Status = status;
        Headers = headers ?? new(StringComparer.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public override string T => "res";

    [JsonPropertyName("status")]
    public int Status { get; init; }

    [JsonPropertyName("headers")]
    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record SseFrame : TunnelFrame
{
    public SseFrame()
    {
    }

    public SseFrame(string id, string dataB64)
    {
        Id = id;
        DataB64 = dataB64;
    }

    [JsonIgnore]
    public override string T => "sse";

    [JsonPropertyName("dataB64")]
    public string DataB64 { get; init; } = string.Empty;
}

public sealed record EndFrame : TunnelFrame
{
    public EndFrame()
    {
    }

    public EndFrame(string id)
    {
        Id = id;
    }

    [JsonIgnore]
    public override string T => "end";
}

public sealed record CancelFrame : TunnelFrame
{
    public CancelFrame()
    {
    }

    public CancelFrame(string id)
    {
        Id = id;
    }

    [JsonIgnore]
    public override string T => "cancel";
}

public sealed record ErrFrame : TunnelFrame
{
    public ErrFrame()
    {
    }

    public ErrFrame(string id, string message)
    {
        Id = id;
        Message = message;
    }

    [JsonIgnore]
    public override string T => "err";

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
}
