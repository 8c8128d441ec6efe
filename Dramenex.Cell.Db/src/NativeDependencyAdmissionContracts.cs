/*
 * Result records for native dependency admission and install attempts, each pairing an outcome
 * with a code and message and deriving a success flag from a single outcome value.
 */
using Dramenex.ServiceCatalog;

namespace Dramenex.Cell.Db;

public sealed record NativeDependencyActiveAdmissionResult(
    NativeDependencyActiveAdmissionOutcome Outcome,
    string Code,
    string Message,
    string? GenerationId = null,
    string? GraphDigest = null,
    int? ActivationRevision = null,
    IReadOnlyList<NativeDependencyGraphNode>? Nodes = null)
{
    public bool Admitted => Outcome == NativeDependencyActiveAdmissionOutcome.Admitted;
}

public sealed record NativeDependencyInstallResult(
    NativeDependencyInstallOutcome Outcome,
    string? GenerationId,
    string? GraphDigest,
    string Code,
    string Message)
{
    /// <summary>
    /// Only the Promoted outcome counts as installed; every other outcome leaves this false.
    /// </summary>
    public bool Installed => Outcome == NativeDependencyInstallOutcome.Promoted;
}
