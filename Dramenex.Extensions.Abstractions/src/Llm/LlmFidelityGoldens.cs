/*
 * Holds fixed test data for the LLM event model: a request that uses every role, a matrix of
 * provider events, every finish reason, and JSONL lines as a guest sees them. The matrix covers
 * each content part kind, usage, provider ids and a stop finish. ReconstructGuestSequence turns
 * the JSONL lines back into events through LlmEventCodec, so the codec and the lines have to
 * agree.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Shared fidelity goldens for the provider-agnostic LLM suffix.
/// </summary>
public static class LlmFidelityGoldens
{
    /// <summary>Deterministic CI seed for fidelity goldens.</summary>
    public const string CiSeed = "20260913";

    /// <summary>
    /// Returns one event per line of GuestSequenceJson. The first line that fails to parse aborts
    /// the whole call with an InvalidOperationException, so a partial list is never returned.
    /// </summary>
    public static IReadOnlyList<ProviderEvent> ReconstructGuestSequence()
    {
        var events = new List<ProviderEvent>();
        // In these lines, both call_1 events carry the full arguments and differ only in the
        // complete flag. The last line pairs the stop finish with both provider ids.
        foreach (var line in GuestSequenceJson)
        {
            if (!LlmEventCodec.TryParse(line, out var ev, out var error))
            {
                // Uses the codec's error message when there is one, and otherwise the fixed text
                // "guest-golden".
                throw new InvalidOperationException(error?.Error?.Message ?? "guest-golden");
            }

            // Events keep the order of their source lines.
            events.Add(ev);
        }

        return events;
    }

    /// <summary>
    /// Lets each golden set only the fields it exercises; every omitted field passes null to the
    /// ProviderEvent constructor.
    /// </summary>
    private static ProviderEvent Ev(
        string requestId,
        ContentPart? part = null,
        Usage? usage = null,
        FinishReason? finish = null,
        string? warning = null,
        TypedError? error = null,
        string? providerRequestId = null,
        string? providerResponseId = null
    ) => new(requestId, part, usage, finish, warning, error, providerRequestId, providerResponseId);

    /// <summary>Canonical request roles.</summary>
    public static IReadOnlyList<string> RequestRoles { get; } = ["system", "developer", "user", "assistant", "tool"];

    /// <summary>
    /// Has one message for each entry of RequestRoles, in the same order. The assistant turn mixes
    /// text with reasoning, and the tool turn carries a result.
    /// </summary>
    public static CanonicalLlmRequest CanonicalRequest { get; } =
        new(
            RequestId: "fid-req",
            Model: "echo",
            Messages:
            [
                new("system", [new ContentPart.Text("sys")]),
                new("developer", [new ContentPart.Text("dev")]),
                new("user", [new ContentPart.Text("user")]),
                new("assistant", [new ContentPart.Text("prior"), new ContentPart.Reasoning("think")]),
                new("tool", [new ContentPart.ToolResult("call_1:ok")]),
            ],
            Tools: [new("search", "Search", """{"type":"object"}""")],
            Capabilities: [new("streaming", true), new("tools", true)]
        );

    /// <summary>
    /// Reads as one stream for request fid. The arguments for call_1 arrive split across two
    /// events, the first marked incomplete; joined, they read {"q":"x"}. call_2 arrives complete in
    /// a single event. In the usage, 3 input plus 8 output tokens give the total of 11.
    /// </summary>
    public static IReadOnlyList<ProviderEvent> Matrix { get; } =
        [
            Ev("fid", new ContentPart.Text("hello")),
            Ev("fid", new ContentPart.Reasoning("think")),
            Ev("fid", new ContentPart.Text(" more")),
            Ev("fid", new ContentPart.ToolCall("search")),
            Ev("fid", new ContentPart.ToolCallDetails("call_1", "search", "{\"q\":\"", false)),
            Ev("fid", new ContentPart.ToolCallDetails("call_1", "search", """x"}""", true)),
            Ev("fid", new ContentPart.ToolCallDetails("call_2", "lookup", """{"id":1}""", true)),
            Ev("fid", new ContentPart.ToolResult("call_1:ok")),
            Ev("fid", new ContentPart.StructuredOutput("note", "{\"ok\":true}")),
            Ev("fid", new ContentPart.MediaRef("blob:1")),
            Ev("fid", new ContentPart.Citation("src:1")),
            Ev("fid", new ContentPart.Annotation("anno:1")),
            Ev("fid", usage: new Usage(3, 8, 1, 2, 11), warning: "trim"),
            Ev("fid", providerRequestId: "prov-req", providerResponseId: "prov-resp"),
            Ev("fid", finish: new FinishReason.Stop()),
        ];

    /// <summary>
    /// Lists each nested FinishReason case once. Unknown gets both a name and a payload, so both of
    /// its fields are exercised.
    /// </summary>
    public static IReadOnlyList<FinishReason> AllFinishReasons { get; } =
        [
            new FinishReason.Stop(),
            new FinishReason.Length(),
            new FinishReason.Tool(),
            new FinishReason.Cancelled(),
            new FinishReason.ContentFilter(),
            new FinishReason.Error(),
            new FinishReason.Unknown("safety", """{"policy":"x"}"""),
        ];

    /// <summary>Canonical guest-observed JSONL lines.</summary>
    public static IReadOnlyList<string> GuestSequenceJson { get; } =
        [
            """{"requestId":"fid","part":{"text":"hello"},"finish":null,"error":null}""",
            """{"requestId":"fid","part":{"reasoning":"think"},"finish":null,"error":null}""",
            """{"requestId":"fid","part":{"toolCallDetails":{"id":"call_1","name":"search","arguments":"{\"q\":\"x\"}","complete":false}},"finish":null,"error":null}""",
            """{"requestId":"fid","part":{"toolCallDetails":{"id":"call_1","name":"search","arguments":"{\"q\":\"x\"}","complete":true}},"finish":null,"error":null}""",
            """{"requestId":"fid","part":{"toolResult":"call_1:ok"},"finish":null,"error":null}""",
            """{"requestId":"fid","part":null,"usage":{"inputTokens":1,"outputTokens":1},"warning":"trim","finish":null,"error":null}""",
            """{"requestId":"fid","part":null,"finish":{"stop":true},"error":null,"providerRequestId":"prov-req","providerResponseId":"prov-resp"}""",
        ];
}
