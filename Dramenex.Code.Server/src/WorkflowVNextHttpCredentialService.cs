/*
 * Stores, revokes and leases HTTP credential values kept per account, workflow definition and
 * host. Put checks the identity, canonicalizes the host and writes the value under a secret key
 * hashed from account, definition, host and a "whc_" handle, which is either newly generated or an
 * existing handle whose slot must already be configured. Revoke rebuilds the same key and revokes
 * that slot. IssueRunLease reveals the stored value and issues a two-minute secret lease through
 * the concrete broker's secret store, scoped to one run and invocation, and wraps it so that
 * disposal revokes the lease. Because the canonical host is part of the key, the same handle under
 * another host resolves to a different secret.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

/// <summary>
/// Returned by Put: the handle the caller keeps, plus the version and configured flag of the slot
/// just written.
/// </summary>
internal sealed record WorkflowVNextHttpCredentialReference(
    string Handle, int Version, bool Configured);

internal sealed class WorkflowVNextHttpCredentialService(
    IHostSecretService hostSecrets,
    IExtensionCapabilityBroker broker)
{
    /// <summary>
    /// Matches exactly what NewHandle produces: 24 random bytes give 48 lowercase hex characters
    /// after "whc_". Uppercase hex or any other length is rejected.
    /// </summary>
    private static readonly Regex HandlePattern = new(
        "^whc_[a-f0-9]{48}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly TimeSpan LeaseLifetime = TimeSpan.FromMinutes(2);

    public WorkflowVNextHttpCredentialReference Put(
        string accountId,
        string definitionId,
        string host,
        string? existingHandle,
        string? value)
    {
        ValidateIdentity(accountId, definitionId);
        var hostKey = CanonicalHost(host);
        // The limit is 16 KiB of UTF-8 bytes, not characters: 6,000 three-byte characters make
        // 18,000 bytes and are rejected.
        if (string.IsNullOrWhiteSpace(value) ||
            Encoding.UTF8.GetByteCount(value) > 16 * 1024)
            throw new InvalidOperationException(
                "workflow_http_credential_value_invalid");
        var handle = string.IsNullOrWhiteSpace(existingHandle)
            ? NewHandle()
            : ValidateHandle(existingHandle);
        // An existing handle can only overwrite a slot that is already configured for this
        // account, definition and host. It never creates a secret under a name the caller picked.
        if (!string.IsNullOrWhiteSpace(existingHandle) &&
            !hostSecrets.Metadata(
                SecretKey(accountId, definitionId, hostKey, handle)).Configured)
            throw new InvalidOperationException(
                "workflow_http_credential_reference_unavailable");
        var slot = hostSecrets.Put(
            SecretKey(accountId, definitionId, hostKey, handle), value);
        return new WorkflowVNextHttpCredentialReference(
            handle, slot.Version, slot.Configured);
    }

    public bool Revoke(
        string accountId,
        string definitionId,
        string host,
        string handle)
    {
        ValidateIdentity(accountId, definitionId);
        var hostKey = CanonicalHost(host);
        handle = ValidateHandle(handle);
        return hostSecrets.Revoke(
            SecretKey(accountId, definitionId, hostKey, handle));
    }

    public WorkflowVNextHttpCredentialLease IssueRunLease(
        string accountId,
        string definitionId,
        string host,
        string durableHandle,
        string principalId,
        string runId,
        string invocationId)
    {
        ValidateIdentity(accountId, definitionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(principalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        var hostKey = CanonicalHost(host);
        durableHandle = ValidateHandle(durableHandle);
        var key = SecretKey(accountId, definitionId, hostKey, durableHandle);
        var slot = hostSecrets.Metadata(key);
        // An unconfigured slot, a revoked slot, a failed reveal and empty material all end in the
        // same unavailable exception.
        if (!slot.Configured || slot.Revoked || !hostSecrets.TryReveal(key, out var material) ||
            string.IsNullOrEmpty(material))
            throw new WorkflowVNextHttpCredentialUnavailableException();
        // The lease is issued through the Secrets store of the concrete broker type, so any other
        // broker implementation makes the credential unavailable.
        if (broker is not ExtensionCapabilityBroker concreteBroker)
            throw new WorkflowVNextHttpCredentialUnavailableException();
        // The audience is derived from the definition and the canonical host, which ties the lease
        // to that pair.
        var lease = concreteBroker.Secrets.Issue(new()
        {
            PackageId = WorkflowVNextSdkActionExecutor
                .HttpCredentialAudience(definitionId, hostKey),
            AccountId = accountId,
            SecretName = "Authorization",
            Value = material,
            ApplicationId = "app.dramenex-workflow-runtime",
            PrincipalId = principalId,
            SessionId = runId,
            InvocationId = invocationId,
            Lifetime = LeaseLifetime,
            UseMode = "http-injection"
        });
        return new WorkflowVNextHttpCredentialLease(
            concreteBroker.Secrets, lease.Handle);
    }

    /// <summary>
    /// NUL separators keep fields from running together, so ("ab","c") and ("a","bc") hash
    /// differently. NUL cannot occur inside the fields: identity and host checks reject control
    /// characters, and handles are hex.
    /// </summary>
    private static string SecretKey(
        string accountId,
        string definitionId,
        string host,
        string handle) =>
        "workflow-http-credential:v1:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{accountId}\0{definitionId}\0{host}\0{handle}")))
            .ToLowerInvariant();

    private static string NewHandle() =>
        "whc_" + Convert.ToHexString(
            RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string ValidateHandle(string handle)
    {
        if (!HandlePattern.IsMatch(handle))
            throw new InvalidOperationException(
                "workflow_http_credential_reference_invalid");
        return handle;
    }

    private static void ValidateIdentity(string accountId, string definitionId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || accountId.Length > 128 ||
            string.IsNullOrWhiteSpace(definitionId) ||
            definitionId.Length > 128 ||
            accountId.Any(char.IsControl) || definitionId.Any(char.IsControl))
            throw new InvalidOperationException(
                "workflow_http_credential_identity_invalid");
    }

    /// <summary>
    /// Rejects empty names, names over 253 characters, whitespace, control characters and any path,
    /// userinfo, port, query or fragment character. The host must then parse as a DNS name, which
    /// excludes IP literals. It is lowercased in its IDN (punycode) form and trailing dots are
    /// trimmed, so "Example.COM." becomes "example.com". Local and internal names are refused last.
    /// </summary>
    internal static string CanonicalHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253 ||
            host.Any(char.IsWhiteSpace) || host.Any(char.IsControl) ||
            host.IndexOfAny(['/', '\\', '@', ':', '?', '#']) >= 0)
            throw new InvalidOperationException(
                "workflow_http_credential_host_invalid");
        if (!Uri.TryCreate("https://" + host + "/", UriKind.Absolute, out var uri) ||
            uri.HostNameType != UriHostNameType.Dns || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidOperationException(
                "workflow_http_credential_host_invalid");
        var canonical = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(canonical) ||
            canonical.Contains('%') ||
            canonical.Equals("localhost", StringComparison.Ordinal) ||
            canonical.EndsWith(".localhost", StringComparison.Ordinal) ||
            canonical.EndsWith(".local", StringComparison.Ordinal) ||
            canonical.EndsWith(".internal", StringComparison.Ordinal) ||
            canonical.Equals("metadata.google.internal", StringComparison.Ordinal) ||
            canonical.Equals("host.docker.internal", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "workflow_http_credential_host_invalid");
        return canonical;
    }
}

internal sealed class WorkflowVNextHttpCredentialUnavailableException
    : InvalidOperationException
{
    public WorkflowVNextHttpCredentialUnavailableException()
        : base("workflow_credential_reference_unavailable")
    {
    }
}

internal sealed class WorkflowVNextHttpCredentialLease : IDisposable
{
    private SecretLeaseStore? _store;

    public WorkflowVNextHttpCredentialLease(
        SecretLeaseStore store, string handle)
    {
        _store = store;
        Handle = handle;
    }

    public string Handle { get; }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first Dispose revoke the lease; later or concurrent
        // calls see null and do nothing.
        Interlocked.Exchange(ref _store, null)?.Revoke(Handle);
    }
}
