/*
 * Copies an authorized caller's account, application, principal kind and principal id into an
 * invoke identity, tagged with the requested invocation kind. IdentitySource defaults to "host".
 */
using System.Text.Json;

namespace Dramenex.Auth;

public sealed record HostAssignedInvokeIdentity(
    string AccountId,
    string CallingApplicationId,
    string CallingPrincipalKind,
    string CallingPrincipalId,
    string InvocationKind,
    string IdentitySource = "host"
);

public static class AuthorizedInvokeContext
{
    public static HostAssignedInvokeIdentity? TryAssign(AuthorizedAccountContext caller, string invocationKind)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // Whitespace-only values count as missing, and any missing one makes TryAssign return null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(caller.ApplicationId) || string.IsNullOrWhiteSpace(caller.PrincipalKind)
            || string.IsNullOrWhiteSpace(caller.PrincipalId) || string.IsNullOrWhiteSpace(invocationKind))
        {
            return null;
        }

        return new HostAssignedInvokeIdentity(
            caller.AccountId,
            caller.ApplicationId,
            caller.PrincipalKind,
            caller.PrincipalId,
            invocationKind);
    }
}
