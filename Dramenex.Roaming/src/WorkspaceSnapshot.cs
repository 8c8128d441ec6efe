namespace Dramenex.Roaming;

/// <summary>
/// Describes a captured workspace snapshot stored inside a resume bundle.
/// </summary>
public sealed record WorkspaceSnapshot
{
    /// <summary>Gets how the workspace was captured.</summary>
    public required WorkspaceSnapshotMode Mode { get; init; }

    /// <summary>Gets a value indicating whether the source workspace is a git repository.</summary>
    public bool IsGitRepo { get; init; }

    /// <summary>Gets the captured HEAD commit, when any.</summary>
    public string? Head { get; init; }

    /// <summary>Gets the captured branch name, when any.</summary>
    public string? Branch { get; init; }

    /// <summary>Gets the captured remote URL, when any.</summary>
    public string? RemoteUrl { get; init; }

    /// <summary>Gets the bundle file name inside the snapshot directory, when any.</summary>
    public string? BundleFile { get; init; }

    /// <summary>Gets a value indicating whether a working-set patch was captured.</summary>
    public bool HasWorkingSet { get; init; }

    /// <summary>Gets the working-set patch file name, when any.</summary>
    public string? WorkingSetPatchFile { get; init; }

    /// <summary>Gets the index patch file name, when any.</summary>
    public string? IndexPatchFile { get; init; }

    /// <summary>Gets the worktree patch file name, when any.</summary>
    public string? WorktreePatchFile { get; init; }

    /// <summary>Gets the relative paths of the captured untracked files.</summary>
    public IReadOnlyList<string> UntrackedFiles { get; init; } = Array.Empty<string>();

    /// <summary>Gets the relative paths of all captured files.</summary>
    public IReadOnlyList<string> FullTreeFiles { get; init; } = Array.Empty<string>();

    /// <summary>Gets the SHA-256 hash of each captured file, by relative path.</summary>
    public IReadOnlyDictionary<string, string> FileSha256 { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
