/*
 * Converts between bytes and standard or URL-safe Base64, where URL-safe swaps "+/" for "-_" and
 * drops "=" padding. It can also hand decoded bytes back in a buffer rented from the shared memory
 * pool, which the caller must dispose.
 */
using System.Buffers;

namespace Dramenex.Crypto;

public static class Base64Codec
{
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes);

    public static string EncodeUrl(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[] Decode(string base64) => Convert.FromBase64String(base64);

    public static byte[] DecodeUrl(string base64Url)
    {
        ArgumentNullException.ThrowIfNull(base64Url);
        // Only up to three padding characters are ever appended, so four spare slots always
        // suffice.
        var buffer = new char[base64Url.Length + 4];
        var offset = 0;
        foreach (var c in base64Url)
        {
            buffer[offset++] = c switch
            {
                '-' => '+',
                '_' => '/',
                _ => c
            };
        }

        // For a 22-character input, 22 % 4 = 2 gives two "="; a length already a multiple of 4
        // gives none.
        var padding = (4 - (offset % 4)) % 4;
        for (var i = 0; i < padding; i++)
        {
            buffer[offset++] = '=';
        }

        return Convert.FromBase64CharArray(buffer, 0, offset);
    }

    public static IMemoryOwner<byte> RentDecoded(string base64)
    {
        var decoded = Decode(base64);
        var owner = MemoryPool<byte>.Shared.Rent(decoded.Length);
        decoded.AsSpan().CopyTo(owner.Memory.Span[..decoded.Length]);
        // The pool may return a larger block, so the wrapper exposes only the decoded length;
        // disposing it returns the rented block to the pool.
        return new TruncatedMemoryOwner(owner, decoded.Length);
    }

    private sealed class TruncatedMemoryOwner(IMemoryOwner<byte> inner, int length) : IMemoryOwner<byte>
    {
        public Memory<byte> Memory => inner.Memory[..length];

        public void Dispose() => inner.Dispose();
    }
}
