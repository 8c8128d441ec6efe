using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_remember(note)</c> — lets the model deliberately save a durable learning to
/// long-term memory mid-task (a convention, a non-obvious gotcha, where key code lives).
/// The note is scrubbed of secrets and written immediately via the
/// <see cref="SemanticMemoryClient"/>.
/// </summary>
public static class CodeRememberTool
{
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            /*lang=json,strict*/
            """
            {
              "type": "object",
              "required": ["note"],
              "properties": {
                "note": {
                  "type": "string",
                  "description": "One durable, reusable fact worth remembering across sessions - a convention, a non-obvious gotcha, where key code lives, a decision and its rationale, or a fix that worked. Write it SELF-CONTAINED (name the repo/file/symbol) so it still makes sense later out of context."
                }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_remember",
            Description = "Save a durable learning to long-term memory. Use it when you discover a project convention, a non-obvious gotcha, where important code lives, a decision and why, or a fix that worked. Keep each note self-contained.",
            ParametersSchema = schema,
            // Saving a memory writes nothing to the workspace.
            ReadOnly = true,
            Effect = ToolEffectKind.KnowledgeWrite,
            // No transcript card, so the chat UI is not flooded.
            Silent = true,
            TitleFactory = _ => "Remember",
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // The mode check ignores case. Failures here are reported as a returned message with the
        // error flag set, not as an exception.
        if (string.Equals(ctx.PermissionMode, "readOnly", StringComparison.OrdinalIgnoreCase))
        {
            ctx.ErrorSink.IsError = true;
            return "code_remember cannot write memory in a read-only session.";
        }

        // The note is trimmed first, so a whitespace-only note is rejected.
        var raw = JsonSchemas.GetString(input, "note")?.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            ctx.ErrorSink.IsError = true;
            return "code_remember needs a non-empty `note`.";
        }

        // The note is trimmed again after scrubbing. The workspace check still comes before
        // anything is sent.
        var sanitizedNote = MemorySecretFilter.Scrub(raw).Trim();
        if (string.IsNullOrWhiteSpace(ctx.WorkspaceId))
        {
            ctx.ErrorSink.IsError = true;
            return "A trusted workspace ID is required to save memory; no note was persisted.";
        }

        // Reuse the session's shared memory HTTP client rather than creating a fresh one
        // per tool call. Fall back to a private client if none is wired. Never dispose
        // the shared one.
        var http = ctx.SharedMemoryHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var semanticMemory = new SemanticMemoryClient(http, ctx.SharedMemoryServerUrl, ctx.SharedMemoryBearerToken, ctx.Memory, ctx.WorkspaceId, ctx.SessionId, NullLogger.Instance);
        var writes = await semanticMemory.WriteNoteAsync(sanitizedNote, ctx.WorkspaceId, ctx.CancellationToken).ConfigureAwait(false);
        // Any failed or unknown write sets the error flag, but the summary is still returned.
        if (writes.Any(result => !result.Success || result.Status is "failed" or "outcome_unknown"))
        {
            ctx.ErrorSink.IsError = true;
        }
        // The preview keeps 90 characters and adds "...". A 120-character note shows its first 90
        // characters.
        var preview = sanitizedNote.Length > 90 ? sanitizedNote[..90] + "..." : sanitizedNote;
        // Precedence runs as follows. No results means failed, and all indexed means indexed. Any
        // unsuccessful write with another status, or any outcome_unknown, means unknown. Failures
        // come next: all failed means failed, otherwise partial. All successful but not all
        // indexed means pending. For example, [indexed, success/queued] gives "accepted; indexing
        // pending".
        var headline = writes.Count == 0
            ? "Memory write failed"
            : writes.All(result => result.Success && result.Status == "indexed")
                ? "Memory indexed"
                : writes.Any(result => !result.Success && result.Status is not ("failed" or "outcome_unknown"))
                    ? "Memory write outcome unknown"
                    : writes.Any(result => result.Status == "outcome_unknown")
                        ? "Memory write outcome unknown"
                        : writes.Any(result => result.Status == "failed")
                            ? writes.All(result => result.Status == "failed") ? "Memory write failed" : "Memory write failed or partially failed"
                            : writes.All(result => result.Success) ? "Memory accepted; indexing pending" : "Memory write outcome unknown";
        // The whole reply is scrubbed again because the per-write messages are included as they
        // are.
        return MemorySecretFilter.Scrub(
            $"{headline} · {preview}\n{string.Join('\n', writes.Select(result => "- " + result.ToToolMessage()))}");
    }
}
