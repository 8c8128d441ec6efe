/*
 * Exception types for registry registration failures, each deriving from InvalidOperationException
 * so a single catch of that base covers them all. Each puts the offending identifiers into its
 * message, and all but the retired-registration exception also keep one or more of them as
 * properties for callers to inspect.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Extensions.Abstractions.Registry;

/// <summary>
/// Only the contribution ID is kept as a property; the owning package ID appears solely in the
/// message.
/// </summary>
public sealed class ContributionCollisionException(string contributionId, string targetPackageId)
    : InvalidOperationException(
        $"Contribution '{contributionId}' is owned by package '{targetPackageId}'.")
{
    public string ContributionId { get; } = contributionId;
}

public sealed class ReservedImplementationIdException(string implementationId)
    : InvalidOperationException(
        $"Implementation ID '{implementationId}' is reserved for the register_extension compatibility bridge.")
{
    public string ImplementationId { get; } = implementationId;
}

public sealed class ReservedPackageIdException(string packageId)
    : InvalidOperationException($"Package ID '{packageId}' is reserved.")
{
    public string PackageId { get; } = packageId;
}

public sealed class TrustOriginMismatchException(string contributionId, string type)
    : InvalidOperationException(
        $"Contribution '{contributionId}' already has {type} trust callback registrations.")
{
    public string ContributionId { get; } = contributionId;
}

public sealed class RegistrationRetiredException : InvalidOperationException
{
    public RegistrationRetiredException()
        : base("The contribution registration was replaced, removed, or retired.") { }
}

/// <summary>
/// The message renders the handle as id#incarnation:generation, so contribution "a" at incarnation
/// 2, generation 5 reads "Handle a#2:5 is stale."
/// </summary>
public sealed class StaleRegistrationHandleException(
    string contributionId,
    long incarnation,
    long generation)
    : InvalidOperationException(
        $"Handle {contributionId}#{incarnation}:{generation} is stale.")
{
    public string ContributionId { get; } = contributionId;

    public long Incarnation { get; } = incarnation;

    public long Generation { get; } = generation;
}
