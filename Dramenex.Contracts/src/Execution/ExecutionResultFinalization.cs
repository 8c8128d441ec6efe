/*
 * Defines the request and receipt shapes for sealing an execution result, and a static policy that
 * decides whether a finished result manifest may be accepted. ValidateManifest checks the header
 * fields, then walks the plain artifacts, each raw report's artifact and the optional normalized
 * test artifact through path, storage, size, digest, metadata and admission checks. Last, it
 * checks the structured test report against the declared test status. A rejection throws an
 * ArgumentException whose message and parameter name carry a short code. The policy keeps only
 * private static lookup sets and regexes that it never changes.
 */
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Optional lists default to null and the seal time to zero; none of these fields is checked in
/// this file.
/// </summary>
public sealed record ExecutionResultSealRequest(
    ExecutionWorkIdentity ProducerIdentity,
    string ProcessOutcome,
    int? ProcessExitCode,
    IReadOnlyList<ExecutionResultArtifactInput>? Artifacts = null,
    IReadOnlyList<ExecutionRawTestReportInput>? Reports = null,
    string? FinalLogCursor = null,
    long SealedAtUnixMilliseconds = 0,
    ExecutionNativeStartedIsolationEvidence? NativeIsolationEvidence = null);

public sealed record ExecutionResultReceipt(
    string AccountId,
    string ResultId,
    string ProducerAttemptId,
    string ManifestDigest,
    long ManifestSizeBytes,
    string StorageIdentity);

public static class ExecutionResultManifestPolicy
{
    public const int MaximumArtifacts = 256;
    public const int MaximumReports = 32;
    public const int MaximumReportCases = 20_000;
    public const int MaximumReportBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Bounds both an artifact's SizeBytes and its admission InputSizeBytes: 32 * 1024 * 1024 =
    /// 33,554,432 bytes.
    /// </summary>
    public const int MaximumArtifactBytes = 32 * 1024 * 1024;
    public const string TestSchemaVersion = "dramenex.test-report.v1";

    /// <summary>
    /// Accepts 1 to 256 characters with an alphanumeric first character; \z anchors at the true
    /// end, so a trailing newline fails where $ would let it through.
    /// </summary>
    private static readonly Regex SafeToken =
        new("^[A-Za-z0-9][A-Za-z0-9._:@+-]{0,255}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires exactly 64 lowercase hex digits after the prefix, so an uppercase digest is
    /// rejected.
    /// </summary>
    private static readonly Regex SafeDigest =
        new("^sha256:[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ordinal and case-sensitive, so "Succeeded" or "TIMED-OUT" is not a valid outcome.
    /// </summary>
    private static readonly HashSet<string> ProcessOutcomes = new(StringComparer.Ordinal)
    {
        "succeeded",
        "failed",
        "cancelled",
        "timed-out",
        "denied",
        "outcome-unknown"
    };

    /// <summary>
    /// Includes "not-run" and "invalid", which ValidateStructuredReport can never derive from a
    /// non-null report, so those two statuses are only reachable with no report at all or not at
    /// all.
    /// </summary>
    private static readonly HashSet<string> TestStatuses = new(StringComparer.Ordinal)
    {
        "not-run",
        "passed",
        "failed",
        "skipped",
        "unknown",
        "invalid"
    };

    /// <summary>
    /// "unknown" cases are tallied as indeterminate in ValidateStructuredReport.
    /// </summary>
    private static readonly HashSet<string> CaseStatuses = new(StringComparer.Ordinal)
    {
        "passed",
        "failed",
        "skipped",
        "unknown"
    };

    public static bool IsDigest(string? digest) =>
        digest is not null && SafeDigest.IsMatch(digest);

    public static void ValidateRelativePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.Length is 0 or > 1024 ||
            !ExecutionSourcePolicy.IsSafeRelativePath(path) ||
            path[0] == '/' || path.Contains('\\') || path.Contains(':') ||
            path.Any(char.IsControl))
            throw Invalid("unsafe_artifact_path");
        // Splitting on '/' exposes empty components from "a//b" or a trailing "a/", as well as "."
        // and ".." segments such as "logs/../x".
        foreach (var component in path.Split('/'))
        {
            if (component.Length == 0 ||
                component == "." ||
                component == "..")
                throw Invalid("unsafe_artifact_path");
        }
    }

    public static void ValidateStorageIdentity(string? storageIdentity)
    {
        if (!IsSafeToken(storageIdentity))
            throw Invalid("invalid_storage_identity");
    }

    public static bool IsSafeToken(string? value) =>
        value is not null && SafeToken.IsMatch(value);

    public static string ValidateProcessOutcome(
        string outcome, int? exitCode)
    {
        if (outcome is null || !ProcessOutcomes.Contains(outcome))
            throw Invalid("invalid_process_outcome");
        // A null exit code also fails here, because null != 0 is true for int?.
        if (outcome == "succeeded" && exitCode != 0)
            throw Invalid("successful_process_requires_zero_exit");
        // Null exit codes pass for every outcome except "succeeded"; negative codes fail for all
        // outcomes.
        if (exitCode.HasValue && exitCode.Value < 0)
            throw Invalid("invalid_process_exit_code");
        return outcome;
    }

    public static string ValidateTestStatus(string status)
    {
        if (status is null || !TestStatuses.Contains(status))
            throw Invalid("invalid_test_report_status");
        return status;
    }

    public static void ValidateManifest(
        ExecutionResultManifest manifest,
        string expectedStorageIdentity)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The expected identity is validated first, so a malformed argument reports
        // invalid_storage_identity rather than a mismatch.
        ValidateStorageIdentity(expectedStorageIdentity);
        if (!string.Equals(manifest.ManifestVersion,
                "dramenex.execution-result.v1",
                StringComparison.Ordinal))
            throw Invalid("unsupported_manifest_version");
        if (!string.Equals(manifest.StorageIdentity,
                expectedStorageIdentity,
                StringComparison.Ordinal))
            throw Invalid("storage_identity_mismatch");
        if (manifest.SealedAtUnixMilliseconds < 0)
            throw Invalid("invalid_seal_time");
        ValidateProcessOutcome(manifest.ProcessOutcome, manifest.ProcessExitCode);
        if (!ExecutionWorkIdentityPolicy.IsDigest(manifest.InvocationDigest))
            throw Invalid("invocation_digest_invalid");
        ValidateTestStatus(manifest.TestReportStatus);
        if (!IsSafeToken(manifest.ProducerStatus))
            throw Invalid("invalid_producer_status");
        // The cursor is optional; when present it must be at most 512 characters, start with
        // "wlogcur_" and contain no control characters.
        if (manifest.FinalLogCursor is { } cursor &&
            (cursor.Length > 512 ||
             !cursor.StartsWith("wlogcur_", StringComparison.Ordinal) ||
             cursor.Any(char.IsControl)))
            throw Invalid("invalid_log_cursor");
        if (manifest.NativeIsolationEvidence is { } evidence)
        {
            // Canonical serialization serves only as a validity test; its output is discarded and
            // only the protocol exception is mapped to a code, so other exception types propagate.
            try
            {
                _ = ExecutionNativeStartedIsolationEvidencePolicy
                    .SerializeCanonical(evidence);
            }
            catch (ExecutionNativeStartedIsolationProofProtocolException)
            {
                throw Invalid("native_isolation_evidence_invalid");
            }
        }
        // Null lists are rejected here, while empty lists pass.
        if (manifest.Artifacts is null ||
            manifest.Artifacts.Count > MaximumArtifacts)
            throw Invalid("artifact_count_limit");
        if (manifest.RawReports is null ||
            manifest.RawReports.Count > MaximumReports)
            throw Invalid("report_count_limit");
        // One set spans all three artifact sources, so a report artifact cannot reuse a plain
        // artifact's path. The comparison is ordinal, so "A.txt" and "a.txt" are distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var allArtifacts = manifest.Artifacts
            .Concat(manifest.RawReports.Select(report => report.Artifact))
            .Concat(
                manifest.StructuredTests?.NormalizedArtifact is { } normalized
                    ? [normalized]
                    : []);
        foreach (var artifact in allArtifacts)
        {
            ValidateRelativePath(artifact.RelativePath);
            ValidateStorageIdentity(artifact.StorageIdentity);
            if (!string.Equals(artifact.StorageIdentity,
                    expectedStorageIdentity,
                    StringComparison.Ordinal))
                throw Invalid("artifact_storage_identity_mismatch");
            // Zero-byte artifacts are rejected; the valid range is 1 to 33,554,432 bytes.
            if (artifact.SizeBytes <= 0 ||
                artifact.SizeBytes > ExecutionResultManifestPolicy.MaximumArtifactBytes)
                throw Invalid("artifact_size_invalid");
            if (!IsDigest(artifact.Digest))
                throw Invalid("artifact_digest_invalid");
            if (!IsSafeToken(artifact.Kind) || !IsSafeMediaType(artifact.MediaType))
                throw Invalid("artifact_metadata_invalid");
            // Admission is checked before the duplicate test, so a duplicate path with a bad
            // admission record reports artifact_admission_invalid.
            ValidateAdmission(artifact, manifest.Producer);
            if (!seen.Add(artifact.RelativePath))
                throw Invalid("duplicate_artifact_path");
        }
        // Report formats are checked only after every artifact has passed.
        foreach (var report in manifest.RawReports)
        {
            if (!IsSafeToken(report.Format))
                throw Invalid("report_format_invalid");
        }
        ValidateStructuredReport(
            manifest.StructuredTests,
            manifest.TestReportStatus);
    }

    /// <summary>
    /// Binds an artifact to its admission record. The record must name the same producer snapshot
    /// and attempt, the same path, and an output digest and size equal to the artifact's. Input
    /// digest and size are checked only for shape and range, and the disposition must be one of
    /// four fixed values.
    /// </summary>
    private static void ValidateAdmission(
        ExecutionResultArtifact artifact,
        ValidatedExecutionWorkIdentitySnapshot producer)
    {
        var admission = artifact.Admission;
        var admissionProducer = admission?.Producer;
        if (admission is null || admissionProducer is null ||
            !SameIdentity(admissionProducer, producer) ||
            !IsSafeToken(admission.CollectorId) ||
            !IsSafeToken(admission.CollectorVersion) ||
            !string.Equals(admission.ProducerAttemptId, producer.AttemptId,
                StringComparison.Ordinal) ||
            !string.Equals(admission.RelativePath, artifact.RelativePath,
                StringComparison.Ordinal) ||
            !IsDigest(admission.InputDigest) ||
            admission.InputSizeBytes <= 0 ||
            admission.InputSizeBytes > MaximumArtifactBytes ||
            !string.Equals(admission.OutputDigest, artifact.Digest,
                StringComparison.Ordinal) ||
            admission.OutputSizeBytes != artifact.SizeBytes ||
            admission.Disposition is not ("clean" or "redacted" or "sanitized" or
                "unscanned_no_declared_secret_inputs") ||
            admission.CollectorReceiptId is { } receiptId &&
                (receiptId.Length > 128 || !IsSafeToken(receiptId)))
        {
            throw Invalid("artifact_admission_invalid");
        }
    }

    /// <summary>
    /// Compares 25 snapshot members one by one with ==; a member added to the snapshot is ignored
    /// unless it is added here too.
    /// </summary>
    private static bool SameIdentity(
        ValidatedExecutionWorkIdentitySnapshot left,
        ValidatedExecutionWorkIdentitySnapshot right) =>
        left.ContractVersion == right.ContractVersion &&
        left.AccountId == right.AccountId &&
        left.WorkId == right.WorkId &&
        left.SourceClosureDigest == right.SourceClosureDigest &&
        left.RecipeId == right.RecipeId &&
        left.RecipeVersion == right.RecipeVersion &&
        left.RecipeDigest == right.RecipeDigest &&
        left.GraphInterfaceId == right.GraphInterfaceId &&
        left.GraphInterfaceVersion == right.GraphInterfaceVersion &&
        left.GraphInterfaceDigest == right.GraphInterfaceDigest &&
        left.ParameterDigest == right.ParameterDigest &&
        left.EnvironmentDigest == right.EnvironmentDigest &&
        left.WorkerTargetId == right.WorkerTargetId &&
        left.WorkerMachineId == right.WorkerMachineId &&
        left.ToolchainId == right.ToolchainId &&
        left.ToolchainDigest == right.ToolchainDigest &&
        left.JobId == right.JobId &&
        left.StageId == right.StageId &&
        left.AttemptId == right.AttemptId &&
        left.AttemptNumber == right.AttemptNumber &&
        left.PreviousAttemptId == right.PreviousAttemptId &&
        left.RunId == right.RunId &&
        left.NodeId == right.NodeId &&
        left.OperationKey == right.OperationKey &&
        left.ResultId == right.ResultId;

    public static void ValidateStructuredReport(
        ExecutionStructuredTestReport? report, string status)
    {
        // A missing report is acceptable only when the manifest declares "not-run".
        if (report is null)
        {
            if (status != "not-run")
                throw Invalid("test_report_missing");
            return;
        }
        if (report.SchemaVersion != TestSchemaVersion ||
            report.Cases is null ||
            report.Cases.Count > MaximumReportCases)
            throw Invalid("test_report_shape_invalid");
        // The report's own status must be a known value and must equal the manifest's declared
        // status.
        if (!TestStatuses.Contains(report.Status) || report.Status != status)
            throw Invalid("test_report_status_mismatch");
        var passed = 0;
        var failed = 0;
        var skipped = 0;
        var indeterminate = 0;
        foreach (var testCase in report.Cases)
        {
            // A null FailureMessage or FailureCode passes, because ?.Length yields null and null >
            // 4096 is false.
            if (string.IsNullOrWhiteSpace(testCase.Name) ||
                testCase.Name.Length > 1024 ||
                !CaseStatuses.Contains(testCase.Status) ||
                testCase.DurationMilliseconds < 0 ||
                testCase.FailureMessage?.Length > 4096 ||
                testCase.FailureCode?.Length > 256)
                throw Invalid("test_case_invalid");
            switch (testCase.Status)
            {
                case "passed": passed++; break;
                case "failed": failed++; break;
                case "skipped": skipped++; break;
                // Given the CaseStatuses check above, only "unknown" reaches this branch.
                default: indeterminate++; break;
            }
        }
        // Every declared count must equal the tally just computed; for example, three passed cases
        // declared as Passed = 2 fail here.
        if (report.Total != report.Cases.Count ||
            report.Passed != passed || report.Failed != failed ||
            report.Skipped != skipped || report.Unknown != indeterminate)
            throw Invalid("test_report_counts_mismatch");
        // Derives the only acceptable summary. An empty report is "unknown". Any failure makes it
        // "failed", then any unknown case makes it "unknown". Ten skipped out of ten is "skipped",
        // while three passed and one skipped is "passed".
        var expected = report.Total == 0
            ? "unknown"
            : failed > 0
                ? "failed"
                : indeterminate > 0
                    ? "unknown"
                    : skipped == report.Total
                        ? "skipped"
                        : "passed";
        if (report.Status != expected)
            throw Invalid("test_report_summary_mismatch");
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits and the listed punctuation, so "text/plain;
    /// charset=utf-8" passes and non-ASCII text fails.
    /// </summary>
    private static bool IsSafeMediaType(string mediaType) =>
        mediaType.Length is > 0 and <= 128 &&
        mediaType.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is ' ' or '+' or '-' or '.' or '/' or ';' or '=');

    /// <summary>
    /// The code doubles as the exception's parameter name, so callers can read it from ParamName.
    /// </summary>
    private static ArgumentException Invalid(string code) =>
        new($"Execution result rejected: {code}", code);
}
