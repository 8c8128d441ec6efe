/*
 * Builds audit records for authorization outcomes and stores them, either in a locked in-memory
 * list or by handing them to a database write. Create uses the resolved application id and
 * replaces the resource id with a SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Auth;

public sealed record AuthorizationAuditRecord(string ApplicationId, string PrincipalId, string PrincipalKind, string AccountId, string Operation, string Outcome, string? ResourceKind = null, string? ResourceIdHash = null, string? ErrorCode = null);

public sealed class MemoryAuthorizationAuditSink : IAuthorizationAuditSink
{
    private readonly List<AuthorizationAuditRecord> _records = [];
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// recording.
    /// </summary>
    public IReadOnlyList<AuthorizationAuditRecord> Records { get { lock (_records) return _records.ToArray(); } }
    public void Record(AuthorizationAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_records) _records.Add(record);
    }
}

public sealed class DeviceAuthAuthorizationAuditSink(DeviceAuthDatabase database) : IAuthorizationAuditSink
{
    public void Record(AuthorizationAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The returned task is discarded, so Record returns before the write completes and a
        // failed write is not observed here.
        _ = database.WriteAuthorizationAuditAsync(record, CancellationToken.None);
    }
}

public static class AuthorizationAudit
{
    public static string HashResourceId(string resourceId)
    {
        // Trims before hashing, so " x " and "x" give the same 64-character lowercase hex value; a
        // blank id gives an empty string.
        if (string.IsNullOrWhiteSpace(resourceId)) return string.Empty;
        var normalized = Encoding.UTF8.GetBytes(resourceId.Trim());
        return Convert.ToHexString(SHA256.HashData(normalized)).ToLowerInvariant();
    }

    public static AuthorizationAuditRecord Create(DeviceAuthClaims claims, string operation, string outcome, AuthorizationResource? resource = null, string? errorCode = null)
    {
        ArgumentNullException.ThrowIfNull(claims);
        string applicationId;
        // If resolution throws, the record falls back to the raw ApplicationId claim, or to
        // Product when that is null, so denials for unknown applications can still be recorded.
        try { applicationId = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId).Id; }
        catch (AccountAuthorizationException) { applicationId = claims.ApplicationId ?? claims.Product; }
        return new(
            applicationId,
            claims.PrincipalId,
            claims.PrincipalKind,
            claims.AccountId,
            operation,
            outcome,
            resource?.Kind,
            string.IsNullOrWhiteSpace(resource?.ResourceId) ? null : HashResourceId(resource.ResourceId),
            errorCode);
    }
}
