using Dramenex.Auth;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

/// <summary>
/// The account's LLM provider accounts that workflow sessions may lease: routed through an
/// installed provider (in the account's preference order), usable on the machine when one is named,
/// and granted to the code application, as the workflow provider lease demands.
/// </summary>
internal static class WorkflowVNextProviderAccountCatalog
{
    private const string LeasingApplicationId = "app.dramenex-code";

    public static async Task<IReadOnlyList<WorkflowVNextProviderAccountChoice>> ListEligibleAsync(
        string accountId,
        BundledLocalDataStore profiles,
        InstalledLlmProviderRegistry providers,
        IInstalledPackageDirectory packages,
        IExtensionCapabilityBroker broker,
        IAppEntitlementStore entitlements,
        IProviderApplicationGrantStore providerGrants,
        long now,
        string? machineId = null,
        CancellationToken ct = default,
        string? applicationId = null)
    {
        var application = applicationId ?? LeasingApplicationId;
        var grants = await providerGrants.ListAsync(accountId, null, ct).ConfigureAwait(false);
        var choices = new List<WorkflowVNextProviderAccountChoice>();
        foreach (var route in profiles.ListProviderRoutesByInstalledProvider(accountId, machineId))
        {
            var provider = providers.FindProvider(route.ProviderId);
            if (provider is null || !grants.Any(grant =>
                    grant.Enabled && grant.ProviderAccountId == route.IntegrationAccountId &&
                    grant.ApplicationId == application && (grant.ExpiresAt is null || grant.ExpiresAt > now)))
                continue;
            choices.Add(new WorkflowVNextProviderAccountChoice(route.IntegrationAccountId, route.ProviderId,
                route.ProviderLabel, route.DefaultModel, route.Models, provider.Capabilities));
        }
        return choices;
    }
}
