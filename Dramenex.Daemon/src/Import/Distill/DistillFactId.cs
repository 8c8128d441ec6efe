using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Daemon.Import.Distill;

/// <summary>
/// Fact ids follow from kind and text: the same fact found again gets the same id, so committing
/// it twice overwrites one entry. Text is compared normalized (trimmed, whitespace collapsed,
/// lower-cased, trailing sentence punctuation dropped).
/// </summary>
public static class DistillFactId
{
    public static string For(DistillFactKind kind, string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}|{Normalize(text)}"));
        return "fact_" + Convert.ToHexStringLower(hash, 0, 12);
    }

    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var builder = new StringBuilder(text.Length);
        var space = false;
        foreach (var ch in text.Trim())
        {
            if (char.IsWhiteSpace(ch))
            {
                space = true;
                continue;
            }

            if (space && builder.Length > 0)
            {
                builder.Append(' ');
            }

            space = false;
            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString().TrimEnd('.', '!', ';', ':');
    }
}
