/*
 * Defines immutable records for browser access grants, session requests, session and tab
 * snapshots, plus a not-found exception for unknown session ids.
 */
namespace Dramenex.Daemon.Browser;

/// <summary>
/// Unless stated otherwise, a grant allows both viewing and control of a Dramenex-kind session.
/// </summary>
public sealed record BrowserGrant(
    string AccountId,
    string MachineId,
    string DramenexSessionId,
    DateTimeOffset ExpiresAt,
    bool CanView = true,
    bool CanControl = true,
    BrowserSessionKind Kind = BrowserSessionKind.Dramenex)
{
    /// <summary>
    /// The boundary is inclusive: a grant with ExpiresAt 12:00 is already expired when now is
    /// exactly 12:00.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => ExpiresAt <= now;
}

/// <summary>
/// Deriving from KeyNotFoundException lets existing KeyNotFoundException handlers catch it.
/// </summary>
public sealed class BrowserSessionNotFoundException(string browserSessionId) : KeyNotFoundException(
    $"Browser session '{browserSessionId}' was not found.");

public sealed record BrowserSessionRequest(
    string AccountId,
    string MachineId,
    string DramenexSessionId,
    BrowserSessionKind Kind,
    BrowserGrant Grant,
    string? InitialUrl = null);

/// <summary>
/// Unless given, Failure is null, ControlOwner is Agent and StreamRevision starts at 0.
/// </summary>
public sealed record BrowserSessionInfo(
    string BrowserSessionId,
    string AccountId,
    string MachineId,
    string DramenexSessionId,
    BrowserSessionKind Kind,
    BrowserSessionState State,
    bool SupportsVirtualInput,
    bool SupportsViewer,
    string? Failure = null,
    BrowserControlOwner ControlOwner = BrowserControlOwner.Agent,
    long StreamRevision = 0);

public sealed record BrowserTabInfo(
    string TabId,
    string BrowserSessionId,
    string Url,
    string Title,
    bool IsLoading,
    int ViewportWidth,
    int ViewportHeight);
