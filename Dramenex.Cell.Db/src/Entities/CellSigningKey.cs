namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of signing_keys.</summary>
public sealed class CellSigningKey
{
    public string Id { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    /// <summary>
    /// These times are DateTimeOffset and carry an offset, unlike the long timestamps on most
    /// entities here. Comparing the two kinds needs a conversion.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset NotBefore { get; set; }
    public string ProtectedPrivateKey { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    /// <summary>
    /// A null RetireAt means no retirement time is recorded.
    /// </summary>
    public DateTimeOffset? RetireAt { get; set; }
    public string ServerIdentity { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
