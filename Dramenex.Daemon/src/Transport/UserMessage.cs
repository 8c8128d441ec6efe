/*
 * Defines the immutable user message passed into a session turn. Only Text is required; every
 * other option defaults to null or false, from permission mode and model to workflow and
 * project-intelligence context. A small internal receipt pairs a persisted message id with its
 * sequence number.
 */
using Dramenex.CodeAgent;
using Dramenex.Wire;

namespace Dramenex.Daemon.Transport;

internal sealed record PersistedUserMessageReceipt(string MessageId, long Sequence);

public sealed record UserMessage(
    string Text,
    string? PermissionMode = null,
    string? Model = null,
    string? Thinking = null,
    IReadOnlyList<AgentFlagMeta>? AgentFlags = null,
    IReadOnlyList<AgentFlagControl>? AgentFlagControls = null,
    string? TurnIntent = null,
    bool FastMode = false,
    string? DeliveryStyle = null,
    string? WorkItemId = null,
    string? SourceMessageId = null,
    IReadOnlyList<CodeAgentProjectIntelligenceReference>? ProjectIntelligenceReferences = null,
    WorkflowEventContext? WorkflowEventContext = null,
    string? IntegrationAccountId = null,
    string? AcceptedMessageId = null,
    string? ProjectIntelligenceWorkItemId = null,
    long? ProjectIntelligenceWorkItemRevision = null);
