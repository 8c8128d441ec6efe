using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// A chat client over the session's provider routes (one per integration account). Requests go to
/// the inner client; the routes answer which provider serves a model and which other account can
/// take over when the current one fails.
/// </summary>
public sealed class ProviderRoutingChatClient : DelegatingChatClient
{
    private const string IntegrationAccountProperty = "dramenex.integration_account_id";
    private readonly IReadOnlyList<ProviderModelRoute> _routes;

    public ProviderRoutingChatClient(IChatClient inner, IEnumerable<ProviderModelRoute> routes)
        : base(inner)
    {
        _routes = routes.Select(static route => route.Normalize()).ToArray();
    }

    public IReadOnlyList<ProviderModelRoute> Routes => _routes;

    /// <summary>
    /// The first other account, not yet tried, that allows switching and serves the model (or has
    /// a default model of its own); null when none is left.
    /// </summary>
    public ProviderFallbackRoute? SelectFallbackRoute(string model, string? currentIntegrationAccountId, IReadOnlyCollection<string> triedIntegrationAccountIds)
    {
        foreach (var route in _routes)
        {
            if (!route.AllowAutomaticProviderSwitching
                || string.Equals(route.IntegrationAccountId, currentIntegrationAccountId, StringComparison.Ordinal)
                || triedIntegrationAccountIds.Contains(route.IntegrationAccountId))
                continue;
            if (route.Matches(model, allowServesAll: true))
                return new ProviderFallbackRoute(route.IntegrationAccountId, route.ProviderId, model);
            if (route.DefaultModel is { } defaultModel)
                return new ProviderFallbackRoute(route.IntegrationAccountId, route.ProviderId, defaultModel);
        }

        return null;
    }

    /// <summary>
    /// The provider that serves the request: the route of the requested integration account, else
    /// the first route serving the model, else <paramref name="primaryProviderId"/>.
    /// </summary>
    public static string? ResolveProviderId(IChatClient client, string model, ChatOptions? options, string? primaryProviderId)
    {
        var router = client as ProviderRoutingChatClient ?? client.GetService(typeof(ProviderRoutingChatClient)) as ProviderRoutingChatClient;
        if (router is null)
            return primaryProviderId;
        var accountId = options?.AdditionalProperties?.TryGetValue(IntegrationAccountProperty, out var value) == true ? value as string : null;
        var route = router._routes.FirstOrDefault(r => accountId is not null && string.Equals(r.IntegrationAccountId, accountId, StringComparison.Ordinal))
            ?? router._routes.FirstOrDefault(r => r.Matches(model, allowServesAll: false));
        return route?.ProviderId ?? primaryProviderId;
    }
}
