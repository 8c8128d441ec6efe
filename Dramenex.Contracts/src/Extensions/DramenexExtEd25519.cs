/*
 * Implements Ed25519 public-key derivation, signing and verification with BigInteger arithmetic on
 * affine Edwards coordinates. PublicKeyFromSeed and Sign hash the seed with SHA-512, clamp the low
 * half into the secret scalar and multiply the base point B by it. Sign also derives a nonce from
 * the digest's high half and the message. Verify decodes the public key and R, then checks that
 * s·B equals R + h·A. Field values are reduced modulo P by Mod and scalars modulo L by ModL. A
 * point is encoded as 32 little-endian bytes of y, with x's parity in the top bit.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Fixture parity")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Fixture parity")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2201:Do not raise reserved exception types", Justification = "Fixture parity")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("SonarQube", "S112:General exceptions should never be thrown", Justification = "Fixture parity")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("SonarQube", "S3776:Cognitive complexity", Justification = "Fixture parity")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2201:Do not raise reserved exception types", Justification = "Fixture parity")]
internal static class DramenexExtEd25519
{
    /// <summary>
    /// Field prime 2^255 − 19; Mod keeps every coordinate in [0, P).
    /// </summary>
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;
    /// <summary>
    /// Order of the base point B; hashes and s are reduced modulo L, and Verify rejects any s ≥ L.
    /// </summary>
    private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// C# runs static initializers in textual order, so P must come first: Inv and Mod read it. d =
    /// −121665/121666 mod P.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inv(121666));
    /// <summary>
    /// A square root of −1 mod P, used by XRecover when the first candidate root squares to −xx
    /// instead of xx.
    /// </summary>
    private static readonly BigInteger I = BigInteger.ModPow(2, (P - BigInteger.One) / 4, P);
    private static readonly (BigInteger X, BigInteger Y) B = (XRecover(Mod(4 * Inv(5))), Mod(4 * Inv(5)));

    public static byte[] PublicKeyFromSeed(byte[] seed)
    {
        // The clamped low 32 digest bytes form the secret scalar a.
        var a = Clamp(SHA512.HashData(seed).AsSpan(0, 32));
        return EncodePoint(ScalarMult(B, a));
    }

    public static byte[] Sign(byte[] seed, byte[] message)
    {
        var digest = SHA512.HashData(seed);
        var a = Clamp(digest.AsSpan(0, 32));
        // Because r = SHA-512(prefix || message) mod L, the same seed and message always yield the
        // same signature.
        var prefix = digest.AsSpan(32, 32).ToArray();
        var publicKey = EncodePoint(ScalarMult(B, a));
        var r = ModL(FromLittleEndian(SHA512.HashData(Concat(prefix, message))));
        var R = EncodePoint(ScalarMult(B, r));
        // h binds R, the public key and the message. The result is R followed by s = (r + h·a) mod
        // L as 32 little-endian bytes.
        var h = ModL(FromLittleEndian(SHA512.HashData(Concat(R, publicKey, message))));
        var s = ModL(r + h * a);
        return Concat(R, ToLittleEndian32(s));
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Bad lengths return false instead of throwing.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            return false;
        }

        var point = DecodePoint(publicKey);
        var r = DecodePoint(signature.AsSpan(0, 32).ToArray());
        if (point is null || r is null)
        {
            return false;
        }

        var s = FromLittleEndian(signature.AsSpan(32, 32));
        if (s >= L)
        {
            return false;
        }

        // h is recomputed from the signature's own R bytes, as in Sign. Both sides are compared by
        // encoding, which reduces their coordinates first.
        var h = ModL(FromLittleEndian(SHA512.HashData(Concat(signature.AsSpan(0, 32).ToArray(), publicKey, message))));
        var left = ScalarMult(B, s);
        var right = Edwards(r.Value, ScalarMult(point.Value, h));
        return EncodePoint(left).AsSpan().SequenceEqual(EncodePoint(right));
    }

    private static BigInteger Clamp(ReadOnlySpan<byte> raw)
    {
        var bytes = raw.ToArray();
        // Clear the low 3 bits and bit 255, and set bit 254. For example, a first byte of 0xFF
        // becomes 0xF8.
        bytes[0] &= 248;
        bytes[31] &= 63;
        bytes[31] |= 64;
        return FromLittleEndian(bytes);
    }

    private static (BigInteger X, BigInteger Y) Edwards((BigInteger X, BigInteger Y) p, (BigInteger X, BigInteger Y) q)
    {
        var (x1, y1) = p;
        var (x2, y2) = q;
        // Affine twisted Edwards addition with a = −1, also used for doubling.
        var x = Mod((x1 * y2 + x2 * y1) * Inv(Mod(1 + D * x1 * x2 * y1 * y2)));
        var y = Mod((y1 * y2 + x1 * x2) * Inv(Mod(1 - D * x1 * x2 * y1 * y2)));
        return (x, y);
    }

    private static (BigInteger X, BigInteger Y) ScalarMult((BigInteger X, BigInteger Y) point, BigInteger e)
    {
        // Double-and-add from the lowest bit, starting at the identity (0, 1). For e = 6 (110b):
        // bit 0 only doubles the addend to 2P; bit 1 adds 2P; bit 2 adds 4P, giving 6P.
        var result = (X: BigInteger.Zero, Y: BigInteger.One);
        var addend = point;
        while (e > 0)
        {
            if (!e.IsEven)
            {
                result = Edwards(result, addend);
            }

            addend = Edwards(addend, addend);
            e >>= 1;
        }

        return result;
    }

    private static byte[] EncodePoint((BigInteger X, BigInteger Y) point)
    {
        // Bit 7 of the last byte carries x's parity, so y must be below 2^255.
        var output = ToLittleEndian32(Mod(point.Y));
        if (!Mod(point.X).IsEven)
        {
            output[31] |= 0x80;
        }

        return output;
    }

    private static (BigInteger X, BigInteger Y)? DecodePoint(byte[] data)
    {
        if (data.Length != 32)
        {
            return null;
        }

        // Cloning keeps the caller's array intact, for example the public key that Verify hashes
        // afterwards.
        var bytes = (byte[])data.Clone();
        var sign = (bytes[31] & 0x80) != 0;
        bytes[31] &= 0x7f;
        var y = FromLittleEndian(bytes);
        if (y >= P)
        {
            return null;
        }

        // XRecover returns the even root. A y with no valid x fails IsOnCurve, and P − x is taken
        // when the parity disagrees with the sign bit.
        var x = XRecover(y);
        if (!IsOnCurve(x, y))
        {
            return null;
        }

        if (sign != !x.IsEven)
        {
            x = P - x;
        }

        // A set sign bit with x = 0 has no odd counterpart, so it is rejected.
        return sign && Mod(x).IsZero ? null : (Mod(x), y);
    }

    private static bool IsOnCurve(BigInteger x, BigInteger y)
    {
        var xx = Mod(x * x);
        var yy = Mod(y * y);
        return Mod(yy - xx - 1 - D * xx * yy).IsZero;
    }

    private static BigInteger XRecover(BigInteger y)
    {
        // x² = (y² − 1)/(d·y² + 1). The candidate root uses exponent (P + 3)/8, and if its square
        // misses, it is multiplied by I.
        var xx = Mod((y * y - 1) * Inv(Mod(D * y * y + 1)));
        var x = BigInteger.ModPow(xx, (P + 3) / 8, P);
        if (Mod(x * x - xx) != 0)
        {
            x = Mod(x * I);
        }

        if (!x.IsEven)
        {
            x = P - x;
        }

        return x;
    }

    /// <summary>
    /// Fermat inverse value^(P − 2) mod P; zero maps to zero.
    /// </summary>
    private static BigInteger Inv(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

    private static BigInteger Mod(BigInteger value)
    {
        // BigInteger % keeps the dividend's sign, so −3 becomes P − 3.
        var result = value % P;
        return result < 0 ? result + P : result;
    }

    private static BigInteger ModL(BigInteger value)
    {
        var result = value % L;
        return result < 0 ? result + L : result;
    }

    private static BigInteger FromLittleEndian(ReadOnlySpan<byte> bytes)
    {
        // The extra zero high byte forces an unsigned reading; otherwise {0xFF} would parse as −1.
        var magnitude = new byte[bytes.Length + 1];
        bytes.CopyTo(magnitude);
        return new BigInteger(magnitude);
    }

    private static byte[] ToLittleEndian32(BigInteger value)
    {
        // ToByteArray is little-endian, so copying into a zeroed 32-byte buffer pads short values:
        // 5 becomes 0x05 followed by 31 zeros.
        var raw = value.ToByteArray();
        var output = new byte[32];
        Buffer.BlockCopy(raw, 0, output, 0, Math.Min(raw.Length, 32));
        return output;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(static part => part.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, output, offset, part.Length);
            offset += part.Length;
        }

        return output;
    }
}
