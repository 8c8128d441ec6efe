/*
 * Outcomes of claiming a session digest, and the status strings a claim can carry, from claimed
 * through provider states to failure.
 */
namespace Dramenex.Code.Server;

internal enum SessionDigestClaimOutcome
{
    Claimed,
    Rejected,
    PayloadMismatch,
    SafeReplay
}

internal static class SessionDigestClaimStatuses
{
    public const string Claimed = "Claimed";
    public const string ProviderConfirmed = "ProviderConfirmed";
    public const string ProviderIndexed = "ProviderIndexed";
    public const string DefinitelyFailed = "DefinitelyFailed";
    public const string OutcomeUnknown = "OutcomeUnknown";
}
