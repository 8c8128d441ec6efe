/*
 * Pulls an OAuth token bundle out of a provider's string secret map. A non-blank flat access_token
 * wins outright. Otherwise the oauth entry is parsed as JSON and searched through nested oauth
 * objects, or JSON held in strings, until an object with an access or refresh token turns up.
 * Malformed JSON or no match yields null rather than an exception.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Reads the credential material an OAuth storage provider's secret map can
/// carry, either flat (<c>access_token</c>) or as JSON under an <c>oauth</c>
/// entry (which may itself nest an <c>oauth</c> object or inline JSON string).
/// </summary>
internal static class StorageOAuthSecrets
{
    public static string? TryGetAccessToken(IReadOnlyDictionary<string, string> secrets)
        => TryReadBundle(secrets)?.AccessToken;

    public static StorageOAuthBundle? TryReadBundle(IReadOnlyDictionary<string, string> secrets)
    {
        // The flat form carries only a trimmed access token, so the bundle has no refresh token or
        // expiry, and any oauth entry is ignored.
        if (secrets.TryGetValue("access_token", out string? direct) && !string.IsNullOrWhiteSpace(direct))
        {
            return new StorageOAuthBundle(AccessToken: direct.Trim());
        }

        if (!secrets.TryGetValue("oauth", out string? oauth) || string.IsNullOrWhiteSpace(oauth))
        {
            return null;
        }

        return TryReadBundleFromJson(oauth);
    }

    private static StorageOAuthBundle? TryReadBundleFromJson(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // This recurses with the element overload below, which calls back here when an oauth
            // value is itself a JSON string.
            return TryReadBundle(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static StorageOAuthBundle? TryReadBundle(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? accessToken = TryGetString(element, "access_token");
        string? refreshToken = TryGetString(element, "refresh_token");
        // Either token is enough: {"refresh_token":"r","expires_in":3600} gives a bundle with a
        // null access token that the token source can refresh. Properties of the wrong JSON type
        // read as null.
        if (!string.IsNullOrWhiteSpace(accessToken) || !string.IsNullOrWhiteSpace(refreshToken))
        {
            return new StorageOAuthBundle(
                AccessToken: accessToken,
                RefreshToken: refreshToken,
                TokenType: TryGetString(element, "token_type"),
                ExpiresAt: TryGetLong(element, "expires_at"),
                ExpiresIn: TryGetLong(element, "expires_in"),
                Scope: TryGetString(element, "scope"),
                ClientId: TryGetString(element, "client_id"));
        }

        if (!element.TryGetProperty("oauth", out JsonElement nested))
        {
            return null;
        }

        // For {"oauth":"{\"access_token\":\"a\"}"} the inner string is parsed again. An empty
        // string falls through to the element overload, which returns null because a string is not
        // an object.
        if (nested.ValueKind == JsonValueKind.String)
        {
            string? inner = nested.GetString();
            if (inner is { Length: > 0 })
            {
                return TryReadBundleFromJson(inner);
            }
        }

        return TryReadBundle(nested);
    }

    private static string? TryGetString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static long? TryGetLong(JsonElement element, string property)
    {
        // A number with a fraction, such as 3600.5, or one outside Int64 fails TryGetInt64 and is
        // treated as absent.
        if (!element.TryGetProperty(property, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long result))
        {
            return null;
        }

        return result;
    }
}

internal sealed record StorageOAuthBundle(
    string? AccessToken = null,
    string? RefreshToken = null,
    string? TokenType = null,
    long? ExpiresAt = null,
    long? ExpiresIn = null,
    string? Scope = null,
    string? ClientId = null);
