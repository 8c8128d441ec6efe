/*
 * Turns an explicit route or a deep link into a canonical route. It then attaches the entitlements
 * and resource kinds needed to launch it, and unknown routes need none.
 */
namespace Dramenex.Auth;

public sealed record SuiteLaunchPolicy(
    string Route,
    IReadOnlyList<string> RequiredEntitlements,
    IReadOnlyList<string> RequiredResourceKinds);

public static class SuiteLaunchPolicies
{
    public static SuiteLaunchPolicy Resolve(string? route, string? deepLink)
    {
        var canonical = CanonicalRoute(route, deepLink);
        // "workflow" and "workflows.read" both resolve to the workflows.read policy, which also
        // needs a project resource.
        if (canonical is "workflows.read" or "workflow")
            return new SuiteLaunchPolicy("workflows.read", ["workflows.read"], ["project"]);
        if (canonical is "workflow.creator.open" or "workflow.designer.open")
            return new SuiteLaunchPolicy(canonical, ["workflows.read"], []);
        return new SuiteLaunchPolicy(canonical, [], []);
    }

    public static string CanonicalRoute(string? route, string? deepLink)
    {
        // An explicit route wins over any deep link and is only trimmed, not lowercased, so
        // "Workflow" gets the empty policy.
        if (!string.IsNullOrWhiteSpace(route)) return route.Trim();
        if (string.IsNullOrWhiteSpace(deepLink)) return "launch";
        // These are substring tests anywhere in the link, including the query, checked in order. A
        // link containing both "/project" and "/workflow" yields workflows.read.
        if (deepLink.Contains("/workflow", StringComparison.OrdinalIgnoreCase)) return "workflows.read";
        if (deepLink.Contains("/project", StringComparison.OrdinalIgnoreCase)) return "project";
        if (deepLink.Contains("/setup", StringComparison.OrdinalIgnoreCase)) return "setup";
        return "launch";
    }
}
