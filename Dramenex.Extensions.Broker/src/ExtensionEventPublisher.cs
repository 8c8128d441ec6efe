using System.Text.Json;

namespace Dramenex.Extensions.Broker;

/// <summary>Event publish intent with its subject, correlation, causation and producer attribution.</summary>
public sealed record ExtensionPublishCall(string AccountId, string ExtensionId, string Digest, string Type, int SchemaVersion, string SubjectKind, string SubjectId, string DataJson, string CorrelationId, string CausationId, int CausationDepth = 0, string? ProducerKind = null, string? ProducerId = null, string? ExecutorApplicationId = null, string? SourcePackageId = null, string? SourceGrantId = null, string? ResourceKind = null, string? ResourceId = null, int CausationDepthLimit = 8);
/// <summary>Submission decision returned to the trusted runner.</summary>
public sealed record ExtensionPublishResult(bool Allow, string Code, string? EventId = null, long Cursor = 0);

/// <summary>Records calls and returns deterministic decisions without granting external effects.</summary>
public sealed class RecordingExtensionEventPublisher : IExtensionEventPublisher
{
    /// <summary>
    /// Guards _calls so concurrent Publish calls and Calls snapshots never see the list mid-update;
    /// Calls copies under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Grows by one entry per Publish and is never cleared; every result is the same acceptance,
    /// with event id evt_recorded and cursor 1.
    /// </summary>
    private readonly List<ExtensionPublishCall> _calls = new();
    /// <summary>Copy of all accepted calls.</summary>
    public IReadOnlyList<ExtensionPublishCall> Calls { get { lock (_gate) return [.. _calls]; } }
    /// <summary>Records a publish intent and returns a deterministic acceptance.</summary>
    public ExtensionPublishResult Publish(ExtensionPublishCall call) { ArgumentNullException.ThrowIfNull(call); lock (_gate) _calls.Add(call); return new(true, "allow", "evt_recorded", 1); }
}
