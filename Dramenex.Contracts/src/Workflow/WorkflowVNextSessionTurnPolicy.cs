/*
 * Defines the fixed vocabulary for one session turn: status strings, UTF-8 size limits, purpose
 * names in two spellings, and hashing helpers for turn ids and request fingerprints. It also
 * declares two record shapes: a review handoff carrying a report and artifacts, and a supervisor
 * registration with default limits. A run node's purpose is read from its JSON input schema by
 * TryGetSessionRunPurpose, which parses the short spelling through TryParsePurpose. SessionPurpose
 * and TryParseSessionPurpose convert between the enum and the "workflow-" prefixed spelling.
 * ComputeTurnId hashes only the operation key, while ComputeRequestFingerprint hashes every
 * identifying request field in a fixed order. All members are static and share no state.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Contracts.Workflow;

/// <summary>Closed Workflow semantics for one provider-session user-profile turn.</summary>
public static class WorkflowVNextSessionTurnPolicy
{
    public const string Accepted = "accepted";
    public const string Started = "started";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string OutcomeUnknown = "outcome-unknown";
    public const string Rejected = "rejected";
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, counted on the UTF-8 encoding rather than in characters.
    /// </summary>
    public const int MaxPromptUtf8Bytes = 64 * 1024;
    public const int MaxReportUtf8Bytes = 64 * 1024;
    public const int MaxArtifacts = 32;
    /// <summary>
    /// Hashed first into every fingerprint, so changing this string changes all fingerprints, and
    /// previously stored ones would no longer match.
    /// </summary>
    private const string FingerprintVersion = "dramenex.workflow.session-turn.v1";
    /// <summary>
    /// Accepted and Started are the only known statuses that IsTerminal treats as non-terminal.
    /// </summary>
    public static bool IsKnown(string? status) => status is Accepted or Rejected or Started or Completed or Cancelled or Failed or OutcomeUnknown;

    /// <summary>
    /// Returns false for null and for any enum value other than the two listed.
    /// </summary>
    public static bool IsKnownPurpose(WorkflowVNextSessionPurpose? purpose) =>
        purpose is WorkflowVNextSessionPurpose.Research or WorkflowVNextSessionPurpose.Fix;

    /// <summary>
    /// Returns null for null or for an enum value outside the two known purposes.
    /// </summary>
    public static string? SessionPurpose(WorkflowVNextSessionPurpose? purpose) => purpose switch
    {
        WorkflowVNextSessionPurpose.Research => "workflow-research",
        WorkflowVNextSessionPurpose.Fix => "workflow-fix",
        _ => null
    };

    /// <summary>
    /// Inverse of SessionPurpose, with exact case-sensitive matching, so "Workflow-Fix" fails and
    /// purpose is set to default.
    /// </summary>
    public static bool TryParseSessionPurpose(string? value, out WorkflowVNextSessionPurpose purpose)
    {
        switch (value)
        {
            case "workflow-research":
                purpose = WorkflowVNextSessionPurpose.Research;
                return true;
            case "workflow-fix":
                purpose = WorkflowVNextSessionPurpose.Fix;
                return true;
            default:
                purpose = default;
                return false;
        }
    }

    /// <summary>
    /// Parses the short spelling used in a schema const, which is distinct from the "workflow-"
    /// prefixed spelling.
    /// </summary>
    public static bool TryParsePurpose(string? value, out WorkflowVNextSessionPurpose purpose)
    {
        switch (value)
        {
            case "research":
                purpose = WorkflowVNextSessionPurpose.Research;
                return true;
            case "fix":
                purpose = WorkflowVNextSessionPurpose.Fix;
                return true;
            default:
                purpose = default;
                return false;
        }
    }

    /// <summary>
    /// When the node declares no purpose in its schema, the result is Research, unless
    /// inputBindings names a purpose that the schema cannot then resolve. Any malformed shape
    /// returns false.
    /// </summary>
    public static bool TryGetSessionRunPurpose(System.Text.Json.JsonElement node,
        out WorkflowVNextSessionPurpose purpose)
    {
        purpose = default;
        if (node.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        var hasPurposeBinding = false;
        if (node.TryGetProperty("inputBindings", out var inputBindings))
        {
            if (inputBindings.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }

            // Only the presence of the key matters here; its value is never read.
            hasPurposeBinding = inputBindings.TryGetProperty("purpose", out _);
        }

        if (!node.TryGetProperty("inputSchema", out var inputSchema))
        {
            if (hasPurposeBinding)
            {
                return false;
            }

            purpose = WorkflowVNextSessionPurpose.Research;
            return true;
        }

        // Once inputSchema exists, it must be an object whose properties member is also an object.
        // A missing properties member fails, unlike a missing inputSchema.
        if (inputSchema.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !inputSchema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        if (!properties.TryGetProperty("purpose", out var schema))
        {
            if (hasPurposeBinding)
            {
                return false;
            }

            purpose = WorkflowVNextSessionPurpose.Research;
            return true;
        }

        // For example, {"const":"fix"} yields Fix, while {"const":"Fix"} or {"enum":["fix"]}
        // returns false.
        if (schema.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !schema.TryGetProperty("const", out var constValue) ||
            constValue.ValueKind != System.Text.Json.JsonValueKind.String ||
            !TryParsePurpose(constValue.GetString(), out purpose))
        {
            // Callers receive Research together with false, so they must check the return value
            // before trusting purpose.
            purpose = WorkflowVNextSessionPurpose.Research;
            return false;
        }

        return true;
    }
    public static bool IsTerminal(string? status) =>
        status is Completed or Failed or Cancelled or OutcomeUnknown or Rejected;

    /// <summary>
    /// The same key always yields the same id: "wfst_" followed by 64 lowercase hex characters. A
    /// null, empty or whitespace-only key throws.
    /// </summary>
    public static string ComputeTurnId(string operationKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationKey);
        return "wfst_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(operationKey)));
    }

    /// <summary>
    /// The order of the Append calls is part of the format, so reordering, adding or removing a
    /// field changes every fingerprint.
    /// </summary>
    public static string ComputeRequestFingerprint(WorkflowVNextSessionTurnRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, FingerprintVersion); Append(hash, request.AccountId); Append(hash, request.MachineId);
        Append(hash, request.Caller.AccountId); Append(hash, request.Caller.PrincipalId);
        Append(hash, request.Caller.PrincipalKind); Append(hash, request.Caller.ApplicationId);
        Append(hash, request.Target.SessionId); Append(hash, request.Target.ProjectId);
        Append(hash, request.Target.WorkspaceId); Append(hash, request.Target.ExecutionEnvironmentId);
        Append(hash, request.Target.TargetId); Append(hash, request.WorkflowId);
        Append(hash, request.InstanceId); Append(hash, request.PublishedVersionId);
        Append(hash, request.RunId); Append(hash, request.NodeId);
        // Invariant culture keeps the digits identical regardless of the machine's locale.
        Append(hash, request.AttemptNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(hash, request.ExecutionOwner);
        Append(hash, request.WriterFencingToken.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(hash, request.OperationKey); Append(hash, request.TurnId);
        // When set, the enum name is hashed, e.g. "Fix". A missing purpose hashes the same as an
        // empty string.
        Append(hash, request.Purpose is { } value ? value.ToString() : null);
        Append(hash, request.Prompt);
        return "sha256:" + Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// The length prefix keeps field boundaries distinct, so "ab" then "c" hashes differently from
    /// "a" then "bc". Null and empty both write length zero, so they cannot be told apart.
    /// </summary>
    private static void Append(IncrementalHash hash, string? value)
    {
        var encoded = Encoding.UTF8.GetBytes(value ?? string.Empty);
        Span<byte> length = stackalloc byte[4];
        // The length is written as 4 bytes little-endian: "abc" appends 03 00 00 00 followed by 61
        // 62 63.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, encoded.Length);
        hash.AppendData(length);
        hash.AppendData(encoded);
    }
}

/// <summary>Automation-only review handoff for the separate standalone Human Task app.</summary>
public sealed record WorkflowVNextHumanTaskReview(
    string ReportMarkdown,
    IReadOnlyList<WorkflowVNextSessionTurnArtifact> Artifacts,
    string? SessionId = null,
    string? TurnId = null);

/// <summary>Reference-only supervisor registration. Activation is untrusted hint metadata.</summary>
public sealed record SupervisorRegistration(
    string InstanceId,
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string VersionId,
    System.Text.Json.JsonElement Concurrency,
    string? ActivationId = null,
    int MaxSessions = 1,
    int MaxProcessesPerHost = 32,
    int CrashLoopThreshold = 5,
    int CrashLoopWindowMs = 60_000,
    int BackoffMs = 30_000,
    int MaxBackoffMs = 300_000,
    int LeaseTtlMs = 30_000,
    string? Adapter = null,
    string? Observation = null,
    IReadOnlyList<string>? IdentityFields = null,
    string? AdapterDigest = null,
    System.Text.Json.JsonElement? Checkpoint = null);
