/*
 * Checks a provider event stream for protocol violations: stalls, oversized or malformed items,
 * tool results without a call, unfinished tool calls at the terminal, and events after the
 * terminal. Events are fed one by one to Observe, and Complete is called at the end. Violations
 * accumulate across calls, and both methods return false once any has been recorded.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

public sealed record LlmStreamViolation(LlmStreamViolationKind Kind, string Message);

public sealed class LlmStreamStateValidator
{
    private readonly List<LlmStreamViolation> _violations = [];
    private readonly HashSet<string> _openTools = [];
    private bool _sawToolCall;
    private bool _terminal;
    private DateTime? _lastObservedUtc;

    public IReadOnlyList<LlmStreamViolation> Violations => _violations;

    public bool Observe(ProviderEvent ev, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        // Only gaps between consecutive calls count. Events at 0s and 31s add a Stall, while
        // events at 0s and 30s do not.
        if (_lastObservedUtc is { } last && now - last > TimeSpan.FromSeconds(30))
            Add(LlmStreamViolationKind.Stall, "Stream stalled for more than 30s.");
        _lastObservedUtc = now;

        if (LooksOversized(ev) || ev.Error?.Code == "item_too_large")
            Add(LlmStreamViolationKind.OversizedItem, "Event exceeded 256 KiB.");

        if (ev.Error?.Code == "malformed_event")
            Add(LlmStreamViolationKind.MalformedContent, ev.Error.Message);

        // After a finish or error, any further event is flagged and returns false without touching
        // tool state. A late Cancelled finish is recorded as a race.
        if (_terminal)
        {
            if (ev.Finish is FinishReason.Cancelled)
                Add(LlmStreamViolationKind.CancellationRace, "Cancellation raced a completed terminal.");
            else
                Add(LlmStreamViolationKind.EventsAfterTerminal, "Event arrived after a terminal finish or error.");
            return false;
        }

        // Open tool calls are tracked by Id until a Complete part with the same Id arrives. A
        // non-blank result is out of order only if no tool call with any Id came before it.
        switch (ev.Part)
        {
            case ContentPart.ToolCallDetails { Complete: false } open:
                _openTools.Add(open.Id);
                _sawToolCall = true;
                break;
            case ContentPart.ToolCallDetails { Complete: true } complete:
                _openTools.Remove(complete.Id);
                _sawToolCall = true;
                break;
            case ContentPart.ToolResult { Value: var value } when !string.IsNullOrWhiteSpace(value) && !_sawToolCall:
                Add(LlmStreamViolationKind.InvalidOrdering, "Tool result arrived without a tool call.");
                break;
        }

        if (ev.Finish is not null || ev.Error is not null)
        {
            if (_terminal)
                Add(LlmStreamViolationKind.DuplicateTerminal, "Stream emitted more than one terminal.");
            _terminal = true;
            // A Cancelled finish may leave tool calls open without a violation.
            if (ev.Finish is not FinishReason.Cancelled && _openTools.Count > 0)
                Add(LlmStreamViolationKind.MissingToolCompletion, "Terminal arrived before tool arguments completed.");
        }

        return _violations.Count == 0;
    }

    public bool Complete()
    {
        if (!_terminal)
            Add(LlmStreamViolationKind.MalformedContent, "Stream ended without a terminal finish or error.");
        return _violations.Count == 0;
    }

    /// <summary>
    /// Ordering, race and tool-completion violations do not trigger quarantine, but they still make
    /// Observe and Complete return false.
    /// </summary>
    public bool ShouldQuarantine => _violations.Any(item => item.Kind is
        LlmStreamViolationKind.OversizedItem or
        LlmStreamViolationKind.MalformedContent or
        LlmStreamViolationKind.EventsAfterTerminal or
        LlmStreamViolationKind.Stall);

    private void Add(LlmStreamViolationKind kind, string message)
    {
        // An identical kind and message pair is stored once, so repeated stalls leave one entry.
        if (_violations.Any(item => item.Kind == kind && item.Message == message))
            return;
        _violations.Add(new(kind, message));
    }

    private static bool HasToolId(string? value) => !string.IsNullOrWhiteSpace(value);

    private static bool LooksOversized(ProviderEvent ev)
    {
        var text = LlmEventCodec.Write(ev);
        return System.Text.Encoding.UTF8.GetByteCount(text) > 262144;
    }
}
