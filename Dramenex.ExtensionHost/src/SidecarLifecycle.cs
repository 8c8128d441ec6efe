/*
 * Defines the records and exceptions that describe sidecar shutdown, retirement, recovery and
 * lifecycle history. Each failure or status pairs a package digest with the sidecar process
 * identities involved and a free-text detail.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ExtensionHost;

public sealed class SidecarShutdownFailedException : InvalidOperationException
{
    public const string Code = "sidecar-shutdown-failed";

    /// <summary>
    /// The message is the code, a colon, then the failures' digests joined by commas. For example,
    /// digests "a" and "b" give "sidecar-shutdown-failed:a,b", and an empty list gives
    /// "sidecar-shutdown-failed:".
    /// </summary>
    public SidecarShutdownFailedException(IReadOnlyList<SidecarShutdownFailure> failures)
        : base($"{Code}:{string.Join(',', failures.Select(failure => failure.PackageDigest))}")
        => Failures = failures;

    public IReadOnlyList<SidecarShutdownFailure> Failures { get; }
}

public sealed record SidecarShutdownFailure(
    string PackageDigest,
    IReadOnlyList<SidecarProcessIdentity> Processes,
    string Detail);

public sealed record SidecarShutdownReport(
    IReadOnlyList<string> Retired,
    IReadOnlyList<SidecarShutdownFailure> Failed)
{
    /// <summary>
    /// True only when the Failed list is empty; the Retired entries do not affect it.
    /// </summary>
    public bool Clean => Failed.Count == 0;
}

public sealed record SidecarRetirementStatus(
    string PackageDigest,
    SidecarLifecycleState State,
    IReadOnlyList<SidecarProcessIdentity> Processes,
    DateTimeOffset Since,
    string Detail,
    int RefusedAcquires);

public sealed class SidecarRetirementFailedException : InvalidOperationException
{
    public const string Code = "sidecar-retirement-failed";

    public SidecarRetirementFailedException(
        string packageDigest,
        IReadOnlyList<SidecarProcessIdentity> processes,
        string? detail = null,
        Exception? inner = null)
        : base($"{Code}:{packageDigest}", inner)
    {
        PackageDigest = packageDigest;
        Processes = processes;
        Detail = detail;
    }

    public string PackageDigest { get; }
    public IReadOnlyList<SidecarProcessIdentity> Processes { get; }
    public string? Detail { get; }
}

public sealed record SidecarRecoveryResult(
    SidecarRecoveryOutcome Outcome,
    string PackageDigest,
    IReadOnlyList<SidecarProcessIdentity> Confirmed,
    IReadOnlyList<SidecarProcessIdentity> Unresolved,
    string Detail)
{
    /// <summary>
    /// True only for the Recovered outcome; any other outcome gives false, even when Unresolved is
    /// empty.
    /// </summary>
    public bool Cleared => Outcome == SidecarRecoveryOutcome.Recovered;
}

/// <summary>
/// Actor and Detail are optional and default to null.
/// </summary>
public sealed record SidecarLifecycleRecord(
    DateTimeOffset At,
    string PackageDigest,
    string Kind,
    SidecarLifecycleState State,
    IReadOnlyList<SidecarProcessIdentity> Processes,
    string? Actor = null,
    string? Detail = null);
