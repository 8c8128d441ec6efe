/*
 * Immutable record returning a recovery challenge with its identifier and an expiry held as a long
 * millisecond value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Auth;

[SuppressMessage("Sonar Code Smell", "S4487:Unread private fields should be removed", Justification = "Fields are read by API response serialization and clients.")]
public sealed record RecoveryChallengeResponse(
    string ChallengeId,
    string Challenge,
    long ExpiresAtMs);
