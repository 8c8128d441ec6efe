/*
 * Defines the request and result records passed through the code-agent server's operations:
 * creating sessions, submitting prompts, observing frames, polling controls, deciding approvals,
 * editing project fields, and configuring project intelligence and recording its markdown
 * artifacts. Every result pairs a string Code with optional payloads, several typed as object, so
 * a caller must read Code before trusting or casting a payload.
 */
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Only ProjectId and ExecutionRoot are required; every other parameter defaults to null, so a
/// minimal call passes just the project and its root.
/// </summary>
public sealed record CreateCodeAgentSessionRequest(Guid ProjectId, string ExecutionRoot, string? ProjectFingerprint = null, IReadOnlyList<ContextReference>? Context = null, string? BranchName = null, string? CorrelationId = null, string? OriginSurface = null, string? Preset = null, string? ModelOverride = null);
public sealed record CreateCodeAgentSessionResult(string Code, object? Session = null);
/// <summary>
/// PlanMode and Mode are nullable, so a caller can omit them entirely, which is distinct from
/// passing false or a specific mode.
/// </summary>
public sealed record SubmitCodeAgentPromptRequest(string SessionId, string Prompt, IReadOnlyList<ContextReference>? Context = null, string? OriginSurface = null, bool? PlanMode = null, SupervisedWorkMode? Mode = null, string? ProjectFingerprint = null, string? CorrelationId = null);
public sealed record SubmitCodeAgentPromptResult(string Code, object? Turn = null, IReadOnlyList<RenderedContextReference>? RenderedContext = null);
public sealed record ConfigureProjectIntelligenceRequest(string ProjectId, string? InitializedFingerprint, CurrentnessCondition Condition, long Revision);
public sealed record SetCodeAgentProjectFieldRequest(string SessionId, string Field, string Value);
public sealed record SetProjectDescriptionFromGitRemoteRequest(string SessionId);
public sealed record SetCodeAgentProjectFieldResult(string Code, string? Name = null, string? Description = null, string? RepositoryUri = null, string? BranchName = null);
public sealed record ConfigureProjectIntelligenceResult(string Code, object? Project = null);
/// <summary>
/// UntrustedToolOutput defaults to true, so a caller that omits it marks the artifact as untrusted;
/// the issue and expiry times, nonce and IntegrityVerified flag are only carried here and nothing
/// in this record checks them.
/// </summary>
public sealed record RecordProjectIntelligenceMarkdownArtifactRequest(string SessionId, string CapabilityId, string WorkspaceId, string AccountId, long ExpectedSessionRevision, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, string Nonce, bool IntegrityVerified, string OperationId, string RelativePath, string ContentDigest, long ByteLength, DateTimeOffset CapturedAtUtc, string PreflightModule, ProjectIntelligenceMarkdownArtifactKind ArtifactKind, string ReadReason, string CorrelationId, bool UntrustedToolOutput = true);
/// <summary>
/// Internal, narrower shape holding just the artifact's path, digest, byte length and capture time.
/// </summary>
internal sealed record ProjectIntelligenceMarkdownArtifactRequest(string RelativePath, string ContentDigest, long ByteLength, DateTimeOffset CapturedAtUtc);
/// <summary>
/// The identity properties are init-only and sit outside the positional parameters, so they are set
/// with an object initializer after construction and stay null if omitted.
/// </summary>
internal sealed record ProjectIntelligenceMarkdownArtifactResult(string Code, string? WorkItemId = null, string? SourceId = null, long? SourceRevision = null, string? EvidenceId = null, long? EvidenceRevision = null, long? WorkItemRevision = null)
{
    public string? AccountId { get; init; }
    public string? ProjectId { get; init; }
    public string? SessionId { get; init; }
    public string? WorkspaceId { get; init; }
    /// <summary>
    /// True only for the exact, case-sensitive code "accepted"; any other code, including a
    /// differently cased one, reads as not ok.
    /// </summary>
    public bool Ok => Code == "accepted";
}
public sealed record ObserveCodeAgentSessionRequest(string SessionId, string? OriginSurface = null, string? ProjectFingerprint = null, string? CorrelationId = null);
public sealed record ObserveCodeAgentSessionResult(string Code, object? Frames = null);
public sealed record PollCodeAgentControlsRequest(string SessionId, string? OriginSurface = null, string? ProjectFingerprint = null, string? CorrelationId = null);
public sealed record PollCodeAgentControlsResult(string Code, object? Updates = null);
/// <summary>
/// OriginSurface is required here, unlike the optional origin on the other requests.
/// </summary>
public sealed record ApprovalDecisionRequest(string SessionId, string ConfirmationId, string OriginSurface, string? CommandSha256 = null, string? ProjectFingerprint = null, string? CorrelationId = null, string? MobileCallerId = null);
/// <summary>
/// Shared result for command-style operations; each identifier stays null unless the operation sets
/// it.
/// </summary>
public sealed record CodeAgentCommandResult(string Code, string? SessionId = null, string? ConfirmationId = null, string? TurnId = null, string? CommandId = null, string? EventId = null);
