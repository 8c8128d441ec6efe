/*
 * Immutable record describing one registered contribution: its identity, package and trust
 * metadata, scope and health, and the Factory that builds a T from an execution context.
 */
using System.Diagnostics.CodeAnalysis;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Abstractions.Registry;

public sealed record RegistryEntry<T>(
    string ContributionId,
    string ImplementationId,
    string PackageId,
    string PackageVersion,
    string Digest,
    string ProductVersion,
    ContributionOrigin Origin,
    string TrustSubject,
    string ContractVersion,
    FactoryScope Scope,
    HealthStatus Health,
    Func<ExtensionExecutionContext, T> Factory);
