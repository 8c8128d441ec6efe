using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>The closed sets a Git provider contribution is checked against; authentication shares the LLM provider sets.</summary>
public static class GitProviderContributionContract
{
    public static readonly IReadOnlyList<string> SupportedContracts = ["dramenex.adapter.git.v1"];

    public static readonly IReadOnlyList<string> SupportedCapabilities =
        ["repositories.read", "repositories.clone", "api.read", "api.write", "pullRequests.read", "pullRequests.write", "ci.read", "mcp"];

    public static IReadOnlyList<string> SupportedProviderAuthKinds => LlmProviderContributionContract.SupportedProviderAuthKinds;
    public static IReadOnlyList<string> SupportedProviderAuthFlows => LlmProviderContributionContract.SupportedProviderAuthFlows;
    public static IReadOnlyList<string> SupportedProviderAuthProtocols => LlmProviderContributionContract.SupportedProviderAuthProtocols;
    public static IReadOnlyList<string> SupportedProviderAuthTransports => LlmProviderContributionContract.SupportedProviderAuthTransports;
    public static IReadOnlyList<string> SupportedProviderEnvironments => LlmProviderContributionContract.SupportedProviderEnvironments;
    public static IReadOnlyList<string> SupportedProviderRequiredCapabilities => LlmProviderContributionContract.SupportedProviderRequiredCapabilities;
    public static IReadOnlyList<string> SupportedCredentialFieldTypes => LlmProviderContributionContract.SupportedCredentialFieldTypes;

    /// <summary>A built-in Git capability, or a package-qualified one ("package/capability").</summary>
    public static bool IsSupportedCapability(string? value) =>
        value is not null && (SupportedCapabilities.Contains(value, StringComparer.Ordinal) || LlmProviderContributionContract.IsNamespacedProviderId(value));
}

/// <summary>The LLM wire contract ids and the built-in adapter implementations a provider contribution may name.</summary>
public static class LlmProviderWireContract
{
    public static readonly IReadOnlyList<string> SupportedContracts = ["dramenex.adapter.llm.v1"];

    public static readonly IReadOnlyList<string> BuiltInImplementationIds = [.. ReservedImplementationIds.LlmBuiltIns.Order(StringComparer.Ordinal)];
}
