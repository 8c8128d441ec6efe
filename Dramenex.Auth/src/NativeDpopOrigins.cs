/*
 * Ensures a configured list of allowed DPoP origins includes the fixed phone loopback origin,
 * appending it only when no equivalent entry is already there.
 */
namespace Dramenex.Auth;

public static class NativeDpopOrigins
{
    public const string PhoneLoopbackOrigin = "http://127.0.0.1:13040";

    public static string IncludePhoneLoopbackOrigin(string? configuredOrigins)
    {
        if (string.IsNullOrWhiteSpace(configuredOrigins)) return PhoneLoopbackOrigin;

        var existing = configuredOrigins.Split(
            [',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return existing.Any(IsPhoneLoopbackOrigin)
            ? configuredOrigins
            : configuredOrigins.TrimEnd(',', ';', ' ') + ";" + PhoneLoopbackOrigin;
    }

    private static bool IsPhoneLoopbackOrigin(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && string.IsNullOrEmpty(uri.UserInfo)
            && uri.AbsolutePath == "/"
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && string.Equals(uri.GetLeftPart(UriPartial.Authority), PhoneLoopbackOrigin, StringComparison.OrdinalIgnoreCase);
    }
}
