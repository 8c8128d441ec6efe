using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// A signed statement that this host launched the service for the binding and nonce over the
/// bootstrap payload with the given SHA-256. It keeps that payload until the bundle takes it.
/// </summary>
public sealed class NativeDependencyClientIdentityProof
{
    private byte[]? _payload;

    internal NativeDependencyClientIdentityProof(
        string binding, string nonce, string bootstrapSha256, string signature, string publicKey, byte[] payload)
    {
        Binding = binding;
        Nonce = nonce;
        BootstrapSha256 = bootstrapSha256;
        Signature = signature;
        PublicKey = publicKey;
        _payload = payload;
    }

    public string Binding { get; }
    public string Nonce { get; }
    public string BootstrapSha256 { get; }
    public string Signature { get; }
    public string PublicKey { get; }

    internal byte[]? TakePayload()
    {
        var payload = _payload;
        _payload = null;
        return payload;
    }

    internal void Clear()
    {
        if (_payload is not null) CryptographicOperations.ZeroMemory(_payload);
        _payload = null;
    }
}
