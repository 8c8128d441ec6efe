using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Name, description and whether the operation writes; the write flag goes to AddFileOperation
    /// for each entry.
    /// </summary>
    private static readonly (string Name, string Description, bool Write)[] FileOperations =
    [
        ("filesystem.read", "Read a file inside the selected workspace.", false),
        ("filesystem.list", "List entries inside the selected workspace.", false),
        ("filesystem.write", "Write a file inside the selected workspace.", true),
        ("filesystem.create", "Create a directory inside the selected workspace.", true),
        ("filesystem.delete", "Delete a file or directory inside the selected workspace.", true),
    ];

    /// <summary>
    /// Every typed SDK action this executor runs, independent of a workspace: resources are named by
    /// kind rather than bound to one workspace, target or project, and MCP tools are left to the
    /// per-workspace catalog.
    /// </summary>
    internal IReadOnlyList<WorkflowVNextSdkOperationDescriptor> ListCatalogActions()
    {
        // Requirements name a resource kind only, so the same list serves every workspace, target
        // and project.
        WorkflowVNextSdkResourceRequirement workspace = new("workspace", "workspace", "Selected workspace root");
        WorkflowVNextSdkResourceRequirement target = new("target", "target", "Selected execution target");
        WorkflowVNextSdkResourceRequirement project = new("project", "project", "Owning project");
        var descriptors = new List<WorkflowVNextSdkOperationDescriptor>();
        foreach (var (name, description, write) in FileOperations)
            AddFileOperation(descriptors, workspace, name, description, write);
        descriptors.Add(Descriptor("target.command", "Run a command on the selected execution target.", CommandSchema,
            ["machine.terminal.use"], [target, workspace]));
        descriptors.Add(Descriptor("session.spawn", "Start a Dramenex Code session in the selected project and workspace.", SessionSchema,
            ["sessions.execute"], [project, workspace, target]));
        descriptors.Add(Descriptor("session.run", "Start a Dramenex Code session, send one prompt, and return its terminal report and artifacts.", SessionTurnSchema,
            ["sessions.execute"], [project, workspace, target]));
        descriptors.Add(Descriptor("notification.send", "Send an account notification for this workflow run.", NotificationSchema,
            ["notifications.manage"], [new WorkflowVNextSdkResourceRequirement("workflow", "workflow", "This workflow definition")]));
        // Listed only when the project intelligence service is present, so the catalog differs
        // between hosts with and without it.
        if (projectIntelligence is not null)
            descriptors.Add(Descriptor("project.intelligence",
                "Discover project sources, save reviewable knowledge and link supported findings to work.",
                ProjectIntelligenceProcessService.ActionSchema, ["project.intelligence"], [project]));
        descriptors.Add(Descriptor("http.request", "Make an explicitly granted HTTP request and return its typed response.", HttpSchema,
            ["http.request"], [new WorkflowVNextSdkResourceRequirement("host", "url.host", "HTTP host allowed by the workflow permission")]));
        // With no installed tool bindings, no capability invoke descriptor is listed.
        var capabilities = ListInstalledToolBindings();
        if (capabilities.Count > 0) descriptors.Add(CreateCapabilityInvokeDescriptor(capabilities));
        return descriptors;
    }

    /// <summary>The typed SDK catalog as the node-catalog list shows it for an account.</summary>
    internal Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>> CatalogSnapshotAsync(
        string accountId,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is observed only here; the catalog itself is built synchronously and does
        // not depend on the account.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ListCatalogActions());
    }
}
