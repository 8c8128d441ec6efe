using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Watch;

/// <summary>
/// Request to register a condition to be polled out-of-band after the foreground
/// session goes idle. No LLM is involved at runtime — the probe decides readiness.
/// </summary>
public sealed record WatchRequest
{
    /// <summary>The probe executed against the operating system.</summary>
    public required IWatchProbe Probe { get; init; }

    /// <summary>How often the probe is executed. Default 15s.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Maximum amount of time before giving up. Default 60 minutes.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>POST target when the probe succeeds. Null disables HTTP notification.</summary>
    public string? NotifyServerUrl { get; init; }

    /// <summary>Optional bearer token for the notification POST.</summary>
    public string? NotifyBearerToken { get; init; }

    /// <summary>Session id to embed in the notification (helps the server scope addressing).</summary>
    public string? SessionId { get; init; }

    /// <summary>Optional direct LocalServer emitter, for in-process use and tests.</summary>
    public ISessionNotificationEmitter? NotificationEmitter { get; init; }

    /// <summary>Notify when the probe succeeds. Default true.</summary>
    public bool NotifyOnSuccess { get; init; } = true;

    /// <summary>Notify if cancelled. Default true (so the user learns it was killed).</summary>
    public bool NotifyOnCanceled { get; init; } = true;
}

/// <summary>Registration result. Nothing else is returned to the model.</summary>
public sealed record WatchHandle(string Id, string Kind, string Title);
