/*
 * Declares two immutable records: one carries an agent execution request in and the other carries
 * its result out. Apart from AccountId and the first five result fields, every member is optional
 * and defaults to null, zero or false.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Record equality compares members by value, but the two list properties are compared by
/// reference, not by their contents.
/// </summary>
public sealed record AgentExecuteRequest(
    string AccountId,
    IWorkflowVNextInputAuthority? Authority = null,
    string? WorkspaceId = null,
    string? ProjectId = null,
    string? ParentRunId = null,
    string? ParentNodeId = null,
    string? ParentVersionId = null,
    string? ParentInstanceId = null,
    IReadOnlyList<AgentPermission>? ParentPermissions = null,
    string? Profile = null,
    IReadOnlyList<string>? ResourceKinds = null,
    JsonElement? Input = null,
    AgentCausation? Causation = null,
    long Now = 0,
    bool ResultLost = false,
    string? CorrelationId = null);

/// <summary>
/// Output, Error, the snapshot fields, Progress and Causation are nullable JsonElement, so null
/// means the value is absent, while a present element can still hold a JSON null.
/// </summary>
public sealed record AgentExecutionResult(
    bool Executable,
    string Kind,
    string Outcome,
    string Status,
    string Completion,
    string? Reason = null,
    string? HandleId = null,
    string? SessionId = null,
    string? ChildRunId = null,
    string? VersionId = null,
    string? InstanceId = null,
    JsonElement? Output = null,
    JsonElement? Error = null,
    JsonElement? InputSnapshot = null,
    JsonElement? AuthoritySnapshot = null,
    JsonElement? Progress = null,
    JsonElement? Causation = null);
