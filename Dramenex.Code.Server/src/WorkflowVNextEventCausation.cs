using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Follows the causation chain of a domain event through the account's events. An event emitted
/// by a vNext run names that run as its causation; the chain then continues at the event that
/// started the run (its cause's "eventId" or "causation.eventId"), and the first such run is
/// reported as the parent. The depth is the number of events in the chain; a next hop is
/// suppressed once the depth reaches the limit. A cycle or a missing row ends the walk.
/// </summary>
internal static class WorkflowVNextEventCausation
{
    public static async Task<WorkflowVNextEventCausationResolution> ResolveEventCausationAsync(
        CellDbContext context, string accountId, string? eventId, int depthLimit, CancellationToken cancellationToken = default)
    {
        var ancestors = new List<WorkflowVNextEventCausationAncestor>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? parentRunId = null, parentVersionId = null, parentInstanceId = null, correlationId = null;
        var current = eventId;
        while (!string.IsNullOrWhiteSpace(current) && seen.Add(current) && ancestors.Count <= depthLimit)
        {
            var row = await context.DomainEvents.AsNoTracking()
                .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == current, cancellationToken).ConfigureAwait(false);
            if (row is null)
            {
                var run = await context.WorkflowVNextRuns.AsNoTracking()
                    .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == current, cancellationToken).ConfigureAwait(false);
                if (run is null) break;
                if (parentRunId is null)
                {
                    parentRunId = run.Id;
                    parentVersionId = run.VersionId;
                    parentInstanceId = run.InstanceId;
                }
                current = CauseEventId(run.Cause);
                continue;
            }
            correlationId ??= row.CorrelationId;
            EventProvenance.TryParse(row.ProvenanceJson, out var provenance);
            ancestors.Add(new WorkflowVNextEventCausationAncestor(
                row.Id,
                row.Type,
                provenance?.ProducerPackageId ?? string.Empty,
                string.Equals(provenance?.ResourceKind, "workflow-version", StringComparison.Ordinal) ? provenance!.ResourceId ?? string.Empty : string.Empty));
            current = row.CausationId;
        }
        var depth = ancestors.Count;
        var suppress = depth >= Math.Max(1, depthLimit);
        return new WorkflowVNextEventCausationResolution(
            new WorkflowVNextEventCausationDecision(suppress, suppress ? "causation_depth" : "allowed", depth),
            ancestors,
            parentRunId,
            parentVersionId,
            parentInstanceId,
            correlationId);
    }

    public static async Task<bool> ShouldSuppressAsync(
        CellDbContext context, DomainEventEnvelope envelope, int depthLimit, CancellationToken cancellationToken = default)
        => (await ResolveEventCausationAsync(context, envelope.AccountId, envelope.EventId, depthLimit, cancellationToken).ConfigureAwait(false)).Decision.Suppress;

    private static string? CauseEventId(string? cause)
    {
        if (string.IsNullOrWhiteSpace(cause) || !cause.TrimStart().StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(cause);
            var root = document.RootElement;
            if (root.TryGetProperty("eventId", out var id) && id.ValueKind == JsonValueKind.String) return id.GetString();
            return root.TryGetProperty("causation", out var causation) && causation.ValueKind == JsonValueKind.Object
                && causation.TryGetProperty("eventId", out var nested) && nested.ValueKind == JsonValueKind.String
                ? nested.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
