/*
 * Validates a requested team run for a workbench launch, returning null when it is allowed or
 * otherwise the error code of the first check that fails.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal static class WorkbenchMagenticLaunchPolicy
{
    internal static string? Validate(
        ProjectIntelligenceWorkbenchPlanRevision plan,
        string orchestrator,
        BundledLocalRuntime.StartCodeSessionTeamRunBody? requested) =>
        Validate(
            plan.Strategy.MaxAgents,
            orchestrator,
            requested);

    internal static string? Validate(
        int maxAgents,
        string orchestrator,
        BundledLocalRuntime.StartCodeSessionTeamRunBody? requested)
    {
        // Without an orchestrator, the roster checks below do not apply.
        if (orchestrator == "none") return null;
        if (orchestrator != "magentic") return "workbench_orchestrator_not_supported";

        var roles = requested?.TeamRoles;
        // Magentic needs three or more non-null roles, so a missing body or roster also fails
        // here.
        if (roles is null || roles.Count < 3 || roles.Any(role => role is null))
            return "workbench_team_roster_required";
        if (roles.Count > maxAgents)
            return "workbench_agent_limit";
        // Exactly one role id must equal "manager" after trimming, ignoring case, so both zero and
        // two managers fail.
        return roles.Count(role => string.Equals(
                   role.RoleId?.Trim(),
                   "manager",
                   StringComparison.OrdinalIgnoreCase)) == 1
            ? null
            : "workbench_manager_required";
    }
}
