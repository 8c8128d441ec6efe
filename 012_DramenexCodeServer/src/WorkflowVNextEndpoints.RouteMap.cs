namespace Dramenex.Code.Server;

/// <summary>
/// The vNext workflow routes, mapped by CellWebHost. Each path (as the first commit's API names
/// it: WorkflowVNextClient's operations and WorkflowVNextEndpoints.4) goes to the handler of this
/// version, which works on the built WorkflowVNextStore. WorkflowVNextEndpoints.4 holds another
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
    }
}
