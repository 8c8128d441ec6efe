namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of installed_applications.</summary>
public sealed class CellInstalledApplication
{
    /// <summary>
    /// This row has no account reference; it is tied only to HostInstanceId.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    /// <summary>
    /// PackageId, PackageDigest and ProductVersion are optional, so an installed application can be
    /// recorded without package details.
    /// </summary>
    public string? PackageId { get; set; }
    public string? PackageDigest { get; set; }
    public string? ProductVersion { get; set; }
    public string Lifecycle { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
