/*
 * Starts a code session for a workbench queue item by building a start body from the request and
 * the stored workspace, project and account defaults. It sends that body to the bundled local
 * runtime through an in-memory POST, without a network hop. It then reads the JSON that the
 * runtime wrote to reach a result. The magentic team layout is added only when the resolved
 * strategy asks for it.
 */
using System.Linq;
using System.Text.Json;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed partial class WorkbenchQueueSessionLauncher : IWorkbenchQueueSessionLauncher
{
    private readonly IServiceProvider services;
    public WorkbenchQueueSessionLauncher(IServiceProvider services) => this.services = services;

    public async Task<WorkbenchQueueLaunchResult> LaunchAsync(WorkbenchQueueLaunchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The workspace and project lookups may return null; BuildStartBody treats each missing
        // one as having no defaults.
        var data = services.GetRequiredService<BundledLocalDataStore>();
        var workspace = data.FindWorkspace(request.Caller.AccountId, request.WorkspaceId);
        var project = data.FindProject(request.Caller.AccountId, request.ProjectId);
        var body = BuildStartBody(request, workspace, project, data.GetAccountDefaultModel(request.Caller.AccountId));
        using var responseBody = new MemoryStream();
        // A synthetic HttpContext lets the runtime's HTTP handler run in-process; its response
        // body is captured in the memory stream so it can be read back.
        var http = new Microsoft.AspNetCore.Http.DefaultHttpContext { RequestServices = services };
        http.Request.Method = Microsoft.AspNetCore.Http.HttpMethods.Post;
        http.Request.Path = "/v1/agent-sessions";
        http.RequestAborted = cancellationToken;
        http.Response.Body = responseBody;
        // The first await produces a result object; ExecuteAsync then writes that result's status
        // code and JSON into responseBody.
        await (await BundledLocalRuntime.StartCodeSessionAsync(http, body, request.Caller).ConfigureAwait(false)).ExecuteAsync(http).ConfigureAwait(false);
        // The stream must be rewound after writing, or the parser would start at the end and find
        // no content.
        responseBody.Position = 0;
        using var document = await JsonDocument.ParseAsync(responseBody, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        var sessionId = TryReadString(root, "session_id");
        // Success needs both a 2xx status and a non-blank session_id; "replayed" counts only when
        // it is the JSON literal true.
        if (http.Response.StatusCode is >= 200 and < 300 && !string.IsNullOrWhiteSpace(sessionId))
            return new WorkbenchQueueLaunchResult(sessionId, root.TryGetProperty("replayed", out var reused) && reused.ValueKind == JsonValueKind.True, null);
        // The error code prefers "error", then "code", then a synthetic name such as
        // workbench_session_launch_http_409. A non-blank message is appended after a colon.
        var error = TryReadString(root, "error") ?? TryReadString(root, "code") ?? $"workbench_session_launch_http_{http.Response.StatusCode}";
        var message = TryReadString(root, "message");
        return new WorkbenchQueueLaunchResult(string.Empty, false, string.IsNullOrWhiteSpace(message) ? error : error + ": " + message);
    }

    internal static BundledLocalRuntime.StartCodeSessionBody BuildStartBody(
        WorkbenchQueueLaunchRequest request,
        Dramenex.Cell.Db.Snapshot.CellWorkspaceRow? workspace,
        Dramenex.Cell.Db.Snapshot.CellProjectRow? project,
        string accountDefaultModel)
    {
        var launch = request.ItemPlan.Launch;
        // Release work always runs as "single". An item strategy of "inherit" takes the plan-level
        // mode; any other item value is used as given.
        var effectiveStrategy = request.Work.Kind == "release"
            ? "single"
            : request.ItemPlan.Strategy == "inherit"
                ? request.Plan.Strategy.Mode
                : request.ItemPlan.Strategy;
        var useMagentic = string.Equals(effectiveStrategy, "magentic", StringComparison.Ordinal);
        // The model falls back from launch to workspace to project to account default. Reasoning
        // effort has no account-level fallback, so it may stay null.
        var model = launch?.Model ?? workspace?.DefaultModel ?? project?.DefaultModel ?? accountDefaultModel;
        var reasoningEffort = launch?.ReasoningEffort ?? workspace?.DefaultReasoningEffort ?? project?.DefaultReasoningEffort;
        var teamRun = useMagentic ? BuildMagenticTeamRun(request, model ?? "auto", reasoningEffort) : null;
        var initialPrompt = BuildInitialPrompt(request, effectiveStrategy);
        // The body carries only the launch overrides, so the resolved model and effort reach the
        // runtime only through teamRun.
        return new BundledLocalRuntime.StartCodeSessionBody(
            workspace?.ExecutionEnvironmentId, workspace?.Cwd, null, false,
            request.WorkspaceId, request.ProjectId, null, null, null,
            launch?.Model, launch?.ReasoningEffort, launch?.PermissionMode, null, null, null,
            useMagentic ? "magentic" : "none", teamRun, launch?.IntegrationAccountId,
            null, false, null, null, null, null, null, null,
            request.ItemPlan.FastMode,
            request.WorkItemId, request.WorkItemRevision, request.QueueRevision, initialPrompt, request.Plan.Revision,
            request.Steps.Select(step => new BundledLocalRuntime.SelectedWorkStepRevisionBody(step.StepId, step.Revision)).ToArray());
    }

    private static BundledLocalRuntime.StartCodeSessionTeamRunBody BuildMagenticTeamRun(
        WorkbenchQueueLaunchRequest request,
        string model,
        string? reasoningEffort)
    {
        var launch = request.ItemPlan.Launch;
        // Only four roles exist, so any size from 4 to 8 yields all four. MaxAgents 1 clamps to 3,
        // and MaxAgents 20 clamps to 8.
        var size = Math.Clamp(request.Plan.Strategy.MaxAgents, 3, 8);
        var allRoles = new List<BundledLocalRuntime.StartCodeSessionTeamRoleBody>
        {
            new("manager", "Manager", model, reasoningEffort ?? "high", null, launch?.IntegrationAccountId),
            new("coder_1", "Coder 1", model, reasoningEffort ?? "medium", "implementer", launch?.IntegrationAccountId),
            new("coder_2", "Coder 2", model, reasoningEffort ?? "medium", "implementer", launch?.IntegrationAccountId),
            new("reviewer", "Reviewer", model, reasoningEffort ?? "high", "reviewer", launch?.IntegrationAccountId),
        };
        // At size 3, coder_2 is dropped so the team keeps a manager, one coder and the reviewer.
        var roles = size == 3 ? new[] { allRoles[0], allRoles[1], allRoles[3] } : allRoles.Take(size).ToArray();
        return new BundledLocalRuntime.StartCodeSessionTeamRunBody("ship-it", "Ship it", roles);
    }

    /// <summary>
    /// Returns null when the property is absent or not a JSON string, which lets callers chain
    /// fallbacks with ??.
    /// </summary>
    private static string? TryReadString(JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
