/*
 * Allows an extension contribution to be invoked only when the calling application holds a stored
 * entitlement, checked through the app entitlement store with the fixed action
 * "contribution.invoke" together with the package id, digest and contribution id.
 */
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.ExtensionHost;

namespace Dramenex.Code.Server;

internal sealed class AppEntitlementInvocationEntitlement : IInvocationEntitlement
{
    private readonly IAppEntitlementStore _entitlements;

    public AppEntitlementInvocationEntitlement(IAppEntitlementStore entitlements)
    {
        _entitlements = entitlements;
    }

    public Task<bool> IsEntitledAsync(
        ExtensionExecutionContext context,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken)
    {
        // A null, empty or whitespace calling application id is denied at once, without querying
        // the store.
        return string.IsNullOrWhiteSpace(context.CallingApplicationId)
            ? Task.FromResult(false)
            : _entitlements.IsEntitledAsync(
                context.AccountId,
                context.CallingApplicationId,
                packageId,
                "contribution.invoke",
                packageDigest,
                contributionId,
                cancellationToken: cancellationToken);
    }
}
