/*
 * Each default is taken field by field from the closest tier that sets it: session, then project,
 * then account.
 */
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Cell.Db;

/// <summary>Effective agent defaults after applying the closest non-empty tier.</summary>
public sealed record EffectiveAgentDefaults(string? Model, string? ReasoningEffort, string? PermissionMode)
{
    /// <summary>Resolves session over project over account defaults.</summary>
    public static EffectiveAgentDefaults Resolve(CellAccount? account, CellProject? project, CellSession? session) => new(
        Pick(session?.DefaultModel, project?.DefaultModel, account?.DefaultModel),
        Pick(session?.DefaultReasoningEffort, project?.DefaultReasoningEffort, account?.DefaultReasoningEffort),
        Pick(session?.DefaultPermissionMode, project?.DefaultPermissionMode, account?.DefaultPermissionMode));

    /// <summary>
    /// Returns the first non-blank value as it stands, untrimmed, and treats whitespace as unset.
    /// Example: session " " and project "x" give "x"; all blank gives null.
    /// </summary>
    private static string? Pick(params string?[] tiers)
    {
        foreach (var tier in tiers) { if (!string.IsNullOrWhiteSpace(tier)) { return tier; } }
        return null;
    }
}
