/*
 * Immutable record for a whole module's start plan, holding its own command, checks and
 * diagnostics plus the list of per-component plans in Components.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ModuleStartPlan(
    string ModuleId,
    string ModuleName,
    string Version,
    string Runtime,
    string Command,
    IReadOnlyList<string> Args,
    string WorkingDirectory,
    string HealthPath,
    IReadOnlyList<string> RequiredPermissions,
    IReadOnlyList<ModuleStartPlanStep> Steps,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<ModuleComponentStartPlan> Components)
{
    /// <summary>
    /// Only this plan's own Errors count; component plans that cannot start do not block it here.
    /// </summary>
    public bool CanStart => Errors.Count == 0;
    public string FriendlyStatus => CanStart ? "Start plan is ready." : "Start is blocked until policy and runtime checks pass.";
    public string CommandLine => Args.Count == 0 ? Command : $"{Command} {string.Join(' ', Args)}";
    /// <summary>
    /// Permissions are joined with comma and space, e.g. ["net", "fs"] gives "net, fs"; an empty
    /// list gives the fixed fallback text.
    /// </summary>
    public string RequiredPermissionSummary =>
        RequiredPermissions.Count == 0 ? "No extra permissions declared" : string.Join(", ", RequiredPermissions);
}
