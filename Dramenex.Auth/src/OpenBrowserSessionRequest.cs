/*
 * Request payload for opening a browser session; Label may be null.
 */
namespace Dramenex.Auth;

public sealed record OpenBrowserSessionRequest(
    string SigningPublicKey,
    string ProofPublicKey,
    long TimestampMs,
    string Signature,
    string? Label
);
