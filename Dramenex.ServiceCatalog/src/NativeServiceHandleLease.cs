/*
 * Declares an immutable record that ties a native service handle to its account, principal,
 * package, consumer, graph, machine and credential identifiers, along with its allowed operations,
 * request limits and expiry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Dramenex.Contracts;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Record equality compares AllowedOperations by list reference, not by its contents, so two leases
/// with equal operation lists are only equal if they share the same list instance.
/// </summary>
internal sealed record NativeServiceHandleLease(
    string Handle,
    string AccountId,
    string ApplicationId,
    string PrincipalKind,
    string PrincipalId,
    string PackageId,
    string ArtifactDigest,
    string ConsumerPackageId,
    string ConsumerPackageDigest,
    long ConsumerActivationRevision,
    string ConsumerContributionId,
    string GraphDigest,
    string GraphGenerationId,
    int GraphActivationRevision,
    string MachineId,
    string CredentialBindingId,
    IReadOnlyList<string> AllowedOperations,
    int MaxRequestBodyBytes,
    string PublisherId,
    TimeSpan RequestTimeout,
    DateTimeOffset ExpiresAt);
