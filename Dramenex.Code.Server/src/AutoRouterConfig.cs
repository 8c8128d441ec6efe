/*
 * Normalizes auto-router configuration JSON into a predictable shape. Parse falls back to defaults
 * for null, blank, malformed or literal-null input, and both Parse and Serialize pass through
 * Clean, so their results always carry a known mode and valid efforts per tier. Canonicalize
 * chains the two to turn stored text into normalized JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

internal sealed record AutoRouterConfigDto
{
    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonPropertyName("classifierEnabled")]
    public bool ClassifierEnabled { get; init; } = true;

    [JsonPropertyName("tierRoutingEnabled")]
    public bool TierRoutingEnabled { get; init; }

    /// <summary>
    /// A missing "tiers" property keeps these defaults; an explicit null sets null, which Clean
    /// handles through its null-conditional reads.
    /// </summary>
    [JsonPropertyName("tiers")]
    public AutoRouterTiersDto Tiers { get; init; } = new();
}

internal sealed record AutoRouterTiersDto
{
    [JsonPropertyName("trivial")]
    public AutoRouterTierDto Trivial { get; init; } = new() { Effort = "medium" };

    [JsonPropertyName("normal")]
    public AutoRouterTierDto Normal { get; init; } = new() { Effort = "high" };

    [JsonPropertyName("hard")]
    public AutoRouterTierDto Hard { get; init; } = new() { Effort = "xhigh" };

    [JsonPropertyName("veryHard")]
    public AutoRouterTierDto VeryHard { get; init; } = new() { Effort = "xhigh" };
}

internal sealed record AutoRouterTierDto
{
    [JsonPropertyName("integrationAccountId")]
    public string? IntegrationAccountId { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("effort")]
    public string? Effort { get; init; }
}

internal static class AutoRouterConfigCodec
{
    /// <summary>
    /// Matching ignores case; Clean then maps the match back to one canonical spelling.
    /// </summary>
    private static readonly HashSet<string> ValidModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "off", "reasoning", "modelAndReasoning", "custom",
    };

    private static readonly HashSet<string> ValidEfforts = new(StringComparer.OrdinalIgnoreCase)
    {
        "low", "medium", "high", "xhigh",
    };

    /// <summary>
    /// Null account ids and models are written as explicit nulls rather than omitted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static AutoRouterConfigDto Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Clean(new AutoRouterConfigDto());
        try
        {
            var dto = JsonSerializer.Deserialize<AutoRouterConfigDto>(json, Json);
            // The JSON literal null deserializes to null and gets the defaults.
            return dto is null ? Clean(new AutoRouterConfigDto()) : Clean(dto);
        }
        catch (JsonException) { return Clean(new AutoRouterConfigDto()); }
    }

    public static string Serialize(AutoRouterConfigDto dto) => JsonSerializer.Serialize(Clean(dto), Json);

    public static string Canonicalize(string? json) => Serialize(Parse(json));

    private static AutoRouterConfigDto Clean(AutoRouterConfigDto dto)
    {
        var mode = dto.Mode?.Trim();
        // Example: " ModelAndReasoning " trims, matches, lowercases and is restored to
        // "modelAndReasoning", while "OFF" becomes "off"; a missing or unknown mode becomes
        // "custom" when tier routing is on, otherwise "reasoning".
        var cleanMode = mode is not null && ValidModes.Contains(mode)
            ? mode.ToLowerInvariant() == "modelandreasoning" ? "modelAndReasoning" : mode.ToLowerInvariant()
            : dto.TierRoutingEnabled ? "custom" : "reasoning";
        // Mode "off" forces tier routing to false, so {"mode":"off","tierRoutingEnabled":true}
        // yields false, though the tiers are still kept.
        return new AutoRouterConfigDto
        {
            Mode = cleanMode,
            ClassifierEnabled = dto.ClassifierEnabled,
            TierRoutingEnabled = !cleanMode.Equals("off", StringComparison.OrdinalIgnoreCase) && dto.TierRoutingEnabled,
            Tiers = new AutoRouterTiersDto
            {
                Trivial = CleanTier(dto.Tiers?.Trivial, "medium"),
                Normal = CleanTier(dto.Tiers?.Normal, "high"),
                Hard = CleanTier(dto.Tiers?.Hard, "xhigh"),
                VeryHard = CleanTier(dto.Tiers?.VeryHard, "xhigh"),
            },
        };
    }

    private static AutoRouterTierDto CleanTier(AutoRouterTierDto? tier, string defaultEffort)
    {
        // Blank values become null and others are trimmed.
        var accountId = string.IsNullOrWhiteSpace(tier?.IntegrationAccountId)
            ? null
            : tier.IntegrationAccountId.Trim();
        var model = string.IsNullOrWhiteSpace(tier?.Model) ? null : tier.Model.Trim();
        // A valid effort is trimmed and lowercased, so " XHigh " becomes "xhigh"; null or an
        // unknown value such as "max" falls back to the tier's default.
        var effort = tier?.Effort is { } requested && ValidEfforts.Contains(requested.Trim())
            ? requested.Trim().ToLowerInvariant()
            : defaultEffort;
        return new AutoRouterTierDto
        {
            IntegrationAccountId = accountId,
            Model = model,
            Effort = effort,
        };
    }
}
