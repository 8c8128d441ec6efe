/*
 * Event payload from the orchestrator: a kind plus untyped content. Its accessors return null when
 * the content is missing or of another type.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Models;

public sealed class MagenticOrchestratorEvent
{
    public required MagenticOrchestratorEventType EventType { get; init; }

    public object? Content { get; init; }

    public ChatMessage? AsChatMessage() => Content as ChatMessage;

    public MagenticTaskLedger? AsTaskLedger() => Content as MagenticTaskLedger;

    public MagenticProgressLedger? AsProgressLedger() => Content as MagenticProgressLedger;
}
