namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of session_messages.</summary>
public sealed class CellSessionMessage
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ContentCiphertext { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// LocalId is the only optional text column here. Null and an empty string are distinct values.
    /// </summary>
    public string? LocalId { get; set; }
    /// <summary>
    /// Seq is an int, so values past int.MaxValue do not fit.
    /// </summary>
    public int Seq { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }

    /// <summary>
    /// Session stays null on a new instance until assigned. This class does not keep it in step
    /// with SessionId.
    /// </summary>
    public CellSession? Session { get; set; }
}
