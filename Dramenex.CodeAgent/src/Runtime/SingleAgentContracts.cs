/*
 * Declares the JSON wire contracts for a single-agent runtime: a System.Text.Json
 * source-generation context listing every type these messages serialize, plus four records. A chat
 * request carries only a turn; a tool dispatch request names a tool call and may add a history
 * snapshot; the dispatch result reports that call's outcome; and the chat-finished record returns
 * the final text. Each property has an explicit camelCase wire name, so renaming a C# property
 * does not change the JSON.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using Dramenex.CodeAgent.Runtime.Compaction;

namespace Dramenex.CodeAgent.Runtime;

[JsonSerializable(typeof(SingleAgentChatRequest))]
[JsonSerializable(typeof(SingleAgentChatFinished))]
[JsonSerializable(typeof(SingleAgentToolDispatchRequest))]
[JsonSerializable(typeof(SingleAgentToolDispatchResult))]
[JsonSerializable(typeof(CodeAgentToolArtifact))]
[JsonSerializable(typeof(ChatMessage))]
[JsonSerializable(typeof(List<ChatMessage>))]
[JsonSerializable(typeof(AIContent))]
[JsonSerializable(typeof(FunctionCallContent))]
[JsonSerializable(typeof(FunctionResultContent))]
[JsonSerializable(typeof(TextContent))]
[JsonSerializable(typeof(CodeAgentCompactionSummary))]
[JsonSerializable(typeof(CodeAgentCompactionProjectionEntry))]
[JsonSerializable(typeof(CompactionProjectionState))]
[JsonSerializable(typeof(CompactionProjectionChangedPayload))]
[JsonSerializable(typeof(CompactionProjectionSnapshotPayload))]
[JsonSerializable(typeof(CodeAgentActivityRecord))]
[JsonSerializable(typeof(CodeAgentActivityRecordAddedPayload))]
[JsonSerializable(typeof(CodeAgentActivityLogSnapshotPayload))]
public sealed partial class SingleAgentRuntimeJsonContext : JsonSerializerContext;

public sealed record SingleAgentChatRequest([property: JsonPropertyName("turn")] CodeAgentTurn Turn);

/// <summary>
/// ArgumentsJson stays an unparsed JSON string, so each tool reads its own arguments.
/// HistorySnapshot defaults to null and may be omitted.
/// </summary>
public sealed record SingleAgentToolDispatchRequest(
    [property: JsonPropertyName("toolCallId")] string ToolCallId,
    [property: JsonPropertyName("toolName")] string ToolName,
    [property: JsonPropertyName("argumentsJson")] string ArgumentsJson,
    [property: JsonPropertyName("turn")] CodeAgentTurn Turn,
    [property: JsonPropertyName("historySnapshot")] List<ChatMessage>? HistorySnapshot = null);

/// <summary>
/// The ToolCallId and ToolName fields repeat those of the request, so a receiver can pair each
/// result with its call. Mutating and TestCommand default to false, and Artifacts to null.
/// </summary>
public sealed record SingleAgentToolDispatchResult(
    [property: JsonPropertyName("toolCallId")] string ToolCallId,
    [property: JsonPropertyName("toolName")] string ToolName,
    [property: JsonPropertyName("resultText")] string ResultText,
    [property: JsonPropertyName("isError")] bool IsError,
    [property: JsonPropertyName("mutating")] bool Mutating = false,
    [property: JsonPropertyName("testCommand")] bool TestCommand = false,
    [property: JsonPropertyName("artifacts")] IReadOnlyList<CodeAgentToolArtifact>? Artifacts = null);

/// <summary>
/// History and CompactionProjection are optional, so a finish can report text alone.
/// </summary>
public sealed record SingleAgentChatFinished(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("history")] List<ChatMessage>? History = null,
    [property: JsonPropertyName("compactionProjection")] CompactionProjectionState? CompactionProjection = null);
