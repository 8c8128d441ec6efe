namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Configuration for the TaskComplexityRouter: per-tier model names,
/// integration account ids and reasoning efforts.
/// </summary>
public sealed class TaskComplexityRouterOptions
{
    /// <summary>Model name for the trivial tier.</summary>
    public string TrivialModel { get; init; }

    /// <summary>Model name for the normal tier.</summary>
    public string NormalModel { get; init; }

    /// <summary>Model name for the hard tier.</summary>
    public string HardModel { get; init; }

    /// <summary>Model name for the very-hard tier.</summary>
    public string VeryHardModel { get; init; }

    /// <summary>Integration account id for the trivial tier.</summary>
    public string TrivialIntegrationAccountId { get; init; }

    /// <summary>Integration account id for the normal tier.</summary>
    public string NormalIntegrationAccountId { get; init; }

    /// <summary>Integration account id for the hard tier.</summary>
    public string HardIntegrationAccountId { get; init; }

    /// <summary>Integration account id for the very-hard tier.</summary>
    public string VeryHardIntegrationAccountId { get; init; }

    /// <summary>Reasoning effort for the trivial tier.</summary>
    public string TrivialEffort { get; init; } = "medium";

    /// <summary>Reasoning effort for the normal tier.</summary>
    public string NormalEffort { get; init; } = "high";

    /// <summary>Reasoning effort for the hard tier.</summary>
    public string HardEffort { get; init; } = "xhigh";

    /// <summary>Reasoning effort for the very-hard tier.</summary>
    public string VeryHardEffort { get; init; } = "xhigh";

    /// <summary>Whether tier routing is enabled.</summary>
    public bool EnableTierRouting { get; init; } = true;

    /// <summary>Whether the router uses the classifier.</summary>
    public bool EnableClassifier { get; init; } = true;
}
