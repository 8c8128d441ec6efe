using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Outcome of attempting to spawn a managed session. <see cref="Type"/> discriminates
/// the shape; only the fields relevant to that case are populated.
/// </summary>
public sealed record SpawnSessionResult(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("sessionId")] string? SessionId = null,
    [property: JsonPropertyName("directory")] string? Directory = null,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage = null)
{
    /// <summary>Successful spawn — the newly created session id.</summary>
    public static SpawnSessionResult Ok(string sessionId) =>
        new("success", SessionId: sessionId);

    /// <summary>
    /// The requested working directory needs approval before it is created.
    /// </summary>
    public static SpawnSessionResult NeedsDirectoryApproval(string directory) =>
        new("requestToApproveDirectoryCreation", Directory: directory);

    /// <summary>The spawn failed with a message.</summary>
    public static SpawnSessionResult Error(string message) =>
        new("error", ErrorMessage: message);
}
