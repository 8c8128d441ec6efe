using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The two ends of one launch's pipe: the host's server path and the value the service reads from
/// its environment. The contract id is derived from the binding material and restart count.
/// </summary>
public sealed record NativeDependencyLocalIpcEndpointPair(
    string HostServerEndpoint,
    string NativeEndpoint,
    NativeDependencyLocalIpcContract Contract)
{
    public static NativeDependencyLocalIpcEndpointPair Create(
        string accountId,
        string applicationId,
        string ownerId,
        string packageId,
        string generationId,
        string machineId,
        string rid,
        string artifactDigest,
        string fingerprint,
        int restartCount)
    {
        string material = JsonSerializer.Serialize(new object[]
        {
            accountId, applicationId, ownerId, packageId, generationId, machineId, rid, artifactDigest, fingerprint, restartCount
        });
        string contractId = "native-ipc-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        string pipeName = NativeDependencyLocalIpc.CreatePipeName();
        byte[] key = NativeDependencyLocalIpc.CreateBindingKey();
        string encodedKey = Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return new NativeDependencyLocalIpcEndpointPair(
            @"\\.\pipe\" + pipeName,
            $"pipe={pipeName};key={encodedKey}",
            new NativeDependencyLocalIpcContract(contractId, key));
    }
}
