/*
 * Keeps the result of a compaction run together with a SHA-256 fingerprint and count of the
 * history it was built from, so later turns can reuse it. Create records the projected messages,
 * the fingerprint of the full source history and a token estimate. TryBuildWorkingHistory checks
 * that the fingerprinted prefix is still intact and appends only the newer messages. ShouldCompact
 * then compares that working history with the context budget. All serialization, hashing, token
 * counting and cloning go through one set of JSON options, so fingerprints and estimates stay
 * comparable across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed record CompactionProjectionState
{
    /// <summary>
    /// Fingerprints are compared as strings, so every hash, clone and token count must serialize
    /// with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions MessageJson = AIJsonUtilities.DefaultOptions;

    [JsonPropertyName("messages")]
    public List<ChatMessage> Messages { get; init; } = [];

    [JsonPropertyName("sourceMessageCount")]
    public int SourceMessageCount { get; init; }

    [JsonPropertyName("sourceHistoryFingerprint")]
    public string SourceHistoryFingerprint { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("projectedTokenCount")]
    public int? ProjectedTokenCount { get; init; }

    /// <summary>
    /// The fingerprint covers the whole source history, which is the prefix that
    /// TryBuildWorkingHistory later verifies. A blank model is stored as null, and any other model
    /// is trimmed.
    /// </summary>
    public static CompactionProjectionState Create(
        IReadOnlyList<ChatMessage> sourceHistory,
        IReadOnlyList<ChatMessage> projectedMessages,
        string model,
        ITokenizer tokenizer)
    {
        return new CompactionProjectionState
        {
            Messages = projectedMessages.ToList(),
            SourceMessageCount = sourceHistory.Count,
            SourceHistoryFingerprint = FingerprintMessages(sourceHistory),
            Model = string.IsNullOrWhiteSpace(model) ? null : model.Trim(),
            ProjectedTokenCount = EstimateTokens(projectedMessages, tokenizer),
        };
    }

    /// <summary>
    /// For example, with a stored count of 10 and a history of 13 messages whose first 10 still
    /// hash the same, the result is the stored projection plus source messages 10 to 12, and
    /// sourceUnchanged is false.
    /// </summary>
    public bool TryBuildWorkingHistory(
        IReadOnlyList<ChatMessage> sourceHistory,
        out List<ChatMessage> workingHistory,
        out bool sourceUnchanged)
    {
        workingHistory = [];
        sourceUnchanged = false;

        // A count larger than the current history means messages were removed, so the stored
        // projection cannot be matched.
        if (SourceMessageCount < 0 || SourceMessageCount > sourceHistory.Count)
        {
            return false;
        }

        var sourcePrefix = sourceHistory.Take(SourceMessageCount).ToList();
        // An empty fingerprint is rejected outright, so a default-constructed state is never
        // reused.
        if (string.IsNullOrWhiteSpace(SourceHistoryFingerprint) ||
            !string.Equals(SourceHistoryFingerprint, FingerprintMessages(sourcePrefix), StringComparison.Ordinal))
        {
            return false;
        }

        sourceUnchanged = SourceMessageCount == sourceHistory.Count;
        workingHistory = new List<ChatMessage>(Messages.Count + sourceHistory.Count - SourceMessageCount);
        workingHistory.AddRange(Messages);
        for (var index = SourceMessageCount; index < sourceHistory.Count; index++)
        {
            workingHistory.Add(sourceHistory[index]);
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the working history is over budget and either no comparable earlier
    /// projection exists or the history has grown well past that projection.
    /// </summary>
    public bool ShouldCompact(
        IReadOnlyList<ChatMessage> workingHistory,
        bool sourceUnchanged,
        string model,
        int contextBudget,
        ITokenizer tokenizer)
    {
        // An unchanged source for the same model needs no new tokenization.
        if (sourceUnchanged && string.Equals(Model, model, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A cold tail can push a previously fitting history over budget.
        var candidateTokenCount = EstimateTokens(workingHistory, tokenizer);
        if (candidateTokenCount <= contextBudget)
        {
            return false;
        }

        // A stored state that was already over budget for the same model is only re-compacted once
        // the history has grown materially beyond it. A different model always re-projects.
        if (string.Equals(Model, model, StringComparison.OrdinalIgnoreCase) &&
            ProjectedTokenCount is { } storedTokenCount &&
            storedTokenCount >= contextBudget)
        {
            // For example, with a budget of 8000 the required growth is max(256, 800) = 800. A
            // stored count of 9000 therefore re-compacts only at 9800 tokens or more. With a
            // budget of 2000 the floor of 256 applies.
            var minimumGrowth = Math.Max(256, contextBudget / 10);
            return candidateTokenCount >= storedTokenCount + minimumGrowth;
        }

        return true;
    }

    /// <summary>
    /// Counts the tokens in each message's JSON form, so property names and structure are part of
    /// the estimate. An empty list gives 0.
    /// </summary>
    public static int EstimateTokens(IReadOnlyList<ChatMessage> messages, ITokenizer tokenizer)
    {
        var total = 0;
        foreach (var message in messages)
        {
            total += tokenizer.CountTokens(JsonSerializer.Serialize(message, MessageJson));
        }

        return total;
    }

    public static bool AreEquivalentMessages(
        IReadOnlyList<ChatMessage> first,
        IReadOnlyList<ChatMessage> second)
    {
        // The count check short-circuits, so lists of different lengths are never hashed.
        return first.Count == second.Count &&
               string.Equals(
                   FingerprintMessages(first),
                   FingerprintMessages(second),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Makes deep copies by a JSON round trip with the shared options. It throws JsonException if a
    /// message deserializes to null.
    /// </summary>
    internal static List<ChatMessage> CloneMessages(IReadOnlyList<ChatMessage> messages)
    {
        var clones = new List<ChatMessage>(messages.Count);
        foreach (var message in messages)
        {
            var json = JsonSerializer.Serialize(message, MessageJson);
            clones.Add(
                JsonSerializer.Deserialize<ChatMessage>(json, MessageJson)
                ?? throw new JsonException("Could not clone a chat message for compaction."));
        }

        return clones;
    }

    /// <summary>
    /// The hash depends on order: the same messages in a different order give a different
    /// fingerprint. The result is uppercase hex.
    /// </summary>
    internal static string FingerprintMessages(IEnumerable<ChatMessage> messages)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var message in messages)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(message, MessageJson);
            hash.AppendData(json);
            // A zero byte after each message keeps message boundaries in the hash, so splitting
            // content differently across messages changes the fingerprint.
            hash.AppendData([0]);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
