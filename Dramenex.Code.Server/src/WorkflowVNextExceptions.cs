using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>A vNext workflow document or request failed validation; the diagnostics say where.</summary>
internal sealed class WorkflowVNextValidationException(IReadOnlyList<WorkflowDiagnostic> diagnostics)
    : InvalidOperationException("workflow_vnext_invalid")
{
    public IReadOnlyList<WorkflowDiagnostic> Diagnostics { get; } = diagnostics;
}

/// <summary>The vNext workflow record asked for does not exist for this account.</summary>
internal sealed class WorkflowVNextNotFoundException() : InvalidOperationException("workflow_vnext_not_found");

/// <summary>A write lost an ETag or state race; CurrentEtag lets the client reload and retry.</summary>
internal sealed class WorkflowVNextConflictException(string code, string? currentEtag)
    : InvalidOperationException(code)
{
    public string Code { get; } = code;
    public string? CurrentEtag { get; } = currentEtag;
}

/// <summary>A run is held by a lifecycle hold and must not advance now.</summary>
internal sealed class WorkflowVNextRunHeldException(string? message = null)
    : InvalidOperationException(message ?? "workflow_run_held");

/// <summary>A child run was started but its outcome cannot be known.</summary>
internal sealed class WorkflowVNextOutcomeUnknownException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);

/// <summary>
/// An SDK action failed. Error is the mapped error document; Outcome is the action outcome
/// ("failed", "outcome-unknown", "timed-out", ...).
/// </summary>
internal sealed class WorkflowVNextSdkActionException(JsonElement error, string? outcome = null, Exception? innerException = null)
    : InvalidOperationException(ReadCode(error), innerException)
{
    public JsonElement Error { get; } = error;
    public string? Outcome { get; } = outcome;

    private static string ReadCode(JsonElement error)
        => error.ValueKind == JsonValueKind.Object
            && error.TryGetProperty("code", out var code)
            && code.ValueKind == JsonValueKind.String
                ? code.GetString() ?? "workflow_sdk_action_failed"
                : "workflow_sdk_action_failed";
}

/// <summary>A workflow step or SDK call was refused for the caller; Code is the stable reason.</summary>
internal sealed class WorkflowAuthorizationException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}

/// <summary>What the TypeScript toolchain produced for one code node.</summary>
internal sealed record WorkflowVNextTypeScriptCompiledComponent(
    byte[] ComponentBytes,
    string ArtifactDigest,
    string ContextDigest,
    string ToolchainDigest);
