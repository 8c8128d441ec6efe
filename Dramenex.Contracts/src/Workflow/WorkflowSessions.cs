/*
 * Defines why a workflow session turn starts and which session, project, workspace, environment
 * and target it goes to. A custom converter writes the purpose as lowercase "research" or "fix"
 * and rejects any other token.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

/// <summary>Why a workflow starts a session turn; on the wire "research" or "fix".</summary>
[JsonConverter(typeof(WorkflowVNextSessionPurposeJsonConverter))]
public enum WorkflowVNextSessionPurpose
{
    Research,
    Fix
}

public sealed class WorkflowVNextSessionPurposeJsonConverter : JsonConverter<WorkflowVNextSessionPurpose>
{
    /// <summary>
    /// Only a JSON string that exactly matches "research" or "fix" is accepted, case-sensitive.
    /// Numbers, null or any other text throw JsonException with the code
    /// workflow_session_turn_purpose_invalid.
    /// </summary>
    public override WorkflowVNextSessionPurpose Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "research" => WorkflowVNextSessionPurpose.Research,
                "fix" => WorkflowVNextSessionPurpose.Fix,
                _ => throw new JsonException("workflow_session_turn_purpose_invalid")
            }
            : throw new JsonException("workflow_session_turn_purpose_invalid");

    /// <summary>
    /// A cast integer outside the two members throws rather than being written as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, WorkflowVNextSessionPurpose value, JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            WorkflowVNextSessionPurpose.Research => "research",
            WorkflowVNextSessionPurpose.Fix => "fix",
            _ => throw new JsonException("workflow_session_turn_purpose_invalid")
        });
}

/// <summary>
/// Five identifier strings naming the session and the context a turn runs in.
/// </summary>
public sealed record WorkflowVNextSessionTurnTarget(
    string SessionId,
    string ProjectId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string TargetId);
