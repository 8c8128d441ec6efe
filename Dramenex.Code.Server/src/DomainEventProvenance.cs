/*
 * Works out who produced a domain event. When the envelope's provenance JSON parses to a non-null
 * value, that value wins; otherwise both methods fall back to the envelope's plain Producer
 * string, either parsed as a principal or wrapped as legacy provenance.
 */
using Dramenex.Extensions.Abstractions.Events;

namespace Dramenex.Code.Server;

internal static class DomainEventProvenance
{
    public static EventPrincipal ResolveProducer(DomainEventEnvelope envelope)
    {
        if (EventProvenance.TryParse(envelope.ProvenanceJson, out EventProvenance? provenance) && provenance is not null)
        {
            return provenance.Producer;
        }
        return EventPrincipals.ParseProducer(envelope.Producer);
    }

    public static EventProvenance Resolve(DomainEventEnvelope envelope)
    {
        if (EventProvenance.TryParse(envelope.ProvenanceJson, out EventProvenance? provenance) && provenance is not null)
        {
            return provenance;
        }
        return EventProvenance.FromLegacyProducer(envelope.Producer);
    }
}
