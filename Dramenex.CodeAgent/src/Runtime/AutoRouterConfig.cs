using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Per-turn complexity routing: how turns are classified and translated to a model and
/// reasoning-effort level. Set <see cref="Enabled"/> in the dramenex CLI config
/// (<c>autoRouter.enabled</c>) to turn it on; otherwise the configured model is used at
/// Normal effort.
/// </summary>
public sealed record AutoRouterConfig
{
    /// <summary>
    /// Master switch. When false every turn runs at the worker's configured default model,
    /// default integration account, and <see cref="TaskComplexity.Normal"/> effort (the
    /// pre-router behaviour).
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// When true (default), prompts the heuristic can't decide are classified by a cheap
    /// model call; when false, ambiguous prompts simply use the Default tier.
    /// </summary>
    [JsonPropertyName("classifierEnabled")]
    public bool ClassifierEnabled { get; init; } = true;

    /// <summary>
    /// When true (default), each complexity tier is translated to its own
    /// <c>integrationAccountId</c> and <c>model</c> override. When false, the worker keeps its
    /// configured account and model for every turn and only the reasoning level varies with
    /// complexity.
    /// </summary>
    [JsonPropertyName("tierRoutingEnabled")]
    public bool TierRoutingEnabled { get; init; } = true;

    /// <summary>
    /// Per-tier routing targets (integration account, concrete model, reasoning effort to pass
    /// to the provider).
    /// </summary>
    [JsonPropertyName("tiers")]
    public AutoRouterTiers Tiers { get; init; } = new();
}

/// <summary>
/// A tier given in config replaces the whole default object, so a tier that omits "effort" gets a
/// null Effort instead of the default shown.
/// </summary>
public sealed record AutoRouterTiers
{
    [JsonPropertyName("trivial")]
    public AutoRouterTier Trivial { get; init; } = new() { Effort = "medium" };

    [JsonPropertyName("normal")]
    public AutoRouterTier Normal { get; init; } = new() { Effort = "high" };

    [JsonPropertyName("hard")]
    public AutoRouterTier Hard { get; init; } = new() { Effort = "xhigh" };

    /// <summary>
    /// Hard and VeryHard share xhigh by default, so they only differ once a model, an account or an
    /// effort is configured.
    /// </summary>
    [JsonPropertyName("veryHard")]
    public AutoRouterTier VeryHard { get; init; } = new() { Effort = "xhigh" };
}

public sealed record AutoRouterTier
{
    /// <summary>This tier's integration account, used when tier routing is on.</summary>
    [JsonPropertyName("integrationAccountId")]
    public string? IntegrationAccountId { get; init; }

    /// <summary>
    /// This tier's concrete model, sent only when tierRoutingEnabled is true.
    /// </summary>
    [JsonPropertyName("model")]
    public string? Model { get; init; }

    /// <summary>Provider reasoning effort for this tier (<c>medium</c> / <c>high</c> / <c>xhigh</c>).</summary>
    [JsonPropertyName("effort")]
    public string? Effort { get; init; }
}
