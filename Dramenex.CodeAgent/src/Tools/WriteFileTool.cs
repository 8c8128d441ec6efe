/*
 * Writes a model-supplied string to a file only after the user approves a before/after diff, then
 * reports the line count and an optional artifact note. Build pairs a JSON schema that requires
 * path and content with ExecuteAsync. ExecuteAsync resolves the path through WorkingDirectoryGuard
 * and reads any existing text as the diff's before side. It then waits on the session for a
 * permission answer, and only after that creates parent directories and writes UTF-8 bytes. The
 * SHA-256 and length of exactly those bytes go to the artifact recorder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_write_file</c>: writes a file with the supplied content.
/// Always requires a permission round-trip whose <see cref="PermissionRequest.Diff"/> shows the original (or empty
/// if the file did not exist) against the new content so the user sees exactly what will change.
/// </summary>
public static class WriteFileTool
{
    public static ToolDefinition Build()
    {
        JsonElement schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["path", "content"],
              "properties": {
                "path":    { "type": "string" },
                "content": { "type": "string" }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_write_file",
            Description = "Create or overwrite a file with new content. Always requires user permission.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "write",
            Execute = ExecuteAsync,
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        string path = JsonSchemas.GetString(input, "path") ?? throw new ArgumentException("`path` is required");
        string content = JsonSchemas.GetString(input, "content") ?? throw new ArgumentException("`content` is required");

        // Leaving the working directory is allowed only when the permission mode permits it,
        // passed to Resolve as its third argument.
        string resolved = WorkingDirectoryGuard.Resolve(
            ctx.WorkingDirectory,
            path,
            WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));

        // Read before anything is written because it feeds both the diff and the CRLF check below;
        // a missing file gives empty text, so both treat it as a new file.
        string before = File.Exists(resolved)
            ? await File.ReadAllTextAsync(resolved, ctx.CancellationToken).ConfigureAwait(false)
            : string.Empty;

        PermissionRequest request = new()
        {
            Id = $"code:write_file:{resolved}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ToolName = "code_write_file",
            Description = $"Write {path}",
            Input = JsonSchemas.ToDictionary(input),
            Diff = new PermissionDiff(Before: before, After: content),
            AgentId = ctx.AgentId,
            TurnId = ctx.TurnId,
            IsOrchestrated = ctx.IsOrchestrated,
        };

        PermissionAnswer answer = await ctx.Session.WaitPermissionAsync(request, ctx.CancellationToken).ConfigureAwait(false);
        // Every other decision falls through to the write; Deny and Abort throw, quoting the
        // answer's reason when one is given.
        if (answer.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            throw new InvalidOperationException($"write_file denied{(answer.Reason is null ? " by user" : ": " + answer.Reason)}");
        }

        string? dir = Path.GetDirectoryName(resolved);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // preserve the existing file's CRLF line endings when the model emits
        // LF-only content. New files keep the model's content.
        string writeBody = content;
        // Example: before "a\r\nb" and content "a\nc" give "a\r\nc". Content that already holds
        // any CRLF is written unchanged.
        if (before.Contains("\r\n", StringComparison.Ordinal) && !content.Contains("\r\n", StringComparison.Ordinal))
        {
            writeBody = content.Replace("\n", "\r\n");
        }

        byte[] utf8 = Encoding.UTF8.GetBytes(writeBody);
        await File.WriteAllBytesAsync(resolved, utf8, ctx.CancellationToken).ConfigureAwait(false);

        // Counts newline characters plus one, so "a\nb" and "a\n" both give 2 and empty content
        // gives 1.
        int lines = writeBody.AsSpan().Count('\n') + 1;
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(utf8));
        string? artifactLine = await ProjectIntelligenceMarkdownArtifactReporting.RecordAfterWriteAsync(
            ctx,
            resolved,
            sha256,
            utf8.Length,
            DateTimeOffset.UtcNow).ConfigureAwait(false);
        // The artifact line is appended on its own line only when the recorder returns one.
        return $"wrote {resolved} ({lines} lines){(artifactLine is null ? string.Empty : "\n" + artifactLine)}";
    }
}
