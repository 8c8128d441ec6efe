namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of machine_pairings.</summary>
public sealed class CellMachinePairing
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// AccountId and EnrolledMachineId are nullable, so a pairing row can exist before it is bound
    /// to an account or machine.
    /// </summary>
    public string? AccountId { get; set; }
    public string? ApprovingDeviceId { get; set; }
    public string ClaimSecretHash { get; set; } = string.Empty;
    /// <summary>
    /// Times on this row are DateTimeOffset, unlike the long timestamps used by most other rows.
    /// </summary>
    public DateTimeOffset? ConsumedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? EncryptedContentKey { get; set; }
    public string? EnrolledMachineId { get; set; }
    /// <summary>
    /// ExpiresAt is required, so every pairing carries an expiry.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public string KeyExchangePublicKey { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string? Platform { get; set; }
    public string ProjectRoot { get; set; } = string.Empty;
    public string SigningPublicKey { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string? HostInstanceId { get; set; }
}
