/*
 * Immutable record describing how one module component would be launched, with its command,
 * arguments, health path, permissions, steps and diagnostics. Its derived properties read only
 * these fields, so readiness depends solely on Errors.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ModuleComponentStartPlan(
    string ComponentId,
    string Cell,
    string Scope,
    string Runtime,
    string LaunchMode,
    string Command,
    IReadOnlyList<string> Args,
    string WorkingDirectory,
    string HealthPath,
    IReadOnlyList<string> RequiredPermissions,
    IReadOnlyList<ModuleStartPlanStep> Steps,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    DateTimeOffset GeneratedAt)
{
    public bool CanStart => Errors.Count == 0;

    /// <summary>
    /// Arguments are joined with single spaces and no quoting, e.g. Command "run" with Args ["a",
    /// "b"] gives "run a b".
    /// </summary>
    public string CommandLine =>
        Args.Count == 0 ? Command : $"{Command} {string.Join(' ', Args)}";

    /// <summary>
    /// A "target-machine" launch mode, matched ignoring case, takes precedence over error state, so
    /// even a plan with errors reports the managed message.
    /// </summary>
    public string FriendlyStatus =>
        string.Equals(LaunchMode, "target-machine", StringComparison.OrdinalIgnoreCase)
            ? "Managed by a target machine; local Dramenex Desktop will not launch this component."
            : CanStart ? "Component start plan is ready." : "Component start is blocked.";
}
