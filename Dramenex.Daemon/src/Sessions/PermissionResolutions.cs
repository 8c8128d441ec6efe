using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>The resolutions a permission answer may carry over the loopback API: allow or deny.</summary>
internal static class PermissionResolutions
{
    /// <summary>"allow" or "deny", ignoring case and surrounding blanks; anything else is refused.</summary>
    public static bool TryParse(string? value, out PermissionDecision decision)
    {
        switch (value?.Trim().ToLowerInvariant())
        {
            case "allow":
                decision = PermissionDecision.Allow;
                return true;
            case "deny":
                decision = PermissionDecision.Deny;
                return true;
            default:
                decision = default;
                return false;
        }
    }
}
