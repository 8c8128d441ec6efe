/*
 * Declares two immutable positional records that carry module update previews and module execution
 * results as plain data, with no behavior of their own.
 */
using System.Collections.Generic;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Pairs the current ModuleLock with a candidate's version id, digest and semantic version; record
/// equality compares BreakingChanges by list reference, not by contents.
/// </summary>
public sealed record ModuleUpdatePreview(
    bool Compatible,
    string Decision,
    string Reason,
    ModuleLock Locked,
    string CandidateVersionId,
    string CandidateDigest,
    string CandidateSemVer,
    IReadOnlyList<string> BreakingChanges);

/// <summary>
/// Only the first four members are required; the rest default to null, so callers can set just the
/// fields a given outcome fills.
/// </summary>
public sealed record ModuleExecutionResult(
    bool Executable,
    string Kind,
    string Outcome,
    string Status,
    string? Reason = null,
    string? HandleId = null,
    string? ChildRunId = null,
    string? VersionId = null,
    JsonElement? Output = null,
    JsonElement? Error = null,
    JsonElement? InputSnapshot = null,
    JsonElement? Causation = null,
    ModuleDebugView? Debug = null,
    IReadOnlyList<ModuleDebugView>? Nested = null);
