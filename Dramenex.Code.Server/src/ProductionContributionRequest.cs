/*
 * An immutable record carrying package, capability and contribution identifiers with an event
 * envelope and binding. Component and export identity default to "handler", and placement and
 * resource handles default to null.
 */
using Dramenex.Extensions.Abstractions.Events;

namespace Dramenex.Code.Server;

internal sealed record ProductionContributionRequest(
    string HostInstanceId,
    string PackageId,
    string PackageDigest,
    string Capability,
    string ContributionId,
    ExtensionEventEnvelope Envelope,
    ExtensionEventComponentBinding Binding,
    string ComponentId = "handler",
    string ExportIdentity = "handler",
    string? Placement = null,
    IReadOnlyDictionary<string, string>? ResourceHandles = null);
