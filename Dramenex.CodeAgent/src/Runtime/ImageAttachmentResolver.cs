using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Builds the user message of a turn: its text, plus each local image the text links as a
/// markdown image (<c>![name](/path/to/file.png)</c>) attached as image data for the model.
/// </summary>
internal static partial class ImageAttachmentResolver
{
    private const long MaxImageBytes = 20 * 1024 * 1024;

    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
    };

    [GeneratedRegex(@"!\[[^\]]*\]\(([^)\s]+)\)")]
    private static partial Regex MarkdownImage();

    public static ChatMessage BuildUserMessage(string text, string? attachmentAccountId)
    {
        var contents = new List<AIContent> { new TextContent(text) };
        foreach (Match match in MarkdownImage().Matches(text ?? string.Empty))
        {
            var path = match.Groups[1].Value;
            if (!Path.IsPathFullyQualified(path)
                || !MediaTypes.TryGetValue(Path.GetExtension(path), out var mediaType)
                || !File.Exists(path)
                || new FileInfo(path).Length > MaxImageBytes)
                continue;
            contents.Add(new DataContent(File.ReadAllBytes(path), mediaType));
        }

        return new ChatMessage(ChatRole.User, contents);
    }
}
