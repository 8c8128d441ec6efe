using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon.Mcp;
using Dramenex.ServiceCatalog;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Registers the governed memory root a daemon call is about to use in the user's signed
/// extension-state registry, under the binding the shared MCP server later hands the memory tools
/// (repository, project or workspace), so those tools find the root registered to this account.
/// </summary>
public static class ExtensionStateMemoryRootRegistrationService
{
    /// <summary>
    /// With no memory root, the working directory's repository-local .dramenex root is registered
    /// (the project tools config lives there). A root already registered to the same account and
    /// binding is accepted; one registered to another is refused. When
    /// <paramref name="allowPersistedMemoryAgentEnvDac"/> is set, a root created here is created
    /// readable by its owner only, since persisted memory-agent env settings are written into it.
    /// </summary>
    public static async Task RegisterAsync(
        string accountId,
        string? workspaceId,
        WorkspaceMemoryRoot? memoryRoot,
        string workingDirectory,
        string homeDir,
        bool allowPersistedMemoryAgentEnvDac,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);

        string repositoryRoot = SharedMcpServer.FindRepositoryRoot(workingDirectory);
        string repositoryDramenexRoot = Path.GetFullPath(Path.Combine(repositoryRoot, ".dramenex"));
        string rootPath = Path.GetFullPath(memoryRoot?.Root ?? repositoryDramenexRoot);
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The binding is chosen as SharedMcpServer chooses it for the memory tools.
        bool repositoryLocal = string.Equals(
            Path.TrimEndingDirectorySeparator(rootPath),
            Path.TrimEndingDirectorySeparator(repositoryDramenexRoot),
            comparison);
        bool projectLocal = !repositoryLocal
            && memoryRoot is { Kind: WorkspaceMemoryRootKind.ProjectShared, RawValue: { } raw }
            && raw.StartsWith("project:", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(raw["project:".Length..]);
        var (bindingKind, bindingId) = repositoryLocal
            ? (ExtensionStateMemoryRootBindingKind.Repository, SharedMcpServer.StableRepositoryBindingId(repositoryRoot))
            : projectLocal
                ? (ExtensionStateMemoryRootBindingKind.Project, memoryRoot!.RawValue!["project:".Length..])
                : (ExtensionStateMemoryRootBindingKind.Workspace, workspaceId);
        if (string.IsNullOrWhiteSpace(bindingId))
            throw new ArgumentException("A workspace memory root needs a workspace id.", nameof(workspaceId));

        if (!Directory.Exists(rootPath))
        {
            if (allowPersistedMemoryAgentEnvDac && !OperatingSystem.IsWindows())
                Directory.CreateDirectory(rootPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            else
                Directory.CreateDirectory(rootPath);
        }

        using var recovery = ExtensionStateRecoveryKeyStore.OpenOrCreate(ExtensionStateRecoveryKeyStore.DefaultPath());
        using var registry = new ExtensionStateMemoryRootRegistry(homeDir, recovery.Key.Span);
        var snapshot = await registry.ReadVerifiedSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var existing = snapshot.Roots.FirstOrDefault(root => string.Equals(root.CanonicalRootPath, rootPath, comparison));
        if (existing is null)
        {
            await registry.RegisterAsync(new(accountId, bindingKind, bindingId, rootPath), cancellationToken).ConfigureAwait(false);
            return;
        }
        if (!string.Equals(existing.AccountId, accountId, StringComparison.Ordinal)
            || existing.BindingKind != bindingKind
            || !string.Equals(existing.BindingId, bindingId, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("The memory root is registered to a different account or binding.");
    }
}
