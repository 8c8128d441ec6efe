/*
 * Tracks one request to pair a new device, approved by an existing device of the account. It
 * starts in state "waiting" with a hashed claim secret and an expiry time. The new device's keys,
 * product details, enrolled device id and encrypted content key stay null until set.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellDevicePairing
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApprovingDeviceId { get; set; } = string.Empty;
    public string ClaimSecretHash { get; set; } = string.Empty;
    public string State { get; set; } = "waiting";
    public string? SigningPublicKey { get; set; }
    public string? KeyExchangePublicKey { get; set; }
    public string? Product { get; set; }
    public string? Platform { get; set; }
    public string? Label { get; set; }
    public string? EnrolledDeviceId { get; set; }
    public string? EncryptedContentKey { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }
}
