namespace Dramenex.Extensions.Abstractions.Context;

/// <summary>
/// Failure while a native extension attempts to access a host authority.
/// </summary>
public class NativeServiceHandleIssuanceException : InvalidOperationException
{
    /// <summary>
    /// ValidateCode runs while the base message is built. An invalid code throws ArgumentException
    /// before this exception exists, so Code is always a validated value.
    /// </summary>
    public NativeServiceHandleIssuanceException(string code, Exception? innerException = null)
        : base($"Native-service authority was denied ({ValidateCode(code)}).", innerException)
    {
        Code = code;
    }

    public string Code { get; }

    private static string ValidateCode(string code)
    {
        // Allowed codes are 1 to 100 ASCII letters, digits, '-' or '_'. "grant_revoked-2" passes,
        // while "a b" or a 101-character code fails. The blank check also rejects the empty
        // string, which the Any test alone would accept.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 100 ||
            code.Any(character => !(char.IsAsciiLetterOrDigit(character) || character is '-' or '_')))
        {
            throw new ArgumentException("Native-service failure codes must be bounded symbolic identifiers.", nameof(code));
        }
        return code;
    }
}

/// <summary>
/// Host authority that can mint or revoke native-service authority handles for
/// already authenticated execution.
/// Implementations must bind handles to immutable principal, application, authority,
/// registration, and grant-generation state supplied by the host; extension payloads
/// must never supply authority.
/// </summary>
public interface INativeServiceHandleIssuer
{
    /// <summary>
    /// Issues a fresh binding only when every native-service application authority is
    /// still active and bound to the immutable execution identity.  Returning an empty
    /// reference map must revoke any snapshot from a previous invocation.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, string>> IssueAsync(
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes references returned for the immutable execution identity. Hosts without
    /// durable opaque handles may leave this as a no-op.
    /// </summary>
    ValueTask ReleaseAsync(
        ExtensionExecutionContext execution,
        IReadOnlyDictionary<string, string> handles) => ValueTask.CompletedTask;
}

/// <summary>
/// Default issuer for paths that have not yet been wired to a database-backed grant
/// projection.  It issues no native-service authority and therefore preserves deny-only
/// behavior even when a host accidentally supplies grants without handles.
/// </summary>
public sealed class DenyAllNativeServiceHandleIssuer : INativeServiceHandleIssuer
{
    /// <summary>
    /// One map is shared by every call. The read-only wrapper keeps callers from adding entries to
    /// it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyHandles =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private DenyAllNativeServiceHandleIssuer()
    {
    }

    public static DenyAllNativeServiceHandleIssuer Instance { get; } = new();

    public ValueTask<IReadOnlyDictionary<string, string>> IssueAsync(
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(execution);
        // Cancellation is honored before answering. Under the interface contract the empty map
        // also revokes handles from an earlier invocation. ReleaseAsync keeps the interface's
        // no-op default.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(EmptyHandles);
    }
}
