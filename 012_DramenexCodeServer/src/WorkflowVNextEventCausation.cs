using Dramenex.Cell.Db;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Walks an event's causation chain within one account, from the given event up to its root, and
/// decides whether the chain is too deep or loops.
/// </summary>
internal static class WorkflowVNextEventCausation
{
    /// <summary>
    /// The given event is the first ancestor. Depth is the number of causation links above it, so
    /// a root event has depth 0; a depth at or over the limit, or a chain that returns to an event
    /// already seen, is suppressed. An unknown event id gives an empty, allowed resolution.
    /// </summary>
    public static async Task<WorkflowVNextEventCausationResolution> ResolveEventCausationAsync(
        CellDbContext context, string accountId, string eventId, int depthLimit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var limit = Math.Max(1, depthLimit);
        var ancestors = new List<WorkflowVNextEventCausationAncestor>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? correlationId = null;
        var currentId = eventId;
        while (!string.IsNullOrWhiteSpace(currentId))
        {
            if (!seen.Add(currentId))
                return new(new(true, "causation_loop", ancestors.Count - 1), ancestors, CorrelationId: correlationId);
            var row = await context.DomainEvents.AsNoTracking()
                .Where(item => item.AccountId == accountId && item.Id == currentId)
                .Select(item => new { item.Id, item.Type, item.Producer, item.ProvenanceJson, item.CorrelationId, item.CausationId })
                .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (row is null) break;
            if (ancestors.Count == 0) correlationId = row.CorrelationId;
            var producer = EventProvenance.TryParse(row.ProvenanceJson, out var provenance) && provenance is not null
                ? provenance.Producer
                : EventPrincipals.ParseProducer(row.Producer);
            var packageId = string.Equals(producer.Kind, "extension", StringComparison.Ordinal) ? producer.PackageId ?? "" : "";
            var workflowId = string.Equals(producer.Kind, "workflow", StringComparison.Ordinal) && producer.Id.StartsWith("workflow:", StringComparison.Ordinal)
                ? producer.Id["workflow:".Length..] : "";
            ancestors.Add(new(row.Id, row.Type, packageId, workflowId));
            // One link past the limit is enough to decide; the rest of the chain is not read.
            if (ancestors.Count - 1 >= limit)
                return new(new(true, "causation_depth", ancestors.Count - 1), ancestors, CorrelationId: correlationId);
            currentId = row.CausationId;
        }
        return new(new(false, "allow", Math.Max(0, ancestors.Count - 1)), ancestors, CorrelationId: correlationId);
    }

    public static async Task<bool> ShouldSuppressAsync(CellDbContext context, DomainEventEnvelope envelope, int depthLimit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var resolution = await ResolveEventCausationAsync(context, envelope.AccountId, envelope.EventId, depthLimit, cancellationToken).ConfigureAwait(false);
        return resolution.Decision.Suppress;
    }
}
