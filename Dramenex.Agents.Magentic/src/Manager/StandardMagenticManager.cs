using System.Text.Json;
using Dramenex.Agents.Magentic.Models;
using Dramenex.Agents.Magentic.Utils;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace Dramenex.Agents.Magentic.Manager;

/// <summary>
/// The manager that asks its agent for facts and a plan (the task ledger), for a JSON progress
/// ledger each round, and for the final answer.
/// </summary>
public sealed class StandardMagenticManager : MagenticManagerBase
{
    /// <summary>
    /// How many answers CreateProgressLedgerAsync asks for. With 3, a third unparsable answer
    /// throws.
    /// </summary>
    private const int ProgressLedgerAttempts = 3;

    private const string FactsPrompt =
        """
        Here is a request to work on:

        {task}

        Before planning, list: 1. facts given in the request, 2. facts to look up, 3. facts to derive, 4. educated guesses.
        """;

    private const string PlanPrompt =
        """
        To address the request we have this team:

        {team}

        Write a short bullet-point plan that uses only these members.
        """;

    private const string UpdateFactsPrompt =
        """
        The work on this request has stalled or needs a new start:

        {task}

        Update the fact sheet below with what has been learned so far, and give the whole sheet again.

        {facts}
        """;

    private const string UpdatePlanPrompt =
        """
        Say briefly what went wrong, then write a new bullet-point plan for this team that avoids it:

        {team}
        """;

    private const string ProgressPrompt =
        """
        Recall the request:

        {task}

        and the team:

        {team}

        Answer with one JSON object only, each key holding {"reason": string, "answer": value}:
        "is_request_satisfied" (bool), "is_in_loop" (bool), "is_progress_being_made" (bool),
        "next_speaker" (one of: {names}), "instruction_or_question" (string for the next speaker).
        """;

    private const string FinalAnswerPrompt =
        """
        We are done with the request:

        {task}

        Give the final answer to it from the conversation above.
        """;

    private readonly AIAgent _agent;
    /// <summary>
    /// Null until PlanAsync completes. Until then Values sends an empty "facts", and
    /// TaskLedgerMessage must not run.
    /// </summary>
    private MagenticTaskLedger? _taskLedger;

    public StandardMagenticManager(AIAgent agent, int maxStallCount = 3, int? maxResetCount = null, int? maxRoundCount = null)
        : base(maxStallCount, maxResetCount, maxRoundCount)
    {
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
    }

    public override async Task<ChatMessage> PlanAsync(MagenticContext magenticContext, CancellationToken cancellationToken = default)
    {
        var values = Values(magenticContext);
        // Works on a copy, so the facts answer added below stays out of the shared chat history.
        // Only the returned ledger message reaches the caller.
        var history = ChatMessageUtilities.CloneRange(magenticContext.ChatHistory);
        var facts = await AskAsync(history, PromptFormatter.Format(FactsPrompt, values), cancellationToken).ConfigureAwait(false);
        history.Add(facts);
        // The plan request sees the facts answer in its history, so facts must be asked for first.
        var plan = await AskAsync(history, PromptFormatter.Format(PlanPrompt, values), cancellationToken).ConfigureAwait(false);
        _taskLedger = new MagenticTaskLedger(facts, plan);
        return TaskLedgerMessage(values);
    }

    public override async Task<ChatMessage> ReplanAsync(MagenticContext magenticContext, CancellationToken cancellationToken = default)
    {
        // Read before the ledger is replaced, so {facts} in UpdateFactsPrompt is the previous fact
        // sheet the agent is asked to update.
        var values = Values(magenticContext);
        var history = ChatMessageUtilities.CloneRange(magenticContext.ChatHistory);
        var facts = await AskAsync(history, PromptFormatter.Format(UpdateFactsPrompt, values), cancellationToken).ConfigureAwait(false);
        history.Add(facts);
        var plan = await AskAsync(history, PromptFormatter.Format(UpdatePlanPrompt, values), cancellationToken).ConfigureAwait(false);
        _taskLedger = new MagenticTaskLedger(facts, plan);
        // Rebuilt after _taskLedger changes. TaskLedgerMessage then overwrites "facts" and "plan"
        // with the new ledger's text.
        return TaskLedgerMessage(Values(magenticContext));
    }

    /// <summary>
    /// Asks again when the answer holds no valid ledger, and throws after the last attempt.
    /// </summary>
    public override async Task<MagenticProgressLedger> CreateProgressLedgerAsync(MagenticContext magenticContext, CancellationToken cancellationToken = default)
    {
        // Built once, so every attempt sends the same history and prompt.
        var prompt = PromptFormatter.Format(ProgressPrompt, Values(magenticContext));
        Exception? lastError = null;
        for (var attempt = 0; attempt < ProgressLedgerAttempts; attempt++)
        {
            // AskAsync copies the history, so failed attempts add nothing to the chat history.
            var answer = await AskAsync(magenticContext.ChatHistory, prompt, cancellationToken).ConfigureAwait(false);
            try
            {
                // A JSON null counts as a failed attempt, like text that does not parse.
                return JsonSerializer.Deserialize<MagenticProgressLedger>(JsonExtraction.ExtractJson(answer.Text), MagenticProgressLedger.SerializerOptions)
                    ?? throw new JsonException("Progress ledger was null.");
            }
            catch (Exception error) when (error is JsonException or FormatException or ArgumentException)
            {
                // Only parse failures are retried. Cancellation and agent errors leave the loop at
                // once. The last parse error becomes the inner exception below.
                lastError = error;
            }
        }

        throw new InvalidOperationException("The manager did not return a valid progress ledger.", lastError);
    }

    public override async Task<ChatMessage> PrepareFinalAnswerAsync(MagenticContext magenticContext, CancellationToken cancellationToken = default)
    {
        var answer = await AskAsync(magenticContext.ChatHistory, PromptFormatter.Format(FinalAnswerPrompt, Values(magenticContext)), cancellationToken).ConfigureAwait(false);
        return new ChatMessage(ChatRole.Assistant, answer.Text) { AuthorName = ChatMessageUtilities.MagenticManagerName };
    }

    private ChatMessage TaskLedgerMessage(Dictionary<string, string> values)
    {
        values["facts"] = _taskLedger!.Facts.Text;
        values["plan"] = _taskLedger.Plan.Text;
        return new ChatMessage(ChatRole.Assistant, PromptFormatter.Format(TaskLedgerFullPrompt, values))
        {
            AuthorName = ChatMessageUtilities.MagenticManagerName
        };
    }

    /// <summary>
    /// Keys are ordinal. With participants {"a": "x", "b": "y"}, team is "a: x\nb: y" and names is
    /// "a, b".
    /// </summary>
    private Dictionary<string, string> Values(MagenticContext context) => new(StringComparer.Ordinal)
    {
        ["task"] = context.Task,
        ["team"] = string.Join("\n", context.ParticipantDescriptions.Select(pair => $"{pair.Key}: {pair.Value}")),
        ["names"] = string.Join(", ", context.ParticipantDescriptions.Keys),
        ["facts"] = _taskLedger?.Facts.Text ?? string.Empty
    };

    private async Task<ChatMessage> AskAsync(IEnumerable<ChatMessage> history, string prompt, CancellationToken cancellationToken)
    {
        // The prompt goes in as a user turn after the whole history. The caller's collection is
        // not modified.
        List<ChatMessage> messages = [.. history, new ChatMessage(ChatRole.User, prompt)];
        var response = await _agent.RunAsync(messages, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Every answer is recorded as an assistant message authored by the manager.
        return new ChatMessage(ChatRole.Assistant, response.Text) { AuthorName = ChatMessageUtilities.MagenticManagerName };
    }
}
