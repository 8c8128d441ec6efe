/*
 * Two immutable result records, one for host operations and one for update checks, each carrying a
 * success flag, a user-facing message and optional detail text.
 */
namespace Dramenex.HostSupervisor;

public sealed record HostOperationResult(
    bool Success,
    string UserMessage,
    string? Detail = null,
    string? Path = null,
    DaemonStartFailureKind? FailureKind = null)
{
    public static HostOperationResult Ok(string userMessage, string? detail = null, string? path = null) => new(true, userMessage, detail, path);
    /// <summary>
    /// Fail always leaves Path null, and Ok never sets FailureKind.
    /// </summary>
    public static HostOperationResult Fail(string userMessage, string? detail = null, DaemonStartFailureKind? failureKind = null) => new(false, userMessage, detail, null, failureKind);
}

public sealed record UpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string Channel,
    string UserMessage,
    string? Detail = null);
