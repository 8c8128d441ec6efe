using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Extensions.Broker;

/// <summary>Broker-owned scoped event-subscription grant. Event types live here — never in the SDK.</summary>
public sealed record ExtensionSubscriptionGrant(string AccountId, string ContributionId, string EventType,
    IReadOnlyList<int> SchemaVersions, int CausationDepthLimit = 8, string ComponentId = "",
    string ExportIdentity = "handler", string? PublisherPackageId = null, IReadOnlyList<string>? PublisherKinds = null,
    string? ApplicationId = null)
{
    /// <summary>Deterministic minimum supported schema version.</summary>
    public int SchemaVersion => SchemaVersionSet.Min(SchemaVersions);
}

/// <summary>Broker-owned one-file filesystem handle. It is scoped to a protected file; never a
/// directory listing or an ambient extension-home capability.</summary>
public sealed record ExtensionFilesystemHandle(
    string Handle,
    string ExtensionId,
    string AccountId,
    string Root,
    string? ApplicationId = null,
    string? PrincipalId = null,
    string? Digest = null,
    string? ContributionId = null,
    string? ResourceGrantId = null,
    long? ExpiresAt = null);

/// <summary>Broker-owned watch handle for one direct child of a protected extension root.
/// ExtensionId deliberately keeps the contract-compatible wire name while host policy binds it
/// to the owning publisher package, not to the user-selected alias.</summary>
public sealed record ExtensionFilesystemWatch(
    string WatchId,
    string Handle,
    string ExtensionId,
    string AccountId,
    string Root,
    bool Recursive,
    string? ApplicationId = null,
    string? PrincipalId = null,
    string? Digest = null,
    string? ContributionId = null,
    string? ResourceGrantId = null,
    long? ExpiresAt = null,
    /// <summary>
    /// Exact concrete roots hidden behind a Source() family grant's symlinks. Each path is
    /// still authorized and revalidated before events are emitted.
    /// </summary>
    IReadOnlyList<string>? AuthorizedRoots = null);
