namespace Dramenex.Code.Server;

/// <summary>The workspace-independent typed SDK action catalog the SDK actions route lists.</summary>
internal static class WorkflowVNextSdkActionCatalog
{
    public static IReadOnlyList<WorkflowVNextSdkOperationDescriptor> List(WorkflowVNextSdkActionExecutor executor) =>
        executor.ListCatalogActions();
}
