using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Dramenex.Wire;

namespace Dramenex.CodeAgent;

/// <summary>
/// Extension-owned discovery material passed from an extension workflow into the shared coding
/// runner.
/// </summary>
public sealed record ExtensionSkillSource(string ExtensionId, string Version, string Directory);

/// <summary>
/// One serialized user turn and its per-turn controls.
/// </summary>
public sealed record CodeAgentUserTurn(
    string Text,
    string? PermissionMode = null,
    string? Model = null,
    string? Thinking = null,
    IReadOnlyList<AgentFlagMeta>? AgentFlags = null,
    IReadOnlyList<AgentFlagControl>? AgentFlagControls = null,
    string? DurableCorrelationId = null,
    bool FastMode = false,
    string? DeliveryStyle = null,
    string? WorkItemId = null,
    string? SourceMessageId = null,
    IReadOnlyList<CodeAgentProjectIntelligenceReference>? ProjectIntelligenceReferences = null,
    WorkflowEventContext? WorkflowEventContext = null,
    string? IntegrationAccountId = null,
    string? AcceptedMessageId = null,
    CancellationToken TurnAdmissionCancellationToken = default);
/// <summary>
/// A space-free immutable revision/index/record target supplied by the extension host. Label and
/// DisplayCode are bounded human metadata only.
/// </summary>
public sealed record CodeAgentProjectIntelligenceReference(string Kind, string ProjectId, string Id, long? Revision, string? Label, string? DisplayCode, string? Locator);
