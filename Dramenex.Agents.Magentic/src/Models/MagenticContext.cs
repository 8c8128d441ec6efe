/*
 * Holds the state the manager plans from: the task, the chat history it sees, participant
 * descriptions, and round, stall and reset counters. The orchestrator hands the manager deep
 * clones of it and resets it when stalls exceed the limit.
 */
using Dramenex.Agents.Magentic.Utils;
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Models;

public sealed class MagenticContext
{
    public required string Task { get; init; }

    public List<ChatMessage> ChatHistory { get; init; } = [];

    public Dictionary<string, string> ParticipantDescriptions { get; init; } = [];

    public int RoundCount { get; set; }

    public int StallCount { get; set; }

    public int ResetCount { get; set; }

    /// <summary>
    /// A deep clone copies each message, while a shallow clone copies the list but shares the
    /// messages. Descriptions always go into a new ordinal dictionary.
    /// </summary>
    public MagenticContext Clone(bool deep = true)
    {
        return new MagenticContext
        {
            Task = Task,
            ChatHistory = deep ? ChatMessageUtilities.CloneRange(ChatHistory) : ChatHistory.ToList(),
            ParticipantDescriptions = new Dictionary<string, string>(ParticipantDescriptions, StringComparer.Ordinal),
            RoundCount = RoundCount,
            StallCount = StallCount,
            ResetCount = ResetCount
        };
    }

    /// <summary>
    /// RoundCount is kept across resets, and ResetCount grows by one on each call.
    /// </summary>
    public void Reset()
    {
        ChatHistory.Clear();
        StallCount = 0;
        ResetCount++;
    }
}
