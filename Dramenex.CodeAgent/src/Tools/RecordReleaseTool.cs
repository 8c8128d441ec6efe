/*
 * Records a reported release against the selected work item. It checks the grant and context ids,
 * parses the version, the optional metadata and an exact list of included work-item revisions,
 * then calls the context's release recorder. A full receipt is accepted only if it echoes the
 * grant's scope, carries positive revisions and non-blank ids, and lists one relation per included
 * item, in the same order and with the same revision. A partial-failure exception produces a
 * message naming the durable records its receipt shows, once that receipt also passes checks.
 * Other failures give a generic message, and cancellation of this call is rethrown. Each returned
 * failure message also sets the error sink.
 */
using System.Text.Json;
namespace Dramenex.CodeAgent.Tools;

public static class RecordReleaseTool
{
    public const string ToolName = "code_record_release";

    public static ToolDefinition Build()
    {
        JsonElement schema = JsonSchemas.Parse("""
        {
          "type": "object",
          "required": ["version", "includedWorkItems"],
          "properties": {
            "version": { "type": "string", "description": "Reported product version, for example 1.2.0." },
            "stream": { "type": "string" },
            "platform": { "type": "string" },
            "channel": { "type": "string" },
            "intendedScope": { "type": "string", "description": "Short release scope or notes." },
            "artifactReference": { "type": "string", "description": "Optional artifact or publication reference reported by the task." },
            "includedWorkItems": {
              "type": "array",
              "maxItems": 50,
              "items": {
                "type": "object",
                "required": ["workItemId", "expectedRevision"],
                "properties": {
                  "workItemId": { "type": "string" },
                  "expectedRevision": { "type": "integer", "minimum": 1 }
                },
                "additionalProperties": false
              }
            }
          },
          "additionalProperties": false
        }
        """);
        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Record a source-backed reported release from the selected release task, linking exact included work-item revisions. This records a report as pending verification; it does not publish or verify anything.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input => "Record release " + (JsonSchemas.GetString(input, "version") ?? "(version)"),
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        CodeAgentProjectIntelligenceExecutionGrant? grant = ctx.ProjectIntelligenceExecutionGrant;
        // The grant and context ids are checked before any input is parsed, so a call outside a
        // selected release task returns this error without validating its arguments.
        if (grant?.WorkItemId is null || string.IsNullOrWhiteSpace(ctx.AccountId)
            || string.IsNullOrWhiteSpace(ctx.SourceMessageId) || string.IsNullOrWhiteSpace(ctx.ToolCallId))
        {
            ctx.ErrorSink.IsError = true;
            return "Release capture is available only for a selected Project Intelligence release task; no release record was created.";
        }

        ProjectIntelligenceReleaseRecorder? recorder = ctx.RecordProjectIntelligenceReleaseAsync;
        if (recorder is null)
        {
            ctx.ErrorSink.IsError = true;
            return "Project Intelligence release capture is unavailable; no release record was created.";
        }

        string? version = JsonSchemas.GetString(input, "version")?.Trim();
        if (string.IsNullOrWhiteSpace(version)) { throw new ArgumentException("`version` is required."); }
        // From here on, argument problems throw ArgumentException rather than returning a message;
        // an empty array passes and yields an empty list.
        if (!input.TryGetProperty("includedWorkItems", out JsonElement includedElement) || includedElement.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException("`includedWorkItems` must be an array of exact work-item revisions.");
        }

        List<CodeAgentProjectIntelligenceReleaseIncludedWorkItem> included = [];
        foreach (JsonElement item in includedElement.EnumerateArray())
        {
            // A non-string workItemId counts as missing, and a string id is trimmed before use.
            string? workItemId = item.TryGetProperty("workItemId", out JsonElement workItemElement)
                && workItemElement.ValueKind == JsonValueKind.String ? workItemElement.GetString()?.Trim() : null;
            // TryGetInt64 returns false for a number with a fraction or beyond the long range,
            // such as 2.5. That case then throws the same way a revision of 0 or -1 does.
            if (string.IsNullOrWhiteSpace(workItemId) || !item.TryGetProperty("expectedRevision", out JsonElement revisionElement)
                || !revisionElement.TryGetInt64(out long expectedRevision) || expectedRevision < 1)
            {
                throw new ArgumentException("Each included work item requires a workItemId and positive expectedRevision.");
            }
            // The order of this list matters: the receipt check below compares relations to it
            // index by index.
            included.Add(new CodeAgentProjectIntelligenceReleaseIncludedWorkItem(workItemId, expectedRevision));
        }

        try
        {
            // Optional metadata fields are trimmed and passed as null when absent or empty.
            CodeAgentProjectIntelligenceReleaseReceipt result = await recorder(
                grant, ctx.AccountId, ctx.SourceMessageId, ctx.ToolCallId,
                version, Optional(input, "stream"), Optional(input, "platform"), Optional(input, "channel"),
                Optional(input, "intendedScope"), Optional(input, "artifactReference"), included, ctx.CancellationToken)
                .ConfigureAwait(false);
            // Example: included [A@3, B@5] is accepted only with relations [A@3, B@5] in that
            // order, each with a non-blank relation id and a relation revision of at least 1.
            // Relations [B@5, A@3], or A@4 in place of A@3, fail.
            bool valid = result.AccountId == ctx.AccountId && result.ProjectId == grant.ProjectId
                && result.SessionId == grant.SessionId && result.WorkspaceId == grant.WorkspaceId
                && result.WorkItemId == grant.WorkItemId && result.WorkItemRevision >= 1L
                && result.ReleaseRevision >= 1L && result.SourceRevision >= 1L && result.EvidenceRevision >= 1L
                && !string.IsNullOrWhiteSpace(result.ReleaseId) && !string.IsNullOrWhiteSpace(result.SourceId)
                && !string.IsNullOrWhiteSpace(result.EvidenceId) && result.Relations.Count == included.Count
                && result.Relations.Where((relation, index) => relation.WorkItemId != included[index].WorkItemId
                    || relation.WorkItemRevision != included[index].ExpectedRevision
                    || relation.RelationRevision < 1L || string.IsNullOrWhiteSpace(relation.RelationId)).Any() == false;
            if (!valid)
            {
                ctx.ErrorSink.IsError = true;
                return "Project Intelligence release capture returned a scope or revision mismatch; no canonical success is reported.";
            }

            // The success text states that the release is only reported and pending verification,
            // and counts the linked relations.
            return $"Recorded reported release {result.ReleaseId}@{result.ReleaseRevision} for version {version}; " +
                   $"source {result.SourceId}@{result.SourceRevision}; evidence {result.EvidenceId}@{result.EvidenceRevision}; " +
                   $"linked {result.Relations.Count} exact included work-item revision(s). The release is reported and pending verification. This recording operation does not publish or verify the release.";
        }
        catch (OperationCanceledException) when (ctx.CancellationToken.IsCancellationRequested)
        {
            // Cancellation is rethrown only when this call's own token requested it; any other
            // OperationCanceledException falls to the generic catch at the end.
            throw;
        }
        catch (CodeAgentProjectIntelligenceReleasePartialException ex)
        {
            // The error sink is set before the receipt is checked, so both the invalid-receipt and
            // partial-state messages are flagged as errors.
            ctx.ErrorSink.IsError = true;
            CodeAgentProjectIntelligenceReleasePartialReceipt partial = ex.Receipt;
            // Any id/revision pair in a partial receipt may be null. Each pair must be either
            // fully null or a non-blank id of at most 512 characters with a positive revision. A
            // null relation list counts as empty. The relations must have distinct work-item ids,
            // must not outnumber the items sent, and each must match one sent id and revision
            // exactly, in any order.
            bool partialValid = partial.AccountId == ctx.AccountId
                && partial.ProjectId == grant.ProjectId
                && partial.SessionId == grant.SessionId
                && partial.WorkspaceId == grant.WorkspaceId
                && (partial.WorkItemId is null || partial.WorkItemId == grant.WorkItemId)
                && ValidPartialPair(partial.WorkItemId, partial.WorkItemRevision)
                && ValidPartialPair(partial.ReleaseId, partial.ReleaseRevision)
                && ValidPartialPair(partial.SourceId, partial.SourceRevision)
                && ValidPartialPair(partial.EvidenceId, partial.EvidenceRevision)
                && (partial.Relations ?? Array.Empty<CodeAgentProjectIntelligenceReleaseRelationReceipt>()).Count <= included.Count
                && (partial.Relations ?? Array.Empty<CodeAgentProjectIntelligenceReleaseRelationReceipt>()).Select(relation => relation.WorkItemId).Distinct(StringComparer.Ordinal).Count()
                    == (partial.Relations ?? Array.Empty<CodeAgentProjectIntelligenceReleaseRelationReceipt>()).Count
                && !(partial.Relations ?? Array.Empty<CodeAgentProjectIntelligenceReleaseRelationReceipt>()).Any(relation =>
                    !included.Any(item => item.WorkItemId == relation.WorkItemId && item.ExpectedRevision == relation.WorkItemRevision)
                    || relation.RelationRevision < 1L
                    || string.IsNullOrWhiteSpace(relation.RelationId)
                    || relation.RelationId.Length > 512);
            if (!partialValid)
            {
                return "Release capture returned an invalid partial receipt. The capture outcome needs reconciliation; no release success is claimed.";
            }

            // Only pairs with a non-blank id and a positive revision are listed; the check above
            // already rules out half-filled pairs.
            List<string> durable = [];
            if (!string.IsNullOrWhiteSpace(partial.ReleaseId) && partial.ReleaseRevision is > 0L)
            { durable.Add($"release {partial.ReleaseId}@{partial.ReleaseRevision}"); }
            if (!string.IsNullOrWhiteSpace(partial.SourceId) && partial.SourceRevision is > 0L)
            { durable.Add($"source {partial.SourceId}@{partial.SourceRevision}"); }
            if (!string.IsNullOrWhiteSpace(partial.EvidenceId) && partial.EvidenceRevision is > 0L)
            { durable.Add($"evidence {partial.EvidenceId}@{partial.EvidenceRevision}"); }
            // Each relation adds one entry, so a receipt holding only a release and one relation
            // yields two entries joined by a semicolon.
            durable.AddRange((partial.Relations ?? Array.Empty<CodeAgentProjectIntelligenceReleaseRelationReceipt>())
                .Select(relation => $"included relation {relation.RelationId}@{relation.RelationRevision} for {relation.WorkItemId}@{relation.WorkItemRevision}"));
            // The exception's Code is shown so the stop reason can be matched during
            // reconciliation, alongside the listed records.
            return $"Release capture stopped ({ex.Code}) after recording partial durable state: {string.Join("; ", durable)}. " +
                   "This is not a confirmed release capture and does not imply publication or verification. Reconcile the same exact included work-item revisions; do not substitute newer revisions automatically.";
        }
        catch (Exception)
        {
            // Every other exception ends here, including recorder failures that are not the
            // partial type, and none of its details are exposed.
            ctx.ErrorSink.IsError = true;
            return "Project Intelligence release capture could not be confirmed. No publication or verification is implied; retry or reconcile the report.";
        }
    }

    private static string? Optional(JsonElement input, string name)
    {
        // Returns null for missing, empty or whitespace-only values, because trimming turns
        // whitespace into an empty string.
        string? value = JsonSchemas.GetString(input, name)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Example: (null, null) and ("rel-1", 2) pass; ("rel-1", null), (null, 2), ("", 1) and a
    /// 513-character id all fail.
    /// </summary>
    private static bool ValidPartialPair(string? id, long? revision)
        => (id is null && revision is null)
            || (!string.IsNullOrWhiteSpace(id) && id.Length <= 512 && revision is > 0L);
}
