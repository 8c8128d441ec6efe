/*
 * Stores one signature hash together with its creation time and an expiry time.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellAuthSignatureNonce
{
    public string SignatureHash { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
