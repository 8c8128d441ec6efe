using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The workflow RBAC rules that <see cref="WorkflowVNextRbacStore"/> applies: roles and the
/// commands they carry, which commands may be delegated, the applications that may call across
/// apps (and the role that caps them), handle, wildcard and secret checks, and the decisions.
/// </summary>
public static class WorkflowVNextRbac
{
    /// <summary>Every command a policy or grant can name.</summary>
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(StringComparer.Ordinal)
    {
        "view", "edit", "run", "cancel", "respond", "publish", "delegate", "administer",
    };

    /// <summary>Only these are passed on by delegation; the rest stay with policies.</summary>
    public static readonly IReadOnlySet<string> DelegableCommands = new HashSet<string>(StringComparer.Ordinal) { "view", "respond" };

    /// <summary>Each role's commands. A role is a string, not a closed enum; unknown roles carry nothing.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Roles = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["viewer"] = ["view"],
        ["responder"] = ["view", "respond"],
        ["service"] = ["view", "run"],
        ["operator"] = ["view", "run", "cancel", "respond"],
        ["editor"] = ["view", "edit", "run", "cancel", "respond", "delegate"],
        ["publisher"] = ["view", "edit", "run", "cancel", "respond", "publish", "delegate"],
        ["admin"] = ["view", "edit", "run", "cancel", "respond", "publish", "delegate", "administer"],
    };

    /// <summary>Applications that may call on a principal's behalf, each capped at a role.</summary>
    public static readonly IReadOnlyDictionary<string, string> CrossAppCallers = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["app.dramenex-code"] = "editor",
        ["app.dramenex-cli"] = "operator",
    };

    private static readonly HashSet<string> PrincipalKinds = new(StringComparer.Ordinal) { "user", "service", "group" };
    private static readonly Regex Handle = new(@"^[A-Za-z0-9][A-Za-z0-9._:@-]{0,127}$", RegexOptions.CultureInvariant);
    private static readonly Regex Secret = new(
        @"sk_live_|sk_test_|ntcmd_|github_pat_|ghp_|bearer\s+|-----BEGIN|password\s*[=:]|secret\s*[=:]",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static IReadOnlyList<string> RoleCommands(string role) => Roles.TryGetValue(role, out var commands) ? commands : [];

    public static bool IsValidHandle(string? value) => value is not null && Handle.IsMatch(value);

    /// <summary>"*", "all", "any" or a value holding '*' stands for everything and is never accepted.</summary>
    public static bool IsWildcardToken(string? value)
        => value is not null && (value.Contains('*') || value.Trim() is "all" or "any" or "%");

    public static bool LooksLikeSecret(string? value) => !string.IsNullOrEmpty(value) && Secret.IsMatch(value);

    public static bool LooksLikeSecretObject(params string?[] values) => values.Any(LooksLikeSecret);

    public static bool IsPublisherOrSubmitter(string principalId, RbacResource resource)
        => (!string.IsNullOrWhiteSpace(resource.PublishedBy) && resource.PublishedBy == principalId)
            || (!string.IsNullOrWhiteSpace(resource.SubmittedBy) && resource.SubmittedBy == principalId);

    /// <summary>A task whose only responder published or submitted it could only approve itself.</summary>
    public static bool SoleResponderIsPublisher(RbacResource resource)
        => resource.Responders is [var only] && IsPublisherOrSubmitter(only, resource);

    /// <summary>Revocation and expiry win over the stored status.</summary>
    public static string LiveGrantStatus(RbacGrant grant, long now)
        => grant.Status == "revoked" || grant.RevokedAt is not null ? "revoked"
            : grant.ExpiresAt is { } expiry && now > expiry ? "expired"
            : grant.Status;

    /// <summary>A tightened policy still applies, with its narrower role.</summary>
    public static string LivePolicyStatus(RbacPolicy policy)
        => policy.Status is "active" or "tightened" && policy.RevokedAt is null ? "active" : policy.Status;

    public static string ReasonForGrant(string status) => status switch
    {
        "revoked" => "revoked_grant",
        "expired" => "expired_grant",
        _ => "undelegated_grant",
    };

    /// <summary>A blank policy project covers the whole account.</summary>
    public static bool PolicyMatches(RbacPolicy policy, RbacResource resource)
        => policy.AccountId == resource.AccountId
            && (string.IsNullOrWhiteSpace(policy.ProjectId) || policy.ProjectId == resource.ProjectId);

    public static RbacResource ResourceFrom(RbacDelegateRequest input)
        => new(input.AccountId?.Trim() ?? "", Blank(input.ProjectId), Blank(input.InstanceId), null, Blank(input.HumanTaskId),
            Blank(input.PublishedBy), Blank(input.SubmittedBy), input.Responders);

    public static RbacResource ResourceFrom(RbacAuthorizeRequest input)
        => input.Resource ?? new(input.AccountId?.Trim() ?? "", Blank(input.ProjectId), Blank(input.InstanceId), null, Blank(input.HumanTaskId),
            Blank(input.PublishedBy), Blank(input.SubmittedBy), input.Responders);

    /// <summary>The command named, or the one an operation name stands for.</summary>
    public static string? CommandForRequest(string? command, string? operation)
    {
        if (!string.IsNullOrWhiteSpace(command)) return command.Trim();
        return operation?.Trim() switch
        {
            null or "" => null,
            "read" or "get" or "list" or "inspect" => "view",
            "update" or "save" or "write" => "edit",
            "start" or "execute" or "resume" or "retry" => "run",
            "stop" or "abort" => "cancel",
            "approve" or "reject" or "answer" => "respond",
            "bind" or "revoke" or "tighten" => "administer",
            var other => other,
        };
    }

    /// <summary>Why a bind request may not become a policy, or null.</summary>
    public static string? PolicyDenial(string principalId, string role, string accountId, string? projectId, string? applicationId, string? principalKind)
    {
        if (IsWildcardToken(principalId)) return "wildcard_principal";
        if (!IsValidHandle(principalId?.Trim())) return "missing_principal";
        if (IsWildcardToken(role)) return "wildcard_role";
        if (string.IsNullOrWhiteSpace(role) || !Roles.ContainsKey(role.Trim())) return "unknown_role";
        if (IsWildcardToken(accountId) || IsWildcardToken(projectId)) return "wildcard_resource";
        if (!IsValidHandle(accountId?.Trim())) return "missing_account";
        if (!string.IsNullOrWhiteSpace(applicationId) && !CrossAppCallers.ContainsKey(applicationId.Trim())) return "cross_app";
        var kind = string.IsNullOrWhiteSpace(principalKind) ? "user" : principalKind.Trim();
        if (!PrincipalKinds.Contains(kind)) return "unknown_principal_kind";
        // A service principal never holds more than the service role.
        if (kind == "service" && RoleCommands(role.Trim()).Except(RoleCommands("service")).Any()) return "service_principal_forbidden";
        return null;
    }

    /// <summary>Why an entitled principal may still not run the command, or null.</summary>
    public static string? AuthorizationDenial(string command, string principalId, RbacResource resource, string? applicationId, RbacEntitlement entitlement)
    {
        if (!entitlement.Commands.Contains(command)) return "insufficient_privilege";
        // Whoever published or submitted a task does not approve it.
        if (command == "respond" && (IsPublisherOrSubmitter(principalId, resource) || SoleResponderIsPublisher(resource))) return "approval_separation";
        return null;
    }

    public static RbacDecision Allow(string decision, RbacPolicy? policy, RbacGrant? grant, RbacAuditEvent? audit,
        RbacAuthSnapshot? snapshot = null, IReadOnlyList<string>? commands = null, IReadOnlyList<string>? tornDown = null)
        => new(true, decision, null, "success", policy, grant, audit, snapshot, commands, tornDown);

    public static RbacDecision Deny(string reason, RbacAuditEvent? audit = null)
        => new(false, "denied", reason, "denied", Audit: audit,
            Error: JsonSerializer.SerializeToElement(new { code = reason, retryable = false }));

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
