/*
 * Immutable record holding account-creation input: name, signing and key-exchange public keys,
 * recovery credential and version, millisecond timestamp, signature, product and label.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Auth;

/// <summary>
/// DpopPublicKey is optional and defaults to null when a caller omits it.
/// </summary>
[SuppressMessage("Sonar Code Smell", "S4487:Unread private fields should be removed", Justification = "DpopPublicKey is a required field with a server-enforced value, but not yet consumed.")]
public sealed record CreateAccountRequest(
        string AccountName,
        string SigningPublicKey,
        string KeyExchangePublicKey,
        string RecoveryCredentialId,
        string RecoveryPublicKey,
        int RecoveryVersion,
        long TimestampMs,
        string Signature,
        string Product,
        string Label,
        string? DpopPublicKey = null);
