/*
 * Declares the callbacks that record project-intelligence results (markdown artifacts, decisions
 * and releases) and the status strings for a captured source file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent;

/// <summary>
/// Every recorder takes an execution grant and an expected account id, and returns a receipt for
/// the recorded item.
/// </summary>
public delegate Task<CodeAgentProjectIntelligenceMarkdownArtifactReceipt> ProjectIntelligenceMarkdownArtifactRecorder(
    CodeAgentProjectIntelligenceExecutionGrant grant,
    string expectedAccountId,
    string relativePath,
    string contentDigest,
    long byteLength,
    DateTimeOffset capturedAtUtc,
    CancellationToken cancellationToken);

/// <summary>
/// Besides the title and summary, a decision is tied to the message and the tool call that produced
/// it.
/// </summary>
public delegate Task<CodeAgentProjectIntelligenceDecisionReceipt> ProjectIntelligenceDecisionRecorder(
    CodeAgentProjectIntelligenceExecutionGrant grant,
    string expectedAccountId,
    string sourceMessageId,
    string toolCallId,
    string title,
    string summary,
    CancellationToken cancellationToken);

/// <summary>
/// A release records its version, stream, platform, channel, intended scope, artifact reference and
/// the work items it includes.
/// </summary>
public delegate Task<CodeAgentProjectIntelligenceReleaseReceipt> ProjectIntelligenceReleaseRecorder(
    CodeAgentProjectIntelligenceExecutionGrant grant,
    string expectedAccountId,
    string sourceMessageId,
    string toolCallId,
    string version,
    string stream,
    string platform,
    string channel,
    string intendedScope,
    string artifactReference,
    IReadOnlyList<CodeAgentProjectIntelligenceReleaseIncludedWorkItem> includedWorkItems,
    CancellationToken cancellationToken);

/// <summary>
/// These lowercase values are kept as plain strings rather than an enum.
/// </summary>
public static class ProjectIntelligenceSourceFileStatus
{
    public const string Captured = "captured";
    public const string Truncated = "truncated";
    public const string Excluded = "excluded";
    public const string Unavailable = "unavailable";
}
