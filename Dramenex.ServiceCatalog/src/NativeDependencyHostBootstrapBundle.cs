using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// What the host delivers as the host.bootstrap frame: the bootstrap payload and, when a client
/// identity proof was made, its binding, nonce and proof. The payload is materialized for delivery
/// only inside an open materialization scope.
/// </summary>
public sealed class NativeDependencyHostBootstrapBundle : IDisposable
{
    private static readonly AsyncLocal<int> MaterializationDepth = new();
    private byte[] _payload;

    public NativeDependencyHostBootstrapBundle(
        NativeDependencyHostBootstrap bootstrap,
        string? clientIdentityProofBinding,
        string? clientNonce,
        NativeDependencyClientIdentityProof? clientProof,
        bool compareSha256)
    {
        ArgumentNullException.ThrowIfNull(bootstrap);
        // The ceremony hands the payload it signed over inside the proof; otherwise it is copied
        // from the bootstrap.
        _payload = clientProof?.TakePayload() ?? bootstrap.CopyPayload();
        if (compareSha256 && clientProof is not null &&
            !string.Equals(clientProof.BootstrapSha256, Convert.ToHexString(SHA256.HashData(_payload)).ToLowerInvariant(), StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(_payload);
            throw new NativeDependencySupervisorException(
                "native_service_credentials_unavailable",
                "The client identity proof does not cover the host bootstrap payload.");
        }

        CredentialBindingId = bootstrap.CredentialBindingId;
        ClientIdentityProofBinding = clientIdentityProofBinding;
        ClientNonce = clientNonce;
        ClientProof = clientProof;
    }

    public string CredentialBindingId { get; }
    public string? ClientIdentityProofBinding { get; }
    public string? ClientNonce { get; }
    public NativeDependencyClientIdentityProof? ClientProof { get; }

    public static void OpenMaterializationScope() => MaterializationDepth.Value++;

    public static void CloseMaterializationScope()
    {
        if (MaterializationDepth.Value > 0) MaterializationDepth.Value--;
    }

    /// <summary>The host.bootstrap frame payload; only inside an open materialization scope.</summary>
    internal byte[] EncodeForDelivery()
    {
        if (MaterializationDepth.Value == 0)
            throw new InvalidOperationException("Host bootstrap material can only be materialized inside its scope.");
        if (_payload.Length == 0) throw new ObjectDisposedException(nameof(NativeDependencyHostBootstrapBundle));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            credentialBindingId = CredentialBindingId,
            bootstrap = Convert.ToBase64String(_payload),
            clientIdentityProofBinding = ClientIdentityProofBinding,
            nonce = ClientNonce,
            proof = ClientProof is null ? null : new
            {
                ClientProof.BootstrapSha256,
                ClientProof.Signature,
                ClientProof.PublicKey
            }
        });
    }

    public void Dispose()
    {
        if (_payload.Length > 0) CryptographicOperations.ZeroMemory(_payload);
        _payload = [];
        ClientProof?.Clear();
    }
}
