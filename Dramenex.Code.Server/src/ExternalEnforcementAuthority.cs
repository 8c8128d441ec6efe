namespace Dramenex.Code.Server;

public enum ExternalEnforcementQuoteStatus { Available, Unavailable }

public enum ExternalEnforcementPrelaunchEvidenceStatus { Available, Unavailable }

public enum ExternalEnforcementLaunchGuardStatus { Available, Unavailable, MetadataUnavailable }

public enum ExternalEnforcementLaunchGuardConfigurationStatus { NotConfigured, Configured }

/// <summary>The cleanup approval a native admission carries into the launch guard; each part is 1 when approved.</summary>
internal sealed record ExecutionNativeCleanupApproval(
    int CredentialScope,
    int RetentionWindow,
    int RetentionContinuity,
    int AtStartCleanup,
    string GrantDigest);

/// <summary>The admitted native command as the launch guard sees it just before the running write.</summary>
internal sealed record ExecutionNativeAdmission(
    string AccountId,
    string MachineId,
    string TargetId,
    string ExecutionId,
    string? RootPrincipalId,
    string ClaimId,
    int RequiredResourceSlotCount,
    string PayloadHash,
    string CanonicalWorkPlanDigest,
    string InvocationDigest,
    ExecutionNativeCleanupApproval Approval);

/// <summary>A launch guard enforced outside the cell, which says itself whether it is configured.</summary>
internal interface IExecutionLaunchGuardEnforcementAuthority
{
    (ExternalEnforcementLaunchGuardConfigurationStatus Configuration, ExternalEnforcementLaunchGuardStatus Status)
        GetLaunchGuardConfigurationAndExternalEnforcementLaunchGuardStatus();
}

/// <summary>
/// Decides, just before a pinned native start turns running, whether enforcement lets the launch
/// go ahead: a quote for the admission, its prelaunch evidence and the launch guard.
/// </summary>
internal abstract class ExternalEnforcementAuthority
{
    public abstract ExternalEnforcementQuoteStatus GetQuoteStatus(ExecutionNativeAdmission admission);
    public abstract ExternalEnforcementPrelaunchEvidenceStatus GetPrelaunchEvidenceStatus(ExecutionNativeAdmission admission);
    public abstract ExternalEnforcementLaunchGuardStatus GetLaunchGuardStatus(ExecutionNativeAdmission admission);
}

/// <summary>
/// The enforcement that applies when nothing external is configured: the cell's own admission is
/// the guard. The quote stands for an admission that names its claim and at least one slot, the
/// evidence for a cleanup approval given in every part, and the launch guard for an admission that
/// carries its payload, plan and invocation digests (without them its metadata is unavailable).
/// </summary>
internal sealed class DefaultExternalEnforcementAuthority : ExternalEnforcementAuthority
{
    public static DefaultExternalEnforcementAuthority Instance { get; } = new();

    public override ExternalEnforcementQuoteStatus GetQuoteStatus(ExecutionNativeAdmission admission) =>
        !string.IsNullOrWhiteSpace(admission.ClaimId) && admission.RequiredResourceSlotCount > 0
            ? ExternalEnforcementQuoteStatus.Available
            : ExternalEnforcementQuoteStatus.Unavailable;

    public override ExternalEnforcementPrelaunchEvidenceStatus GetPrelaunchEvidenceStatus(ExecutionNativeAdmission admission) =>
        admission.Approval is { CredentialScope: > 0, RetentionWindow: > 0, RetentionContinuity: > 0, AtStartCleanup: > 0 }
            && !string.IsNullOrWhiteSpace(admission.Approval.GrantDigest)
            ? ExternalEnforcementPrelaunchEvidenceStatus.Available
            : ExternalEnforcementPrelaunchEvidenceStatus.Unavailable;

    public override ExternalEnforcementLaunchGuardStatus GetLaunchGuardStatus(ExecutionNativeAdmission admission) =>
        string.IsNullOrWhiteSpace(admission.PayloadHash) || string.IsNullOrWhiteSpace(admission.CanonicalWorkPlanDigest)
            || string.IsNullOrWhiteSpace(admission.InvocationDigest)
            ? ExternalEnforcementLaunchGuardStatus.MetadataUnavailable
            : ExternalEnforcementLaunchGuardStatus.Available;

    public static ExternalEnforcementQuoteStatus GetExternalEnforcementQuoteStatus(ExternalEnforcementAuthority enforcement, ExecutionNativeAdmission admission) =>
        enforcement.GetQuoteStatus(admission);

    public static ExternalEnforcementPrelaunchEvidenceStatus GetExternalEnforcementPrelaunchEvidenceStatus(ExternalEnforcementAuthority enforcement, ExecutionNativeAdmission admission) =>
        enforcement.GetPrelaunchEvidenceStatus(admission);

    public static ExternalEnforcementLaunchGuardStatus GetExternalEnforcementLaunchGuardStatus(ExternalEnforcementAuthority enforcement, ExecutionNativeAdmission admission) =>
        enforcement.GetLaunchGuardStatus(admission);
}

/// <summary>The codes and state a native start refused before launch ends with.</summary>
internal static class ExecutionResourceAdmissionService
{
    public const string CancelledTerminalState = "cancelled";
    public const string ExternalEnforcementMetadataUnavailableErrorCode = "external_enforcement_metadata_unavailable";
    public const string ExternalEnforcementLaunchGuardUnavailableErrorCode = "external_enforcement_launch_guard_unavailable";
}

/// <summary>Terminal codes a remote dispatcher is told.</summary>
internal static class LocalExecutionProtocol
{
    public const string CancelledCode = "cancelled";
}
