/*
 * Immutable record pairing a package id and digest with its granted capabilities and optional
 * subscriptions.
 */
using Dramenex.Contracts;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Subscriptions defaults to null, not an empty list.
/// </summary>
public sealed record AuthoritativePackageSubject(
    string PackageId,
    string Digest,
    IReadOnlyList<string> GrantedCapabilities,
    bool Temporary = false,
    string SourceKind = "",
    IReadOnlyList<ExtensionSubscriptionGrant>? Subscriptions = null);
