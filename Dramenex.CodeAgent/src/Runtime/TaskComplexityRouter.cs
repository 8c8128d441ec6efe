using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// The routing decision: coarse difficulty <see cref="Complexity"/> plus the concrete
/// reasoning level we pass to the provider, and (when per-tier routing is on) the concrete
/// model and integration account to route the turn to. <see cref="Source"/> records how the
/// complexity was determined (heuristic, classifier, or default) for logging/diagnostics.
/// </summary>
public readonly record struct RoutingDecision(
    TaskComplexity Complexity,
    string Effort,
    string? Model,
    string? IntegrationAccountId,
    string Source);

/// <summary>
/// Per-turn complexity router: a fast free-text heuristic first, an optional language-model
/// classification second, and a bare safe default last. Pure (no I/O of its own) so it's
/// directly unit-testable; the caller injects the classifier callback.
/// </summary>
public sealed class TaskComplexityRouter
{
    /// <summary>
    /// Never null after construction; a null options argument means every default in
    /// TaskComplexityRouterOptions applies.
    /// </summary>
    private readonly TaskComplexityRouterOptions _opts;

    public TaskComplexityRouter(TaskComplexityRouterOptions? options = null)
    {
        _opts = options ?? new TaskComplexityRouterOptions();
    }

    /// <summary>Rule-based triage. Returns null when the prompt is ambiguous.</summary>
    public TaskComplexity? ClassifyHeuristic(string? text)
    {
        // Null and whitespace-only prompts trim to empty and resolve to Normal below, so they
        // never reach the classifier.
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return TaskComplexity.Normal;

        var pathCount = PathLike.Matches(t).Count;

        // VeryHard is tested before Hard, so a prompt matching both sets lands on VeryHard. Length
        // alone also decides: 3001 characters is VeryHard, and 1501 is Hard.
        if (VeryHardSignals.IsMatch(t) || t.Length > 3000 || pathCount >= 4)
            return TaskComplexity.VeryHard;

        // Hard runs before the trivial checks, so "rename X and refactor Y" is Hard, not Trivial.
        if (HardSignals.IsMatch(t) || t.Length > 1500 || pathCount >= 3)
            return TaskComplexity.Hard;

        // Only call it Trivial when it matches a trivial verb AND carries no code/path noise —
        // an imperative verb alone isn't enough (e.g. a question, or a multi-step request).
        if (TrivialVerbs.IsMatch(t) && t.Length <= 160 && pathCount <= 1)
            return TaskComplexity.Trivial;

        // Very short, no path, not a question — almost certainly a cheap one-liner tweak.
        if (t.Length <= 60 && pathCount == 0 && !t.Contains('?'))
            return TaskComplexity.Trivial;

        // Null means inconclusive; only this outcome lets DecideAsync consult the classifier.
        return null;
    }

    /// <summary>
    /// Decides the complexity for one turn. The optional <paramref name="classify"/> is the
    /// language-model classification hook; it is only awaited when the heuristic is
    /// inconclusive and the classifier is enabled. Falls back to the Default so a busy or
    /// failing classifier can never block a turn.
    /// </summary>
    public async Task<RoutingDecision> DecideAsync(
        string? text,
        Func<string, CancellationToken, Task<string>>? classify,
        CancellationToken cancellationToken)
    {
        var fromHeuristic = ClassifyHeuristic(text);
        if (fromHeuristic.HasValue) return Decision(fromHeuristic.Value, "heuristic");

        if (_opts.EnableClassifier && classify is not null)
        {
            // Cancellation is rethrown so the caller's token still stops the turn; any other
            // classifier failure drops to the default.
            try
            {
                var label = await classify(text ?? string.Empty, cancellationToken).ConfigureAwait(false);
                var fromClassifier = Parse(label);
                // An unparseable reply is treated like a failure and also ends at the default.
                if (fromClassifier.HasValue) return Decision(fromClassifier.Value, "classifier");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch { /* fall through to the default below */ }
        }

        return Decision(TaskComplexity.Normal, "default");
    }

    private RoutingDecision Decision(TaskComplexity c, string source)
    {
        // Any value outside the three named tiers uses the Normal settings.
        return c switch
        {
            TaskComplexity.Trivial => Route(c, _opts.TrivialEffort, _opts.TrivialModel, _opts.TrivialIntegrationAccountId, source),
            TaskComplexity.Hard => Route(c, _opts.HardEffort, _opts.HardModel, _opts.HardIntegrationAccountId, source),
            TaskComplexity.VeryHard => Route(c, _opts.VeryHardEffort, _opts.VeryHardModel, _opts.VeryHardIntegrationAccountId, source),
            _ => Route(c, _opts.NormalEffort, _opts.NormalModel, _opts.NormalIntegrationAccountId, source),
        };
    }

    private RoutingDecision Route(TaskComplexity complexity, string effort, string? model, string? integrationAccountId, string source)
    {
        // Effort always varies by tier; model and account are cleared unless tier routing is on.
        return new RoutingDecision(
            complexity,
            effort,
            _opts.EnableTierRouting ? model : null,
            _opts.EnableTierRouting ? integrationAccountId : null,
            source);
    }

    /// <summary>Prompt given to the classifier model: it must answer with a bare digit.</summary>
    public const string ClassifierSystemPrompt =
        "Rate the software-engineering request's difficulty from 1 to 4. Reply with EXACTLY one digit (1, 2, 3, or 4) and nothing else.\n" +
        "1 = trivial, mechanical edit (rename, typo, move a line).\n" +
        "2 = a focused change to one area.\n" +
        "3 = multi-file work, debugging, or non-trivial logic.\n" +
        "4 = architecture/design, cross-cutting changes, or deep reasoning.";

    /// <summary>Parses a classifier reply (a digit, or a label fallback) into a complexity.</summary>
    public static TaskComplexity? Parse(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        // Lowercased so the label fallback below matches regardless of the reply's casing.
        var t = label.Trim().ToLowerInvariant();

        // The first digit from 1 to 4 anywhere in the reply wins, so "Rating: 3" gives 3. A reply
        // of "10" gives 1, and a reply of "5" falls through to the labels.
        foreach (var ch in t)
        {
            // The digit is cast directly to the enum, so TaskComplexity's numeric values must line
            // up with the 1 to 4 scale in ClassifierSystemPrompt.
            if (ch is >= '1' and <= '4') return (TaskComplexity)(ch - '0');
        }

        // Label fallback for a model that ignored the "digit only" instruction.
        if (t.Contains("very") && t.Contains("hard")) return TaskComplexity.VeryHard;
        // Order matters: "very hard" is tested above, and "trivial" beats "hard", so "not hard,
        // trivial" becomes Trivial.
        if (t.Contains("trivial")) return TaskComplexity.Trivial;
        if (t.Contains("hard")) return TaskComplexity.Hard;
        if (t.Contains("normal")) return TaskComplexity.Normal;
        return null;
    }

    // ---- Heuristic signal patterns (compiled once) ----

    private static readonly Regex VeryHardSignals = new(
        @"\b(architecture|re-?architect|redesign|overhaul|migrat\w*|design (a|an|the)\b|across the (code|project|repo|codebase)|end[\s-]?to[\s-]?end|from scratch|whole (app|system|codebase))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Code fences and compiler or runtime error markers count as Hard even without a hard verb.
    /// </summary>
    private static readonly Regex HardSignals = new(
        @"```|\b(refactor|debug|investigate|root[\s-]?cause|race condition|deadlock|concurren\w*|optimi[sz]e|rewrite|implement)\b|\b(Exception|Traceback|error TS\d|error CS\d|panic:|stack ?trace)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anchored with ^, so the verb must open the prompt; "please rename x" does not match.
    /// </summary>
    private static readonly Regex TrivialVerbs = new(
        @"^\s*(fix (a )?typo|rename|remove|delete|add (a )?comment|format|reformat|bump|update (the )?version|tweak|adjust|move|rephrase|reword|change (the )?(text|label|string|wording)|capitali[sz]e|indent)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every match is counted, so "a.cs then a.cs again" has a pathCount of 2.
    /// </summary>
    private static readonly Regex PathLike = new(
        @"[\w./\\-]+\.(cs|ts|tsx|js|jsx|py|go|java|rs|cpp|c|h|json|md|sql|yml|yaml|css|html)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
