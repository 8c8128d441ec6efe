using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

/// <summary>“Who needs what access over which record” — the ABAC resource.</summary>
public sealed record RbacResource(
    string AccountId,
    string? ProjectId = null,
    string? InstanceId = null,
    string? DefinitionId = null,
    string? HumanTaskId = null,
    string? PublishedBy = null,
    string? SubmittedBy = null,
    IReadOnlyList<string>? Responders = null);
/// <summary>Bind <c>role:{role}</c> to <c>principal:{PrincipalId}</c> on this resource.
/// <para><see cref="Role"/> is a string, not a closed enum.</para></summary>
public sealed record RbacBindRequest(
    string PrincipalId,
    string Role,
    string AccountId,
    string PrincipalKind = "user",
    string? ProjectId = null,
    string? ApplicationId = null,
    string? PolicyId = null,
    long Now = 0);
/// <summary>Delegate access from <see cref="FromPrincipalId"/> to
/// <see cref="ToPrincipalId"/>, referencing a parent grant row by id.</summary>
public sealed record RbacDelegateRequest(
    string FromPrincipalId,
    string ToPrincipalId,
    string AccountId,
    string Command = "respond",
    string? ProjectId = null,
    string? InstanceId = null,
    string? HumanTaskId = null,
    string? ParentGrantId = null,
    string? GrantId = null,
    string? Token = null,
    string? PublishedBy = null,
    string? SubmittedBy = null,
    IReadOnlyList<string>? Responders = null,
    long? ExpiresAt = null,
    long Now = 0);
