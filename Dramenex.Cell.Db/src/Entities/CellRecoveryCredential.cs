namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of recovery_credentials.</summary>
public sealed class CellRecoveryCredential
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// EncryptionPublicKey is optional, while SigningPublicKey is required.
    /// </summary>
    public string? EncryptionPublicKey { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string SigningPublicKey { get; set; } = string.Empty;
    /// <summary>
    /// Version is an int that starts at zero; Challenges starts as an empty collection.
    /// </summary>
    public int Version { get; set; }

    public CellAccount? Account { get; set; }
    public ICollection<CellRecoveryChallenge> Challenges { get; set; } = [];
}
