/*
 * Mines conversation sessions for project facts such as decisions, conventions, commands,
 * environment setup and stack. Each session's user and assistant text, up to a per-session
 * character budget, is split into sentences, scrubbed of secrets and tested against an ordered
 * rule table; its title and working directory are also scanned for stack tokens. All candidates go
 * through one keyed dictionary, so repeats of the same fact merge their citations instead of
 * duplicating. When an LLM hook is present and returns facts, those are merged ahead of the
 * heuristic ones.
 */
using System.Text.RegularExpressions;
using Dramenex.CodeAgent.Memory;

namespace Dramenex.Daemon.Import.Distill;

/// <summary>
/// Default extractor: deterministic sentence + pattern heuristics, optionally merged with
/// facts proposed by an <see cref="ILlmDistillHook"/>.
/// </summary>
public sealed class HeuristicDistillExtractor : IDistillExtractor
{
    /// <summary>
    /// Splits after a period, exclamation or question mark followed by whitespace, or on any run of
    /// newlines.
    /// </summary>
    private static readonly Regex SentenceSplit = new(@"(?<=[\.!\?])\s+|\n+", RegexOptions.Compiled);

    /// <summary>
    /// Order matters: TryAddFact keeps only the first rule that matches, so "We decided to use
    /// React." becomes a Decision, not a Stack fact. Gotcha facts carry no pack slug.
    /// </summary>
    private static readonly (DistillFactKind Kind, Regex Pattern, DistillFactConfidence Conf, string Pack)[] Rules =
    {
        (
            DistillFactKind.Decision,
            new Regex(@"(?i)\b(we (?:decided|should|will|chose|agreed)|decision(?:\s+is)?\s*:|let'?s (?:use|go with|switch to)|prefer(?:ring)? to|going with)\b", RegexOptions.Compiled),
            DistillFactConfidence.High,
            "decisions"
        ),
        (
            DistillFactKind.Convention,
            new Regex(@"(?i)\b(convention|always (?:use|prefer|put)|never (?:use|commit|push)|naming (?:convention|style)|code style|must (?:always|never)|don'?t (?:use|commit))\b", RegexOptions.Compiled),
            DistillFactConfidence.High,
            "conventions"
        ),
        (
            DistillFactKind.Architecture,
            new Regex(@"(?i)\b(architecture|layered|hexagonal|microservices?|monolith|event[- ]driven|cqrs|bounded context|service boundary)\b", RegexOptions.Compiled),
            DistillFactConfidence.Medium,
            "architecture"
        ),
        (
            DistillFactKind.Command,
            new Regex(@"(?i)\b((?:npm|pnpm|yarn|bun|dotnet|cargo|make|gradle|mvn|docker(?:-compose)?|kubectl|dev\.cmd)\s+[^\n]{3,80}|run (?:tests?|build|dev|lint)|how to (?:run|build|test))\b", RegexOptions.Compiled),
            DistillFactConfidence.High,
            "commands"
        ),
        (
            DistillFactKind.Env,
            new Regex(
                // Bare words in prose are not enough: require explicit env phrasing followed by an
                // all-caps name, or an all-caps name (4+ chars) that must/should/needs to be set.
                @"(?i)\b((?:set|need|require|uses?)\s+(?:env(?:ironment)?\s+)?(?:var(?:iable)?s?|the )\s*(?-i:[A-Z][A-Z0-9_]{2,})|(?:env|environment) var(?:iable)?\s+(?-i:[A-Z][A-Z0-9_]{2,})|(?-i:[A-Z][A-Z0-9_]{3,})\s+(?:must|should|needs? to)\s+(?:be )?set)\b",
                RegexOptions.Compiled),
            DistillFactConfidence.Medium,
            "env-setup"
        ),
        (
            DistillFactKind.Gotcha,
            new Regex(@"(?i)\b(gotcha|pitfall|watch out|beware|don'?t forget|important(?:ly)?|known issue|workaround)\b", RegexOptions.Compiled),
            DistillFactConfidence.Medium,
            null!
        ),
        (
            DistillFactKind.Stack,
            new Regex(@"(?i)\b(we (?:use|are using|switched to)|stack(?:\s+is)?\s*:|built (?:with|on)|powered by)\b.{0,40}\b(react|vue|angular|svelte|next\.?js|nuxt|node\.?js|typescript|javascript|\.net|asp\.net|csharp|c#|python|django|flask|fastapi|go|golang|rust|java|kotlin|swift|postgres(?:ql)?|mysql|sqlite|redis|mongodb|kafka|graphql|rest|grpc|docker|kubernetes|k8s|aws|azure|gcp|cloudflare|vite|webpack|expo|react native)\b", RegexOptions.Compiled),
            DistillFactConfidence.High,
            "dependencies"
        ),
        (
            DistillFactKind.Dependency,
            new Regex(@"(?i)\b(dependenc(?:y|ies)|package\.json|csproj|cargo\.toml|requirements\.txt|add(?:ed)? (?:the )?(?:package|library|crate|nuget)|npm i(?:nstall)?|dotnet add)\b", RegexOptions.Compiled),
            DistillFactConfidence.Medium,
            "dependencies"
        ),
    };

    /// <summary>
    /// Used only for the title and working-directory pass, where no trigger phrase is required.
    /// </summary>
    private static readonly Regex StackToken = new(
        @"(?i)\b(react(?: native)?|vue|angular|svelte|next\.?js|nuxt|node\.?js|typescript|javascript|\.net|asp\.net|c#|python|django|fastapi|go(?:lang)?|rust|java|kotlin|postgres(?:ql)?|mysql|sqlite|redis|mongodb|docker|kubernetes|vite|expo|cloudflare|pglite)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Optional; when null, ExtractAsync returns the heuristic facts alone.
    /// </summary>
    private readonly ILlmDistillHook? _llmHook;

    public HeuristicDistillExtractor(ILlmDistillHook? llmHook = null)
    {
        _llmHook = llmHook;
    }

    public async Task<IReadOnlyList<DistillFactDraft>> ExtractAsync(
        IReadOnlyList<NormalizedSession> sessions,
        DistillCaps caps,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // Fallback limits used when the caller passes no caps.
        caps ??= new DistillCaps(40, 40, 400, 48000);

        var heuristic = ExtractHeuristic(sessions, caps);
        if (_llmHook is null)
        {
            return heuristic;
        }

        IReadOnlyList<DistillFactDraft>? llmFacts = null;
        try
        {
            // Cancellation is rethrown; any other failure, or a null result, falls back to the
            // heuristic facts.
            llmFacts = await _llmHook.TryExtractAsync(sessions, caps, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            llmFacts = null;
        }

        if (llmFacts is null)
        {
            return heuristic;
        }

        // LLM facts go first, so they win over heuristic facts that normalize to the same key.
        return Merge(llmFacts, heuristic, caps.MaxFacts);
    }

    internal static IReadOnlyList<DistillFactDraft> ExtractHeuristic(
        IReadOnlyList<NormalizedSession> sessions,
        DistillCaps caps)
    {
        // Keyed by kind plus normalized text, so the same fact found in several turns or sessions
        // collapses into one draft.
        var byNorm = new Dictionary<string, DistillFactDraft>(StringComparer.Ordinal);

        foreach (var session in sessions)
        {
            var turns = CollectTextTurns(session, caps.MaxTranscriptCharsPerSession);
            foreach (var (text, turnIndex) in turns)
            {
                foreach (var sentence in SplitSentences(text))
                {
                    TryAddFact(byNorm, session, sentence, turnIndex, caps);
                }
            }

            // Session-level stack pass from title + cwd.
            var header = $"{session.Title} {session.Cwd}";
            // Repeats of a token across title and directory collapse into one fact through the
            // shared key.
            foreach (Match m in StackToken.Matches(header))
            {
                var token = m.Value.Trim();
                if (token.Length < 2)
                {
                    continue;
                }

                var sentence = $"Project appears to use {token}.";
                // Low confidence and no turn index, since the token does not come from a message.
                TryAddExplicit(byNorm, session, DistillFactKind.Stack, sentence, DistillFactConfidence.Low, "dependencies", null, caps);
            }
        }

        // Sorted by confidence and then by kind name before truncation; Math.Max keeps at least
        // one fact even when MaxFacts is zero or negative.
        return byNorm.Values
            .OrderBy(f => f.Confidence)
            .ThenBy(f => f.Kind.ToString(), StringComparer.Ordinal)
            .Take(Math.Max(1, caps.MaxFacts))
            .ToArray();
    }

    private static void TryAddFact(
        Dictionary<string, DistillFactDraft> byNorm,
        NormalizedSession session,
        string sentence,
        int turnIndex,
        DistillCaps caps)
    {
        // Sentences under 12 characters or over twice MaxFactChars are dropped; those in between
        // that run long are clipped to MaxFactChars below.
        var cleaned = MemorySecretFilter.Scrub(sentence).Trim();
        if (cleaned.Length < 12 || cleaned.Length > caps.MaxFactChars * 2)
        {
            return;
        }

        if (MemorySecretFilter.LooksSecret(cleaned))
        {
            return;
        }

        foreach (var (kind, pattern, conf, pack) in Rules)
        {
            if (!pattern.IsMatch(cleaned))
            {
                continue;
            }

            var text = Clip(cleaned, caps.MaxFactChars);
            // Env facts have assignments rewritten and are dropped if nothing is left.
            if (kind == DistillFactKind.Env)
            {
                text = SanitizeEnvFact(text);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }
            }

            TryAddExplicit(byNorm, session, kind, text, conf, pack, turnIndex, caps);
            return;
        }
    }

    private static void TryAddExplicit(
        Dictionary<string, DistillFactDraft> byNorm,
        NormalizedSession session,
        DistillFactKind kind,
        string text,
        DistillFactConfidence confidence,
        string? packSlug,
        int? turnIndex,
        DistillCaps caps)
    {
        // Scrubbed and clipped again because the header pass calls this directly without going
        // through TryAddFact.
        var clipped = Clip(MemorySecretFilter.Scrub(text).Trim(), caps.MaxFactChars);
        if (clipped.Length < 8 || MemorySecretFilter.LooksSecret(clipped))
        {
            return;
        }

        var id = DistillFactId.For(kind, clipped);
        // Same key shape as Merge uses, so both dedupe the same way.
        var norm = $"{kind}|{DistillFactId.Normalize(clipped)}";
        var citation = new DistillSourceCitation(
            session.Tool,
            session.SourceId,
            session.Title,
            turnIndex);

        if (byNorm.TryGetValue(norm, out var existing))
        {
            var refs = existing.SourceRefs.ToList();
            // One citation per tool and source, so several turns of one session keep only the
            // first turn index.
            if (!refs.Any(r => r.Tool == citation.Tool && r.SourceId == citation.SourceId))
            {
                refs.Add(citation);
            }

            // Keeps the smaller confidence value, which also sorts first in ExtractHeuristic.
            var bestConf = confidence < existing.Confidence ? confidence : existing.Confidence;
            byNorm[norm] = existing with { Confidence = bestConf, SourceRefs = refs };
            return;
        }

        byNorm[norm] = new DistillFactDraft(
            id,
            kind,
            clipped,
            confidence,
            packSlug,
            new[] { citation },
            DistillFactStatus.Proposed);
    }

    private static string SanitizeEnvFact(string text)
    {
        // Env facts: locations + usage statements, never KEY=VALUE assignments.
        return Regex.Replace(
            MemorySecretFilter.Scrub(text),
            @"\b([A-Z][A-Z0-9_]{2,})\s*=\s*\S+",
            "$1 (set in environment)",
            RegexOptions.None);
    }

    /// <summary>
    /// Returns each kept message's text with its index in the full message list, counting skipped
    /// roles too.
    /// </summary>
    private static IReadOnlyList<(string Text, int TurnIndex)> CollectTextTurns(
        NormalizedSession session,
        int maxChars)
    {
        var results = new List<(string, int)>();
        var budget = 0;
        for (var i = 0; i < session.Messages.Count; i++)
        {
            var msg = session.Messages[i];
            if (msg.Role is not (NormalizedRole.User or NormalizedRole.Assistant))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(msg.Text))
            {
                continue;
            }

            var text = msg.Text;
            // The message that crosses the budget is cut to fit. With maxChars 100 and messages of
            // 60 and 70 characters, the second is cut to 40, the budget reaches 100 and the loop
            // stops.
            if (budget + text.Length > maxChars)
            {
                var remaining = maxChars - budget;
                if (remaining <= 0)
                {
                    break;
                }

                text = text[..remaining];
            }

            results.Add((text, i));
            budget += text.Length;
            if (budget >= maxChars)
            {
                break;
            }
        }

        return results;
    }

    private static IEnumerable<string> SplitSentences(string text)
    {
        foreach (var part in SentenceSplit.Split(text))
        {
            // Strips leading bullet markers so list items match rules and dedupe like prose.
            var trimmed = part.Trim().TrimStart('-', '*', '•', ' ');
            if (trimmed.Length >= 12)
            {
                yield return trimmed;
            }
        }
    }

    private static string Clip(string text, int maxChars)
    {
        if (text.Length <= maxChars)
        {
            return text;
        }

        // Keeps maxChars minus one characters plus an ellipsis, so the result never exceeds
        // maxChars. For example, a 15-character text with maxChars 10 keeps 9 characters and adds
        // the ellipsis.
        return text[..(maxChars - 1)].TrimEnd() + "…";
    }

    private static IReadOnlyList<DistillFactDraft> Merge(
        IReadOnlyList<DistillFactDraft> primary,
        IReadOnlyList<DistillFactDraft> fallback,
        int maxFacts)
    {
        var byNorm = new Dictionary<string, DistillFactDraft>(StringComparer.Ordinal);
        foreach (var f in primary.Concat(fallback))
        {
            // The first draft seen for a key wins and every kept draft is reset to Proposed;
            // unlike ExtractHeuristic, the result is not re-sorted before truncation.
            var norm = $"{f.Kind}|{DistillFactId.Normalize(f.Text)}";
            if (!byNorm.ContainsKey(norm))
            {
                byNorm[norm] = f with { Status = DistillFactStatus.Proposed };
            }
        }

        return byNorm.Values.Take(Math.Max(1, maxFacts)).ToArray();
    }
}
