using System.Linq;

namespace Dramenex.Daemon.Connect;

internal static class OAuthErrorCode
{
    /// <summary>
    /// A value that is blank, longer than 64 characters, or contains anything other than ASCII
    /// letters, digits, '-', '.' or '_' becomes "oauth_error". "access_denied" passes unchanged.
    /// </summary>
    internal static string Normalize(string? value)
    {
        // The provider's arbitrary callback text must never become the local setup status. This
        // deliberately drops any punctuation/markup rather than HTML-encoding it.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 64 ||
            !value.All(character =>
                char.IsAsciiLetterOrDigit(character) ||
                character == '-' ||
                character == '.' ||
                character == '_'))
        {
            return "oauth_error";
        }

        return value;
    }
}
