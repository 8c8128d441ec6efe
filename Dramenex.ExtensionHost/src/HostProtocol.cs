/*
 * Frames HostMessage values on a stream as a 4-byte big-endian length followed by camel-case JSON
 * that omits null properties. WriteAsync rejects an oversized payload before writing anything.
 * ReadAsync returns null when the stream ends before a whole frame arrives. It throws on a zero,
 * negative or oversized length, or on a JSON null body.
 */
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ExtensionHost;

public static class HostProtocol
{
    public const ushort Version = 2;
    public const int DefaultMaxFrame = 2 * 1024 * 1024;
    // Runner/ABI versions are release-managed here, not derived from assembly metadata.
    public const string RunnerVersion = "0.2.0";
    public const string WasmtimeVersion = "48.0.2";
    public const string EngineCacheId = "wasmtime-48.0.2-compat-epoch";
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task WriteAsync(Stream stream, HostMessage message, int maxFrame, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // Checking before the header is sent means an oversized message leaves the stream without
        // a partial frame.
        if (payload.Length > maxFrame) throw new InvalidOperationException($"frame exceeds max {maxFrame}");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<HostMessage?> ReadAsync(Stream stream, int maxFrame, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // The length is read as signed, so a header with its high bit set gives a negative value
        // and is rejected before any allocation.
        if (length <= 0 || length > maxFrame) throw new InvalidOperationException($"invalid-or-oversized-frame:{length}");
        var payload = new byte[length];
        // A stream that ends mid-payload returns null, just as a clean end before the header does.
        if (!await ReadExactAsync(stream, payload, ct).ConfigureAwait(false)) return null;
        return JsonSerializer.Deserialize<HostMessage>(payload, Json) ?? throw new InvalidOperationException("malformed-frame");
    }

    private static async Task<bool> ReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            // A zero-byte read means end of stream, and any bytes already read into the buffer are
            // dropped.
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
