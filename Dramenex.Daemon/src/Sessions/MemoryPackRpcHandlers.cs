/*
 * Exposes a workspace memory pack and its project secrets vault to RPC clients as eight named
 * methods. Each handler first opens the pack through LoadPack, which resolves the memory root from
 * the workspace id, the optional cwd and the optional explicit root, then registers that root
 * synchronously. Handlers that change the pack create directories, write a file, save environment
 * values or install an example, and then answer through ToResponse. ToResponse re-reads pack
 * status, migrates project environment into the vault when one resolves, and maps statuses to wire
 * DTOs. Secret handlers answer with the vault's names instead, and status goes through
 * BuildStatus, which turns any failure into an error payload.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Text.Json;

using System.Text.Json.Serialization;

using System.Threading;

using System.Threading.Tasks;


using Dramenex.CodeAgent.Memory;

using Dramenex.CodeAgent.Memory.Examples;


using Dramenex.Daemon.Configuration;


using Dramenex.Daemon.Rpc;

using Dramenex.Wire;

using Microsoft.Extensions.Logging;



namespace Dramenex.Daemon.Sessions;



/// <summary>

/// RPC handlers exposing the workspace memory pack (per-section markdown files,

/// plus an on-disk skeleton initializer).

/// </summary>
public static class MemoryPackRpcHandlers
{
    /// <summary>
    /// Wire names clients send; each is bound to exactly one handler in Install, so changing a
    /// value changes the RPC contract.
    /// </summary>
    public const string StatusMethod = "memoryPack:status";
    public const string InitSkeletonMethod = "memoryPack:init-skeleton";
    public const string WriteMemoryMethod = "memoryPack:write";
    public const string SaveEnvMethod = "memoryPack:save-env";
    public const string InstallExampleMethod = "memoryPack:install-example";
    public const string ListSecretsMethod = "memoryPack:list-secrets";
    public const string SetSecretMethod = "memoryPack:set-secret";
    public const string DeleteSecretMethod = "memoryPack:delete-secret";

    /// <summary>
    /// The captured paths, accountId and logger are shared by every later call of all eight
    /// registered handlers.
    /// </summary>
    public static void Install(
        RpcHandlerManager rpc,
        DramenexPaths paths,
        string accountId,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        // Status ignores the cancellation token and completes synchronously; BuildStatus absorbs
        // its own exceptions.
        rpc.RegisterHandler<MemoryPackStatusRequest, MemoryPackStatusResponse>(
            StatusMethod,
            (req, _) => Task.FromResult(BuildStatus(req, paths, accountId, logger)));

        rpc.RegisterHandler<MemoryPackInitRequest, MemoryPackStatusResponse>(
            InitSkeletonMethod,
            (req, _) =>
            {
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                // The skeleton result is only logged; a false result still yields a normal status
                // response, so callers must read the state from the returned sections.
                var ok = pack.EnsureSkeleton();
                logger.LogInformation(
                    "memoryPack init-skeleton workspaceId={Workspace} root={Root} ok={Ok}",
                    req.WorkspaceId,
                    pack.Root.Root,
                    ok);
                return Task.FromResult(ToResponse(pack, paths, req.WorkspaceId, req.Cwd));
            });

        rpc.RegisterHandler<MemoryPackWriteRequest, MemoryPackStatusResponse>(
            WriteMemoryMethod,
            async (req, ct) =>
            {
                // Validation runs before LoadPack, so a request with missing fields fails without
                // resolving or registering any root.
                ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);
                ArgumentException.ThrowIfNullOrWhiteSpace(req.Kind);
                ArgumentException.ThrowIfNullOrWhiteSpace(req.Slug);

                // The slug pattern is the first guard against path tricks; ContainsPath below
                // checks again after the path is built.
                if (!WorkspaceMemoryPack.SlugPattern.IsMatch(req.Slug))
                {
                    throw new ArgumentException($"Invalid slug '{req.Slug}'.", nameof(req.Slug));
                }

                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                // A false result here becomes an IOException so the write never targets a
                // directory that could not be created.
                if (!pack.Root.EnsureDirectories())
                {
                    throw new IOException($"Cannot create memory pack root at '{pack.Root.Root}'.");
                }

                // Kind is matched case-insensitively: kind "Agent" with slug "reviewer" lowercases
                // to "agent" and resolves to root.AgentFile("reviewer").
                var path = ResolveSlugPath(pack.Root, req.Kind, req.Slug);
                // Rejects any resolved path that lies outside the memory root, raising
                // UnauthorizedAccessException instead of writing.
                if (!pack.Root.ContainsPath(path))
                {
                    throw new UnauthorizedAccessException(
                        $"Path '{path}' escapes the workspace memory root.");
                }

                // Replaces the whole file; a null Content writes an empty file rather than
                // failing.
                await File.WriteAllTextAsync(path, req.Content ?? string.Empty, ct).ConfigureAwait(false);
                // The logged bytes value is the string Length in UTF-16 characters, not the
                // encoded file size.
                logger.LogInformation(
                    "memoryPack write workspaceId={Workspace} kind={Kind} slug={Slug} bytes={Bytes}",
                    req.WorkspaceId,
                    req.Kind,
                    req.Slug,
                    (req.Content ?? string.Empty).Length);
                return ToResponse(pack, paths, req.WorkspaceId, req.Cwd);
            });

        rpc.RegisterHandler<MemoryPackEnvRequest, MemoryPackStatusResponse>(
            SaveEnvMethod,
            (req, _) =>
            {
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                // Unlike the write and install handlers, a false result from EnsureDirectories is
                // ignored here.
                pack.Root.EnsureDirectories();
                // Keys become case-insensitive; a null Values saves an empty map, and incoming
                // keys differing only in case, such as "API_KEY" and "api_key", make this copy
                // throw ArgumentException.
                var values = req.Values is null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(req.Values, StringComparer.OrdinalIgnoreCase);
                pack.Environment.SaveValues(values);
                logger.LogInformation(
                    "memoryPack save-env workspaceId={Workspace} keys={Count}",
                    req.WorkspaceId,
                    values.Count);
                return Task.FromResult(ToResponse(pack, paths, req.WorkspaceId, req.Cwd));
            });

        rpc.RegisterHandler<MemoryPackInstallExampleRequest, MemoryPackStatusResponse>(
            InstallExampleMethod,
            (req, ct) =>
            {
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                if (!pack.Root.EnsureDirectories())
                {
                    throw new System.IO.IOException($"Cannot create memory pack root at '{pack.Root.Root}'.");
                }

                var installer = new ExampleWorkflowInstaller(pack, logger);
                // Omitted fields default to the "ticket-to-pr" example with overwrite off; the
                // cancellation token is passed through to the installer.
                installer.Install(req.Example ?? "ticket-to-pr", req.Overwrite ?? false, ct);
                return Task.FromResult(ToResponse(pack, paths, req.WorkspaceId, req.Cwd));
            });

        rpc.RegisterHandler<MemoryPackSecretsRequest, MemoryPackSecretsResponse>(
            ListSecretsMethod,
            (req, _) =>
            {
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                // RequireVault throws InvalidOperationException when no vault resolves, whereas
                // ToResponse tolerates a missing vault.
                var vault = RequireVault(paths, req.WorkspaceId, req.Cwd);
                // EnsureMigrated runs before ListNames, the same order ToResponse uses, with a
                // null cwd passed as an empty string.
                ProjectEnvironmentMigration.EnsureMigrated(req.Cwd ?? string.Empty, pack.Environment, vault);
                return Task.FromResult(new MemoryPackSecretsResponse(vault.ListNames()));
            });

        rpc.RegisterHandler<MemoryPackSetSecretRequest, MemoryPackSecretsResponse>(
            SetSecretMethod,
            (req, _) =>
            {
                // Name must be non-blank, while Value only has to be non-null, so an empty secret
                // value is accepted.
                ArgumentException.ThrowIfNullOrWhiteSpace(req.Name);
                ArgumentNullException.ThrowIfNull(req.Value);
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                pack.Root.EnsureDirectories();
                var vault = RequireVault(paths, req.WorkspaceId, req.Cwd);
                // The vault is updated first and the meta file in the environment directory is
                // synced afterwards from the vault.
                vault.Set(req.Name, req.Value);
                vault.SyncMetaFile(pack.Environment.EnvironmentDir);
                // Only the trimmed name is logged; the secret value never reaches the log.
                logger.LogInformation(
                    "memoryPack set-secret workspaceId={Workspace} name={Name}",
                    req.WorkspaceId,
                    req.Name.Trim());
                return Task.FromResult(new MemoryPackSecretsResponse(vault.ListNames()));
            });

        rpc.RegisterHandler<MemoryPackDeleteSecretRequest, MemoryPackSecretsResponse>(
            DeleteSecretMethod,
            (req, _) =>
            {
                // Deletion skips EnsureDirectories, unlike set, because it does not need the pack
                // directories created.
                ArgumentException.ThrowIfNullOrWhiteSpace(req.Name);
                var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
                var vault = RequireVault(paths, req.WorkspaceId, req.Cwd);
                vault.Delete(req.Name);
                vault.SyncMetaFile(pack.Environment.EnvironmentDir);
                logger.LogInformation(
                    "memoryPack delete-secret workspaceId={Workspace} name={Name}",
                    req.WorkspaceId,
                    req.Name.Trim());
                return Task.FromResult(new MemoryPackSecretsResponse(vault.ListNames()));
            });
    }

    /// <summary>
    /// Status never throws. Any failure is logged and answered with an empty UserFallback-kind response
    /// whose Error carries the exception message.
    /// </summary>
    private static MemoryPackStatusResponse BuildStatus(
        MemoryPackStatusRequest req,
        DramenexPaths paths,
        string accountId,
        ILogger logger)
    {
        // Any exception from resolving, registering or reading the pack lands in the catch below.
        try
        {
            var pack = LoadPack(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths, accountId);
            return ToResponse(pack, paths, req.WorkspaceId, req.Cwd);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "memoryPack status failed for workspaceId={Workspace}", req.WorkspaceId);
            // The fallback reports an empty root that is not writable, empty lists, and an
            // environment item marked "missing" with zero bytes.
            return new MemoryPackStatusResponse(
                Root: string.Empty,
                RootKind: WorkspaceMemoryRootKind.UserFallback.ToString(),
                RootRawValue: null,
                RootWritable: false,
                Sections: Array.Empty<MemoryPackSectionDto>(),
                Agents: Array.Empty<MemoryPackItemDto>(),
                Workflows: Array.Empty<MemoryPackItemDto>(),
                Teams: Array.Empty<MemoryPackItemDto>(),
                Skills: Array.Empty<MemoryPackItemDto>(),
                Environment: new MemoryPackItemDto(
                    "values",
                    "values.json",
                    "missing",
                    0,
                    null,
                    Array.Empty<string>()),
                UnresolvedReferences: Array.Empty<string>(),
                SecretNames: Array.Empty<string>(),
                Error: ex.Message);
        }
    }

    /// <summary>
    /// Resolves the workspace memory root, registers it for memory-control tools,
    /// and opens the memory pack. Synchronous wrapper (status / skeleton handlers
    /// run inline with the rest of the daemon).
    /// </summary>
    internal static WorkspaceMemoryPack LoadPack(
        string workspaceId,
        string? cwd,
        string? memoryRoot,
        DramenexPaths paths,
        string accountId)
    {
        // Only workspaceId is required; cwd and memoryRoot may be null and are handed to Resolve
        // with the home directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        var root = WorkspaceMemoryRoot.Resolve(workspaceId, cwd, memoryRoot, paths.HomeDir);

        // Blocks on the async registration; GetAwaiter().GetResult() rethrows the original
        // exception rather than an AggregateException, and registration repeats on every handler
        // call.
        ExtensionStateMemoryRootRegistrationService.RegisterAsync(
                accountId,
                workspaceId,
                root,
                string.IsNullOrWhiteSpace(cwd) ? root.Root : cwd!,
                paths.HomeDir,
                allowPersistedMemoryAgentEnvDac: false,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        return new WorkspaceMemoryPack(root);
    }

    /// <summary>
    /// Throws when TryCreate returns null, giving secret handlers a hard failure instead of an
    /// empty list.
    /// </summary>
    private static ProjectSecretsVault RequireVault(DramenexPaths paths, string workspaceId, string? cwd) =>
        ProjectSecretsVault.TryCreate(paths.HomeDir, workspaceId, cwd)
        ?? throw new InvalidOperationException("Cannot resolve project secrets vault for this workspace.");

    /// <summary>
    /// Only the six listed kinds are accepted; any other kind throws ArgumentException.
    /// </summary>
    private static string ResolveSlugPath(WorkspaceMemoryRoot root, string kind, string slug) =>
        kind.ToLowerInvariant() switch
        {
            "memory" => root.MemoryFile(slug),
            "agent" => root.AgentFile(slug),
            "workflow" => root.WorkflowFile(slug),
            "team" => root.TeamFile(slug),
            "skill" => root.SkillFile(slug),
            "environment" => Path.Combine(
                root.EnvironmentDir,
                slug + (slug.Contains('.') ? string.Empty : ".md")),
            _ => throw new ArgumentException($"Unknown kind '{kind}'.", nameof(kind)),
        };

    private static MemoryPackStatusResponse ToResponse(
        WorkspaceMemoryPack pack,
        DramenexPaths paths,
        string workspaceId,
        string? cwd)
    {
        // Status is read again after each mutation, so the response reflects what the handler just
        // wrote.
        var status = pack.ReadStatus(null);
        // A missing vault is not an error here; the response then carries an empty SecretNames
        // list.
        var vault = ProjectSecretsVault.TryCreate(paths.HomeDir, workspaceId, cwd);
        var secretNames = Array.Empty<string>();
        if (vault is not null)
        {
            ProjectEnvironmentMigration.EnsureMigrated(cwd ?? string.Empty, pack.Environment, vault);
            secretNames = vault.ListNames().ToArray();
        }

        // Enum values are sent as strings, and each status collection is copied into an array of
        // DTOs.
        return new MemoryPackStatusResponse(
            status.Root,
            status.RootKind.ToString(),
            status.RootRawValue,
            status.RootWritable,
            Sections: status.Sections.Select(ToDto).ToArray(),
            Agents: status.Agents.Select(ToDto).ToArray(),
            Workflows: status.Workflows.Select(ToDto).ToArray(),
            Teams: status.Teams.Select(ToDto).ToArray(),
            Skills: status.Skills.Select(ToDto).ToArray(),
            Environment: ToDto(status.EnvironmentFile),
            UnresolvedReferences: status.UnresolvedReferences,
            SecretNames: secretNames,
            Error: null);
    }

    /// <summary>
    /// State is the enum name lowercased, and a null LastModified becomes a null millisecond
    /// timestamp.
    /// </summary>
    private static MemoryPackSectionDto ToDto(MemorySectionStatus section) =>
        new(
            Slug: section.Slug,
            Title: section.Title,
            Required: section.Required,
            State: section.State.ToString().ToLowerInvariant(),
            Bytes: section.Bytes,
            LastModifiedMs: section.LastModified?.ToUnixTimeMilliseconds(),
            UnresolvedReferences: section.UnresolvedReferences);

    private static MemoryPackItemDto ToDto(MemoryItemStatus item) =>
        new(
            Slug: item.Slug,
            FileName: item.FileName,
            State: item.State.ToString().ToLowerInvariant(),
            Bytes: item.Bytes,
            LastModifiedMs: item.LastModified?.ToUnixTimeMilliseconds(),
            UnresolvedReferences: item.UnresolvedReferences);
}

/// <summary>
/// JsonPropertyName fixes the camelCase wire names regardless of serializer naming options.
/// </summary>
public sealed record MemoryPackStatusRequest(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot);

/// <summary>
/// Shares the shape of the status request, so the same three fields drive root resolution.
/// </summary>
public sealed record MemoryPackInitRequest(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot);
