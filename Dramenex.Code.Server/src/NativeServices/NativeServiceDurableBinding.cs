/*
 * Packs a native service binding's six identity fields into a short prefixed JSON string and reads
 * it back, rejecting any text that does not round-trip exactly. Encode and TryRead share the
 * prefix and the 400-character cap, and Matches checks a decoded binding against a live process
 * identity and revision.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server.NativeServices;

internal sealed record NativeServiceDurableBinding(
    [property: JsonPropertyName("p")] string ProcessRef,
    [property: JsonPropertyName("o")] string OwnerId,
    [property: JsonPropertyName("c")] string CredentialBindingId,
    [property: JsonPropertyName("s")] string ScopeOwnerId,
    [property: JsonPropertyName("u")] string ConsumerPackageHash,
    [property: JsonPropertyName("r")] int ActivationRevision)
{
    private const string Prefix = "ndb1:";
    public string Encode()
    {
        var encoded = Prefix + JsonSerializer.Serialize(this);
        // TryRead applies the same 400 limit, so any text Encode returns can be read back.
        if (encoded.Length > 400) throw new InvalidOperationException("native_binding_identity_too_large");
        return encoded;
    }
    public static bool TryRead(string? encoded, out NativeServiceDurableBinding? binding)
    {
        binding = null;
        if (encoded == null || encoded.Length > 400 || !encoded.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            binding = JsonSerializer.Deserialize<NativeServiceDurableBinding>(encoded[Prefix.Length..], new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 4
            });
            // Re-encoding and comparing ordinally rejects text that parses but differs in spacing,
            // key order or escaping, so each binding has one accepted form.
            return binding is not null && binding.ActivationRevision > 0
                && Safe(binding.ProcessRef) && Safe(binding.OwnerId)
                && Safe(binding.CredentialBindingId) && Safe(binding.ScopeOwnerId)
                && Safe(binding.ConsumerPackageHash)
                && string.Equals(binding.Encode(), encoded, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            binding = null;
            return false;
        }
    }
    /// <summary>
    /// Only revision, owner and credential binding are compared; the other three fields play no
    /// part.
    /// </summary>
    public bool Matches(NativeDependencyProcessBindingIdentity identity, int revision) =>
        ActivationRevision == revision
        && string.Equals(OwnerId, identity.OwnerId, StringComparison.Ordinal)
        && string.Equals(CredentialBindingId, identity.CredentialBindingId, StringComparison.Ordinal);
    /// <summary>
    /// Requires 1 to 100 characters with no control characters; null fails too.
    /// </summary>
    private static bool Safe(string value) => value is { Length: > 0 and <= 100 } &&
        !value.Any(char.IsControl);
}
