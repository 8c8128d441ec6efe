/*
 * Emits a custom workflow domain event from an "emit-event" node, guarded by checks on the node,
 * the run's lease and the pinned version. ExecuteAsync validates the node definition, loads the
 * run, instance and published version for the account, and confirms that the node appears
 * unchanged in the version's stored graph. It then builds the payload, checks its size, secrets,
 * optional schema and the per-account rate, and appends it through the event store with a key
 * derived from run and node. The stored event is returned as a JSON object.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextEventNodeExecutor : IWorkflowVNextEventNodeExecutor
{
    /// <summary>
    /// Compared against the UTF-8 byte count of the serialized payload, so a missing payload still
    /// counts the four bytes of "null".
    /// </summary>
    private const int MaxPayloadBytes = 64000;
    /// <summary>
    /// Counts every "workflow.custom." event for the account in the trailing 60-second window, not
    /// just this workflow's events.
    /// </summary>
    private const int MaxEventsPerMinute = 32;
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly DomainEventStore events;

    public WorkflowVNextEventNodeExecutor(IDbContextFactory<CellDbContext> contextFactory, DomainEventStore events)
    {
        this.contextFactory = contextFactory;
        this.events = events;
    }

    public async Task<JsonNode> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        var nodeId = WorkflowVNextAgents.StringProp(invocation.Node, "id");
        var eventType = WorkflowVNextAgents.StringProp(invocation.Node, "eventType");
        // An absent schemaVersion defaults to 1, while a present value that is not an Int32 number
        // becomes 0 and is rejected by the check below.
        var schemaVersion = invocation.Node.TryGetProperty("schemaVersion", out var sv) ? (sv.ValueKind == JsonValueKind.Number && sv.TryGetInt32(out var n) ? n : 0) : 1;
        if (nodeId != invocation.NodeId || WorkflowVNextAgents.StringProp(invocation.Node, "kind") != "emit-event" || eventType is null || !WorkflowVNextEventSourceCatalog.IsWorkflowEventType(eventType) || schemaVersion < 1)
            throw new InvalidOperationException("event_node_invalid");

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Each lookup is scoped to the account, and the version is fetched only when the run
        // exists.
        var run = await context.WorkflowVNextRuns.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId && row.Id == invocation.RunId, cancellationToken).ConfigureAwait(false);
        var instance = run is null ? null : await context.WorkflowVNextInstances.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId && row.Id == run.InstanceId, cancellationToken).ConfigureAwait(false);
        var version = run is null ? null : await context.WorkflowVNextPublishedVersions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId && row.Id == invocation.VersionId, cancellationToken).ConfigureAwait(false);
        // Any mismatch here means the caller no longer holds a live, owned run on an immutable
        // version, so it throws lease-lost rather than an invalid-node error.
        if (run is null || instance is null || version is null || run.VersionId != invocation.VersionId ||
            run.State != "running" || run.ExecutionOwner != invocation.ExecutionOwner ||
            run.ExecutionLeaseExpiresAt <= now || !version.Immutable || instance.VersionId != version.Id)
        {
            throw new WorkflowVNextExecutionLeaseLostException();
        }

        var graphJson = version.GraphJson;
        using (var pinnedGraph = JsonDocument.Parse(graphJson))
        {
            // The invocation's node must equal the node with the same id in the pinned graph, so
            // an edited node definition cannot emit.
            if (!FindPublishedNode(pinnedGraph.RootElement, invocation.Node))
                throw new InvalidOperationException("event_node_not_in_pinned_version");
        }
        // A literal payload on the node takes precedence; otherwise the invocation input is
        // deep-cloned, and if both are absent the payload is JSON null.
        var payload = invocation.Node.TryGetProperty("payload", out var payloadElement)
            ? JsonNode.Parse(payloadElement.GetRawText())
            : invocation.Input?.DeepClone();
        var payloadJson = payload?.ToJsonString() ?? "null";
        if (Encoding.UTF8.GetByteCount(payloadJson) > MaxPayloadBytes)
            throw new InvalidOperationException("event_payload_too_large");
        if (WorkflowVNextLogs.ContainsSecret(payloadJson))
            throw new InvalidOperationException("event_payload_sensitive_value");
        if (invocation.Node.TryGetProperty("payloadSchema", out var schema) && schema.ValueKind == JsonValueKind.Object)
            ValidatePayloadSchema(payload, schema);
        // For example, with now = 1,000,000 the cutoff is 940,000, and 32 matching events at or
        // after it reject this emission.
        var cutoff = now - 60000;
        var rate = await context.DomainEvents.AsNoTracking().CountAsync(row =>
            row.AccountId == invocation.AccountId && row.Type.StartsWith("workflow.custom.") && row.OccurredAt >= cutoff, cancellationToken).ConfigureAwait(false);
        if (rate >= MaxEventsPerMinute) throw new InvalidOperationException("event_rate_limited");
        using var eventPayload = JsonDocument.Parse(payloadJson);
        // Falls back to the run id when the cause has no readable correlationId.
        var correlationId = ReadCorrelationId(run.Cause) ?? run.Id;
        var provenance = EventProvenance.FromPrincipal(new EventPrincipal("workflow", "workflow:" + version.Id), "app.dramenex-workflow-designer", null, null, "workflow-version", version.Id);
        // The same run and node always yield the same key, so repeated executions of one node in
        // one run share it.
        var idempotencyKey = IdempotencyKey(run.Id, nodeId);
        var appended = await events.AppendAsync(new DomainEventWrite(
            invocation.AccountId,
            eventType,
            new DomainEventSubject("workflow-version", version.Id),
            "workflow:" + version.Id,
            eventPayload.RootElement.Clone(),
            schemaVersion,
            correlationId,
            run.Id,
            null,
            provenance.ToJson(),
            idempotencyKey), cancellationToken).ConfigureAwait(false);
        // The result reflects what the store returned, not the locally built payload.
        return new JsonObject
        {
            ["eventId"] = appended.EventId,
            ["cursor"] = appended.Cursor,
            ["type"] = appended.Type,
            ["schemaVersion"] = appended.SchemaVersion,
            ["payload"] = JsonNode.Parse(appended.Data.GetRawText()),
        };
    }

    /// <summary>
    /// Only the first node whose id matches is compared; a missing "nodes" array, no matching id or
    /// a parse failure all return false.
    /// </summary>
    private static bool FindPublishedNode(JsonElement graph, JsonElement invocationNode)
    {
        if (graph.ValueKind != JsonValueKind.Object || !graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            return false;
        var id = WorkflowVNextAgents.StringProp(invocationNode, "id");
        foreach (var candidate in nodes.EnumerateArray())
        {
            if (WorkflowVNextAgents.StringProp(candidate, "id") != id) continue;
            try
            {
                var candidateNode = JsonNode.Parse(candidate.GetRawText())!;
                var invocation = JsonNode.Parse(invocationNode.GetRawText())!;
                // Comparison is structural over the parsed JSON, not over raw text.
                return JsonNode.DeepEquals(candidateNode, invocation);
            }
            catch (JsonException)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Wraps the node's schema in a business-validation model so the shared input validator can
    /// check the payload; a null result from it counts as a mismatch.
    /// </summary>
    private static void ValidatePayloadSchema(JsonNode? payload, JsonElement schema)
    {
        const string wrapperJson = """
        {"kind":"business-validation","validation":{"kind":"schema","schema":{}}}
        """;
        using var wrapper = JsonDocument.Parse(wrapperJson);
        var modelNode = JsonNode.Parse(wrapper.RootElement.GetRawText())!.AsObject();
        // The empty placeholder schema is replaced with the node's schema before the model is
        // serialized again.
        modelNode["validation"]!["schema"] = JsonNode.Parse(schema.GetRawText());
        using var model = JsonDocument.Parse(modelNode.ToJsonString());
        using var value = JsonDocument.Parse(payload?.ToJsonString() ?? "null");
        if (WorkflowVNextInputs.ExecuteBusinessValidation(model.RootElement, value.RootElement) is null)
            throw new InvalidOperationException("event_payload_schema_mismatch");
    }

    private static string? ReadCorrelationId(string cause)
    {
        // Only text that starts with '{' after leading whitespace is parsed; anything else,
        // including empty text, gives no correlation id.
        if (string.IsNullOrWhiteSpace(cause) || !cause.TrimStart().StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(cause);
            return WorkflowVNextAgents.StringProp(document.RootElement, "correlationId");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string IdempotencyKey(string runId, string nodeId)
    {
        // The fixed prefix and '|' separators keep these keys apart from other hashes built over
        // the same run and node ids.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("workflow-vnext-emit-event|" + runId + "|" + nodeId));
        // SHA-256 gives 32 bytes, so the key is always 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
