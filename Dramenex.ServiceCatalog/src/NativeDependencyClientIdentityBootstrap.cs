using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The client identity proof ceremony: the host enrolls a one-launch signing key and nonce for a
/// proof binding, then signs (binding, nonce, SHA-256 of the bootstrap payload). No public key
/// material leaves the host until the bundle is delivered over the authenticated pipe.
/// </summary>
public static class NativeDependencyClientIdentityBootstrap
{
    public static Task<NativeDependencyClientIdentityProofEnrollment> CreateEnrollmentForClientWithoutPublicMaterializationAsync(
        string clientIdentityProofBinding,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(clientIdentityProofBinding);
        if (clientIdentityProofBinding.Length > 256 || clientIdentityProofBinding.Any(char.IsControl))
            throw new ArgumentException("Client identity proof binding is invalid.", nameof(clientIdentityProofBinding));
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        return Task.FromResult(new NativeDependencyClientIdentityProofEnrollment(
            clientIdentityProofBinding,
            new NativeDependencyClientIdentityAuthority(nonce),
            ECDsa.Create(ECCurve.NamedCurves.nistP256)));
    }

    /// <summary>
    /// A bootstrap that carries only the enrollment's binding, nonce and public key. A binding with
    /// no credentials ("none") is named after the proof binding instead.
    /// </summary>
    public static NativeDependencyHostBootstrap CreateHostBootstrapWithoutPublicWindow(
        NativeDependencyClientIdentityProofEnrollment enrollment,
        string credentialBindingId)
    {
        ArgumentNullException.ThrowIfNull(enrollment);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            clientIdentityProofBinding = enrollment.Binding,
            nonce = enrollment.Authority.Nonce,
            publicKey = Convert.ToBase64String(enrollment.Key.ExportSubjectPublicKeyInfo())
        });
        try
        {
            return new NativeDependencyHostBootstrap(
                credentialBindingId == "none" ? "client-identity:" + enrollment.Binding : credentialBindingId,
                payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static Task<NativeDependencyClientIdentityProof> CreateFromEnrollmentAsync(
        NativeDependencyClientIdentityProofEnrollment enrollment,
        NativeDependencyHostBootstrap bootstrap,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(enrollment);
        ArgumentNullException.ThrowIfNull(bootstrap);
        byte[] payload = bootstrap.CopyPayload();
        string sha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        byte[] signature = enrollment.Key.SignData(
            Encoding.UTF8.GetBytes(enrollment.Binding + "\n" + enrollment.Authority.Nonce + "\n" + sha256),
            HashAlgorithmName.SHA256);
        return Task.FromResult(new NativeDependencyClientIdentityProof(
            enrollment.Binding,
            enrollment.Authority.Nonce,
            sha256,
            Convert.ToBase64String(signature),
            Convert.ToBase64String(enrollment.Key.ExportSubjectPublicKeyInfo()),
            payload));
    }
}
