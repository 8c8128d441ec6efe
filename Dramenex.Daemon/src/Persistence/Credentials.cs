/*
 * Defines the saved form of credentials, in which each secret is its own protected payload with a
 * scheme and a blob, and the in-memory record that the store rebuilds with raw key bytes.
 * IsDataKey tells a record that holds both halves of the data key from one that holds only a
 * token.
 */
namespace Dramenex.Daemon.Persistence;

/// <summary>
/// Every field is optional; a null field means that secret was not saved.
/// </summary>
public sealed class StoredCredentials
{
    public StoredProtectedCredentialPayload? ProtectedEncryption { get; set; }

    public StoredProtectedCredentialPayload? ProtectedMachineSigningSeed { get; set; }

    public StoredProtectedCredentialPayload? ProtectedMachineDpopSigningSeed { get; set; }

    public StoredProtectedCredentialPayload? ProtectedRefreshToken { get; set; }

    public StoredProtectedCredentialPayload? ProtectedMachineExchangePrivateKey { get; set; }

    public StoredProtectedCredentialPayload? ProtectedAccountContentKey { get; set; }
}

/// <summary>
/// Both keys are base64 text; the pair is serialized to JSON and protected as a single payload.
/// </summary>
public sealed class StoredEncryption
{
    public string PublicKey { get; set; } = "";

    public string MachineKey { get; set; } = "";
}

/// <summary>
/// Scheme names how Blob was protected; Blob is the base64 of the protected bytes.
/// </summary>
public sealed class StoredProtectedCredentialPayload
{
    public string Scheme { get; set; } = "";

    public string Blob { get; set; } = "";
}

public sealed record Credentials
{
    public string Token { get; init; } = "";

    public string? RefreshToken { get; init; }

    public byte[]? PublicKey { get; init; }

    public byte[]? MachineKey { get; init; }

    public byte[]? MachineSigningSeed { get; init; }

    public byte[]? MachineDpopSigningSeed { get; init; }

    public byte[]? MachineExchangePrivateKey { get; init; }

    public byte[]? AccountContentKey { get; init; }

    /// True when this record carries the `(PublicKey, MachineKey)` data-key fields, not just a bearer `Token`.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDataKey => PublicKey != null && MachineKey != null;
}
