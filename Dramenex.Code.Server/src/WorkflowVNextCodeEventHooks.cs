using Dramenex.Extensions.Abstractions.Events;

namespace Dramenex.Code.Server;

/// <summary>
/// The Dramenex Code domain events that workflows may subscribe to (the "code" sources of
/// WorkflowVNextEventSourceCatalog): subject, payload and provenance as the catalog checks them.
/// </summary>
internal static class WorkflowVNextCodeEventHooks
{
    private const string CodeSourceId = "app.dramenex-code";

    public static DomainEventWrite ExecutionUpdated(string accountId, string executionId, string state, long occurredAt) =>
        new(accountId, "execution.updated", new DomainEventSubject("execution", executionId), CodeSourceId,
            new { executionId, state, occurredAt }, 1, OccurredAt: occurredAt,
            ProvenanceJson: new EventProvenance("application", CodeSourceId, ExecutorApplicationId: CodeSourceId, ResourceKind: "execution", ResourceId: executionId).ToJson());
}
