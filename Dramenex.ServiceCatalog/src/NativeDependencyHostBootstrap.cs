/*
 * Holds a private copy of a bootstrap payload of 1 byte to 512 KiB, tagged with a credential
 * binding id, and zeroes it on Dispose. An empty payload array marks the disposed state, so the
 * copy methods check for it before use.
 */
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

public sealed class NativeDependencyHostBootstrap : IDisposable
{
    private const int MaximumPayloadBytes = 512 * 1024;

    private byte[] _payload;

    public NativeDependencyHostBootstrap(
        string credentialBindingId,
        ReadOnlyMemory<byte> payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialBindingId);
        // "none" is the default binding id on the supervisor request record, so a request that
        // never set a real binding fails here.
        if (credentialBindingId == "none"
            || credentialBindingId.Length > 256
            || credentialBindingId.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Host bootstrap requires a valid non-secret credential binding id.",
                nameof(credentialBindingId));
        }

        if (payload.Length is <= 0 or > MaximumPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                $"Host bootstrap payload must contain 1 to {MaximumPayloadBytes / 1024} KiB.");
        }

        CredentialBindingId = credentialBindingId;
        // Copying means zeroing later clears only this instance's array, not the caller's memory.
        _payload = payload.ToArray();
    }

    public string CredentialBindingId { get; }

    internal int PayloadLength => _payload.Length;

    internal byte[] CopyPayload()
    {
        if (_payload.Length == 0)
        {
            throw new ObjectDisposedException(nameof(NativeDependencyHostBootstrap));
        }

        return _payload.ToArray();
    }

    internal NativeDependencyHostBootstrap Clone()
    {
        if (_payload.Length == 0)
        {
            throw new ObjectDisposedException(nameof(NativeDependencyHostBootstrap));
        }

        // The constructor validates again and makes a fresh copy, so disposing either instance
        // leaves the other intact.
        return new NativeDependencyHostBootstrap(
            CredentialBindingId,
            _payload);
    }

    public void Dispose()
    {
        // A second Dispose skips zeroing and simply assigns another empty array.
        if (_payload.Length > 0)
        {
            CryptographicOperations.ZeroMemory(_payload);
        }

        _payload = [];
    }

    public override string ToString() =>
        $"NativeDependencyHostBootstrap(credentialBindingId={CredentialBindingId}, payload=[REDACTED])";
}
