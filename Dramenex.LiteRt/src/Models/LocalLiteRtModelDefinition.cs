/*
 * Describes one downloadable model: its id, display name, expected size and digest, HTTPS source
 * and context-window limit. Validate checks each field in turn and throws on the first one that
 * fails; the catalog calls it for every definition it receives. Ids must be 1 to 80 lowercase
 * ASCII letters or digits. A single dot or hyphen is allowed only between two such characters.
 */
namespace Dramenex.LiteRt.Models;

/// <summary>
/// A user-selected LiteRT-LM model plus its manifest-pinned bytes.
/// </summary>
public sealed record LocalLiteRtModelDefinition(
    string Id,
    string DisplayName,
    long ByteLength,
    string Sha256,
    Uri DownloadUri,
    int ContextTokenLimit)
{
    /// <summary>
    /// Checks run in field order, so when several fields are bad only the first is reported.
    /// </summary>
    public void Validate()
    {
        if (!IsSafeId(Id))
        {
            throw new ArgumentException(
                "Model ids must use lowercase ASCII letters and digits separated by single hyphens or dots.",
                nameof(Id));
        }

        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            throw new ArgumentException("A display name is required.", nameof(DisplayName));
        }

        if (ByteLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ByteLength), "Model length must be positive.");
        }

        // Hex digits of either case pass; a 63-character digest fails on its length alone.
        if (string.IsNullOrWhiteSpace(Sha256) || Sha256.Length != 64 || !Sha256.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Model SHA-256 must contain exactly 64 hexadecimal characters.", nameof(Sha256));
        }

        // Only absolute https URIs pass; an http URI, a relative URI or null throws.
        if (DownloadUri is null || !DownloadUri.IsAbsoluteUri || DownloadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Pinned LiteRT models must be downloaded over HTTPS.", nameof(DownloadUri));
        }

        // Accepts 128 through 131072 inclusive; the built-in limits of 4096 and 8192 fall inside
        // this range.
        if (ContextTokenLimit is < 128
                             or > 131072)
        {
            throw new ArgumentOutOfRangeException(nameof(ContextTokenLimit));
        }
    }

    private static bool IsSafeId(string value)
    {
        // Rejects empty, whitespace-only and over-80-character ids, and any id that starts or ends
        // with a separator.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80 || !IsIdCharacter(value[0]) ||
            !IsIdCharacter(value[^1]))
        {
            return false;
        }

        var previousWasSeparator = false;
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (IsIdCharacter(character))
            {
                previousWasSeparator = false;
                continue;
            }

            var isDotSeparator = character == '.';
            var isHyphenSeparator = character == '-';
            // A separator passes only when the characters on both sides are letters or digits;
            // "qwen3-0.6b" passes, while "a-.b" fails at '.' because the character before it is
            // '-'.
            if (!(isDotSeparator || isHyphenSeparator) ||
                previousWasSeparator ||
                index == 0 ||
                !IsIdCharacter(value[index - 1]) ||
                index + 1 >= value.Length ||
                !IsIdCharacter(value[index + 1]))
            {
                return false;
            }

            // Model names may contain dotted versions, so dots are accepted
            // like hyphens; consecutive separators, including .., stay rejected.
            previousWasSeparator = true;
        }

        return true;
    }

    /// <summary>
    /// The ASCII-only checks reject letters and digits outside ASCII, such as accented or
    /// full-width characters.
    /// </summary>
    private static bool IsIdCharacter(char character)
    {
        return char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character);
    }
}
