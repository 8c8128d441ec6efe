namespace Dramenex.ServiceCatalog;

/// <summary>
/// Explicit byte-for-byte input outside the fixed legacy-runtime copy set.
/// Callers supply both paths; recovery never computes these sources through
/// broad repository or installer discovery.
/// </summary>
/// <param name="ExpectedOperationId">
/// Required receipt-owner operation identity. Independent caller-supplied
/// values are intersected before capture.
/// </param>
/// <param name="ExpectedMaintenanceLeaseId">
/// Required lease assertion for the same intersection and per-entry revalidation.
/// </param>
public sealed record ExtensionStateRecoveryAdditionalFile(
    string ArchivePath,
    string SourcePath,
    string? ReceiptSourcePath = null,
    string? ExpectedOperationId = null,
    string? ExpectedMaintenanceLeaseId = null);

/// <summary>
/// One redaction-safe recovery result. Source paths and raw diagnostics are
/// not exposed through this contract. Classification uses the closed taxonomy:
/// <c>captured</c>, <c>no-source</c>, <c>metadata-or-secret</c>,
/// <c>excluded-generated</c>, <c>legacy-runtime-root</c>,
/// <c>runtime-aggregate</c>, <c>capture-limit</c>, and <c>metadata-only</c>.
/// Status uses: <c>pending</c>, <c>skipped</c>, <c>excluded</c>,
/// <c>limit-exceeded</c>, and <c>retained-for-review</c>.
/// Destructive remediation intentionally has no status value.
/// ProposedAction is derived from DiagnosticCode, then Classification.
/// </summary>
public sealed record ExtensionStateRecoveryEntry(
    string RecordId,
    long? Length,
    string Classification,
    string Status,
    string? DiagnosticCode,
    string ProposedAction);

/// <summary>
/// Closed source/status taxonomy. The source closure and directory count prevent
/// a complete-looking artifact from hiding discovery or capture truncation.
/// Status vocabulary: <c>captured</c>, <c>skipped</c>, <c>retained</c>,
/// <c>unsupported</c>, <c>unstable</c>, <c>metadata-only</c>,
/// <c>limit-exceeded</c>, and <c>error</c>.
/// </summary>
internal sealed record RecoverySourceEntry(
    string RelativePath,
    long? Length,
    string Classification,
    string Status,
    string? DiagnosticCode,
    string? Identity = null,
    string? SourcePathOverride = null,
    string? ExpectedSha256 = null)
{
    /// <summary>
    /// Arms are tried top to bottom, so order decides the result: the three diagnostic-code groups
    /// win first, then a target-placement classification outranks a portable-path-collision code.
    /// For example, code "portable-path-collision" with classification "target-placement" yields
    /// "retain-and-verify-placement", not the platform-specific review. A null or unlisted code
    /// falls through to the two classification checks and then plain "retain". Every arm maps to a
    /// retaining action, so no entry ever proposes deletion; moving arms changes outcomes for
    /// entries that match more than one.
    /// </summary>
    public string ProposedAction => DiagnosticCode switch
    {
        "legacy-runtime-retained" => "disable-and-retain-review-reinstall",
        "corrupt-install-state" or "duplicate-install-identity" or "unsafe-or-incomplete-install-identity"
            => "retain-needs-recovery-review",
        "reparse-point-retained" or "unsafe-path-retained" => "retain-outside-automatic-copy",
        _ when Classification == "target-placement" => "retain-and-verify-placement",
        "portable-path-collision" => "retain-for-platform-specific-review",
        _ when Classification == "protected-secret-store" => "retain-encrypted",
        _ => "retain",
    };
}
