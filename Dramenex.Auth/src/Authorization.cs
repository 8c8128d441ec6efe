/*
 * Authorizes a caller's contribution invocation in three steps: it assigns a host invocation
 * identity, requires a package digest and contribution id, then asks the activation evaluator.
 * Only when all three pass does it issue a ticket carrying a fresh id and an increasing generation
 * number. Denials keep the reason and any assigned identity but carry no ticket.
 */
namespace Dramenex.Auth;
/// <summary>Contribution invocation ticket. Package/component/export metadata is metadata and never a capability grant.</summary>
public sealed record ContributionAuthorizationTicket(string Id, long Generation, string AccountId, string ApplicationId, string PackageId, string PackageDigest, string Capability, string ContributionId, HostAssignedInvokeIdentity Identity, string ComponentId = "handler", string ExportIdentity = "handler", string? Placement = null, System.Collections.Generic.IReadOnlyDictionary<string,string>? ResourceHandles = null);
/// <summary>Authorizes at the contribution boundary; no account/app grant elevation occurs here.</summary>
public sealed class ContributionInvokeAuthorizer
{
    private IApplicationActivationEvaluator _evaluator;
    /// <summary>
    /// Shared by concurrent calls and advanced with Interlocked. It starts at zero, so this
    /// instance's first ticket gets generation 1.
    /// </summary>
    private long _generation;
    public ContributionInvokeAuthorizer(IApplicationActivationEvaluator evaluator)
    {
        _evaluator=evaluator;
    }
    public async Task<ContributionInvokeDecision> AuthorizeAsync(AuthorizedAccountContext caller, string hostInstanceId, string packageId, string packageDigest, string capability, string contributionId = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(caller);
        var identity=AuthorizedInvokeContext.TryAssign(caller,"contribution-invoke");
        // With no assigned identity, the denial carries neither an identity nor a ticket.
        if (identity is null) return new ContributionInvokeDecision(new ApplicationActivationDecision(false,"missing_calling_application","app-entitled"),null,null);
        // Whitespace-only values are rejected too. This denial still returns the assigned
        // identity.
        if (string.IsNullOrWhiteSpace(packageDigest) || string.IsNullOrWhiteSpace(contributionId)) return new ContributionInvokeDecision(new ApplicationActivationDecision(false,"digest_or_contribution_required","contribution-scope"),identity,null);
        // The application passed on is the one from the assigned identity, not a caller-supplied
        // value.
        var active=await _evaluator.EvaluateAsync(hostInstanceId,caller.AccountId,identity.CallingApplicationId,packageId,packageDigest,capability,contributionId,null,cancellationToken).ConfigureAwait(false);
        if (!active.Allow) return new ContributionInvokeDecision(active,identity,null);
        // Only allowed calls advance the counter. Allowed, allowed, denied, allowed yields
        // generations 1, 2, 3.
        var generation=System.Threading.Interlocked.Increment(ref _generation);
        // The id is "cat_" plus 32 hex digits. Component, export, placement and resource handles
        // keep their record defaults.
        var ticket=new ContributionAuthorizationTicket("cat_"+Guid.NewGuid().ToString("N"),generation,caller.AccountId,identity.CallingApplicationId,packageId,packageDigest,capability,contributionId,identity);
        return new ContributionInvokeDecision(active,identity,ticket);
    }
}
/// <summary>Notification mapping from SourceDeviceId to WorkflowDeviceId; it is not signer-device assurance and neither field may be reused for the other identifier.</summary>
public sealed record WorkflowCreatorNotificationDeviceMapping(string SourceDeviceId, string WorkflowDeviceId);
