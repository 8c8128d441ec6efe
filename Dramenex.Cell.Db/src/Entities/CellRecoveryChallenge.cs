namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of recovery_challenges.</summary>
public sealed class CellRecoveryChallenge
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// A null ConsumedAt leaves the challenge unconsumed; ExpiresAt is always set.
    /// </summary>
    public DateTimeOffset? ConsumedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string RecoveryCredentialId { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;

    public CellRecoveryCredential? RecoveryCredential { get; set; }
}
