/*
 * Runs an extension contribution call behind several checks. The authorizer issues a ticket, then
 * the broker confirms that the package digest is still authoritative. Next a component binding is
 * resolved, and the sidecar process manager makes the call with a context built from the ticket.
 * Each outcome is a ProductionContributionResult that names a code and the layer that decided it.
 * BrokerPackageDigestAuthority exposes the same broker digest check through
 * IPackageDigestAuthority.
 */
using Dramenex.Auth;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

/// <summary>
/// Code and FailedLayer name the check that decided the outcome. Handler is set only on the allowed
/// path, and Ticket is null only when the authorizer itself denied.
/// </summary>
internal sealed record ProductionContributionResult(
    bool Allow,
    string Code,
    string FailedLayer,
    ContributionAuthorizationTicket? Ticket,
    HandlerResult? Handler);

internal sealed class ProductionContributionInvoker
{
    private readonly ContributionInvokeAuthorizer _authorizer;
    private readonly IExtensionCapabilityBroker _broker;
    private readonly IExtensionSidecarProcessManager _sidecars;
    private readonly IExtensionEventComponentResolver? _resolver;

    public ProductionContributionInvoker(
        ContributionInvokeAuthorizer authorizer,
        IExtensionCapabilityBroker broker,
        IExtensionSidecarProcessManager sidecars,
        IExtensionEventComponentResolver? resolver = null)
    {
        _authorizer = authorizer;
        _broker = broker;
        _sidecars = sidecars;
        _resolver = resolver;
    }

    /// <summary>
    /// Optional hook, awaited after a ticket is issued and before any broker digest check, so code
    /// can run between authorization and the later checks.
    /// </summary>
    internal Func<Task>? AfterAuthorize { get; set; }

    public int ProcessCount => _sidecars.ProcessCount;

    public async Task<ProductionContributionResult> InvokeAsync(
        AuthorizedAccountContext caller,
        ProductionContributionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);

        var decision = await _authorizer.AuthorizeAsync(
            caller, request.HostInstanceId, request.PackageId, request.PackageDigest,
            request.Capability, request.ContributionId, cancellationToken).ConfigureAwait(false);
        // A ticket is required even when activation allows; if it is missing, the denial reuses
        // the activation's code and layer.
        if (!decision.Activation.Allow || decision.Ticket is null)
            return Denied(decision.Activation.Code, decision.Activation.FailedLayer, null);
        if (AfterAuthorize is { } afterAuthorize)
            await afterAuthorize().ConfigureAwait(false);
        var ticket = decision.Ticket;
        if (!_broker.IsAuthoritative(ticket.PackageId, ticket.PackageDigest))
            return Denied("digest_not_active", "digest-active", ticket);
        // Ticket values take precedence; the request's component id and export identity are used
        // only when the ticket's are null, empty or whitespace. The last argument is always 1.
        var target = new ExtensionEventDeliveryTarget(
            ticket.AccountId,
            ticket.PackageId,
            ticket.PackageDigest,
            ticket.ContributionId,
            string.IsNullOrWhiteSpace(ticket.ComponentId) ? request.ComponentId : ticket.ComponentId,
            string.IsNullOrWhiteSpace(ticket.ExportIdentity) ? request.ExportIdentity : ticket.ExportIdentity,
            1);
        ExtensionEventComponentBinding binding;
        // With a resolver, a target it cannot resolve is denied; without one, the binding carried
        // on the request is used as is.
        if (_resolver is not null)
        {
            if (!_resolver.TryResolve(target, out binding))
                return Denied("component_unbound", "contribution-scope", ticket);
        }
        else
            binding = request.Binding;
        // The digest is checked again after binding resolution, so a digest that stopped being
        // authoritative while the resolver ran is still denied before the sidecar call.
        if (!_broker.IsAuthoritative(ticket.PackageId, ticket.PackageDigest))
            return Denied("digest_not_active", "digest-active", ticket);
        var invokeContext = InvokeContextIdentity.ForClient(
            ticket.AccountId, ticket.ApplicationId,
            ticket.Identity.CallingPrincipalId, ticket.Identity.InvocationKind,
            ticket.Identity.CallingPrincipalKind);
        invokeContext.ExtensionId = ticket.PackageId;
        invokeContext.PackageDigest = ticket.PackageDigest;
        invokeContext.ContributionId = ticket.ContributionId;
        // Placement falls back from ticket to request to binding; if both the ticket and request
        // placements are null, binding.World is used.
        invokeContext.Placement = ticket.Placement ?? request.Placement ?? binding.World;
        var handles = ticket.ResourceHandles ?? request.ResourceHandles;
        // Handles come from the ticket, else the request, and are copied into a new ordinal-keyed
        // dictionary, so later changes to the source map do not reach the invoke context.
        invokeContext.ResourceHandles = handles is null ? null
            : new Dictionary<string, string>(handles, StringComparer.Ordinal);
        var result = await _sidecars.InvokeAsync(
            target, binding, request.Envelope, cancellationToken, invokeContext).ConfigureAwait(false);
        // On success the layer is reported as contribution-scope, and the sidecar result becomes
        // Handler.
        return new ProductionContributionResult(true, "allow", "contribution-scope", ticket, result);
    }

    private static ProductionContributionResult Denied(
        string code, string layer, ContributionAuthorizationTicket? ticket) =>
        new(false, code, layer, ticket, null);
}

internal sealed class BrokerPackageDigestAuthority : IPackageDigestAuthority
{
    private readonly IExtensionCapabilityBroker _broker;

    public BrokerPackageDigestAuthority(IExtensionCapabilityBroker broker) => _broker = broker;

    public bool IsAuthoritative(string packageId, string digest) =>
        _broker.IsAuthoritative(packageId, digest);
}
