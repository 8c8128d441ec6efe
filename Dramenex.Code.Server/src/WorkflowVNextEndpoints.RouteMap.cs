namespace Dramenex.Code.Server;

/// <summary>
/// The vNext workflow routes, mapped by CellWebHost. Each path (as the first commit's API names
/// it: WorkflowVNextClient's operations and the maps of WorkflowVNextEndpoints.AgentEventAndCatalogRoutes.OtherVersion and .RouteMap.OtherVersion) goes to the handler of this
/// version, which works on the built WorkflowVNextStore. WorkflowVNextEndpoints.RouteMap.OtherVersion holds another
/// version of this map whose inline handlers call a store and services that the program does not
/// have, so it stays out of the build.
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/vnext/workflow/definitions", ListDefinitionsAsync);
        app.MapPost("/vnext/workflow/definitions", CreateDefinitionAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}", GetDefinitionAsync);
        app.MapPut("/vnext/workflow/definitions/{definitionId}", UpdateDefinitionAsync);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/archive", ArchiveDefinitionAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft", GetDraftAsync);
        app.MapPut("/vnext/workflow/definitions/{definitionId}/draft", SaveDraftAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/versions", ListVersionsAsync);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/versions", PublishAsync);
        app.MapGet("/vnext/workflow/versions/{versionId}", GetVersionAsync);
        app.MapDelete("/vnext/workflow/versions/{versionId}", DeleteVersionAsync);
        app.MapGet("/vnext/workflow/instances", ListInstancesAsync);
        app.MapPost("/vnext/workflow/instances", CreateInstanceAsync);

        // The authoring catalogs and agent-event subscriptions of .CatalogHandlers, on the paths .AgentEventAndCatalogRoutes.OtherVersion and .RouteMap.OtherVersion name.
        app.MapGet("/vnext/workflow/capabilities", GetCapabilities);
        app.MapGet("/vnext/workflow/provider-accounts", ListProviderAccountsAsync);
        app.MapGet("/vnext/workflow/extension-event-sources", ListPublisherEventSourcesAsync);
        app.MapGet("/vnext/workflow/workspaces", ListWorkspacesAsync);
        app.MapGet("/vnext/workflow/execution-targets", ListExecutionTargetsAsync);
        app.MapGet("/vnext/workflow/event-sources", ListEventSourcesAsync);
        app.MapGet("/vnext/workflow/sdk-actions", ListSdkActionsAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/subworkflows", ListSubworkflowsAsync);
        app.MapGet("/vnext/workflow/agent-event-destinations", ListAgentEventDestinationsAsync);
        app.MapPost("/vnext/workflow/agent-event-subscriptions", CreateAgentEventSubscriptionAsync);
        app.MapGet("/vnext/workflow/agent-event-subscriptions", ListAgentEventSubscriptionsAsync);
        app.MapGet("/vnext/workflow/agent-event-subscriptions/{subscriptionId}/deliveries", ListAgentEventDeliveriesAsync);
        app.MapDelete("/vnext/workflow/agent-event-subscriptions/{subscriptionId}", RevokeAgentEventSubscriptionAsync);

        // Instances, runs, human tasks, waits and inspection: the handlers of .InstanceHandlers, .DraftTestFoldersAndCredentials, .InstanceActionHandlers and .StatusHandlers (and
        // .Runs for run-now and resume, whose only forms stand in the other version), on the paths
        // .RouteMap.OtherVersion, .DraftDebugAndInputRoutes.OtherVersion and .LifecycleAndLogRoutes.OtherVersion name.
        app.MapGet("/vnext/workflow/instances/{instanceId}", GetInstance);
        app.MapPut("/vnext/workflow/instances/{instanceId}", UpdateInstance);
        app.MapDelete("/vnext/workflow/instances/{instanceId}", DeleteInstance);
        app.MapPost("/vnext/workflow/instances/{instanceId}/migrate", MigrateInstance);
        app.MapPost("/vnext/workflow/instances/{instanceId}/rollback", RollbackInstance);
        app.MapPost("/vnext/workflow/instances/{instanceId}/clone", CloneInstance);
        app.MapPost("/vnext/workflow/instances/{instanceId}/enable", EnableAsync);
        app.MapGet("/vnext/workflow/instances/{instanceId}/runs", ListRuns);
        app.MapPost("/vnext/workflow/instances/{instanceId}/runs", RunNowAsync);
        app.MapPost("/vnext/workflow/instances/{instanceId}/run-inputs:validate", InputsValidateAsync);
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/pause", PauseAsync);
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/resume", ResumeAsync);
        // .InstanceActionHandlers' start and stop: no first-commit map names their paths; they stand beside pause and resume.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/start", StartAsync);
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/stop", StopAsync);
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/restart-service", RestartServiceAsync);
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/reconcile", ReconcileAsync);
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/lifecycle", GetLifecycleAsync);
        app.MapGet("/vnext/workflow/runs/{runId}", GetRun);
        app.MapGet("/api/workflow/vnext/runs/{runId}/logs", ListRunLogsAsync);
        app.MapPost("/vnext/workflow/runs/{runId}/cancel", CancelRun);
        app.MapPost("/api/workflow/vnext/runs/{runId}/logs", AppendRunLogAsync);
        app.MapGet("/api/workflow/vnext/runs/{runId}/logs/export", ExportRunLogsAsync);
        app.MapGet("/api/workflow/vnext/runs/{runId}/inspection", InspectRunAsync);
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/logs", ListInstanceLogsAsync);
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/inspection", InspectInstanceAsync);
        app.MapGet("/api/workflow/vnext/slugs/{slug}", GetSlugAsync);
        app.MapGet("/api/workflow/vnext/slugs/{slug}/status", GetSlugStatusAsync);
        app.MapGet("/vnext/workflow/runs/{runId}/waits", ListWaitsForRun);
        app.MapPost("/vnext/workflow/runs/{runId}/retry-failed-node", RetryFailedNodeAsync);
        app.MapGet("/vnext/workflow/instances/{instanceId}/human-tasks", ListHumanTasksAsync);
        app.MapPost("/vnext/workflow/runs/{runId}/human-tasks", HumanTaskCreateAsync);
        app.MapPost("/vnext/workflow/human-tasks/{taskId}/respond", HumanTaskRespondAsync);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/draft/test", TestDraftAsync);
        // Draft debug runs and their debug session: the handlers of .RunDebugInspection, .DraftDebugRuns, .DraftDebugRunList and
        // .DebugCommandRequest, on the paths MapDebugRoutes and MapDraftDebugRoutes (.DraftDebugAndInputRoutes.OtherVersion) name.
        app.MapPost("/vnext/workflow/definitions/{definitionId}/draft/debug", CreateDraftDebugRunAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft/debug/runs", ListDraftDebugRuns);
        app.MapGet("/vnext/workflow/runs/{runId}/debug/source", GetDraftRunDebugSource);
        app.MapGet("/vnext/workflow/runs/{runId}/debug", InspectRunDebug);
        app.MapGet("/vnext/workflow/runs/{runId}/debug/inspect", InspectTriggerIntakeDebug);
        app.MapPost("/vnext/workflow/runs/{runId}/debug", ExecuteRunDebugCommandAsync);
        // Extension-node binding: the handlers of .ExtensionNodeBindingHandlers, on the paths MapExtensionNodeRoutes (.StatusAndExtensionNodeRoutes.OtherVersion) names.
        app.MapGet("/vnext/workflow/extension-nodes", ExtensionNodeChoices);
        app.MapPut("/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-binding", BindExtensionNode);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-configuration", ExtensionNodeBinding);
        app.MapPut("/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-configuration", ConfigureExtensionNode);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/folders", WorkspaceFoldersAsync);
        app.MapPut("/vnext/workflow/definitions/{definitionId}/http-credentials", SetDraftHttpCredentialAsync);
        app.MapDelete("/vnext/workflow/definitions/{definitionId}/http-credentials", DeleteDraftHttpCredentialAsync);
        // Input secrets: .InstanceActionHandlers' handlers; no first-commit map names their paths, so these are formed from the handlers' parameters under the version.
        app.MapPut("/vnext/workflow/definitions/{definitionId}/versions/{versionId}/input-secrets/{moment}", InputSecretPutAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/versions/{versionId}/input-secrets/{moment}/{handle}", InputSecretMetadataAsync);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/versions/{versionId}/input-secrets/{moment}/{handle}/revoke", InputSecretRevokeAsync);
        var handlers = new Handlers();
        app.MapGet("/vnext/workflow/runs/{runId}/attempts", handlers.ListRunAttempts);
        app.MapGet("/vnext/workflow/instances/{instanceId}/services", handlers.ListInstanceServices);
        app.MapGet("/vnext/workflow/services/{activationId}", handlers.GetServiceActivation);
        app.MapGet("/vnext/workflow/instances/{instanceId}/timers", handlers.ListInstanceTimers);
        app.MapGet("/vnext/workflow/catalogs", handlers.GetCatalogs);
        app.MapGet("/vnext/workflow/health", handlers.GetHealth);
        app.MapPost("/vnext/workflow/validate", handlers.ValidateDocument);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/typescript/check", handlers.CheckTypeScript);
        app.MapPost("/vnext/workflow/instances/{instanceId}/waits/{waitId}/signal", handlers.SignalWait);
        // Packages: the handlers of .PackageHandlers (and the apply of .PackageImport), on the paths MapPackageRoutes names.
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-imports", ListPackageImportsAsync);
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports", StagePackageImportAsync);
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}", GetPackageImportAsync);
        app.MapPut("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}", UpdatePackageImportAsync);
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/resolve", PreviewPackageImportResolutionAsync);
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/apply", ImportPackageAsync);
        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft/package-source", GetDefinitionPackageExportContextAsync);
        app.MapGet("/vnext/workflow/versions/{versionId}/package-source", GetVersionPackageExportContextAsync);
        app.MapPost("/vnext/workflow/definitions/{definitionId}/draft/package-export", CreateDefinitionPackageAsync);
        app.MapPost("/vnext/workflow/versions/{versionId}/package-exports", CreateVersionPackageExportAsync);
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-exports", ListPackageExportsAsync);
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}", GetPackageExportAsync);
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}/revoke", RevokePackageExportAsync);
    }
}
