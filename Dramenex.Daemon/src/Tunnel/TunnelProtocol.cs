/*
 * Converts tunnel frames to and from UTF-8 JSON and splits a body into base64 chunk frames.
 * Serialize writes the kind tag as the first property "t", and TryParse reads "t" back to choose
 * the concrete frame type.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Tunnel;

public static class TunnelProtocol
{
    /// <summary>
    /// Maximum number of raw bytes per chunk, counted before base64 encoding.
    /// </summary>
    public const int MaxBodyChunkBytes = 32768;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] Serialize(TunnelFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Serializing with the runtime type includes the subclass's properties, not only those of
        // TunnelFrame.
        var node = JsonSerializer.SerializeToNode(frame, frame.GetType(), Json)!.AsObject();
        node.Remove("t");

        var output = new JsonObject { ["t"] = frame.T };
        // Each node is detached before being re-added, because a JsonNode may have only one parent
        // and adding it unchanged would throw; copying into a new object also puts "t" ahead of
        // every other key.
        foreach (var property in node.ToArray())
        {
            node.Remove(property.Key);
            output[property.Key] = property.Value;
        }

        return JsonSerializer.SerializeToUtf8Bytes(output, Json);
    }

    public static bool TryParse(ReadOnlySpan<byte> utf8, out TunnelFrame? frame)
    {
        frame = null;
        JsonDocument document;

        try
        {
            // Malformed JSON yields false instead of an exception.
            document = JsonDocument.Parse(utf8.ToArray());
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            // Input that is not an object, or whose "t" is missing or not a string, is rejected
            // before any record is built.
            if (root.ValueKind is not JsonValueKind.Object
                || !root.TryGetProperty("t", out var type)
                || type.ValueKind is not JsonValueKind.String)
            {
                return false;
            }

            // An unknown tag maps to null, so TryParse returns false.
            frame = root.GetString("t") switch
            {
                "req" => JsonSerializer.Deserialize<ReqFrame>(root, Json),
                "chunk" => JsonSerializer.Deserialize<ChunkFrame>(root, Json),
                "res" => JsonSerializer.Deserialize<ResFrame>(root, Json),
                "sse" => JsonSerializer.Deserialize<SseFrame>(root, Json),
                "end" => JsonSerializer.Deserialize<EndFrame>(root, Json),
                "cancel" => JsonSerializer.Deserialize<CancelFrame>(root, Json),
                "err" => JsonSerializer.Deserialize<ErrFrame>(root, Json),
                _ => null,
            };

            return frame is not null;
        }
    }

    public static IEnumerable<ChunkFrame> ChunkBody(string id, ReadOnlyMemory<byte> body)
    {
        // Being an iterator, this check runs only when enumeration starts, not when ChunkBody is
        // called.
        ArgumentException.ThrowIfNullOrEmpty(id);

        if (body.Length == 0)
        {
            yield return new ChunkFrame(id, 0, string.Empty, End: true);
            yield break;
        }

        var seq = 0;
        // For a body of 70000 bytes this yields seq 0 and 1 with 32768 bytes each and seq 2 with
        // 4464 bytes, the only one with End true.
        for (var offset = 0; offset < body.Length; seq++, offset += MaxBodyChunkBytes)
        {
            var take = Math.Min(MaxBodyChunkBytes, body.Length - offset);
            var chunk = body.Slice(offset, take);
            yield return new ChunkFrame(id, seq, Convert.ToBase64String(chunk.Span), offset + take >= body.Length);
        }
    }

    public static string EncodeBase64(ReadOnlySpan<byte> data) => Convert.ToBase64String(data);

    /// <summary>
    /// Null or empty input gives an empty array; text that is not valid base64 makes
    /// Convert.FromBase64String throw FormatException.
    /// </summary>
    public static byte[] DecodeBase64(string? dataB64) =>
        string.IsNullOrEmpty(dataB64) ? [] : Convert.FromBase64String(dataB64);

    /// <summary>
    /// Gives null when the property is absent or not a JSON string.
    /// </summary>
    private static string? GetString(this JsonElement element, string name) =>
        element.TryGetProperty(name, out var property) && property.ValueKind is JsonValueKind.String
            ? property.GetString()
            : null;
}
