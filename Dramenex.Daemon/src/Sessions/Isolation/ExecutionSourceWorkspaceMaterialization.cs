/*
 * Holds the identity of one materialized execution-source workspace: copies of the verified
 * request and closure receipt, the owner root and token, the workspace path, the pinned tree
 * digest and an inactive flag. The constructor stores its own copies of the request and receipt.
 * The request and receipt getters hand out a fresh copy on every read, so no caller can change the
 * stored versions. The inactive flag only moves from 0 to 1, through MarkInactive; nothing here
 * resets it.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using Dramenex.Contracts;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>Opaque execution-source workspace; never exposes its tree path to a command or extension field.</summary>
public sealed class ExecutionSourceWorkspaceMaterialization
{
    /// <summary>
    /// 0 while the workspace is active and 1 after MarkInactive; it is an int so that Interlocked
    /// and Volatile can act on it.
    /// </summary>
    private int _inactive;
    private readonly ExecutionSourceWorkspaceRequest _verifiedRequest;
    private readonly ExecutionSourceClosureReceipt _verifiedReceipt;
    /// <summary>
    /// The request and receipt are copied here, so later edits by the caller to the objects it
    /// passed in never reach this instance; WorkspaceId is read from the request argument.
    /// </summary>
    internal ExecutionSourceWorkspaceMaterialization(ExecutionSourceWorkspaceMaterializer owner, ExecutionSourceWorkspaceRequest request, string ownerRoot, string workspacePath, string ownerToken, ExecutionSourceClosureReceipt receipt, string pinnedTreeDigest)
    { Owner = owner; _verifiedRequest = ExecutionSourceWorkspaceMaterializer.CloneRequest(request); WorkspaceId = request.WorkspaceId; OwnerRoot = ownerRoot; WorkspacePath = workspacePath; OwnerToken = ownerToken; PinnedTreeDigest = pinnedTreeDigest; _verifiedReceipt = CloneReceiptSnapshot(receipt); }
    internal ExecutionSourceWorkspaceMaterializer Owner { get; }
    internal string WorkspaceId { get; }
    internal string OwnerRoot { get; }
    internal string OwnerToken { get; }
    /// <summary>
    /// Each read builds a new copy of the stored request.
    /// </summary>
    internal ExecutionSourceWorkspaceRequest RequestSnapshot => ExecutionSourceWorkspaceMaterializer.CloneRequest(_verifiedRequest);
    internal bool IsInactive => Volatile.Read(ref _inactive) == 1;
    public string WorkspacePath { get; }
    public string PinnedTreeDigest { get; }
    /// <summary>
    /// Each access builds a new receipt, including new submodule and LFS lists.
    /// </summary>
    public ExecutionSourceClosureReceipt Receipt => CloneReceiptSnapshot(_verifiedReceipt);
    /// <summary>
    /// Reads the stored receipt directly without copying, because only a string is returned.
    /// </summary>
    internal string VerifiedSourceClosureDigest => _verifiedReceipt.SourceClosureDigest;
    /// <summary>
    /// Exchange writes 1 whatever the earlier value was, so a second call leaves the flag at 1.
    /// </summary>
    internal void MarkInactive() => Interlocked.Exchange(ref _inactive, 1);
    /// <summary>
    /// Copies the receipt field by field and rebuilds both nested lists as read-only arrays of
    /// cloned items, so the result shares no list with the source; a null Submodules or LfsObjects
    /// makes Select throw ArgumentNullException.
    /// </summary>
    internal static ExecutionSourceClosureReceipt CloneReceiptSnapshot(ExecutionSourceClosureReceipt receipt) => new()
    {
        ContractVersion = receipt.ContractVersion,
        AccountId = receipt.AccountId,
        WorkId = receipt.WorkId,
        AttemptId = receipt.AttemptId,
        WorkspaceId = receipt.WorkspaceId,
        RepositoryId = receipt.RepositoryId,
        RepositoryUrl = receipt.RepositoryUrl,
        RequestedCommitSha = receipt.RequestedCommitSha,
        ResolvedCommitSha = receipt.ResolvedCommitSha,
        TreeSha = receipt.TreeSha,
        SourceClosureDigest = receipt.SourceClosureDigest,
        SubmodulePolicy = receipt.SubmodulePolicy,
        LfsPolicy = receipt.LfsPolicy,
        Submodules = Array.AsReadOnly(receipt.Submodules.Select(CloneSubmodule).ToArray()),
        LfsObjects = Array.AsReadOnly(receipt.LfsObjects.Select(CloneLfsObject).ToArray())
    };
    /// <summary>
    /// Field-by-field copy of one submodule identity, used by CloneReceiptSnapshot.
    /// </summary>
    private static ExecutionSubmoduleIdentity CloneSubmodule(ExecutionSubmoduleIdentity identity) => new()
    {
        ContractVersion = identity.ContractVersion,
        Path = identity.Path,
        RepositoryId = identity.RepositoryId,
        RepositoryUrl = identity.RepositoryUrl,
        CommitSha = identity.CommitSha,
        TreeSha = identity.TreeSha
    };
    /// <summary>
    /// Field-by-field copy of one LFS object identity, used by CloneReceiptSnapshot.
    /// </summary>
    private static ExecutionLfsObjectIdentity CloneLfsObject(ExecutionLfsObjectIdentity identity) => new()
    {
        ContractVersion = identity.ContractVersion,
        Path = identity.Path,
        Oid = identity.Oid,
        Size = identity.Size
    };
}
