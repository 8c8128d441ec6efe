/*
 * Positional record carrying workspace identity, revision, status text, update time, optional last
 * error and the caller's device claims.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal sealed record WorkbenchQueueRegistration(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    long Revision,
    string Status,
    DateTimeOffset UpdatedAtUtc,
    string? LastError,
    DeviceAuthClaims Caller);
