using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

/// <summary>
/// Helpers of the agent-session launch (StartCodeSessionAsync, BundledLocalRuntime.StartCodeSession): setup
/// answers, orchestrator and team-run resolution, provider routes and model hints for the daemon
/// spawn request.
/// </summary>
internal static partial class BundledLocalRuntime
{
    // The start's answer is read as session_id (the Workbench queue launcher, the code agent's
    // child-session client), so it is written in snake_case.
    private static readonly JsonSerializerOptions SessionStartJsonOptions =
        new(JsonOptions) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Decide whether a launch must be rolled back after spawn: only an admitted launch whose remote effect started is kept.</summary>
    internal static bool ShouldRollbackLaunchAfterSpawn(WorkbenchLaunchAdmission? admission, bool remoteEffectStarted)
        => admission is null || !remoteEffectStarted;

    /// <summary>Require the Queue worker lease and its embedded human principal to bind the same account and proven context.</summary>
    private static bool SameTrustedQueuePrincipal(DeviceAuthClaims expected, DeviceAuthClaims actual)
        => string.Equals(expected.AccountId, actual.AccountId, StringComparison.Ordinal)
            && string.Equals(expected.PrincipalId, actual.PrincipalId, StringComparison.Ordinal)
            && string.Equals(expected.PrincipalKind, actual.PrincipalKind, StringComparison.Ordinal)
            && string.Equals(expected.Product, actual.Product, StringComparison.Ordinal)
            && string.Equals(expected.ResolvedApplicationId, actual.ResolvedApplicationId, StringComparison.Ordinal)
            && string.Equals(expected.ClientDeviceId, actual.ClientDeviceId, StringComparison.Ordinal)
            && string.Equals(expected.MachineId, actual.MachineId, StringComparison.Ordinal)
            && expected.CredentialVersion == actual.CredentialVersion
            && expected.AccountSecurityVersion == actual.AccountSecurityVersion
            && expected.PolicyVersion == actual.PolicyVersion;

    /// <summary>409 naming the settings the user must supply first, e.g. ["default_model"] or ["llm_integration"].</summary>
    private static IResult SetupRequired(IReadOnlyList<string> missing) =>
        Results.Json(new { code = "setup_required", missing }, statusCode: StatusCodes.Status409Conflict);

    private static IResult ProviderDefaultModelUnavailable() =>
        Results.Json(
            new { code = "provider_default_model_unavailable", message = "The selected integration has no concrete model to run." },
            statusCode: StatusCodes.Status409Conflict);

    /// <summary>The orchestrators a project session may name: "none", "magentic" or "group" (exact, lowercase).</summary>
    private static bool IsCanonicalOrchestrator(string? orchestrator) =>
        orchestrator is "none" or "magentic" or "group";

    private static bool IsModelAlias(string? model) =>
        string.IsNullOrWhiteSpace(model)
        || string.Equals(model.Trim(), "auto", StringComparison.OrdinalIgnoreCase)
        || string.Equals(model.Trim(), "default", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A concrete model stays as requested. "auto", "default" or no model becomes the
    /// integration's auto model, else its first concrete account model; null when the integration
    /// (or no integration) offers none.
    /// </summary>
    private static Task<string?> ResolveConcreteModelForIntegrationAsync(
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry providers,
        string accountId,
        string? integrationAccountId,
        string? model)
    {
        if (!IsModelAlias(model)) return Task.FromResult<string?>(model!.Trim());
        if (string.IsNullOrWhiteSpace(integrationAccountId)
            || !providers.IsInstalledProvider(store.GetIntegrationProvider(accountId, integrationAccountId)))
            return Task.FromResult<string?>(null);
        return Task.FromResult(
            store.GetAutoModelForIntegration(accountId, integrationAccountId)
            ?? store.GetDefaultModelForIntegration(accountId, integrationAccountId));
    }

    /// <summary>A Workbench team role runs on the launch's resolved model and integration.</summary>
    private static StartCodeSessionTeamRoleBody BindWorkbenchTeamRole(
        StartCodeSessionTeamRoleBody role,
        string model,
        string? integrationAccountId) =>
        role with { Model = model, IntegrationAccountId = integrationAccountId ?? role.IntegrationAccountId };

    /// <summary>
    /// No team for "none" and plain chat. A "magentic" or "group" run needs at least one role,
    /// each with a distinct id; every role gets an integration serving its model on the machine.
    /// </summary>
    private static (IResult? Error, ResolvedTeamRun? TeamRun) ResolveTeamRun(
        BundledLocalDataStore store,
        string accountId,
        string? machineId,
        string routingMode,
        StartCodeSessionTeamRunBody? teamRun)
    {
        if (routingMode is not ("magentic" or "group")) return (null, null);
        var roles = teamRun?.TeamRoles;
        if (roles is null || roles.Count == 0)
            return (Results.Json(new ErrorBody("team_run_required"), statusCode: StatusCodes.Status400BadRequest), null);
        if (roles.Any(role => role is null || string.IsNullOrWhiteSpace(role.RoleId))
            || roles.Select(role => role.RoleId!.Trim()).Distinct(StringComparer.Ordinal).Count() != roles.Count)
            return (Results.Json(new ErrorBody("invalid_team_run"), statusCode: StatusCodes.Status400BadRequest), null);
        var resolved = new List<ResolvedTeamRole>(roles.Count);
        foreach (var role in roles)
        {
            var model = IsModelAlias(role.Model) ? "auto" : role.Model!.Trim();
            var (integration, missing) = ResolveIntegrationForModel(
                store, accountId, role.IntegrationAccountId, model == "auto" ? null : model, machineId);
            if (missing is not null) return (SetupRequired([$"{missing}_integration"]), null);
            var roleId = role.RoleId!.Trim();
            resolved.Add(new ResolvedTeamRole(
                roleId,
                string.IsNullOrWhiteSpace(role.Label) ? roleId : role.Label.Trim(),
                model,
                string.IsNullOrWhiteSpace(role.Reasoning) ? "auto" : role.Reasoning.Trim(),
                role.AgentPresetId?.Trim() ?? string.Empty,
                integration!));
        }
        return (null, new ResolvedTeamRun(
            string.IsNullOrWhiteSpace(teamRun!.TeamPresetId) ? "custom" : teamRun.TeamPresetId.Trim(),
            string.IsNullOrWhiteSpace(teamRun.TeamLabel) ? "Custom team" : teamRun.TeamLabel.Trim(),
            resolved));
    }

    /// <summary>
    /// The account's LLM routes usable on the machine, in preference order with the session's
    /// integration first (primary, then fallbacks).
    /// </summary>
    private static IReadOnlyList<ProviderRouteSpec> BuildProviderRoutes(
        BundledLocalDataStore store,
        string accountId,
        string? machineId,
        string? integrationAccountId) =>
        store.ListProviderRoutesByInstalledProvider(accountId, machineId)
            .OrderBy(route => string.Equals(route.IntegrationAccountId, integrationAccountId, StringComparison.Ordinal) ? 0 : 1)
            .Select(route => new ProviderRouteSpec
            {
                IntegrationAccountId = route.IntegrationAccountId,
                ProviderId = route.ProviderId,
                Families = route.Families,
                Patterns = route.Patterns,
                ServesAllFamilies = route.ServesAllFamilies,
                Models = route.Models,
                DefaultModel = route.DefaultModel,
                AllowAutomaticProviderSwitching = route.AllowAutomaticProviderSwitching,
            })
            .ToArray();

    /// <summary>Context-window hints by model id from the served routes' catalogs; the first route naming a model wins.</summary>
    private static Dictionary<string, int> BuildServedModelContextWindows(BundledLocalDataStore store, string accountId, string? machineId) =>
        BuildServedModelHints(store, accountId, machineId, entry => entry.Context);

    /// <summary>Max-output-token hints by model id, gathered like the context windows.</summary>
    private static Dictionary<string, int> BuildServedModelMaxOutputTokens(BundledLocalDataStore store, string accountId, string? machineId) =>
        BuildServedModelHints(store, accountId, machineId, entry => entry.MaxOutput);

    private static Dictionary<string, int> BuildServedModelHints(
        BundledLocalDataStore store,
        string accountId,
        string? machineId,
        Func<Dramenex.ServiceCatalog.ModelCatalogEntry, int?> read)
    {
        var hints = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var route in store.ListProviderRoutesByInstalledProvider(accountId, machineId))
            foreach (var (model, entry) in route.ModelCatalog)
                if (read(entry) is int value && value > 0)
                    hints.TryAdd(model, value);
        return hints;
    }

    /// <summary>
    /// The account's auto-router settings for a session whose requested model is "auto"; null (no
    /// per-turn routing) for a concrete model.
    /// </summary>
    private static object? BuildAutoRouterPayload(BundledLocalDataStore store, string accountId, string? requestedModel)
    {
        if (!string.Equals(requestedModel?.Trim(), "auto", StringComparison.OrdinalIgnoreCase)) return null;
        var config = AutoRouterConfigCodec.Parse(store.GetAutoRouterConfig(accountId));
        return new
        {
            enabled = !string.Equals(config.Mode, "off", StringComparison.Ordinal),
            classifierEnabled = config.ClassifierEnabled,
            tierRoutingEnabled = config.TierRoutingEnabled,
            tiers = config.Tiers,
        };
    }

    /// <summary>
    /// A run body's "model" made concrete as at session start: an alias becomes the model of the
    /// integration that serves the machine. A body without a model passes unchanged.
    /// </summary>
    private static async Task<(IResult? Failure, JsonElement? Body)> ResolveDaemonRunBodyAsync(
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        string accountId,
        JsonElement? body,
        string? machineId)
    {
        var model = ReadOptionalString(body, "model");
        if (model is null) return (null, body);
        var (integration, missing) = ResolveIntegrationForModel(store, accountId, null, IsModelAlias(model) ? null : model, machineId);
        if (missing is not null) return (SetupRequired([$"{missing}_integration"]), null);
        var concrete = await ResolveConcreteModelForIntegrationAsync(store, llmProviders, accountId, integration, model).ConfigureAwait(false);
        if (concrete is null) return (ProviderDefaultModelUnavailable(), null);
        var resolved = JsonNode.Parse(body!.Value.GetRawText())!.AsObject();
        resolved["model"] = concrete;
        return (null, JsonSerializer.SerializeToElement(resolved));
    }

    /// <summary>A result without a status code is a 200; otherwise its status must be 2xx.</summary>
    private static bool IsSuccessfulResult(IResult result) =>
        result is not IStatusCodeHttpResult { StatusCode: < 200 or >= 300 };
}
