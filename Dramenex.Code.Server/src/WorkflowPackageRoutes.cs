/*
 * Route templates for workflow package imports and exports, with placeholders in braces for
 * workspace, import, definition, version and export ids.
 */
namespace Dramenex.Code.Server;

internal static class WorkflowPackageRoutes
{
    /// <summary>
    /// The collection of imports for a workspace; the next three routes address one import and its
    /// resolve and apply steps.
    /// </summary>
    public const string Imports = "/vnext/workflow/workspaces/{workspaceId}/package-imports";
    public const string Import = "/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}";
    public const string ResolveImport = "/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/resolve";
    public const string ApplyImport = "/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/apply";
    /// <summary>
    /// Package source routes for a definition's draft and for a version.
    /// </summary>
    public const string DraftSource = "/vnext/workflow/definitions/{definitionId}/draft/package-source";
    public const string VersionSource = "/vnext/workflow/versions/{versionId}/package-source";
    /// <summary>
    /// DraftPackage addresses a draft's export. The remaining routes group exports by version or
    /// workspace, down to a single export and its revoke action.
    /// </summary>
    public const string DraftPackage = "/vnext/workflow/definitions/{definitionId}/draft/package-export";
    public const string VersionExports = "/vnext/workflow/versions/{versionId}/package-exports";
    public const string WorkspaceExports = "/vnext/workflow/workspaces/{workspaceId}/package-exports";
    public const string Export = "/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}";
    public const string RevokeExport = "/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}/revoke";
}
