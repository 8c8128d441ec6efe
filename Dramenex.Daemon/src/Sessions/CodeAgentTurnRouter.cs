namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Routes user turns, aborts and permission-mode changes to the daemon's live code-agent
/// sessions.
/// </summary>
public sealed partial class CodeAgentTurnRouter
{
    private static readonly string[] PermissionModes = ["default", "acceptEdits", "plan", "bypassPermissions"];

    /// <summary>
    /// Accepts the known permission modes, ignoring case, and returns their canonical spelling.
    /// </summary>
    public static bool TryNormalizePermissionMode(string? mode, out string normalized)
    {
        normalized = PermissionModes.FirstOrDefault(known =>
            string.Equals(known, mode?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        return normalized.Length > 0;
    }
}
