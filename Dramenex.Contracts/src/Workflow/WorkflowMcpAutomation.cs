/*
 * Immutable records describing an MCP server's inventory, and the events and JSON checkpoint
 * returned from observing it.
 */
namespace Dramenex.Contracts.Workflow;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Unset lists are null rather than empty, and Status is "offline" unless given, so readers must
/// handle both.
/// </summary>
public sealed record WorkflowVNextMcpServerInventory(
	string Id,
	string? DisplayName = null,
	string Status = "offline",
	string? ProviderAccountId = null,
	IReadOnlyList<WorkflowVNextMcpToolBinding>? Tools = null,
	IReadOnlyList<WorkflowVNextMcpResourceBinding>? Resources = null,
	IReadOnlyList<WorkflowVNextMcpResourceTemplateBinding>? ResourceTemplates = null,
	IReadOnlyList<WorkflowVNextMcpToolBinding>? Queries = null,
	IReadOnlyList<string>? Notifications = null,
	bool ResourcesSubscribe = false,
	WorkflowVNextMcpPollingLimits? Polling = null);

/// <summary>
/// Payload is kept as raw JSON.
/// </summary>
public sealed record WorkflowVNextMcpObservedEvent(
	string Identity,
	string ChangeKind,
	JsonElement Payload,
	string Cursor,
	string DeliveryKey);

/// <summary>
/// Reason is null unless supplied alongside Status.
/// </summary>
public sealed record WorkflowVNextMcpObserveResult(
	IReadOnlyList<WorkflowVNextMcpObservedEvent> Events,
	JsonElement Checkpoint,
	string Status,
	string? Reason = null);
