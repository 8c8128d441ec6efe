/*
 * Turns a structured request ID into a fixed-shape continuation turn ID by hashing it, and derives
 * from that turn ID the local ID used when the answer is appended. It also writes and reads the
 * JSON result of a recovered answer. SerializeRecoveredAnswer embeds the turn ID in that result.
 * TryReadRecoveredTurnId accepts the turn ID back only if it equals the one recomputed from the
 * request ID, so a result cannot point a continuation at another request's turn.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Builds the deterministic part of native structured-input continuation:
/// the recovered continuation turn ID and the daemon-generated local ID used
/// when appending the user's typed answer to the existing encrypted session.
/// </summary>
internal static class StructuredUserInputContinuation
{
    /// <summary>
    /// The prefix length matters: IsExpectedTurnId expects exactly this prefix plus 32 hex
    /// characters.
    /// </summary>
    private const string TurnPrefix = "structured-input-";
    private const string LocalIdPrefix = "daemon:structured-input:";

    /// <summary>
    /// Derives the continuation turn ID from the immutable structured request ID.
    /// Service restarts recompute the same ID, making the answer append and the
    /// resulting continuation claim idempotent.
    /// </summary>
    public static string CreateTurnId(string requestId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        // Trimming makes IDs that differ only by surrounding whitespace hash to the same turn ID;
        // a null or blank ID throws before hashing.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(requestId.Trim()));
        // Only the first 16 of the 32 digest bytes are kept, giving 32 lowercase hex characters,
        // e.g. "structured-input-" followed by 32 characters from 0-9a-f.
        return TurnPrefix + Convert.ToHexString(digest.AsSpan(0, 16)).ToLowerInvariant();
    }

    public static string CreateAnswerLocalId(string continuationTurnId)
    {
        // Only IDs in the shape CreateTurnId produces are accepted, so every local ID is the
        // prefix plus a valid turn ID.
        if (!IsExpectedTurnId(continuationTurnId))
        {
            throw new ArgumentException("The structured-input continuation id is invalid.", nameof(continuationTurnId));
        }

        return LocalIdPrefix + continuationTurnId;
    }

    public static bool IsExpectedTurnId(string? continuationTurnId)
    {
        // Because CreateTurnId lowercases, uppercase hex is rejected here, as is any length other
        // than the prefix plus 32.
        return continuationTurnId is not null &&
            continuationTurnId.Length == TurnPrefix.Length + 32 &&
            continuationTurnId.StartsWith(TurnPrefix, StringComparison.Ordinal) &&
            continuationTurnId.AsSpan(TurnPrefix.Length).IndexOfAnyExcept("0123456789abcdef") < 0;
    }

    public static string SerializeRecoveredAnswer(RecoveredUserInputResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        // The property names and the lowercased state are the ones ReadTerminalAnswer and
        // TryReadRecoveredTurnId read back; resumedAfterRestart must be true for the turn ID to be
        // accepted.
        return JsonSerializer.Serialize(new
        {
            requestId = resolution.RequestId,
            state = resolution.Answer.State.ToString().ToLowerInvariant(),
            choiceId = resolution.Answer.ChoiceId,
            text = resolution.Answer.Text,
            resumedAfterRestart = true,
            continuationTurnId = resolution.ContinuationTurnId
        });
    }

    public static RecoveredUserInputResolution CreateResolution(UserInputRequest request, UserInputAnswer answer)
    {
        // The turn ID is derived from request.Id, so recomputing it for the same request always
        // gives the same value.
        return new RecoveredUserInputResolution(request.Id, answer, request, CreateTurnId(request.Id));
    }

    public static bool TryReadRecoveredTurnId(JsonElement result, string requestId, out string? continuationTurnId)
    {
        continuationTurnId = null;
        // Results lacking a true resumedAfterRestart or a string continuationTurnId yield false
        // with a null out value.
        if (!result.TryGetProperty("resumedAfterRestart", out JsonElement resumed) ||
            resumed.ValueKind != JsonValueKind.True ||
            !result.TryGetProperty("continuationTurnId", out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? parsed = value.GetString();
        string expected = CreateTurnId(requestId);
        // Both the shape check and an exact ordinal match against the recomputed ID are required
        // before the ID is returned.
        if (!IsExpectedTurnId(parsed) || !string.Equals(parsed, expected, StringComparison.Ordinal))
        {
            return false;
        }

        continuationTurnId = parsed;
        return true;
    }
}
