/*
 * Defines the wire contract for a native service broker: five operation names, fixed size and
 * count limits, and static validators for stream handles, operation names, content types, HTTP
 * methods, headers, deadlines and base64 request bodies. The validators share no state and can be
 * called in any order. Request bodies get two separate checks: IsRequestBodyTooLarge judges size
 * from the base64 text alone, and TryDecodeRequestBody decodes into a buffer capped at
 * MaximumRequestBytes. NativeServiceStreamException is an IOException whose message and Code are
 * the same string.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Text.Json;

namespace Dramenex.ExtensionHost;

internal sealed record NativeServiceChunk(byte[] Bytes, bool Done);

public sealed class NativeServiceStreamException : IOException
{
    public NativeServiceStreamException(string code) : base(code) => Code = code;
    public string Code { get; }
}

public static class NativeServiceBrokerProtocol
{
    public const string InvokeOperation = "native.service.invoke";
    public const string StartOperation = "native.service.start";
    public const string NextOperation = "native.service.next";
    public const string CancelOperation = "native.service.cancel";
    public const string DropOperation = "native.service.drop";
    public const int MaximumRequestBytes = 131_072;
    public const int MaximumResponseBytes = 131_072;
    public const int MaximumResponseChunkBytes = 16_384;
    public const int MaximumResponseStreams = 8;
    public const int MaximumContentTypeChars = 256;
    public const int MaximumResponseHeaders = 32;

    /// <summary>
    /// Matches exactly and is case-sensitive, so "Native.Service.Invoke" or null returns false.
    /// </summary>
    public static bool IsBrokerOperation(string? value) => value is
        InvokeOperation or
        StartOperation or
        NextOperation or
        CancelOperation or
        DropOperation;

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase hex is rejected.
    /// </summary>
    public static bool IsWellFormedStreamHandle(string? value)
        => value is { Length: 64 } && value.All(static ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// At most 64 characters of dot-separated segments, each starting with a lowercase letter
    /// followed by lowercase letters or digits, e.g. "native.service.invoke" passes while "a..b"
    /// and "1a.b" fail.
    /// </summary>
    public static bool IsWellFormedOperation(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 64) return false;
        foreach (string segment in value.Split('.'))
        {
            if (segment.Length == 0 || segment[0] is < 'a' or > 'z') return false;
            for (int i = 1; i < segment.Length; i++)
            {
                char ch = segment[i];
                if (ch is not ((>= 'a' and <= 'z') or (>= '0' and <= '9'))) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only visible ASCII from 0x21 to 0x7E is allowed, so a content type containing a space fails.
    /// </summary>
    public static bool IsWellFormedContentType(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length <= MaximumContentTypeChars
            && value.All(static ch => ch is >= (char)0x21 and <= (char)0x7E && ch != '\r' && ch != '\n');

    public static bool IsWellFormedMethod(string? value) => value is
        "GET" or "PUT" or "HEAD" or
        "POST" or "PATCH" or "DELETE" or "OPTIONS";

    /// <summary>
    /// The name uses token characters up to 128 long; the value may be empty but is limited to 1024
    /// printable ASCII characters or tabs.
    /// </summary>
    public static bool IsWellFormedHeader(string? name, string? value)
        => !string.IsNullOrWhiteSpace(name)
            && name.Length <= 128
            && name.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is
                '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or
                '-' or '.' or '^' or '_' or '`' or '|' or '~')
            && value is not null
            && value.Length <= 1024
            && value.All(static ch => ch is (>= ' ' and <= '~') or '\t');

    /// <summary>
    /// Null, zero and negative deadlines fail; the range is 1 to 120000 ms.
    /// </summary>
    public static bool IsValidDeadline(long? deadlineMs) => deadlineMs is > 0 and <= 120_000;

    public static bool IsRequestBodyTooLarge(string? base64)
    {
        if (base64 is null) return false;
        // For 131072 bytes: 43690 full groups give 174760 characters, and the remainder of 2 adds
        // one padded group, giving 174764.
        int exactBase64Bytes = (MaximumRequestBytes / 3) * 4 + ((MaximumRequestBytes % 3 != 0) ? 4 : 0);
        if (base64.Length > exactBase64Bytes) return true;
        // Text with the wrong length or bad characters returns false here, so decoding is left to
        // report it.
        if (base64.Length == 0 || base64.Length % 4 != 0) return false;

        int padding = base64.EndsWith("==", StringComparison.Ordinal) ? 2
            : base64.EndsWith("=", StringComparison.Ordinal) ? 1 : 0;
        for (int i = 0; i < base64.Length - padding; i++)
        {
            char ch = base64[i];
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '+' || ch == '/')) return false;
        }
        // At the limit, 174764 characters with no padding decode to 131073 bytes, which is too
        // large; with one "=" they decode to 131072, which is allowed.
        return base64.Length / 4 * 3 - padding > MaximumRequestBytes;
    }

    public static bool TryDecodeRequestBody(string? base64, out byte[] body)
    {
        body = [];
        int exactBase64Bytes = (MaximumRequestBytes / 3) * 4 + ((MaximumRequestBytes % 3 != 0) ? 4 : 0);
        if (base64 is null || base64.Length > exactBase64Bytes) return false;
        // The buffer holds only MaximumRequestBytes, so TryFromBase64String fails when the decoded
        // body would be any larger.
        var buffer = new byte[MaximumRequestBytes];
        if (!Convert.TryFromBase64String(base64, buffer, out int count) || count > MaximumRequestBytes) return false;
        body = buffer.AsSpan(0, count).ToArray();
        return true;
    }
}
