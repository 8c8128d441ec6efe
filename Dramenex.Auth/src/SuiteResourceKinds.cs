/*
 * Holds a fixed list of nine resource kind names, shared as a single read-only list.
 */
namespace Dramenex.Auth;

public static class SuiteResourceKinds
{
    public static readonly IReadOnlyList<string> All =
    [
        "project",
        "workspace",
        "session",
        "machine",
        "device",
        "target",
        "provider-account",
        "workflow",
        "notification-target"
    ];
}
