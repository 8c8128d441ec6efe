/*
 * Holds a verified recovery snapshot of a workspace: the request, the closure receipt, the
 * canonical root, the owner token and the pinned tree digest. Request and receipt are copied on
 * construction and again on every read. The owner token is marked JsonIgnore and replaced by
 * "[redacted]" in ToString. Two small records carry an owner marker and a git command's exit code
 * and output.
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

/// <summary>Verified recovery snapshot. The token is internal; public reconstruct has no caller authority.</summary>
internal sealed class ExecutionSourceWorkspaceRecoverySnapshot
{
    private readonly ExecutionSourceWorkspaceRequest _request;
    private readonly ExecutionSourceClosureReceipt _receipt;
    /// <summary>
    /// Copies the request and receipt, so later edits to the caller's objects do not change the
    /// snapshot.
    /// </summary>
    internal ExecutionSourceWorkspaceRecoverySnapshot(ExecutionSourceWorkspaceRequest request, ExecutionSourceClosureReceipt receipt, string canonicalRoot, string ownerToken, string pinnedTreeDigest)
    { _request = ExecutionSourceWorkspaceMaterializer.CloneRequest(request); _receipt = ExecutionSourceWorkspaceMaterialization.CloneReceiptSnapshot(receipt); CanonicalRoot = canonicalRoot; OwnerToken = ownerToken; PinnedTreeDigest = pinnedTreeDigest; }
    internal ExecutionSourceWorkspaceRequest RequestSnapshot => ExecutionSourceWorkspaceMaterializer.CloneRequest(_request);
    internal ExecutionSourceClosureReceipt Receipt => ExecutionSourceWorkspaceMaterialization.CloneReceiptSnapshot(_receipt);
    internal string CanonicalRoot { get; }
    /// <summary>
    /// Excluded from JSON through the JsonIgnore attribute.
    /// </summary>
    [JsonIgnore]
    internal string OwnerToken { get; }
    internal string PinnedTreeDigest { get; }
    /// <summary>
    /// Prints only the canonical root and a fixed "[redacted]" in place of the token.
    /// </summary>
    public override string ToString() => "ExecutionSourceWorkspaceRecoverySnapshot { CanonicalRoot = " + CanonicalRoot + ", OwnerToken = [redacted] }";
}

/// <summary>
/// SourceClosureDigest is optional and defaults to null when left out.
/// </summary>
internal sealed record OwnerMarker(string ContractVersion, string OwnerToken, string AccountId, string WorkId, string AttemptId, string WorkspaceId, string? SourceClosureDigest = null);
/// <summary>
/// Holds only the exit code and standard output of a git command; standard error is not part of it.
/// </summary>
internal sealed record GitResult(int ExitCode, string StandardOutput);
