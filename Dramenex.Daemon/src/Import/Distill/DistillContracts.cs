using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Import.Distill;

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
