namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_source_closures.</summary>
public sealed class CellExecutionSourceClosure
{
    public string AccountId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string RepositoryId { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    public string TreeSha { get; set; } = string.Empty;
    public string SourceClosureDigest { get; set; } = string.Empty;
    public string SubmodulePolicy { get; set; } = string.Empty;
    public string LfsPolicy { get; set; } = string.Empty;
    public long VerifiedAt { get; set; }
    /// <summary>
    /// SubmodulesJson and LfsObjectsJson are plain text and are not parsed here.
    /// </summary>
    public string SubmodulesJson { get; set; } = string.Empty;
    public long MaterializerContractVersion { get; set; }
    public string RepositoryUrl { get; set; } = string.Empty;
    public string LfsObjectsJson { get; set; } = string.Empty;
    /// <summary>
    /// CredentialRevision is a long here, but nullable text on source repository rows.
    /// </summary>
    public long CredentialRevision { get; set; }
}
