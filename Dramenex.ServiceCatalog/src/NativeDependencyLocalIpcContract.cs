using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// One launch's IPC contract: its id (derived from the binding material) and its random binding key.
/// The host prelude names the contract; the service answers with the SHA-256 of its launch-evidence
/// nonce bound to that contract.
/// </summary>
public sealed class NativeDependencyLocalIpcContract
{
    internal NativeDependencyLocalIpcContract(string contractId, byte[] bindingKey)
    {
        ContractId = contractId;
        BindingKey = bindingKey;
    }

    public string ContractId { get; }
    internal byte[] BindingKey { get; }

    public byte[] EncodeHostPreludePayload() =>
        JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, contractId = ContractId });

    /// <summary>
    /// The payload must be {"schemaVersion":1,"contractId":&lt;this id&gt;,"evidenceSha256":&lt;hex&gt;}
    /// with the expected evidence hash; anything else does not match.
    /// </summary>
    public bool MatchesHostEvidencePayload(byte[] payload, byte[] expectedEvidenceSha256)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schemaVersion", out var schema) || !schema.TryGetInt32(out var version) || version != 1 ||
                !root.TryGetProperty("contractId", out var contract) || contract.ValueKind != JsonValueKind.String ||
                !string.Equals(contract.GetString(), ContractId, StringComparison.Ordinal) ||
                !root.TryGetProperty("evidenceSha256", out var evidence) || evidence.ValueKind != JsonValueKind.String)
                return false;
            var actual = Convert.FromHexString(evidence.GetString()!);
            return CryptographicOperations.FixedTimeEquals(actual, expectedEvidenceSha256);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return false;
        }
    }
}
