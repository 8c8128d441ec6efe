/*
 * Saves a snapshot of an agent turn as a markdown note in the workspace, and later recovers the
 * resume prompt from such a note. WriteAsync builds the note with BuildMarkdown, which passes each
 * piece of turn and assistant text through RedactAndTruncate. It then saves the note under a
 * timestamped, sanitized file name. ExtractResumePrompt depends on the headings that BuildMarkdown
 * writes, so "## Resume Prompt" and "## Continuation Checklist" must stay identical in both
 * methods.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Writes handoff notes under .dramenex/handoffs in the workspace and reads the resume prompt back
/// out of them. Secrets are masked and long text is capped before anything is written.
/// </summary>
internal static class AgentFlagHandoffSupport
{
    /// <summary>
    /// Each field is capped on its own. A longer field gets a truncation note appended, so the
    /// output can run slightly past this limit.
    /// </summary>
    private const int HandoffTextLimit = 4000;

    private static readonly Regex ApiKeyPattern = new(
        @"\bsk-(?:ant|proj|live|test|admin|service)?[A-Za-z0-9_-]{12,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 keeps the "Bearer " word, so only the token of 16 or more characters is masked.
    /// </summary>
    private static readonly Regex BearerTokenPattern = new(
        @"(?i)\b(bearer\s+)[A-Za-z0-9._-]{16,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<string> WriteAsync(
        CodeAgentRunOptions options,
        CodeAgentTurn turn,
        string latestAssistantText,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(options.WorkingDirectory, ".dramenex", "handoffs");
        Directory.CreateDirectory(directory);

        // The UTC timestamp prefix sorts notes by creation time. Characters that are invalid in a
        // file name become hyphens.
        var fileName = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{SafeFileToken(turn.Id)}.md";
        var path = Path.Combine(directory, fileName);
        var markdown = BuildMarkdown(options, turn, latestAssistantText);
        await File.WriteAllTextAsync(path, markdown, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        return path;
    }

    public static string ExtractResumePrompt(string markdown)
    {
        // Null, blank or heading-less input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(markdown))
            return string.Empty;

        var marker = "## Resume Prompt";
        var start = markdown.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
            return string.Empty;

        // Skip the heading and the line breaks after it.
        start += marker.Length;
        while (start < markdown.Length && (markdown[start] == '\r' || markdown[start] == '\n'))
            start++;

        // The prompt runs up to the last "## Continuation Checklist" heading written after it. Without
        // that heading, it runs up to the next line that starts with "## ", or to the end of the text.
        var end = markdown.LastIndexOf("\n## Continuation Checklist", StringComparison.Ordinal);
        // This catches both -1 and a checklist heading found only before the prompt. Taking the
        // last heading keeps any "## " lines inside the quoted latest result within the prompt.
        if (end < start)
            end = markdown.IndexOf("\n## ", start, StringComparison.Ordinal);
        if (end < 0)
            end = markdown.Length;

        return markdown[start..end].Trim();
    }

    private static string BuildMarkdown(CodeAgentRunOptions options, CodeAgentTurn turn, string latestAssistantText)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Dramenex Handoff");
        sb.AppendLine();
        sb.AppendLine($"- Created: {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"- Working directory: `{options.WorkingDirectory}`");
        if (!string.IsNullOrWhiteSpace(turn.AgentFlagState?.ActiveGoal))
            sb.AppendLine($"- Active goal: {RedactAndTruncate(turn.AgentFlagState.ActiveGoal!, HandoffTextLimit)}");
        if (!string.IsNullOrWhiteSpace(turn.AgentFlagState?.HandoffIntent))
            sb.AppendLine($"- Handoff intent: {RedactAndTruncate(turn.AgentFlagState.HandoffIntent!, HandoffTextLimit)}");
        sb.AppendLine();
        sb.AppendLine("## Current Request");
        // A set handoff intent replaces the turn text as the request, both under Current Request
        // and in the resume prompt.
        var request = string.IsNullOrWhiteSpace(turn.AgentFlagState?.HandoffIntent)
            ? turn.Text
            : turn.AgentFlagState!.HandoffIntent!;
        sb.AppendLine(RedactAndTruncate(request, HandoffTextLimit));
        sb.AppendLine();
        sb.AppendLine("## Latest Result");
        // The result is masked once and reused, so Latest Result and the resume prompt carry the
        // same text.
        var latestResult = RedactAndTruncate(latestAssistantText, HandoffTextLimit);
        sb.AppendLine(latestResult);
        sb.AppendLine();
        sb.AppendLine("## Resume Prompt");
        sb.AppendLine("Continue this Dramenex Code session from the handoff below.");
        if (!string.IsNullOrWhiteSpace(turn.AgentFlagState?.ActiveGoal))
            sb.AppendLine($"Active goal: {RedactAndTruncate(turn.AgentFlagState.ActiveGoal!, HandoffTextLimit)}");
        sb.AppendLine($"Original request: {RedactAndTruncate(request, HandoffTextLimit)}");
        sb.AppendLine($"Latest result: {latestResult}");
        sb.AppendLine();
        sb.AppendLine("## Continuation Checklist");
        sb.AppendLine("- Re-read the active goal and current request before taking action.");
        sb.AppendLine("- Preserve the decisions and constraints from the latest result.");
        sb.AppendLine("- Verify the workspace state before editing or running commands.");
        sb.AppendLine("- Continue with the smallest concrete next step, or report the exact blocker.");
        return sb.ToString();
    }

    private static string RedactAndTruncate(string value, int maxChars)
    {
        var text = value ?? string.Empty;
        text = ApiKeyPattern.Replace(text, "[redacted-api-key]");
        text = BearerTokenPattern.Replace(text, "$1[redacted-token]");

        if (text.Length <= maxChars)
            return text;

        // Example: 4,010 masked characters with a 4000 limit keep the first 4000 and add
        // "[truncated 10 chars]" after a blank line. The count is taken after masking.
        return text[..maxChars].TrimEnd() + $"\n\n[truncated {text.Length - maxChars} chars]";
    }

    private static string SafeFileToken(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var token = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        // A blank token, such as one from an empty id, is replaced by a 32-digit hexadecimal GUID.
        return string.IsNullOrWhiteSpace(token) ? Guid.NewGuid().ToString("N") : token;
    }
}
