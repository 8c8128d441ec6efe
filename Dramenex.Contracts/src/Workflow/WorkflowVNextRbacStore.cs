/*
 * Keeps workflow RBAC state in memory and answers every request as an RbacDecision: policies bind
 * roles to principals, grants hand single delegable commands from one principal to another, and an
 * append-only audit list records outcomes. Each method that touches state takes the one lock, and
 * the private helpers rely on the caller already holding it. BindPolicy, TightenPolicy,
 * RevokePolicy, Delegate, RevokeGrant and Authorize audit every allow and every denial through
 * AppendAudit or DenyAndAudit. Authorize, Affordances and root delegations share EntitledCommands,
 * which unions commands from live matching policies, caps them by principal kind and calling
 * application, then adds a grant found by ResolveGrant.
 */
namespace Dramenex.Contracts.Workflow;

using System.Text.Json;

public sealed class WorkflowVNextRbacStore
{
    /// <summary>
    /// Guards the policies, grants, token index, audit list and the shared sequence counter
    /// together, so an id, its record and its audit event are written as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by policy id; tightening and revoking store a replaced copy under the same key, and
    /// nothing here removes entries.
    /// </summary>
    private readonly Dictionary<string, RbacPolicy> _policies = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by grant id; revoked grants stay here with status revoked, so ResolveGrant can report
    /// why a token no longer works.
    /// </summary>
    private readonly Dictionary<string, RbacGrant> _grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each issued token to its grant id; ResolveGrant looks here first and only then treats
    /// the token as a grant id.
    /// </summary>
    private readonly Dictionary<string, string> _tokenIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Only appended to; ListAudit hands out copies, and RewriteAudit and DeleteAudit always
    /// refuse.
    /// </summary>
    private readonly List<RbacAuditEvent> _audit = [];
    /// <summary>
    /// One counter for policy, grant and audit ids, so a bind with no PolicyId gets wrpol_00000001
    /// and its audit event waudit_00000002; denials also consume numbers.
    /// </summary>
    private int _seq;

    public RbacPolicy? GetPolicy(string policyId)
    {
        lock (_gate)
        {
            return _policies.TryGetValue(policyId, out var item) ? item : null;
        }
    }

    public RbacGrant? GetGrant(string grantId)
    {
        lock (_gate)
        {
            return _grants.TryGetValue(grantId, out var item) ? item : null;
        }
    }

    public IReadOnlyList<RbacAuditEvent> ListAudit()
    {
        lock (_gate)
        {
            // A snapshot array, so callers can enumerate it after the lock is released while new
            // events keep arriving.
            return _audit.ToArray();
        }
    }

    public IReadOnlyList<RbacPolicy> ListPolicies()
    {
        lock (_gate)
        {
            // Includes tightened and revoked policies with their stored status; LivePolicyStatus
            // decides which of them still count.
            return [.. _policies.Values];
        }
    }

    /// <summary>
    /// Returns a denial without appending an audit event.
    /// </summary>
    public RbacDecision RewriteAudit() => WorkflowVNextRbac.Deny("immutable_audit");

    public RbacDecision DeleteAudit() => WorkflowVNextRbac.Deny("immutable_audit");

    public RbacDecision BindPolicy(RbacBindRequest input)
    {
        lock (_gate)
        {
            // The caller supplies the time; the store reads no clock, so grant expiry depends
            // entirely on the now values passed in.
            var now = input.Now;
            // The secret check runs before validation, so a credential-looking value is reported
            // as secret_in_policy even if it is also a wildcard or malformed.
            if (WorkflowVNextRbac.LooksLikeSecretObject(input.PrincipalId, input.Role, input.AccountId, input.ProjectId, input.ApplicationId, input.PolicyId))
            {
                return DenyAndAudit(input.PrincipalId, "administer", ResourceOf(input.AccountId, input.ProjectId), input.ApplicationId, "secret_in_policy", now);
            }
            var denial = WorkflowVNextRbac.PolicyDenial(input.PrincipalId, input.Role, input.AccountId, input.ProjectId, input.ApplicationId, input.PrincipalKind);
            if (denial is not null)
            {
                return DenyAndAudit(input.PrincipalId, "administer", ResourceOf(input.AccountId, input.ProjectId), input.ApplicationId, denial, now);
            }
            // Only a blank PolicyId draws a sequence number; a supplied id that is already stored
            // is overwritten by the new policy.
            var policyId = string.IsNullOrWhiteSpace(input.PolicyId) ? $"wrpol_{NextSeq():D8}" : input.PolicyId.Trim();
            // Values are stored trimmed; a blank kind becomes user, and a blank project becomes
            // null, which PolicyMatches treats as covering the whole account.
            var policy = new RbacPolicy(policyId, input.PrincipalId.Trim(), string.IsNullOrWhiteSpace(input.PrincipalKind) ? "user" : input.PrincipalKind.Trim(), input.Role.Trim(), input.AccountId.Trim(), string.IsNullOrWhiteSpace(input.ProjectId) ? null : input.ProjectId.Trim(), string.IsNullOrWhiteSpace(input.ApplicationId) ? null : input.ApplicationId.Trim(), "active", now, null, null);
            _policies[policyId] = policy;
            var audit = AppendAudit(policy.PrincipalId, "administer", ResourceOf(policy.AccountId, policy.ProjectId), policy.ApplicationId, "allowed", "bound", now);
            return WorkflowVNextRbac.Allow("bound", policy, null, audit);
        }
    }

    public RbacDecision TightenPolicy(string policyId, string role, string? actor = null, long now = 0)
    {
        lock (_gate)
        {
            // With no policy there is no resource to record, so the denial is audited against an
            // empty account and, with no actor given, as unknown.
            if (!_policies.TryGetValue(policyId, out var policy))
            {
                return DenyAndAudit(actor ?? "unknown", "administer", new RbacResource(""), null, "unknown_policy", now);
            }
            // The role is matched exactly, without the trimming BindPolicy applies, so " viewer"
            // is rejected as unknown_role.
            if (!WorkflowVNextRbac.Roles.ContainsKey(role) || WorkflowVNextRbac.IsWildcardToken(role))
            {
                return DenyAndAudit(actor ?? policy.PrincipalId, "administer", ResourceOf(policy.AccountId, policy.ProjectId), null, WorkflowVNextRbac.IsWildcardToken(role) ? "wildcard_role" : "unknown_role", now);
            }
            // Any command in the new role missing from the current one is an escalation: editor to
            // publisher adds publish and is denied; editor to operator adds nothing and passes, as
            // does the same role.
            if (WorkflowVNextRbac.RoleCommands(role).Except(WorkflowVNextRbac.RoleCommands(policy.Role)).Any())
            {
                return DenyAndAudit(actor ?? policy.PrincipalId, "administer", ResourceOf(policy.AccountId, policy.ProjectId), null, "role_escalation", now);
            }
            // Only known, non-wildcard roles that carry no command beyond the current role's are
            // accepted here, and the status becomes tightened.
            policy = policy with { Role = role, Status = "tightened", TightenedAt = now };
            _policies[policyId] = policy;
            var audit = AppendAudit(actor ?? policy.PrincipalId, "administer", ResourceOf(policy.AccountId, policy.ProjectId), null, "allowed", "tightened", now);
            return WorkflowVNextRbac.Allow("tightened", policy, null, audit);
        }
    }

    public RbacDecision RevokePolicy(string policyId, string? actor = null, long now = 0)
    {
        lock (_gate)
        {
            if (!_policies.TryGetValue(policyId, out var policy))
            {
                return DenyAndAudit(actor ?? "unknown", "administer", new RbacResource(""), null, "unknown_policy", now);
            }
            // The record is kept, and RevokedAt makes LivePolicyStatus report it as not active, so
            // EntitledCommands stops counting it at once.
            policy = policy with { Status = "revoked", RevokedAt = now };
            _policies[policyId] = policy;
            var audit = AppendAudit(actor ?? policy.PrincipalId, "administer", ResourceOf(policy.AccountId, policy.ProjectId), null, "allowed", "revoked", now);
            return WorkflowVNextRbac.Allow("revoked", policy, null, audit);
        }
    }

    public RbacDecision Delegate(RbacDelegateRequest input)
    {
        lock (_gate)
        {
            var now = input.Now;
            // Null ids become empty strings, which fail IsValidHandle below and yield
            // missing_principal.
            var from = input.FromPrincipalId?.Trim() ?? "";
            var to = input.ToPrincipalId?.Trim() ?? "";
            // A blank command means respond, the usual case of handing off a human task.
            var command = string.IsNullOrWhiteSpace(input.Command) ? "respond" : input.Command.Trim();
            var resource = WorkflowVNextRbac.ResourceFrom(input);
            // The token is screened for secrets here, but it is never checked as a handle.
            if (WorkflowVNextRbac.LooksLikeSecretObject(from, to, input.AccountId, input.Token, input.HumanTaskId))
            {
                return DenyAndAudit(from, "delegate", resource, null, "secret_in_policy", now);
            }
            if (WorkflowVNextRbac.IsWildcardToken(from) || WorkflowVNextRbac.IsWildcardToken(to))
            {
                return DenyAndAudit(from, "delegate", resource, null, "wildcard_principal", now);
            }
            if (!WorkflowVNextRbac.IsValidHandle(from) || !WorkflowVNextRbac.IsValidHandle(to))
            {
                return DenyAndAudit(from, "delegate", resource, null, "missing_principal", now);
            }
            // Delegating to oneself adds nothing and is reported as parent_escalation.
            if (from == to)
            {
                return DenyAndAudit(from, "delegate", resource, null, "parent_escalation", now);
            }
            if (!WorkflowVNextRbac.Commands.Contains(command))
            {
                return DenyAndAudit(from, "delegate", resource, null, "unknown_command", now);
            }
            if (!WorkflowVNextRbac.DelegableCommands.Contains(command))
            {
                return DenyAndAudit(from, "delegate", resource, null, "undelegable_command", now);
            }
            if (WorkflowVNextRbac.IsWildcardToken(resource.AccountId) || WorkflowVNextRbac.IsWildcardToken(resource.ProjectId))
            {
                return DenyAndAudit(from, "delegate", resource, null, "wildcard_resource", now);
            }
            // Neither side may have published or submitted the task; with Responders ["alice"] and
            // PublishedBy "alice", even a bob-to-carol delegation is denied, since the task could
            // only be approved by its author.
            if (command == "respond" && (WorkflowVNextRbac.IsPublisherOrSubmitter(from, resource) || WorkflowVNextRbac.IsPublisherOrSubmitter(to, resource) || WorkflowVNextRbac.SoleResponderIsPublisher(resource)))
            {
                return DenyAndAudit(from, "delegate", resource, null, "approval_separation", now);
            }
            var parentGrantId = string.IsNullOrWhiteSpace(input.ParentGrantId) ? null : input.ParentGrantId.Trim();
            RbacGrant? parent = null;
            // A ParentGrantId that names no stored grant is refused rather than treated as a root
            // delegation.
            if (parentGrantId is not null && !_grants.TryGetValue(parentGrantId, out parent))
            {
                return DenyAndAudit(from, "delegate", resource, null, "undelegated_grant", now);
            }
            if (parent is not null)
            {
                var status = WorkflowVNextRbac.LiveGrantStatus(parent, now);
                if (status != "active")
                {
                    return DenyAndAudit(from, "delegate", resource, null, WorkflowVNextRbac.ReasonForGrant(status), now);
                }
                // Re-delegation keeps the same command and must come from the parent's recipient:
                // with a parent alice to bob for respond, bob may pass respond on, but alice
                // cannot, and bob cannot pass view.
                if (parent.Command != command || from != parent.ToPrincipalId)
                {
                    return DenyAndAudit(from, "delegate", resource, null, "parent_escalation", now);
                }
                // Accounts are compared only when both are set; project and task scope are not
                // compared against the parent here.
                if (!string.IsNullOrWhiteSpace(parent.AccountId) && !string.IsNullOrWhiteSpace(resource.AccountId) && parent.AccountId != resource.AccountId)
                {
                    return DenyAndAudit(from, "delegate", resource, null, "foreign_tenant", now);
                }
            }
            else
            {
                // A root delegation needs the delegator's own rights; a principal whose first
                // stored policy has kind service cannot start a chain.
                if (PrincipalKindOf(from) == "service")
                {
                    return DenyAndAudit(from, "delegate", resource, null, "service_principal_forbidden", now);
                }
                // No application and no token are passed, so only policy commands count; a
                // principal holding a command only through a grant must name that grant as
                // ParentGrantId. Foreign tenant or project results carry no commands and end here
                // too.
                if (!EntitledCommands(from, resource, null, now, null).Commands.Contains(command))
                {
                    return DenyAndAudit(from, "delegate", resource, null, "insufficient_privilege", now);
                }
            }
            var requestedExpiry = input.ExpiresAt;
            // A child never outlives its parent: with the parent expiring at 500, a request for no
            // expiry or for 800 becomes 500, while 300 is kept.
            if (parent?.ExpiresAt is { } parentExpiry && (requestedExpiry is null || requestedExpiry > parentExpiry))
            {
                requestedExpiry = parentExpiry;
            }
            // The comparison is strict, as in LiveGrantStatus, so an expiry equal to now is still
            // accepted.
            if (requestedExpiry is { } expiry && now > expiry)
            {
                return DenyAndAudit(from, "delegate", resource, null, "expired_grant", now);
            }
            var grantId = string.IsNullOrWhiteSpace(input.GrantId) ? $"wrbac_{NextSeq():D8}" : input.GrantId.Trim();
            // A token defaults to the grant id; a supplied token, or a supplied GrantId used as
            // the token, must start with wrbac_, which generated ids always do.
            var token = string.IsNullOrWhiteSpace(input.Token) ? grantId : input.Token.Trim();
            if (!token.StartsWith("wrbac_", StringComparison.Ordinal))
            {
                return DenyAndAudit(from, "delegate", resource, null, "invalid_rbac", now);
            }
            var grant = new RbacGrant(grantId, token, from, to, command, resource.AccountId, resource.ProjectId, resource.InstanceId, resource.HumanTaskId, parentGrantId, "active", now, requestedExpiry, null);
            // Grant and token index are written together so ResolveGrant can find the grant by
            // either value.
            _grants[grantId] = grant;
            _tokenIndex[token] = grantId;
            var audit = AppendAudit(from, "delegate", resource, null, "allowed", "delegated", now);
            return WorkflowVNextRbac.Allow("delegated", null, grant, audit);
        }
    }

    public RbacDecision RevokeGrant(string grantId, string? actor = null, long now = 0)
    {
        lock (_gate)
        {
            if (!_grants.TryGetValue(grantId, out var grant))
            {
                // An unknown grant is audited against an empty resource, as unknown when no actor
                // is given.
                return DenyAndAudit(actor ?? "unknown", "delegate", new RbacResource(""), null, "undelegated_grant", now);
            }
            var revoked = new List<string>();
            // Descendants returns the grant itself followed by every re-delegation beneath it;
            // each is marked revoked at now, including ones already revoked or expired.
            foreach (var candidate in Descendants(grantId))
            {
                var next = candidate with { Status = "revoked", RevokedAt = now };
                _grants[next.GrantId] = next;
                revoked.Add(next.GrantId);
            }
            var audit = AppendAudit(actor ?? grant.FromPrincipalId, "delegate", ResourceOf(grant.AccountId, grant.ProjectId, grant.InstanceId, grant.HumanTaskId), null, "allowed", "revoked", now);
            // Re-reads the grant so the decision carries its revoked copy, with the revoked ids
            // listed as torn down.
            return WorkflowVNextRbac.Allow("revoked", null, _grants[grantId], audit, null, null, revoked);
        }
    }

    public RbacDecision Authorize(RbacAuthorizeRequest input)
    {
        lock (_gate)
        {
            var now = input.Now;
            // A missing principal becomes an empty string, which fails IsValidHandle and is
            // audited as unknown.
            var principalId = input.PrincipalId?.Trim() ?? "";
            var applicationId = string.IsNullOrWhiteSpace(input.ApplicationId) ? null : input.ApplicationId.Trim();
            var resource = WorkflowVNextRbac.ResourceFrom(input);
            // An explicit Command wins; otherwise the operation is mapped, so Operation approve
            // becomes respond.
            var command = WorkflowVNextRbac.CommandForRequest(input.Command, input.Operation);
            if (WorkflowVNextRbac.LooksLikeSecretObject(principalId, input.Token, resource.AccountId, resource.HumanTaskId) || WorkflowVNextRbac.LooksLikeSecret(input.Token))
            {
                // When no command could be derived, the audit records view; a secret-looking
                // principal is written as redacted.
                return DenyAndAudit(WorkflowVNextRbac.LooksLikeSecret(principalId) ? "redacted" : principalId, command ?? "view", resource, applicationId, "secret_in_policy", now);
            }
            // A wildcard application id is reported as wildcard_principal, not as cross_app.
            if (WorkflowVNextRbac.IsWildcardToken(principalId) || WorkflowVNextRbac.IsWildcardToken(applicationId))
            {
                return DenyAndAudit(principalId, command ?? "view", resource, applicationId, "wildcard_principal", now);
            }
            if (!WorkflowVNextRbac.IsValidHandle(principalId))
            {
                return DenyAndAudit(string.IsNullOrWhiteSpace(principalId) ? "unknown" : principalId, command ?? "view", resource, applicationId, "missing_principal", now);
            }
            // Unlike Delegate, the instance id is checked for wildcards too.
            if (WorkflowVNextRbac.IsWildcardToken(resource.AccountId) || WorkflowVNextRbac.IsWildcardToken(resource.ProjectId) || WorkflowVNextRbac.IsWildcardToken(resource.InstanceId))
            {
                return DenyAndAudit(principalId, command ?? "view", resource, applicationId, "wildcard_resource", now);
            }
            // An operation with no mapping passes through CommandForRequest unchanged and is
            // rejected here as unknown_command.
            if (command is null || !WorkflowVNextRbac.Commands.Contains(command))
            {
                return DenyAndAudit(principalId, command ?? "unknown", resource, applicationId, "unknown_command", now);
            }
            if (applicationId is not null && !WorkflowVNextRbac.CrossAppCallers.ContainsKey(applicationId))
            {
                return DenyAndAudit(principalId, command, resource, applicationId, "cross_app", now);
            }
            // Reason is ok unless the principal is out of tenant or project, or a supplied token
            // failed to resolve, in which case that failure reason becomes the denial.
            var entitlement = EntitledCommands(principalId, resource, applicationId, now, input.Token);
            if (entitlement.Reason != "ok")
            {
                return DenyAndAudit(principalId, command, resource, applicationId, entitlement.Reason, now);
            }
            // Approval separation applies even when respond arrives through a grant.
            var denial = WorkflowVNextRbac.AuthorizationDenial(command, principalId, resource, applicationId, entitlement);
            if (denial is not null)
            {
                return DenyAndAudit(principalId, command, resource, applicationId, denial, now);
            }
            // The decision is delegated whenever a grant contributed, even if a policy also
            // carried the command; the full entitled command list goes back with the snapshot.
            var audit = AppendAudit(principalId, command, resource, applicationId, "allowed", entitlement.ViaGrant ? "delegated" : "authorized", now);
            return WorkflowVNextRbac.Allow(entitlement.ViaGrant ? "delegated" : "authorized", null, null, audit, new RbacAuthSnapshot(principalId, command, resource.AccountId, resource.ProjectId, now), entitlement.Commands);
        }
    }

    public RbacDecision Affordances(RbacAuthorizeRequest input)
    {
        lock (_gate)
        {
            // Affordances validates nothing, writes no audit and ignores the token, so it lists
            // only policy-derived commands, and out-of-scope principals simply get an empty list.
            var principalId = input.PrincipalId?.Trim() ?? "";
            var resource = WorkflowVNextRbac.ResourceFrom(input);
            var applicationId = string.IsNullOrWhiteSpace(input.ApplicationId) ? null : input.ApplicationId.Trim();
            // Respond is hidden where approval separation would deny it, matching what Authorize
            // decides.
            var commands = EntitledCommands(principalId, resource, applicationId, input.Now, null).Commands
                .Where(item => item != "respond" || (!WorkflowVNextRbac.IsPublisherOrSubmitter(principalId, resource) && !WorkflowVNextRbac.SoleResponderIsPublisher(resource)))
                .ToArray();
            return WorkflowVNextRbac.Allow("affordance", null, null, null, null, commands) with { Outcome = "success" };
        }
    }

    private RbacEntitlement EntitledCommands(string principalId, RbacResource resource, string? applicationId, long now, string? token)
    {
        // Repeated here because Affordances reaches this method without the check Authorize makes.
        if (applicationId is not null && !WorkflowVNextRbac.CrossAppCallers.ContainsKey(applicationId))
        {
            return new RbacEntitlement([], "cross_app", false, PrincipalKindOf(principalId), []);
        }
        // Active and tightened policies count, unless revoked; a tightened policy contributes its
        // narrower role.
        var policies = _policies.Values
            .Where(item => item.PrincipalId == principalId && WorkflowVNextRbac.LivePolicyStatus(item) == "active")
            .ToArray();
        var matchingPolicies = policies.Where(item => WorkflowVNextRbac.PolicyMatches(item, resource)).ToArray();
        // Holds the principal's live policies in the resource's account, whatever their project.
        var foreignAccountPolicies = policies.Where(item => item.AccountId == resource.AccountId).ToArray();
        // A principal with live policies but none in this account is foreign_tenant; one with no
        // policies at all passes through with no commands and may still gain one by grant.
        if (!string.IsNullOrWhiteSpace(resource.AccountId) && policies.Length > 0 && foreignAccountPolicies.Length == 0)
        {
            return new RbacEntitlement([], "foreign_tenant", false, PrincipalKindOf(principalId), []);
        }
        // Account policies exist, but none is account-wide or names this project, so the request
        // is foreign_project.
        if (!string.IsNullOrWhiteSpace(resource.ProjectId) && foreignAccountPolicies.Length > 0 && !foreignAccountPolicies.Any(item => string.IsNullOrWhiteSpace(item.ProjectId) || item.ProjectId == resource.ProjectId))
        {
            return new RbacEntitlement([], "foreign_project", false, PrincipalKindOf(principalId), []);
        }
        // Commands from all matching policies are unioned: viewer in the project plus operator
        // account-wide yields view, run, cancel and respond.
        var roleCommands = new HashSet<string>(StringComparer.Ordinal);
        foreach (var policy in matchingPolicies)
        {
            foreach (var command in WorkflowVNextRbac.RoleCommands(policy.Role))
            {
                roleCommands.Add(command);
            }
        }
        var kind = PrincipalKindOf(principalId);
        // A service principal keeps only commands of the service role, so an admin policy on a
        // service still yields only view and run.
        if (kind == "service")
        {
            roleCommands = roleCommands.Intersect(WorkflowVNextRbac.RoleCommands("service"), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        }
        if (applicationId is not null)
        {
            // The calling application's mapped role caps what the principal's policies give: an
            // application mapped to operator leaves a publisher with view, run, cancel and
            // respond.
            var ceiling = WorkflowVNextRbac.RoleCommands(WorkflowVNextRbac.CrossAppCallers[applicationId]);
            roleCommands = roleCommands.Intersect(ceiling, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        }
        var viaGrant = false;
        // The grant is added after both caps, so its command is not narrowed by principal kind or
        // application; a respond grant also brings view so the task can be seen.
        var grantResolution = ResolveGrant(token, principalId, resource, now);
        if (grantResolution.Ok && grantResolution.Grant is not null)
        {
            roleCommands.Add(grantResolution.Grant.Command);
            if (grantResolution.Grant.Command == "respond")
            {
                roleCommands.Add("view");
            }
            viaGrant = true;
        }
        else if (!string.IsNullOrWhiteSpace(token) && grantResolution.Reason is not null)
        {
            // Only a supplied token that failed produces a reason here; with no token ResolveGrant
            // returns no reason and the result is ok.
            return new RbacEntitlement([.. roleCommands], grantResolution.Reason, false, kind, matchingPolicies.Select(item => item.Role).ToArray());
        }
        return new RbacEntitlement([.. roleCommands], "ok", viaGrant, kind, matchingPolicies.Select(item => item.Role).ToArray());
    }

    private (bool Ok, string? Reason, RbacGrant? Grant) ResolveGrant(string? token, string principalId, RbacResource resource, long now)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return (false, null, null);
        }
        string? grantId = null;
        // A token is first looked up as an issued token, then as a grant id, so a grant can be
        // presented by either value.
        if (_tokenIndex.TryGetValue(token, out var idFromToken))
        {
            grantId = idFromToken;
        }
        else if (_grants.ContainsKey(token))
        {
            grantId = token;
        }
        if (grantId is null || !_grants.TryGetValue(grantId, out var grant))
        {
            return (false, "undelegated_grant", null);
        }
        var status = WorkflowVNextRbac.LiveGrantStatus(grant, now);
        // A revoked or expired grant maps to revoked_grant or expired_grant.
        if (status != "active")
        {
            return (false, WorkflowVNextRbac.ReasonForGrant(status), grant);
        }
        // Scope is compared only where both sides are set, so a grant with no project applies
        // anywhere in its account; the instance id is not compared.
        if (!string.IsNullOrWhiteSpace(resource.AccountId) && !string.IsNullOrWhiteSpace(grant.AccountId) && resource.AccountId != grant.AccountId)
        {
            return (false, "foreign_tenant", grant);
        }
        if (!string.IsNullOrWhiteSpace(grant.ProjectId) && !string.IsNullOrWhiteSpace(resource.ProjectId) && grant.ProjectId != resource.ProjectId)
        {
            return (false, "foreign_project", grant);
        }
        if (!string.IsNullOrWhiteSpace(grant.HumanTaskId) && !string.IsNullOrWhiteSpace(resource.HumanTaskId) && grant.HumanTaskId != resource.HumanTaskId)
        {
            return (false, "undelegated_grant", grant);
        }
        // The delegator cannot use their own grant, and anyone other than the recipient is refused
        // as sibling_escalation.
        if (principalId == grant.FromPrincipalId)
        {
            return (false, "parent_escalation", grant);
        }
        if (principalId != grant.ToPrincipalId)
        {
            return (false, "sibling_escalation", grant);
        }
        return (true, null, grant);
    }

    private IReadOnlyList<RbacGrant> Descendants(string grantId)
    {
        var found = new List<RbacGrant>();
        // Depth-first walk; stopping at a grant already collected ends any cycle in ParentGrantId
        // links, and each visit scans all grants for children.
        void Visit(string id)
        {
            if (!_grants.TryGetValue(id, out var grant) || found.Contains(grant))
            {
                return;
            }
            found.Add(grant);
            foreach (var child in _grants.Values.Where(item => item.ParentGrantId == id).ToArray())
            {
                Visit(child.GrantId);
            }
        }
        Visit(grantId);
        return found;
    }

    private string PrincipalKindOf(string principalId)
    {
        // Kind comes from the first stored policy for the principal; a principal with no policy
        // counts as user.
        return _policies.Values.FirstOrDefault(item => item.PrincipalId == principalId)?.PrincipalKind ?? "user";
    }

    private RbacDecision DenyAndAudit(string actor, string command, RbacResource resource, string? applicationId, string reason, long now)
    {
        // The actor is redacted here as well as in AppendAudit, so a credential-looking id never
        // reaches the audit list.
        var audit = AppendAudit(WorkflowVNextRbac.LooksLikeSecret(actor) ? "redacted" : actor, command, resource, applicationId, "denied", reason, now);
        return WorkflowVNextRbac.Deny(reason, audit);
    }

    private RbacAuditEvent AppendAudit(string actor, string command, RbacResource resource, string? applicationId, string decision, string reason, long now)
    {
        // Only the actor and account are redacted; project, instance, task and application ids are
        // stored as given.
        var audit = new RbacAuditEvent(
            $"waudit_{NextSeq():D8}",
            WorkflowVNextRbac.LooksLikeSecret(actor) ? "redacted" : actor,
            command,
            WorkflowVNextRbac.LooksLikeSecret(resource.AccountId) ? "redacted" : resource.AccountId,
            resource.ProjectId,
            resource.InstanceId,
            resource.HumanTaskId,
            applicationId,
            decision,
            reason,
            now);
        _audit.Add(audit);
        return audit;
    }

    /// <summary>
    /// Resources built here carry no publisher, submitter or responders, so approval separation
    /// never applies to them.
    /// </summary>
    private static RbacResource ResourceOf(string accountId, string projectId, string? instanceId = null, string? humanTaskId = null) =>
        new(accountId, projectId, instanceId, null, humanTaskId);

    /// <summary>
    /// Pre-increment makes the first id 1; the counter relies on the caller holding the lock.
    /// </summary>
    private int NextSeq() => ++_seq;
}
