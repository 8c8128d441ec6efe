/*
 * Declares immutable records carrying validation outcomes, an inventory of accepted record
 * revisions at one knowledge revision, and workbench planning options.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceValidationIssue(string Code, string Path, string Message);

public sealed record ProjectIntelligenceValidationResult(IReadOnlyList<ProjectIntelligenceValidationIssue> Issues)
{
    /// <summary>
    /// Valid only when no issues are present; the shared Success instance wraps an empty array, so
    /// it always reports true.
    /// </summary>
    public bool IsValid => Issues.Count == 0;

    public static ProjectIntelligenceValidationResult Success { get; } = new(Array.Empty<ProjectIntelligenceValidationIssue>());
}

public sealed record ProjectIntelligenceAcceptedRecordInventory(
    long KnowledgeRevision,
    IReadOnlyList<ProjectIntelligenceAcceptedRecordRevision> Revisions);

public sealed record ProjectIntelligenceWorkbenchReference(string RecordKind, string RecordId);

/// <summary>
/// Defaults describe one agent running one task in "single" mode with autonomous execution off, and
/// AutomaticModelSelection defaults to null rather than false.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchStrategy(string Mode = "single", int MaxAgents = 1, int MaxTasks = 1, bool? AutomaticModelSelection = null, bool EnableAutonomousExecution = false);

public sealed record ProjectIntelligenceWorkbenchVersions(
    string MainBranch = "main",
    string NextBranch = "next",
    string? MainVersion = null,
    string? NextVersion = null,
    IReadOnlyList<string>? BugfixTargets = null);

/// <summary>
/// Only Item is required; FastMode defaults to false, Strategy to "inherit" and every other member
/// to null.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchItemPlan(
    ProjectIntelligenceWorkbenchReference Item,
    bool FastMode = false,
    string Strategy = "inherit",
    string? Branch = null,
    string? Lane = null,
    IReadOnlyList<string>? Targets = null,
    ProjectIntelligenceWorkbenchLaunchSettings? Launch = null);
