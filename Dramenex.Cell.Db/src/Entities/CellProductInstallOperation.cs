namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of product_install_operations.</summary>
public sealed class CellProductInstallOperation
{
    public string Id { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// ReceiptId is nullable, so an operation can exist with no receipt.
    /// </summary>
    public string? ReceiptId { get; set; }
    public long UpdatedAt { get; set; }
    public long CreatedAt { get; set; }
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// FromGeneration and ToGeneration are longs that both start at zero on a new instance.
    /// </summary>
    public long FromGeneration { get; set; }
    public long ToGeneration { get; set; }
}
