namespace Dramenex.Code.Server;

/// <summary>
/// Minimal client reducer contract for at-least-once delivery: apply each domain event id once.
/// </summary>
internal sealed class DomainEventProjection
{
    private readonly Dictionary<string, DomainEventEnvelope> _byId =
        new(StringComparer.Ordinal);

    public int AppliedCount => _byId.Count;

    public bool Apply(DomainEventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // A redelivered id returns false and keeps the first copy. Ids are compared ordinally, so
        // case matters.
        return _byId.TryAdd(envelope.EventId, envelope);
    }
}
