/*
 * Builds binary AndroidPTY stdin frames for typed input and terminal resizes, passing each encoded
 * payload to Frame to add the header.
 */
using System.Buffers.Binary;

namespace Dramenex.Daemon.Sessions;

/// <summary>Binary AndroidPTY stdin frames: kind, int32 big-endian length, payload.</summary>
internal static class AndroidPtyProtocol
{
    /// <summary>
    /// An Input string whose UTF-8 encoding is larger than 16 MiB throws instead of producing a
    /// frame.
    /// </summary>
    private const int MaximumPayloadBytes = 16 * 1024 * 1024;

    public static byte[] Input(string data) => Frame((byte)'I', System.Text.Encoding.UTF8.GetBytes(data));
    public static byte[] Resize(int cols, int rows)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(cols, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(cols, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rows, ushort.MaxValue);
        // Columns then rows, each a big-endian int32; for example, 80x24 gives 00 00 00 50 00 00
        // 00 18 with length 8.
        var payload = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(payload, cols);
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(4), rows);
        return Frame((byte)'R', payload);
    }

    private static byte[] Frame(byte kind, byte[] payload)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Length, MaximumPayloadBytes);
        var frame = new byte[5 + payload.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1, 4), payload.Length);
        payload.CopyTo(frame, 5);
        return frame;
    }
}
