namespace Dramenex.Code.Server;

/// <summary>
/// NotEligible has ordinal 0, so it is the default value.
/// </summary>
internal enum ExecutionNativeControllerRecoveryOutcome
{
    NotEligible,
    ProofUnavailable,
    AdoptionDenied,
    Adopted,
}
