/*
 * Validates the title and summary, then takes one of three paths: a canonical write through the
 * context's decision recorder when the grant names a work item, a refusal in triage sessions, or
 * an append to the session's memory pack. A grant without a work item takes the non-grant paths.
 * Canonical success is reported only after the recorder's receipt matches the grant's scope and
 * carries positive revisions and non-blank ids. Missing arguments throw, and every other outcome,
 * including recorder failures, comes back as a message string.
 */
using System.Text.Json;
namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Registers <c>code_record_decision</c>. With a bound Project Intelligence grant the
/// decision is recorded against the selected task; otherwise it is appended as a
/// workspace-local decision note, which is not canonical Knowledge.
/// </summary>
public static class RecordDecisionTool
{
    public static ToolDefinition Build()
    {
        JsonElement schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["title", "summary"],
              "properties": {
                "title":   { "type": "string", "description": "Short one-line decision title." },
                "summary": { "type": "string", "description": "Markdown body with context and rationale." }
              }
            }
            """);
        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Record a proposed Project Intelligence decision against the current selected task when a bound PI grant is present. Outside bound PI work, append a workspace-local decision note; that local note is not canonical Knowledge.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input => "Record decision: " + Trim(JsonSchemas.GetString(input, "title")),
            Execute = ExecuteAsync
        };
    }

    public const string ToolName = "code_record_decision";

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // Only a null from GetString throws; a whitespace-only title trims to an empty string and
        // is accepted. The summary below follows the same rule.
        string? titleValue = JsonSchemas.GetString(input, "title")?.Trim();
        if (titleValue is null) { throw new ArgumentException("`title` is required."); }
        string title = titleValue;
        string? summaryValue = JsonSchemas.GetString(input, "summary")?.Trim();
        if (summaryValue is null) { throw new ArgumentException("`summary` is required."); }
        string summary = summaryValue;

        // Production PI work must never fall through to workspace session memory: that
        // local note remains advisory and is not the canonical Knowledge write surface.
        CodeAgentProjectIntelligenceExecutionGrant? grant = ctx.ProjectIntelligenceExecutionGrant;
        // A grant whose WorkItemId is null is handled like no grant and continues to the triage
        // check and the local-note path.
        if (grant is not null && grant.WorkItemId is not null)
        {
            ProjectIntelligenceDecisionRecorder? recorder = ctx.RecordProjectIntelligenceDecisionAsync;
            // The recorder needs the account, source message and tool-call ids. If any is blank,
            // the method stops here rather than writing a local note, because a bound work item is
            // present.
            if (recorder is null
                || string.IsNullOrWhiteSpace(ctx.AccountId)
                || string.IsNullOrWhiteSpace(ctx.SourceMessageId)
                || string.IsNullOrWhiteSpace(ctx.ToolCallId))
            {
                return "Project Intelligence decision capture is unavailable: no canonical decision was confirmed, and the local-only fallback was not used.";
            }

            try
            {
                CodeAgentProjectIntelligenceDecisionReceipt result = await recorder(
                    grant, ctx.AccountId, ctx.SourceMessageId, ctx.ToolCallId, title, summary, ctx.CancellationToken)
                    .ConfigureAwait(false);
                // The receipt must echo the caller's account and each scope id of the grant, every
                // revision must be at least 1, and the decision, source and evidence ids must be
                // non-blank; any mismatch withholds the success message.
                bool validReceipt = result.AccountId == ctx.AccountId
                    && result.ProjectId == grant.ProjectId
                    && result.SessionId == grant.SessionId
                    && result.WorkspaceId == grant.WorkspaceId
                    && result.WorkItemId == grant.WorkItemId
                    && result.DecisionRevision >= 1L
                    && result.SourceRevision >= 1L
                    && result.EvidenceRevision >= 1L
                    && result.WorkItemRevision is >= 1L
                    && !string.IsNullOrWhiteSpace(result.DecisionId)
                    && !string.IsNullOrWhiteSpace(result.SourceId)
                    && !string.IsNullOrWhiteSpace(result.EvidenceId);
                if (!validReceipt)
                {
                    return "Project Intelligence decision capture returned an invalid scope receipt; no canonical success is reported.";
                }

                // The reported ids and revisions are taken from the validated receipt, each
                // written as id@revision for the decision, source, evidence and linked task.
                return $"Recorded proposed Project Intelligence decision {result.DecisionId}@{result.DecisionRevision}; " +
                       $"source {result.SourceId}@{result.SourceRevision}; evidence {result.EvidenceId}@{result.EvidenceRevision}; " +
                       $"linked task {result.WorkItemId}@{result.WorkItemRevision}. It remains pending review.";
            }
            catch (Exception)
            {
                // Any exception thrown by the recorder ends here as an unconfirmed result instead
                // of propagating to the caller.
                return "Project Intelligence decision capture could not be confirmed. The note was not treated as a canonical decision; retry or reconcile it.";
            }
        }

        // Triage sessions are recognised by an exact ordinal match of SessionPurpose and never
        // receive a local note.
        if (string.Equals(ctx.SessionPurpose, "project-triage", StringComparison.Ordinal))
        {
            return "Use project_intelligence_record_decision in triage; this workspace-local tool does not write canonical triage decisions.";
        }

        if (ctx.MemoryPack is null)
        {
            return "No workspace memory pack on this session; decision not persisted.";
        }

        // Example: the title Use SQLite with the summary Chosen for tests becomes a level-3
        // Markdown heading, a blank line, then the summary.
        string formatted = $"### {title}{Environment.NewLine}{Environment.NewLine}{summary}";
        // The total returned by AppendDecisionAsync is what the message reports as the byte size
        // of decisions.md.
        long total = await ctx.MemoryPack.AppendDecisionAsync(formatted, ctx.CancellationToken).ConfigureAwait(false);
        return
            $"Appended workspace-local decision note '{title}' to decisions.md ({total} bytes total). " +
            "It is not a canonical Project Intelligence Knowledge record.";
    }

    /// <summary>
    /// Caps the display title at 60 characters: a 75-character title becomes its first 60
    /// characters plus ..., 63 in all, and a null or blank title gives (untitled).
    /// </summary>
    private static string Trim(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "(untitled)" :
        value.Length <= 60 ? value : value[..60] + "...";
}
