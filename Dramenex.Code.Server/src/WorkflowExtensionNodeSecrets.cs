/*
 * Reports whether the secret inputs of an extension node binding are ready. Secret inputs are the
 * input schema properties marked "x-secret": true. Each has a matching SecretSlots entry holding
 * configurationRevision, version and slotNonce, which together with the binding's identifiers form
 * the store key through WorkflowVNextStore.SecretKey. HasUnreadyConfiguredSlot gives one yes/no
 * answer for the stored slots. Unconfigured builds an all-unconfigured status map from a schema
 * alone, and Metadata builds a status map for each input by querying the secret service.
 */
namespace Dramenex.Code.Server;

using System.Text.Json;

internal static class WorkflowExtensionNodeSecrets
{
    /// <summary>
    /// Walks the stored slots rather than the schema inputs and returns true at the first unusable
    /// one. When SecretSlots is not an object there are no slots, so the result is false.
    /// </summary>
    internal static bool HasUnreadyConfiguredSlot(WorkflowExtensionNodeBindingRecord binding, IHostSecretService secrets)
    {
        if (binding.SecretSlots.ValueKind != JsonValueKind.Object) return false;
        foreach (var slot in binding.SecretSlots.EnumerateObject())
        {
            // A slot counts as unready if its name is not an x-secret schema input, or if its
            // record lacks a 64-bit configurationRevision, a 32-bit version or a string slotNonce.
            if (binding.InputSchema.ValueKind != JsonValueKind.Object ||
                !binding.InputSchema.TryGetProperty("properties", out var properties) ||
                properties.ValueKind != JsonValueKind.Object ||
                !properties.TryGetProperty(slot.Name, out var input) ||
                !input.TryGetProperty("x-secret", out var secretMarker) ||
                secretMarker.ValueKind != JsonValueKind.True ||
                slot.Value.ValueKind != JsonValueKind.Object ||
                !slot.Value.TryGetProperty("configurationRevision", out var revision) ||
                !revision.TryGetInt64(out var secretRevision) ||
                !slot.Value.TryGetProperty("version", out var version) ||
                !version.TryGetInt32(out var versionNumber) ||
                !slot.Value.TryGetProperty("slotNonce", out var nonce) ||
                nonce.ValueKind != JsonValueKind.String) return true;
            var key = WorkflowVNextStore.SecretKey(binding.AccountId, binding.ProjectId, binding.DefinitionId, binding.NodeId, binding.BindingId, binding.PackageId, binding.PackageDigest, binding.ContributionId, secretRevision, slot.Name, nonce.GetString()!);
            var metadata = secrets.Metadata(key);
            // Revoked is read a second time after the version is revealed, so a revocation seen by
            // that later read still fails the slot.
            if (metadata.Configured && !metadata.Revoked && secrets.TryRevealVersion(key, versionNumber, out _) && !secrets.Metadata(key).Revoked) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Results use ordinal keys and only cover inputs whose x-secret marker is literally true. A
    /// marker of "true" as a string does not count.
    /// </summary>
    internal static object Unconfigured(JsonElement inputSchema)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        if (inputSchema.ValueKind == JsonValueKind.Object && inputSchema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            foreach (var input in properties.EnumerateObject())
                if (input.Value.TryGetProperty("x-secret", out var marker) && marker.ValueKind == JsonValueKind.True)
                    result[input.Name] = new { configured = false, version = (int?)null, revoked = false };
        return result;
    }

    internal static object Metadata(WorkflowExtensionNodeBindingRecord binding, IHostSecretService secrets)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        // A default JsonElement has ValueKind Undefined, so every secret input then falls into the
        // unconfigured branch below.
        var slots = binding.SecretSlots.ValueKind == JsonValueKind.Object ? binding.SecretSlots : default;
        if (binding.InputSchema.ValueKind != JsonValueKind.Object || !binding.InputSchema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object) return result;
        foreach (var input in properties.EnumerateObject())
        {
            if (!input.Value.TryGetProperty("x-secret", out var marker) || marker.ValueKind != JsonValueKind.True) continue;
            // When the slot or its revision or version is missing, the input is reported as never
            // configured, for example {configured false, version null, revoked false}.
            if (slots.ValueKind != JsonValueKind.Object || !slots.TryGetProperty(input.Name, out var slot) || slot.ValueKind != JsonValueKind.Object || !slot.TryGetProperty("configurationRevision", out var revision) || !revision.TryGetInt64(out var secretRevision) || !slot.TryGetProperty("version", out var version) || !version.TryGetInt32(out var versionNumber)) { result[input.Name] = new { configured = false, version = (int?)null, revoked = false }; continue; }
            // When a version exists but the nonce is missing or blank, the input is reported as
            // revoked with that version, for example {configured false, version 3, revoked true}.
            if (!slot.TryGetProperty("slotNonce", out var nonce) || nonce.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(nonce.GetString())) { result[input.Name] = new { configured = false, version = (int?)versionNumber, revoked = true }; continue; }
            var key = WorkflowVNextStore.SecretKey(binding.AccountId, binding.ProjectId, binding.DefinitionId, binding.NodeId, binding.BindingId, binding.PackageId, binding.PackageDigest, binding.ContributionId, secretRevision, input.Name, nonce.GetString()!);
            var metadata = secrets.Metadata(key);
            // version_ok is false when the key is revoked or the stored version cannot be
            // revealed. In that case the input is reported as revoked even if the store itself
            // does not mark it revoked.
            var version_ok = !metadata.Revoked && secrets.TryRevealVersion(key, versionNumber, out _);
            result[input.Name] = new { configured = metadata.Configured && version_ok, version = (int?)versionNumber, revoked = metadata.Revoked || !version_ok };
        }
        return result;
    }
}
