/*
 * Declares the record shapes the bundled data store uses for credential data: machine-bound
 * provider credentials, LLM routing settings, storage credentials, and a private secret payload
 * that holds plain or protected values, whose nullable switching flag is left out of serialized
 * JSON when unset.
 */
using System.Text.Json.Serialization;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore
    :
    IMachineBoundIntegrationAccountStore
{
    public sealed partial record LlmCredentialProfile;

    /// <summary>
    /// Binds a provider's scoped secrets to one MachineId; the fingerprint is optional and stays
    /// null unless a caller supplies it.
    /// </summary>
    public sealed record ProviderCredentialProfile(
        string Id,
        string Provider,
        string Adapter,
        string SecretScope,
        IReadOnlyDictionary<string, string> Secrets,
        string MachineId,
        string? CredentialFingerprint = null);

    /// <summary>
    /// Unless set, automatic provider switching stays on and routing is not limited to the
    /// account's own models.
    /// </summary>
    public sealed record LlmProviderRouteProfile(
        string IntegrationAccountId,
        string ProviderId,
        string ProviderLabel,
        IReadOnlyList<string> Families,
        IReadOnlyList<string> Patterns,
        bool ServesAllFamilies,
        IReadOnlyList<string> Models,
        string DefaultModel,
        IReadOnlyDictionary<string, ModelCatalogEntry> ModelCatalog,
        bool AllowAutomaticProviderSwitching = true,
        bool RestrictRoutingToAccountModels = false);

    /// <summary>
    /// Unlike the provider profile, carries a label, site or organization and a capability list,
    /// but no machine id.
    /// </summary>
    public sealed record StorageCredentialProfile(
        string Id,
        string Provider,
        string Label,
        string SiteOrOrg,
        string Adapter,
        string SecretScope,
        IReadOnlyDictionary<string, string> Secrets,
        IReadOnlyList<string> Capabilities);

    private sealed partial record ProviderSecretPayload(
        string ProviderId,
        string ExtensionId,
        string SecretScope,
        IReadOnlyDictionary<string, string>? Values = null,
        ProtectedProviderSecretPayload? ProtectedValues = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? AllowAutomaticProviderSwitching = null);
}
