/*
 * Authorizes a request described by device-auth claims in fixed stages. It resolves the registered
 * application, checks that the application's audience fits the action, and checks scopes. It then
 * hands the account-level decision to the policy and, if a resource is given, checks that resource
 * against the returned context. Authorize writes a success or denial record to an optional audit
 * sink, while CanAuthorize runs the same checks without auditing and turns
 * AccountAuthorizationException into false. EnsureGrant checks an execution grant separately,
 * against a context already returned by Authorize.
 */
namespace Dramenex.Auth;

public sealed class ApplicationAuthorizationService
{
    private readonly AccountAuthorizationPolicy _policy;
    /// <summary>
    /// Null when the single-argument constructor is used; every Record call goes through ?. so
    /// auditing is then simply skipped.
    /// </summary>
    private readonly IAuthorizationAuditSink? _audit;

    public ApplicationAuthorizationService(AccountAuthorizationPolicy policy)
    {
        _policy = policy;
    }

    public ApplicationAuthorizationService(AccountAuthorizationPolicy policy, IAuthorizationAuditSink audit)
    {
        _policy = policy;
        _audit = audit;
    }

    public AuthorizedAccountContext Authorize(DeviceAuthClaims claims, string action, AuthorizationResource? resource = null)
        => EvaluateAuthorization(claims, action, resource, recordAudit: true);

    public bool CanAuthorize(DeviceAuthClaims claims, string action, AuthorizationResource? resource = null)
    {
        try
        {
            // With recordAudit false the catch filter inside EvaluateAuthorization does not match,
            // so a denial reaches the catch below without any audit record.
            EvaluateAuthorization(claims, action, resource, recordAudit: false);
            return true;
        }
        catch (AccountAuthorizationException)
        {
            return false;
        }
    }

    private AuthorizedAccountContext EvaluateAuthorization(DeviceAuthClaims claims, string action, AuthorizationResource? resource, bool recordAudit)
    {
        // Runs before the try, so a null claims argument is never audited as a denial.
        ArgumentNullException.ThrowIfNull(claims);
        try
        {
            var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
            DemandAudience(application, action);
            DemandScope(claims, application, action);
            var context = _policy.Authorize(claims, action);
            if (resource is not null) context.DemandResource(resource);
            // The success record is written only after every check, including the resource check,
            // has passed.
            if (recordAudit) _audit?.Record(AuthorizationAudit.Create(claims, action, "success", resource));
            return context;
        }
        catch (AccountAuthorizationException ex) when (recordAudit)
        {
            _audit?.Record(AuthorizationAudit.Create(claims, action, "denied", resource, ex.Code));
            throw;
        }
    }

    public void EnsureGrant(AuthorizedAccountContext context, ExecutionGrantContext grant, AuthorizationResource? resource = null, DateTimeOffset? now = null)
        => ExecutionGrantConstraints.Demand(context, grant, resource, now);

    private static void DemandAudience(RegisteredApplication application, string action)
    {
        // A machine-capability action needs an application whose audience is exactly
        // "daemon-control", compared ordinally.
        if (AccountActions.IsMachineCapability(action) && !string.Equals(application.Audience, "daemon-control", StringComparison.Ordinal))
            throw new AccountAuthorizationException("wrong_audience", "Daemon-control operations require a daemon application token.");
        // Any other action needs a "public-client" or "internal-service" audience, except
        // "signaling.connect", which passes with any audience; for example a non-machine action
        // from a "daemon-control" application throws wrong_audience.
        if (!AccountActions.IsMachineCapability(action) && !string.Equals(action, "signaling.connect", StringComparison.Ordinal) && !string.Equals(application.Audience, "public-client", StringComparison.Ordinal) && !string.Equals(application.Audience, "internal-service", StringComparison.Ordinal))
            throw new AccountAuthorizationException("wrong_audience", "Public application operations cannot be authorized by a daemon-control token.");
    }

    private static void DemandScope(DeviceAuthClaims claims, RegisteredApplication application, string action)
    {
        if (application.UsesLegacyScopeCompatibility) return;
        // When no scope is required the check passes.
        var required = DeviceAuthScopes.RequiredFor(action, false);
        if (required.Count == 0) return;
        // Holding any one of the required scopes is enough: with required {a, b} and claims
        // holding only b, the check passes.
        if (!required.Any(scope => claims.Scopes.Contains(scope, StringComparer.Ordinal)))
            throw new AccountAuthorizationException("missing_scope", $"Application '{application.Id}' is missing a required scope for '{action}'.");
    }
}
