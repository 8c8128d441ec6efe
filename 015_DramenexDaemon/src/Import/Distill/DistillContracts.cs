using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Import.Distill;

/// <summary>
/// Serialized by member name, not number, so renaming a member changes the JSON and breaks values
/// already stored or sent.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DistillFactKind>))]
public enum DistillFactKind
{
    Preference,
    Convention,
    Requirement,
    ArchitectureDecision,
    DesignTokenUsage,
    Constraint,
    UnfinishedWork,
    Warning,
}

[JsonConverter(typeof(JsonStringEnumConverter<DistillFactConfidence>))]
public enum DistillFactConfidence
{
    Low,
    Medium,
    High,
}

[JsonConverter(typeof(JsonStringEnumConverter<DistillFactStatus>))]
public enum DistillFactStatus
{
    Proposed,
    Accepted,
    Rejected,
    Superseded,
}

[JsonConverter(typeof(JsonStringEnumConverter<DistillMode>))]
public enum DistillMode
{
    /// <summary>
    /// Facts is zero, so both a default-valued mode and a request that omits Mode mean fact
    /// distillation.
    /// </summary>
    Facts = 0,
}

/// <summary>
/// One chat-tool source the operator picked for distillation.
/// </summary>
public sealed record DistillSourceRef(
    ImportSourceTool Tool,
    string SourceId,
    string? Title = null,
    string? Cwd = null);

public sealed record DistillRunRequest(
    IReadOnlyList<DistillSourceRef> Sources,
    string? ProjectId = null,
    string? WorkspaceId = null,
    string? ProjectGroupId = null,
    DistillMode Mode = DistillMode.Facts);

/// <summary>
/// Provenance link on a distilled fact: tool + session id identify the source transcript.
/// </summary>
public sealed record DistillSourceCitation(
    ImportSourceTool Tool,
    string SourceId,
    string? Title = null,
    int? ApproxTurnIndex = null);

/// <summary>
/// New drafts start as Proposed, and Status is how a fact is later accepted, rejected or
/// superseded.
/// </summary>
public sealed record DistillFactDraft(
    string Id,
    DistillFactKind Kind,
    string Text,
    DistillFactConfidence Confidence,
    string ProposedPackSlug,
    IReadOnlyList<DistillSourceCitation> SourceRefs,
    DistillFactStatus Status = DistillFactStatus.Proposed);

public sealed record DistillPackSectionDraft(
    string Slug,
    string Mode,
    string ContentMarkdown);
