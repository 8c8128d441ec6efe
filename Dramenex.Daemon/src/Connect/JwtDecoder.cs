/*
 * Decodes the claims of a three-part, dot-separated token by base64url-decoding its middle segment
 * into UTF-8 JSON. TryGetStringClaim calls TryDecodeClaims, which calls DecodePayload, which calls
 * Base64UrlDecode. The two Try methods turn bad input into null, while DecodePayload and
 * Base64UrlDecode throw.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Dramenex.Daemon.Connect;

public static class JwtDecoder
{
    public static string DecodePayload(string base64UrlPayload)
    {
        ArgumentException.ThrowIfNullOrEmpty(base64UrlPayload);
        var bytes = Base64UrlDecode(base64UrlPayload);
        return Encoding.UTF8.GetString(bytes);
    }

    public static JsonElement? TryDecodeClaims(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // Only the middle segment is read; the first and third segments are checked only by the
        // count of three.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(DecodePayload(parts[1]));
            // Clone lets the element outlive the JsonDocument, which is disposed when this method
            // returns.
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    public static string? TryGetStringClaim(string token, string claimName)
    {
        if (string.IsNullOrEmpty(claimName))
        {
            return null;
        }

        var maybeClaims = TryDecodeClaims(token ?? string.Empty);
        // A root that is an array, string or number yields null, just as a parse failure does.
        if (maybeClaims is not { ValueKind: JsonValueKind.Object } claims)
        {
            return null;
        }

        // A claim that is present but holds a number, boolean or object also yields null.
        return claims.TryGetProperty(claimName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    public static byte[] Base64UrlDecode(string input)
    {
        ArgumentException.ThrowIfNullOrEmpty(input);
        var s = input.Replace('-', '+').Replace('_', '/');
        // Base64url omits padding, so the length is padded up to a multiple of four. A 6-character
        // input gets "==" to reach 8, and a 7-character input gets "=". A remainder of 1 can never
        // come from whole bytes, so it is rejected.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
            case 1:
                throw new FormatException("Invalid base64url length.");
        }

        return Convert.FromBase64String(s);
    }
}
