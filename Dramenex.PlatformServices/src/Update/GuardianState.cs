namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Launch-health state of one product version in the launch ledger. Idle is the default for a
/// version with no stored entry.
/// </summary>
public enum GuardianState
{
    Idle,
    PendingHealthGate,
    Committed,
    Reverting,
    Reverted,
    RecoveryRequired,
    Failed,
}

/// <summary>What <see cref="ILaunchLedger.BeginAttemptOrClaimRecovery"/> decided for a launch.</summary>
public enum LaunchGateDisposition
{
    Proceed,
    RecoveryClaimed,
    Terminal,
}
