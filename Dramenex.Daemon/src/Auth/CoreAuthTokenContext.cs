using System.Text;
using System.Text.Json;

namespace Dramenex.Daemon.Auth;

/// <summary>
/// The identity claims of the daemon's own access token (account_id, principal_id,
/// principal_kind, device_id, scope). Every field is null when the token is absent or unreadable.
/// </summary>
public sealed record CoreAuthTokenContext(
    string? AccountId,
    string? PrincipalId,
    string? PrincipalKind,
    string? DeviceId,
    IReadOnlyList<string> Scopes)
{
    public static readonly CoreAuthTokenContext Empty = new(null, null, null, null, []);
}

/// <summary>
/// Reads the claims of a JWT access token the server issued to this machine. The signature is not
/// checked here: the token comes from the daemon's own credential store, and the server verifies it
/// on every request.
/// </summary>
public static class CoreAuthTokenContextParser
{
    public static CoreAuthTokenContext ParseToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return CoreAuthTokenContext.Empty;
        }

        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return CoreAuthTokenContext.Empty;
        }

        try
        {
            using var payload = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            var root = payload.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return CoreAuthTokenContext.Empty;
            }

            var scope = Read(root, "scope");
            return new CoreAuthTokenContext(
                Read(root, "account_id"),
                Read(root, "principal_id") ?? Read(root, "sub"),
                Read(root, "principal_kind"),
                Read(root, "device_id"),
                scope is null ? [] : scope.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return CoreAuthTokenContext.Empty;
        }
    }

    private static string? Read(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()
                : null;

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
