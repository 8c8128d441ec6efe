namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of user_kv_store.</summary>
public sealed class CellUserKv
{
    /// <summary>
    /// AccountId and Key are nullable, unlike Value, which defaults to empty.
    /// </summary>
    public string? AccountId { get; set; }
    public string? Key { get; set; }
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Version starts at 0.
    /// </summary>
    public int Version { get; set; }
}
