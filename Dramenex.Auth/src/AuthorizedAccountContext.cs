/*
 * Holds the authorization state resolved for one caller and enforces it. Demand checks an action
 * against the allowed set. DemandResource checks that a resource belongs to the caller's account
 * and that its kind is permitted. Each failure throws AccountAuthorizationException with a short
 * code alongside the readable message.
 */
namespace Dramenex.Auth;

public sealed record AuthorizedAccountContext(
    string AccountId,
    string PrincipalId,
    string PrincipalKind,
    string ClientDeviceId,
    string MachineId,
    int AccountSecurityVersion,
    int CredentialVersion,
    int PolicyVersion,
    IReadOnlySet<string> AllowedActions,
    string ApplicationId = "",
    string ApplicationProfile = "",
    string ApplicationAudience = "",
    IReadOnlySet<string>? AllowedResourceKinds = null
)
{
    /// <summary>
    /// These kind checks compare ordinally, so they are case-sensitive: a PrincipalKind of "Client"
    /// makes IsClient false.
    /// </summary>
    public bool IsClient => string.Equals(PrincipalKind, "client", StringComparison.Ordinal);
    public bool IsMachine => string.Equals(PrincipalKind, "machine", StringComparison.Ordinal);
    public bool IsWorkflow => string.Equals(PrincipalKind, "workflow", StringComparison.Ordinal);
    public bool IsPlatform => string.Equals(PrincipalKind, "platform", StringComparison.Ordinal);
    public bool IsExtensionService => string.Equals(PrincipalKind, "extension-service", StringComparison.Ordinal);
    /// <summary>
    /// A null AllowedResourceKinds falls back to AuthorizationResourceKinds.All, so leaving the set
    /// out grants every kind listed there.
    /// </summary>
    public IReadOnlySet<string> ResourceKinds => AllowedResourceKinds ?? AuthorizationResourceKinds.All;

    public bool Allows(string action) => AllowedActions.Contains(action);

    public void Demand(string action)
    {
        if (!Allows(action))
        {
            // The message names the application when ApplicationId is set; otherwise it names the
            // kind, e.g. "Principal kind 'machine'".
            var principal = string.IsNullOrWhiteSpace(ApplicationId) ? $"Principal kind '{PrincipalKind}'" : $"Application '{ApplicationId}'";
            throw new AccountAuthorizationException("action_forbidden", $"{principal} is not permitted to perform '{action}'.");
        }
    }

    public void DemandResource(AuthorizationResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // The account is checked before the kind, so a resource from another account reports
        // account_mismatch even if its kind is also forbidden.
        if (!string.Equals(AccountId, resource.AccountId, StringComparison.Ordinal))
        {
            throw new AccountAuthorizationException("account_mismatch", "The requested resource belongs to a different account.");
        }

        if (!ResourceKinds.Contains(resource.Kind))
        {
            throw new AccountAuthorizationException("resource_forbidden", $"Application '{ApplicationId}' cannot access '{resource.Kind}' resources.");
        }
    }
}

public sealed class AccountAuthorizationException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The code is one of action_forbidden, account_mismatch or resource_forbidden when thrown from
    /// this file.
    /// </summary>
    public string Code { get; } = code;
}
