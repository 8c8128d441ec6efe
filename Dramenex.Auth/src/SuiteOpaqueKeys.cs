/*
 * Validates opaque keys and application ids against lowercase patterns, throwing
 * AccountAuthorizationException or returning a bool.
 */
using System.Text.RegularExpressions;

namespace Dramenex.Auth;

public static class SuiteOpaqueKeys
{
    /// <summary>
    /// Matches 2 to 200 characters starting with a letter or digit. \z rejects a trailing newline,
    /// and "a" alone fails.
    /// </summary>
    private static readonly Regex Opaque = new("^[a-z0-9][a-z0-9._:-]{1,199}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires "app." followed by 2 to 128 characters, so "app.x" fails.
    /// </summary>
    private static readonly Regex ApplicationId = new("^app\\.[a-z0-9][a-z0-9.-]{1,127}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string RequireOpaque(string? value, string code, string message)
    {
        // The pattern allows "..", so it is rejected separately.
        if (string.IsNullOrWhiteSpace(value) || !Opaque.IsMatch(value) || value.Contains(".."))
            throw new AccountAuthorizationException(code, message);
        return value;
    }

    public static string RequireApplicationId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !ApplicationId.IsMatch(value) ||
            value.Contains(".."))
            throw new AccountAuthorizationException("invalid_application",
                "applicationId is required");
        return value;
    }

    /// <summary>
    /// Applies the same rules as RequireOpaque but returns false instead of throwing.
    /// </summary>
    public static bool IsOpaque(string? value)
        => !string.IsNullOrWhiteSpace(value) && Opaque.IsMatch(value) && !value.Contains("..");
}
