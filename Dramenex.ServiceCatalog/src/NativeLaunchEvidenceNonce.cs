using System.Security.Cryptography;
using System.Text;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// A random nonce placed only in the contained process's start info. The service proves it was that
/// launch by returning SHA-256("&lt;contract id&gt;:&lt;encoded nonce&gt;").
/// </summary>
public sealed class NativeLaunchEvidenceNonce
{
    private readonly string _encoded;

    private NativeLaunchEvidenceNonce(string encoded, byte[] expectedEvidenceSha256)
    {
        _encoded = encoded;
        ExpectedEvidenceSha256 = expectedEvidenceSha256;
    }

    public byte[] ExpectedEvidenceSha256 { get; }

    public static NativeLaunchEvidenceNonce Create(NativeDependencyLocalIpcContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        string encoded = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return new NativeLaunchEvidenceNonce(
            encoded,
            SHA256.HashData(Encoding.UTF8.GetBytes(contract.ContractId + ":" + encoded)));
    }

    public string EncodeForProcessEnvironment() => _encoded;
}
