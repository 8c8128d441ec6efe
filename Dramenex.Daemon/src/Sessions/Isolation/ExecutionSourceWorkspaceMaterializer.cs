using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Checks out one pinned commit of a brokered repository into a private workspace under the
/// workspace root, with git, and hands back the opaque materialization with its closure receipt.
/// Submodules and LFS objects are not fetched: a tree that declares them is refused.
/// </summary>
public sealed class ExecutionSourceWorkspaceMaterializer
{
    private readonly string _workspaceRoot;
    private readonly IExecutionSourceRepositoryAccessResolver _resolver;

    public ExecutionSourceWorkspaceMaterializer(string workspaceRoot, IExecutionSourceRepositoryAccessResolver resolver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);
        // Normalized once, so every workspace path built below sits under this absolute root.
        _workspaceRoot = Path.GetFullPath(workspaceRoot);
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public async Task<ExecutionSourceWorkspaceMaterialization> MaterializeAsync(
        ExecutionSourceWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        // The policy code is kept, but its message is replaced with a fixed one.
        try { ExecutionSourcePolicy.Require(request); }
        catch (ExecutionSourcePolicyException exception) { throw new ExecutionSourceWorkspaceException(exception.Code, "The source request is invalid."); }
        // Every later step reads this copy, not the caller's object.
        var verified = CloneRequest(request);
        var access = await _resolver.ResolveAsync(verified, cancellationToken).ConfigureAwait(false)
            ?? throw new ExecutionSourceWorkspaceException("repository_access_denied", "No repository access was resolved.");
        // The resolver must answer for the same repository id and URL, or nothing is fetched.
        if (access.RepositoryId != verified.RepositoryId || access.RepositoryUrl != verified.RepositoryUrl)
            throw new ExecutionSourceWorkspaceException("repository_access_mismatch", "The resolved access names another repository.");
        // 16 random bytes become 32 lowercase hex characters, so two materializations of one
        // workspace id get separate directories.
        var ownerToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var ownerRoot = Path.Combine(_workspaceRoot, verified.AccountId, verified.WorkspaceId + "-" + ownerToken);
        var workspacePath = Path.Combine(ownerRoot, "tree");
        // Only the account directory is created with default access. The owner root and tree below
        // it are made owner-only.
        Directory.CreateDirectory(Path.GetDirectoryName(ownerRoot)!);
        // Both directories must be new. An existing path fails here instead of being reused.
        if (!TryCreatePrivateLinuxDirectory(ownerRoot) || !TryCreatePrivateLinuxDirectory(workspacePath))
            throw new ExecutionSourceWorkspaceException("workspace_create_failed", "The source workspace could not be created.");
        try
        {
            await GitAsync(workspacePath, access, cancellationToken, "init", "--quiet").ConfigureAwait(false);
            // Only the one pinned commit is fetched, at depth 1, from the access's transport URL.
            // "--" keeps the URL and SHA from being read as options.
            await GitAsync(workspacePath, access, cancellationToken, "fetch", "--quiet", "--depth", "1", "--", access.TransportUrl, verified.CommitSha).ConfigureAwait(false);
            await GitAsync(workspacePath, access, cancellationToken, "checkout", "--quiet", "--detach", "FETCH_HEAD").ConfigureAwait(false);
            // Compared ordinally with git's printed hash, so the request must carry that exact
            // form.
            var resolved = (await GitAsync(workspacePath, access, cancellationToken, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
            if (resolved != verified.CommitSha)
                throw new ExecutionSourceWorkspaceException("source_commit_mismatch", "The checked-out commit is not the requested one.");
            // The tree id is recorded in the receipt and digested into the materialization.
            var tree = (await GitAsync(workspacePath, access, cancellationToken, "rev-parse", "HEAD^{tree}").ConfigureAwait(false)).Trim();
            // Only a top-level .gitmodules is checked.
            if (File.Exists(Path.Combine(workspacePath, ".gitmodules")))
                throw new ExecutionSourceWorkspaceException("source_submodules_unsupported", "Submodules are not materialized.");
            var attributes = Path.Combine(workspacePath, ".gitattributes");
            // This is a plain substring test on the top-level file, so any occurrence of
            // "filter=lfs" refuses the tree.
            if (File.Exists(attributes) && (await File.ReadAllTextAsync(attributes, cancellationToken).ConfigureAwait(false)).Contains("filter=lfs", StringComparison.Ordinal))
                throw new ExecutionSourceWorkspaceException("source_lfs_unsupported", "LFS objects are not materialized.");
            // SourceClosureDigest is empty while the receipt is serialized. To check a digest,
            // reset it to empty and serialize again.
            var receipt = new ExecutionSourceClosureReceipt
            {
                ContractVersion = ExecutionSourcePolicy.ContractVersion,
                AccountId = verified.AccountId,
                WorkId = verified.WorkId,
                AttemptId = verified.AttemptId,
                WorkspaceId = verified.WorkspaceId,
                RepositoryId = verified.RepositoryId,
                RepositoryUrl = verified.RepositoryUrl,
                RequestedCommitSha = verified.CommitSha,
                ResolvedCommitSha = resolved,
                TreeSha = tree,
                SourceClosureDigest = string.Empty,
                SubmodulePolicy = verified.SubmodulePolicy,
                LfsPolicy = verified.LfsPolicy,
                Submodules = [],
                LfsObjects = []
            };
            // The closure digest covers every other receipt field, in the receipt's JSON form.
            receipt.SourceClosureDigest = Digest(JsonSerializer.SerializeToUtf8Bytes(receipt));
            // The last argument digests the tree id's text, e.g. "sha256:" followed by 64
            // lowercase hex characters.
            return new ExecutionSourceWorkspaceMaterialization(this, verified, ownerRoot, workspacePath, ownerToken, receipt, Digest(Encoding.UTF8.GetBytes(tree)));
        }
        catch
        {
            // Any failure, cancellation included, removes the whole owner root before rethrowing.
            TryDelete(ownerRoot);
            throw;
        }
    }

    /// <summary>
    /// Marks the workspace inactive and leaves its files on disk.
    /// </summary>
    public void MarkInactive(ExecutionSourceWorkspaceMaterialization materialization)
    {
        RequireOwned(materialization);
        materialization.MarkInactive();
    }

    /// <summary>
    /// Runs synchronously. The workspace is marked inactive before deletion, a missing directory is
    /// accepted, and delete errors propagate.
    /// </summary>
    public Task CleanupAsync(ExecutionSourceWorkspaceMaterialization materialization, CancellationToken cancellationToken = default)
    {
        RequireOwned(materialization);
        cancellationToken.ThrowIfCancellationRequested();
        materialization.MarkInactive();
        if (Directory.Exists(materialization.OwnerRoot)) Directory.Delete(materialization.OwnerRoot, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies every field, including the credential handle.
    /// </summary>
    internal static ExecutionSourceWorkspaceRequest CloneRequest(ExecutionSourceWorkspaceRequest request) => new()
    {
        ContractVersion = request.ContractVersion,
        AccountId = request.AccountId,
        WorkId = request.WorkId,
        AttemptId = request.AttemptId,
        WorkspaceId = request.WorkspaceId,
        RepositoryId = request.RepositoryId,
        RepositoryUrl = request.RepositoryUrl,
        CommitSha = request.CommitSha,
        CredentialHandle = request.CredentialHandle,
        SubmodulePolicy = request.SubmodulePolicy,
        LfsPolicy = request.LfsPolicy
    };

    /// <summary>Creates the directory with owner-only access; false when it exists or cannot be made.</summary>
    public static bool TryCreatePrivateLinuxDirectory(string path)
    {
        // False for any existing path, so a caller never adopts a directory it did not create. On
        // Windows no mode is applied.
        if (Directory.Exists(path) || File.Exists(path)) return false;
        try
        {
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
            else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private void RequireOwned(ExecutionSourceWorkspaceMaterialization materialization)
    {
        ArgumentNullException.ThrowIfNull(materialization);
        // Compared by identity: another materializer over the same root is refused too.
        if (!ReferenceEquals(materialization.Owner, this))
            throw new ExecutionSourceWorkspaceException("workspace_not_owned", "The workspace belongs to another materializer.");
    }

    private static async Task<string> GitAsync(string workingDirectory, ExecutionSourceRepositoryAccess access, CancellationToken cancellationToken, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // The order matters. The access's environment is applied last and overrides anything set
        // here, GIT_ALLOW_PROTOCOL included.
        GitOperationRpc.ConfigureSafeGitEnvironment(startInfo, null);
        // A local (file) transport is taken only where the access says so.
        startInfo.Environment["GIT_ALLOW_PROTOCOL"] = access.AllowLocalTransport ? "http:https:file" : "http:https";
        foreach (var (key, value) in access.Environment ?? new Dictionary<string, string>()) startInfo.Environment[key] = value;
        using var process = Process.Start(startInfo)
            ?? throw new ExecutionSourceWorkspaceException("git_unavailable", "git could not be started.");
        // Both pipes are drained while git runs, so a full buffer cannot stall the process.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // The whole tree is killed. InvalidOperationException means the process has already
            // exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        // Stderr is drained but not reported. Every failing command maps to "source_fetch_failed",
        // and only the subcommand is named.
        await error.ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new ExecutionSourceWorkspaceException("source_fetch_failed", "git " + arguments[0] + " failed.");
        return await output.ConfigureAwait(false);
    }

    private static string Digest(byte[] bytes) => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Best effort: I/O and permission errors are swallowed so the original exception surfaces.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
