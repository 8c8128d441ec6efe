/*
 * Records for the serialized result of one execution: the manifest holds the producer's identity,
 * the process outcome, the test report status, the raw and structured reports and the stored
 * artifacts. Each artifact can carry an admission record from the collector that handled its
 * content.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Stable execution facts collected by the declared producer adapter.
/// </summary>
public sealed record ExecutionResultManifest
{
    /// <summary>
    /// Nothing here ties ManifestVersion to this constant, so whoever builds the manifest must set
    /// it.
    /// </summary>
    public const string ContractVersion = "dramenex.execution-result.v1";

    public required string ManifestVersion { get; init; }
    public required ValidatedExecutionWorkIdentitySnapshot Producer { get; init; }
    public required string InvocationDigest { get; init; }
    public required string ProducerStatus { get; init; }
    public required string ProcessOutcome { get; init; }
    /// <summary>
    /// The exit code is nullable, so a manifest can be built without one.
    /// </summary>
    public int? ProcessExitCode { get; init; }
    public required string TestReportStatus { get; init; }
    public required string StorageIdentity { get; init; }
    public string? FinalLogCursor { get; init; }
    public required IReadOnlyList<ExecutionResultArtifact> Artifacts { get; init; }
    public required IReadOnlyList<ExecutionRawReport> RawReports { get; init; }
    public required ExecutionStructuredTestReport StructuredTests { get; init; }
    /// <summary>
    /// Milliseconds since the Unix epoch, kept as a long.
    /// </summary>
    public required long SealedAtUnixMilliseconds { get; init; }
    public ExecutionNativeStartedIsolationEvidence? NativeIsolationEvidence { get; init; }
}

public sealed record ExecutionResultArtifact(
    string Kind,
    string RelativePath,
    string MediaType,
    long SizeBytes,
    string Digest,
    string StorageIdentity,
    ExecutionArtifactContentAdmission? Admission = null);

/// <summary>
/// Holds both the input and the output digest and size, so what the collector received can be
/// compared with what it produced. CollectorReceiptId is left out of the JSON when it is null.
/// </summary>
public sealed record ExecutionArtifactContentAdmission(
    string CollectorId,
    string CollectorVersion,
    ValidatedExecutionWorkIdentitySnapshot Producer,
    string ProducerAttemptId,
    string RelativePath,
    string InputDigest,
    long InputSizeBytes,
    string OutputDigest,
    long OutputSizeBytes,
    string Disposition,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CollectorReceiptId = null);
