/*
 * Holds one provider route in JSON form: integration account, provider, covered model families,
 * patterns and models, and an optional default model. Omitted strings and lists read as empty, not
 * null.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record ProviderRouteSpec
{
    [JsonPropertyName("integrationAccountId")]
    public string IntegrationAccountId { get; init; } = "";

    [JsonPropertyName("providerId")]
    public string ProviderId { get; init; } = "";

    [JsonPropertyName("families")]
    public IReadOnlyList<string> Families { get; init; } = [];

    [JsonPropertyName("patterns")]
    public IReadOnlyList<string> Patterns { get; init; } = [];

    [JsonPropertyName("servesAllFamilies")]
    public bool ServesAllFamilies { get; init; }

    [JsonPropertyName("models")]
    public IReadOnlyList<string> Models { get; init; } = [];

    [JsonPropertyName("defaultModel")]
    public string? DefaultModel { get; init; }

    /// <summary>
    /// Written even when false, since an omitted field reads back as true.
    /// </summary>
    [JsonPropertyName("allowAutomaticProviderSwitching")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool AllowAutomaticProviderSwitching { get; init; } = true;
}
