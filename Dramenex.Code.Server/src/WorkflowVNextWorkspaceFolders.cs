/*
 * Lists the subfolders of a workflow's workspace by asking that workspace's execution machine for
 * a directory listing. ListAsync validates the relative path, then checks the definition, the
 * workspace authorization and the version's filesystem.list grant, and confirms that the execution
 * target is online and agrees with the database. It then sends one list request through the
 * machine gateway and passes the JSON reply to ParseListing, which rejects malformed or
 * out-of-scope entries and keeps only directories. Failures raise WorkflowVNextNotFoundException,
 * or WorkflowVNextWorkspaceFolderException with a code.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextWorkspaceFoldersService(
    IDbContextFactory<CellDbContext> contextFactory,
    WorkflowVNextStore store,
    ExecutionTargetRegistry targets,
    IWorkflowMachineGateway machine,
    ApplicationAuthorizationService authorization)
{
    private const int MaximumPathLength = 1024;
    /// <summary>
    /// Counts every entry in a reply before files are filtered out, so a folder with few subfolders
    /// but many files is still rejected.
    /// </summary>
    private const int MaximumEntries = 500;

    public async Task<WorkflowVNextWorkspaceFolderListing> ListAsync(
        DeviceAuthClaims claims,
        string definitionId,
        string versionId,
        string? path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // The path is validated before any store access, so a bad path fails before definitions
        // are loaded or authorization runs.
        var normalizedPath = NormalizePath(path);
        var definition = await store.GetDefinitionAsync(claims.AccountId, definitionId, cancellationToken)
            .ConfigureAwait(false);
        // A definition that exists but is not active raises the same not-found exception as a
        // missing one.
        if (definition is null || definition.LifecycleStatus != "active")
        {
            throw new WorkflowVNextNotFoundException();
        }

        var workspace = await store.RequireWorkspaceAsync(
                claims.AccountId,
                definition.Owner.WorkspaceId,
                cancellationToken)
            .ConfigureAwait(false);
        var workflowAuthorization = AuthorizationResource.ForWorkflow(
            claims.AccountId,
            definition.Id,
            workspace.ProjectId,
            workspace.Id);
        var workspaceAuthorization = AuthorizationResource.ForWorkspace(
            claims.AccountId,
            workspace.Id,
            workspace.ProjectId);
        // The same permission is checked against both the workflow resource and the workspace
        // resource, and both checks run before the version is loaded.
        authorization.Authorize(
            claims,
            "workflows.sdk.filesystem.read.delegate",
            workflowAuthorization);
        authorization.Authorize(
            claims,
            "workflows.sdk.filesystem.read.delegate",
            workspaceAuthorization);

        var version = await store.GetVersionAsync(claims.AccountId, versionId, cancellationToken)
            .ConfigureAwait(false);
        // A version id that belongs to another definition is treated as not found.
        if (version is null || !string.Equals(version.DefinitionId, definition.Id, StringComparison.Ordinal))
        {
            throw new WorkflowVNextNotFoundException();
        }

        // The grant must be scoped to this exact workspace id, so a filesystem.list grant for
        // another workspace does not count.
        if (!HasWorkspaceListGrant(version.Permissions, workspace.Id))
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "workflow_filesystem_list_not_granted",
                "Publish this workflow version with filesystem.list permission for its selected workspace before browsing folders.");
        }

        var targetId = workspace.ExecutionEnvironmentId;
        if (string.IsNullOrWhiteSpace(targetId))
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "execution_target_unavailable",
                "The selected workspace has no execution target.");
        }

        var target = await targets.TryResolveAsync(claims.AccountId, targetId, cancellationToken)
            .ConfigureAwait(false);
        var machineId = target?.MachineId;
        var environmentId = target?.ExecutionEnvironmentId;
        // The resolved target must be the workspace's own execution environment, belong to the
        // caller's account, be online, advertise filesystem, be a host or sandbox, and name a
        // machine, which the request below depends on.
        if (target is null ||
            target.AccountId != claims.AccountId ||
            !string.Equals(target.TargetId, targetId, StringComparison.Ordinal) ||
            !string.Equals(environmentId, targetId, StringComparison.Ordinal) ||
            !target.Online ||
            !target.Capabilities.Contains("filesystem") ||
            target.Kind is not ("host" or "sandbox") ||
            string.IsNullOrWhiteSpace(machineId))
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "execution_target_unavailable",
                "The selected workspace target is offline or unavailable.");
        }

        // Cross-checks the registry's view of the target against the database before anything is
        // sent to the machine.
        await DemandCurrentMachinePrincipalAsync(
                claims.AccountId,
                workspace,
                target,
                cancellationToken)
            .ConfigureAwait(false);

        var accountContext = WorkflowAuthContext.Create(
            claims.AccountId,
            $"workflow-vnext:folder-picker:{definition.Id}:{version.Id}");
        // A new GUID on each call gives every listing its own idempotency key, so repeated browses
        // are sent as separate requests.
        var request = new WorkflowVNextFileActionRequest(
            claims.AccountId,
            workspace.Id,
            machineId,
            target.TargetId,
            environmentId,
            workspace.Cwd,
            normalizedPath,
            "list",
            Content: null,
            IdempotencyKey: $"workflow-vnext-folder-picker:{Guid.NewGuid():N}",
            accountContext);
        var response = await machine.ExecuteVNextFileAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // ParseListing compares the returned paths against normalizedPath, so it must receive the
        // same normalized value that was sent.
        return ParseListing(normalizedPath, response);
    }

    /// <summary>
    /// Null or empty selects the root as "."; a literal "." is rejected below as a
    /// current-directory segment, so the root can only be requested by omitting the path.
    /// </summary>
    internal static string NormalizePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ".";
        }

        // Rejects absolute, home-relative and Windows-style forms: a leading slash, a tilde, a
        // backslash, a colon or NUL.
        if (path.Length > MaximumPathLength ||
            path.Contains('\0') ||
            path.Contains('\\') ||
            path.Contains(':') ||
            path.StartsWith("/", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path == "~" ||
            path.StartsWith("~/", StringComparison.Ordinal))
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "invalid_folder_path",
                "Folder paths must be workspace-relative.");
        }

        // Example: "src/app" splits into src and app and comes back unchanged, while "src//app" or
        // "src/" yields an empty segment and throws, as does any ".." segment.
        var segments = path.Split('/');
        if (segments.Any(segment => !IsSafePathSegment(segment)))
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "invalid_folder_path",
                "Folder paths must not contain empty, current, or parent path segments.");
        }

        return string.Join('/', segments);
    }

    internal static WorkflowVNextWorkspaceFolderListing ParseListing(
        string path,
        JsonElement response)
    {
        // Anything other than an object with success set to true and an entries array is reported
        // as an unavailable listing.
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("success", out var success) ||
            success.ValueKind != JsonValueKind.True ||
            !response.TryGetProperty("entries", out var entries) ||
            entries.ValueKind != JsonValueKind.Array)
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "folder_listing_invalid",
                "The workspace folder listing is unavailable.");
        }

        if (entries.GetArrayLength() > MaximumEntries)
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "folder_listing_too_large",
                "This folder has too many entries to browse safely.");
        }

        var directories = new List<WorkflowVNextWorkspaceFolderEntry>();
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object ||
                !entry.TryGetProperty("name", out var nameElement) ||
                nameElement.ValueKind != JsonValueKind.String ||
                !entry.TryGetProperty("path", out var pathElement) ||
                pathElement.ValueKind != JsonValueKind.String ||
                !entry.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String)
            {
                throw new WorkflowVNextWorkspaceFolderException(
                    "folder_listing_invalid",
                    "The workspace folder listing contains an invalid entry.");
            }

            var name = nameElement.GetString();
            var returnedPath = pathElement.GetString();
            var type = typeElement.GetString();
            // Names follow the same segment rules as requested paths, plus a 255-character limit,
            // and the type must be one of three known values.
            if (!IsChildName(name) || type is not ("directory" or "file" or "other"))
            {
                throw new WorkflowVNextWorkspaceFolderException(
                    "folder_listing_invalid",
                    "The workspace folder listing contains an invalid entry.");
            }

            // Example: for path "src" and name "app" the expected path is "src/app"; at the root
            // it is just "app".
            var expectedPath = path == "."
                ? name
                : $"{path}/{name}";
            // Backslashes become slashes, and at the root a leading "./" is dropped, so "src\app"
            // or "./app" can still match.
            var normalizedReturnedPath = returnedPath!.Replace(
                '\\',
                '/');
            if (path == "." &&
                normalizedReturnedPath.StartsWith("./", StringComparison.Ordinal))
            {
                normalizedReturnedPath = normalizedReturnedPath[2..];
            }

            // Each entry must be a direct child of the requested folder, and a single mismatch
            // fails the whole listing instead of skipping that entry.
            if (!string.Equals(
                    normalizedReturnedPath,
                    expectedPath,
                    StringComparison.Ordinal))
            {
                throw new WorkflowVNextWorkspaceFolderException(
                    "folder_listing_invalid",
                    "The workspace folder listing contains an out-of-scope path.");
            }

            if (type == "directory")
            {
                directories.Add(new WorkflowVNextWorkspaceFolderEntry(
                    name!,
                    expectedPath,
                    true));
            }
        }

        // Only directories are returned, and the root is reported as an empty string rather than
        // ".".
        return new WorkflowVNextWorkspaceFolderListing(
            path == "." ? string.Empty : path,
            directories);
    }

    /// <summary>
    /// Loads the environment with its machine and principal in a fresh, untracked context. The
    /// environment must match the target's id, machine and kind and be online by its stored
    /// lifecycle and health. Its machine and principal must belong to the account, and the
    /// principal must be of kind machine and not revoked.
    /// </summary>
    private async Task DemandCurrentMachinePrincipalAsync(
        string accountId,
        CellWorkspace workspace,
        ExecutionTargetDescriptor target,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var environment = await context.ExecutionEnvironments
            .AsNoTracking()
            .Include(item => item.Machine)
            .ThenInclude(machine => machine!.Principal)
            .SingleOrDefaultAsync(
                item => item.AccountId == accountId &&
                    item.Id == workspace.ExecutionEnvironmentId,
                cancellationToken)
            .ConfigureAwait(false);
        if (environment is null ||
            !string.Equals(
                environment.Id,
                target.ExecutionEnvironmentId,
                StringComparison.Ordinal) ||
            !string.Equals(
                environment.MachineId,
                target.MachineId,
                StringComparison.Ordinal) ||
            environment.Kind != target.Kind ||
            !ExecutionTargetMapping.IsOnline(
                environment.LifecycleState,
                environment.HealthStatus) ||
            environment.Machine?.AccountId != accountId ||
            environment.Machine.Principal?.AccountId != accountId ||
            environment.Machine.Principal.Kind != "machine" ||
            environment.Machine.Principal.RevokedAt is not null)
        {
            throw new WorkflowVNextWorkspaceFolderException(
                "execution_target_unavailable",
                "The selected workspace machine is unavailable.");
        }
    }

    /// <summary>
    /// True when any permission read from the version is named filesystem.list and has a scope
    /// equal to the workspace id under ordinal comparison.
    /// </summary>
    internal static bool HasWorkspaceListGrant(JsonElement? value, string workspaceId)
    {
        var permissions = WorkflowVNextAgents.ReadPermissions(value);
        return permissions.Any(permission =>
            permission.Name == "filesystem.list" &&
            string.Equals(
                permission.Scope,
                workspaceId,
                StringComparison.Ordinal));
    }

    private static bool IsChildName(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value is not ("." or "..") &&
        value.Length <= 255 &&
        IsSafePathSegment(value);

    /// <summary>
    /// A segment must be non-empty, not "." or "..", and free of slashes, control characters below
    /// space, and the characters reserved in Windows file names.
    /// </summary>
    private static bool IsSafePathSegment(string value) =>
        value.Length > 0 &&
        value is not ("." or "..") &&
        !value.Contains('/') &&
        !value.Any(character => character < ' ' ||
            character is '\0' or '<' or '>' or ':' or '"' or '\\' or '|' or '?' or '*');
}

/// <summary>
/// Code carries a short machine-readable reason such as invalid_folder_path, while the message
/// holds the human-readable text.
/// </summary>
internal sealed class WorkflowVNextWorkspaceFolderException(string code, string message)
    : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
