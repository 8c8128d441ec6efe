/*
 * Immutable records carry an authorization request and its answer: the request names a principal
 * with optional command, scope identifiers and snapshot, and the decision reports a result with
 * reason, policy, grant, audit and command lists.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only PrincipalId is required; every other member defaults to null, false or zero.
/// </summary>
public sealed record RbacAuthorizeRequest(
	string PrincipalId,
	string? Command = null,
	string? Operation = null,
	string? AccountId = null,
	string? ProjectId = null,
	string? InstanceId = null,
	string? HumanTaskId = null,
	string? ApplicationId = null,
	string? Token = null,
	string? PublishedBy = null,
	string? SubmittedBy = null,
	IReadOnlyList<string>? Responders = null,
	RbacAuthSnapshot? Snapshot = null,
	bool UiAffordance = false,
	RbacResource? Resource = null,
	long Now = 0);

/// <summary>
/// Outcome defaults to "success" regardless of Ok, so a denial keeps that value unless Outcome is
/// passed.
/// </summary>
public sealed record RbacDecision(
	bool Ok,
	string Decision,
	string? Reason = null,
	string Outcome = "success",
	RbacPolicy? Policy = null,
	RbacGrant? Grant = null,
	RbacAuditEvent? Audit = null,
	RbacAuthSnapshot? Snapshot = null,
	IReadOnlyList<string>? Commands = null,
	IReadOnlyList<string>? TornDown = null,
	System.Text.Json.JsonElement? Error = null);

/// <summary>
/// All five members are required, with no defaults.
/// </summary>
public sealed record RbacEntitlement(
	IReadOnlyList<string> Commands,
	string Reason,
	bool ViaGrant,
	string Kind,
	IReadOnlyList<string> Roles);
