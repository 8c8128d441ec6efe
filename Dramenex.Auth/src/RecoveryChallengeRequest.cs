/*
 * Immutable record naming the account and recovery credential a recovery challenge is requested
 * for.
 */
namespace Dramenex.Auth;

public sealed record RecoveryChallengeRequest(
    string AccountId,
    string RecoveryCredentialId);
