/*
 * Wires a two-executor workflow for one chat agent and defines the data it carries. Build creates
 * an LLM executor and a tool-dispatch executor, which share the same options, tool provider and
 * session. It links them in a cycle that starts at the LLM executor and passes control from the
 * LLM executor to tool dispatch and back. Only the LLM executor's messages become workflow output.
 * The state record and pending tool call record use fixed JSON property names, and the envelope
 * wraps runtime events as workflow events.
 */
using Dramenex.CodeAgent.Runtime.Compaction;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Serializable per-super-step state that flows through the two-executor ping-pong workflow.
/// </summary>
public sealed record SingleAgentChatState
{
    [JsonPropertyName("turn")]
    public CodeAgentTurn Turn { get; init; }

    [JsonPropertyName("turnStartUserMessageFingerprint")]
    public string? TurnStartUserMessageFingerprint { get; init; }

    /// <summary>
    /// Starts as an empty list, so a state built without a history, or read from JSON that omits
    /// this key, has an empty list rather than null.
    /// </summary>
    [JsonPropertyName("history")]
    public List<ChatMessage> History { get; init; } = [];

    [JsonPropertyName("compactionProjection")]
    public CompactionProjectionState? CompactionProjection { get; init; }

    [JsonPropertyName("iterationIndex")]
    public int IterationIndex { get; init; }

    [JsonPropertyName("loopRoundIndex")]
    public int LoopRoundIndex { get; init; }

    [JsonPropertyName("projectMemoryLoaded")]
    public bool ProjectMemoryLoaded { get; init; }

    /// <summary>
    /// Also defaults to an empty list. An empty list means no tool calls are waiting in this state.
    /// </summary>
    [JsonPropertyName("remainingToolCalls")]
    public List<SingleAgentPendingToolCall> RemainingToolCalls { get; init; } = [];

    [JsonPropertyName("started")]
    public bool Started { get; init; }

    [JsonPropertyName("turnTotalTokens")]
    public long TurnTotalTokens { get; init; }

    [JsonPropertyName("turnStartedAtTicks")]
    public long TurnStartedAtTicks { get; init; }

    [JsonPropertyName("goalContinuationCount")]
    public int GoalContinuationCount { get; init; }

    [JsonPropertyName("effectiveModelId")]
    public string? EffectiveModelId { get; init; }

    [JsonPropertyName("effectiveIntegrationAccountId")]
    public string? EffectiveIntegrationAccountId { get; init; }
}

/// <summary>
/// Holds one queued tool call. The arguments stay as raw JSON text rather than a parsed object, so
/// the record serializes as three plain strings.
/// </summary>
public sealed record SingleAgentPendingToolCall(
    [property: JsonPropertyName("toolCallId")] string ToolCallId,
    [property: JsonPropertyName("toolName")] string ToolName,
    [property: JsonPropertyName("argumentsJson")] string ArgumentsJson);

/// <summary>
/// Workflow event wrapper for <see cref="CodeAgentRuntimeEvent"/>.
/// </summary>
public sealed class CodeAgentRuntimeEventEnvelope : WorkflowEvent
{
    /// <summary>
    /// Passes the event to the base class as its payload and also keeps it in a typed property, so
    /// readers can use Inner without casting the base data.
    /// </summary>
    public CodeAgentRuntimeEventEnvelope(CodeAgentRuntimeEvent inner) : base(inner)
    {
        Inner = inner;
    }

    public CodeAgentRuntimeEvent Inner { get; }
}

/// <summary>
/// ChatLoopRuntime-style ping-pong workflow for a single agent.
/// Each LLM step and each tool-dispatch step runs as a separate super-step,
/// enabling checkpoint, replay, and per-super-step event streaming.
/// </summary>
[SuppressMessage("Minor Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "Framework workflow builder APIs are instance methods in this package version.")]
[SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "Workflow execution depends on the ambient workflow context.")]
public sealed class SingleAgentChatWorkflow
{
    /// <summary>
    /// These public ids are given to the two executors below, so code outside this class can refer
    /// to each executor by the same string.
    /// </summary>
    public const string LlmExecutorId = "single-agent-llm";
    public const string ToolDispatchExecutorId = "single-agent-tool-dispatch";

    public static Workflow Build(
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ICodeAgentSession session,
        ILoggerFactory? loggerFactory = null,
        Func<List<ChatMessage>>? seedHistoryFactory = null,
        Func<CompactionProjectionState?>? seedCompactionProjectionFactory = null)
    {
        // A null-object factory lets the CreateLogger calls below run without null checks when no
        // factory is supplied.
        loggerFactory ??= NullLoggerFactory.Instance;

        // Only the LLM executor receives the seed factories for history and compaction projection,
        // so the tool-dispatch executor is built without them.
        SingleAgentLlmExecutor llmExecutor = new(
            LlmExecutorId,
            options,
            chatClient,
            toolProvider,
            session,
            loggerFactory.CreateLogger<SingleAgentLlmExecutor>(),
            seedHistoryFactory,
            seedCompactionProjectionFactory);

        SingleAgentToolDispatchExecutor toolDispatchExecutor = new(
            ToolDispatchExecutorId,
            toolProvider,
            session,
            options,
            loggerFactory.CreateLogger<SingleAgentToolDispatchExecutor>());

        // The executor passed to the builder is the start node. The two edges form the loop, and
        // WithOutputFrom limits output to the LLM executor.
        return new WorkflowBuilder(llmExecutor)
            .AddEdge(llmExecutor, toolDispatchExecutor)
            .AddEdge(toolDispatchExecutor, llmExecutor)
            .WithOutputFrom(llmExecutor)
            .WithName("single-agent-chat")
            .Build(true);
    }
}
