/*
 * Defines the results of a project intelligence release. A full receipt holds each identifier and
 * revision as non-null values, with a list of per-relation receipts. A partial variant makes those
 * scalar fields nullable. An exception carries the partial receipt together with a code and a
 * required inner exception.
 */
using System;
using System.Collections.Generic;
using Dramenex.Contracts;

namespace Dramenex.CodeAgent;

public sealed record CodeAgentProjectIntelligenceReleaseReceipt(
    string AccountId,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string WorkItemId,
    long WorkItemRevision,
    string ReleaseId,
    long ReleaseRevision,
    IReadOnlyList<CodeAgentProjectIntelligenceReleaseRelationReceipt> Relations,
    string SourceId,
    long SourceRevision,
    string EvidenceId,
    long EvidenceRevision);

public sealed record CodeAgentProjectIntelligenceReleaseRelationReceipt(
    string WorkItemId,
    long WorkItemRevision,
    string RelationId,
    long RelationRevision);

/// <summary>
/// Every scalar field here may be null, but Relations keeps a non-nullable list type.
/// </summary>
public sealed record CodeAgentProjectIntelligenceReleasePartialReceipt(
    string? AccountId,
    string? ProjectId,
    string? SessionId,
    string? WorkspaceId,
    string? WorkItemId,
    long? WorkItemRevision,
    string? ReleaseId,
    long? ReleaseRevision,
    IReadOnlyList<CodeAgentProjectIntelligenceReleaseRelationReceipt> Relations,
    string? SourceId,
    long? SourceRevision,
    string? EvidenceId,
    long? EvidenceRevision);

public sealed class CodeAgentProjectIntelligenceReleasePartialException : InvalidOperationException
{
    public string Code { get; }
    public CodeAgentProjectIntelligenceReleasePartialReceipt Receipt { get; }

    public CodeAgentProjectIntelligenceReleasePartialException(
        string code,
        string message,
        CodeAgentProjectIntelligenceReleasePartialReceipt receipt,
        Exception innerException)
        : base(message, innerException)
    {
        // These checks run after the base constructor has already received the message. A blank
        // code or message, or a null receipt or inner exception, throws instead of producing an
        // instance.
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Project milestone release code is required.", nameof(code));
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("Project milestone release exception message is required.", nameof(message));
        if (receipt is null)
            throw new ArgumentNullException(nameof(receipt));
        if (innerException is null)
            throw new ArgumentNullException(nameof(innerException));
        Code = code;
        Receipt = receipt;
    }
}
