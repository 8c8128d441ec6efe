/*
 * Builds the extra per-turn context a model call receives and the helpers used to shape the
 * request around it. Recalled memory and Project Intelligence context each come back as an
 * optional system message. Each is cached in a field keyed by turn id, so repeated calls within
 * one turn reuse the first result, including a null one. Memory resolution ends by publishing a
 * snapshot of durable and recalled items to a shared per-session cache and to the runtime event
 * sink. The remaining helpers classify transient provider failures, build the retriever and
 * complexity router from options or environment variables, split reported input tokens across
 * prompt parts, validate token budgets and rank tools when a request must be trimmed.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Dramenex.Wire;
using Dramenex.CodeAgent.Tools;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.ML.Tokenizers;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    /// <summary>
    /// Returns a system message with recalled notes, or null when recall is skipped or finds
    /// nothing usable. Every path except the triage one publishes a memory-context snapshot with a
    /// skip reason before returning.
    /// </summary>
    private async ValueTask<ChatMessage?> ResolveTurnMemoryAsync(CodeAgentTurn turn, CancellationToken ct)
    {
        var cachedTurnMemory = _turnMemory;
        // The cache stores null results too, so a skipped or empty recall is not repeated for the
        // same turn.
        if (cachedTurnMemory is { } cached && cached.TurnId == turn.Id)
        {
            return cached.Message;
        }

        // Triage sessions cache a null result without querying or publishing any memory snapshot.
        if (ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
        {
            _turnMemory = (turn.Id, null);
            return null;
        }

        if (_retriever is null)
        {
            await PublishMemoryContextAsync(turn, "rag_disabled", Array.Empty<InContextMemoryItem>(), ct)
                .ConfigureAwait(false);
            _turnMemory = (turn.Id, null);
            return null;
        }

        var query = (turn.Text ?? string.Empty).Trim();
        // The length is measured after trimming, so "  ok  " (2 characters) is reported as
        // "empty_query" while "fix it" (6) goes on to retrieval.
        if (query.Length < 6)
        {
            await PublishMemoryContextAsync(turn, "empty_query", Array.Empty<InContextMemoryItem>(), ct)
                .ConfigureAwait(false);
            _turnMemory = (turn.Id, null);
            return null;
        }

        if (IsContinuationPrompt(query))
        {
            await PublishMemoryContextAsync(turn, "continuation", Array.Empty<InContextMemoryItem>(), ct)
                .ConfigureAwait(false);
            _turnMemory = (turn.Id, null);
            return null;
        }

        ChatMessage? message = null;
        // Stays "no_hits" unless an injection is produced, including when hits exist but
        // FormatInjection returns null.
        string? skipReason = "no_hits";
        IReadOnlyList<InContextMemoryItem> recalled = Array.Empty<InContextMemoryItem>();

        try
        {
            var hits = await _retriever.SearchAsync(query, 6, 0.6, ct).ConfigureAwait(false);
            // The published recall list comes from every hit, even when no injection message is
            // built from them.
            recalled = TurnMemoryContextBuilder.FromRagHits(hits.Select(
                h => (h.Text, h.Similarity, h.EntityType)).ToArray());

            var injection = SemanticMemoryClient.FormatInjection(hits);
            if (injection is not null)
            {
                message = new ChatMessage(ChatRole.System, injection);
                skipReason = null;
                // The delegate is read once into a local so the null check and the call see the
                // same value.
                var sink = _emitServiceNotice;
                if (sink is not null)
                {
                    try
                    {
                        await sink(
                            CodeAgentServiceEvent.Detail(
                                $"🧠 Recalled {hits.Count} note{(hits.Count == 1 ? "" : "s")} from memory",
                                "memory.recalled",
                                $"Recalled {hits.Count} memory note{(hits.Count == 1 ? "" : "s")}"),
                            ct).ConfigureAwait(false);
                    }
                    catch { /* best effort notice */ }
                }
            }

            _logger.LogInformation(
                "codeAgent memory RAG: hits={Hits} injected={Injected}.",
                hits.Count,
                message is not null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Best-effort retrieval; never block the run on memory unavailability.
            skipReason = "error";
            // Clears any partially built recall list, so a failed search is published with no
            // recalled items.
            recalled = Array.Empty<InContextMemoryItem>();
            _logger.LogDebug(ex, "codeAgent memory RAG retrieval failed; continuing without it.");
        }

        await PublishMemoryContextAsync(turn, skipReason, recalled, ct).ConfigureAwait(false);
        // Cached only after publishing; if publishing throws a cancellation, nothing is cached for
        // the turn.
        _turnMemory = (turn.Id, message);
        return message;
    }

    /// <summary>
    /// Retrieves a compact Project Intelligence packet for this turn.
    /// Retrieval does not block the model turn if the service is unavailable,
    /// unless a selected work item is required.
    /// </summary>
    private async ValueTask<ChatMessage?> ResolveProjectIntelligenceContextAsync(
        CodeAgentTurn turn,
        CancellationToken ct)
    {
        var cachedContext = _turnProjectIntelligence;
        if (cachedContext is { } cached && cached.TurnId == turn.Id)
        {
            return cached.Message;
        }

        // Resolves the required work item: the configured selection, or else the execution grant's
        // WorkItemId. When either is set, a non-blank turn.WorkItemId replaces it; for example,
        // option "A" with turn "B" yields "B". When both are blank the result is null, even if the
        // turn names a work item.
        var requiredSelectedWorkItemId = _options.SelectedProjectIntelligenceWorkItemId;
        if (string.IsNullOrWhiteSpace(requiredSelectedWorkItemId))
        {
            requiredSelectedWorkItemId = _options.GetProjectIntelligenceExecutionGrant?.Invoke()?.WorkItemId;
        }
        requiredSelectedWorkItemId = string.IsNullOrWhiteSpace(requiredSelectedWorkItemId)
            ? null
            : string.IsNullOrWhiteSpace(turn.WorkItemId) ? requiredSelectedWorkItemId : turn.WorkItemId;

        ChatMessage? message = null;
        try
        {
            // The triage path runs inside the same try, so a failure there with a required work
            // item also becomes an admission denial.
            if (ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
            {
                var (triageMessage, triageNotice) = await ProjectIntelligenceTriageRuntime.LoadContextAsync(
                    _options,
                    turn,
                    _logger,
                    ct).ConfigureAwait(false);
                message = triageMessage;
                if (!string.IsNullOrWhiteSpace(triageNotice))
                {
                    var triageSink = _emitServiceNotice;
                    if (triageSink is not null)
                    {
                        try
                        {
                            // The event code depends on whether triage produced any message: null
                            // means unavailable, otherwise partial.
                            await triageSink(
                                CodeAgentServiceEvent.Warning(
                                    triageNotice,
                                    message is null
                                        ? "project-triage.context-unavailable"
                                        : "project-triage.context-partial",
                                    message is null ? "Project context unavailable" : "Project context is partial"),
                                ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }

                _turnProjectIntelligence = (turn.Id, message);
                return message;
            }

            // Graph binding is always required here, and the required work item id, possibly null,
            // is passed through.
            var intelligenceContext = await ProjectIntelligenceSessionContextProvider.LoadAsync(
                _options,
                _logger,
                ct,
                requireGraphBinding: true,
                requiredSelectedWorkItemId: requiredSelectedWorkItemId).ConfigureAwait(false);

            // A required work item that cannot be confirmed stops the model call instead of
            // letting it run without that context.
            if (requiredSelectedWorkItemId is not null && !intelligenceContext.SelectedWorkItemAvailable)
            {
                throw new ProjectIntelligenceAdmissionDeniedException(
                    intelligenceContext.AvailabilityNotice
                    ?? "The selected Project Intelligence work item could not be confirmed before this model call.");
            }

            var contextAvailable = !string.IsNullOrWhiteSpace(intelligenceContext.PromptContext);
            if (contextAvailable)
            {
                message = new ChatMessage(ChatRole.System, intelligenceContext.PromptContext);
            }

            // With context present the notice is a partial-context warning; without it, the notice
            // is only an informational detail.
            if (!string.IsNullOrWhiteSpace(intelligenceContext.AvailabilityNotice))
            {
                var sink = _emitServiceNotice;
                if (sink is not null)
                {
                    try
                    {
                        if (!contextAvailable)
                        {
                            _logger.LogDebug(
                                "Optional Project Intelligence context is unavailable: {Notice}.",
                                intelligenceContext.AvailabilityNotice);
                        }
                        var notice = contextAvailable
                            ? CodeAgentServiceEvent.Warning(
                                intelligenceContext.AvailabilityNotice,
                                "project-intelligence.context-partial",
                                "Project Intelligence context is incomplete")
                            : CodeAgentServiceEvent.Detail(
                                intelligenceContext.AvailabilityNotice,
                                "project-intelligence.context-unavailable",
                                "Optional Project Intelligence context unavailable");
                        await sink(notice, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch
                    {
                        /* best-effort operator notice */
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ProjectIntelligenceAdmissionDeniedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // When a work item is required, any retrieval failure becomes an admission denial, and
            // the original exception is not attached.
            if (requiredSelectedWorkItemId is not null)
            {
                throw new ProjectIntelligenceAdmissionDeniedException(
                    "The selected Project Intelligence work item context could not be retrieved before this model call.");
            }

            // Project memory is best effort. The turn can continue when the service is unavailable.
            _logger.LogDebug(ex, "Project Intelligence context retrieval failed; continuing without it.");
            var sink = _emitServiceNotice;
            if (sink is not null)
            {
                try
                {
                    await sink(
                        CodeAgentServiceEvent.Detail(
                            "Project Intelligence context could not be retrieved; no claims or rules were injected.",
                            "project-intelligence.context-unavailable",
                            "Optional Project Intelligence context unavailable"),
                        ct).ConfigureAwait(false);
                }
                catch
                {
                    /* best-effort operator notice */
                }
            }
        }

        // Thrown denials and cancellations skip this assignment, so a later call in the same turn
        // retries the lookup.
        _turnProjectIntelligence = (turn.Id, message);
        return message;
    }

    /// <summary>
    /// Adds a compact per-turn execution-style instruction for explicit quick timing.
    /// The instruction is runtime-owned and derived from a validated protocol value;
    /// it intentionally avoids restating every orthogonal speed setting.
    /// </summary>
    private static void AddQuickDeliveryStyleContext(ICollection<ChatMessage> modelInput, CodeAgentTurn turn)
    {
        // The match ignores case, so "Quick" and "QUICK" also qualify, while a null style returns
        // without adding anything.
        if (!string.Equals(turn.DeliveryStyle, "quick", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Appended after whatever the collection already holds, so its position depends on when
        // the caller invokes it.
        modelInput.Add(new ChatMessage(
            ChatRole.System,
            "[Quick execution style for this turn]\r\n" +
            "Favor immediate, bounded action and concise communication. Use verification proportional to impact while preserving required checks. Ask only for decisions or information that cannot be safely inferred. This style does not change the explicit permission mode, plan approval, tool policies, or access controls."));
    }

    /// <summary>
    /// Loads the durable memory list at most once per executor instance, because any non-null field
    /// value short-circuits later calls.
    /// </summary>
    private async ValueTask EnsureDurableContextDescribedAsync(CancellationToken ct)
    {
        if (_durableContextItems is not null)
        {
            return;
        }

        try
        {
            var described = await _memory.DescribeContextAsync(ct).ConfigureAwait(false);
            _durableContextItems = described;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "codeAgent durable memory describe failed; continuing with empty list.");
            // An empty list is stored on failure, so a failed describe is not retried on later
            // turns.
            _durableContextItems = Array.Empty<InContextMemoryItem>();
        }
    }

    /// <summary>
    /// Builds and publishes the matched turn's memory context lane.
    /// </summary>
    private async ValueTask PublishMemoryContextAsync(
        CodeAgentTurn turn,
        string skipReason,
        IReadOnlyList<InContextMemoryItem> recalled,
        CancellationToken ct)
    {
        // Ensures the durable list is loaded first; the fallback below only matters if the field
        // is still null.
        await EnsureDurableContextDescribedAsync(ct).ConfigureAwait(false);
        var durable = _durableContextItems ?? Array.Empty<InContextMemoryItem>();
        // The snapshot carries an empty session id when none is configured, a Unix-millisecond
        // timestamp, and a null skip reason when a memory message was injected.
        var snapshot = new TurnMemoryContextSnapshot(
            _options.SessionId ?? string.Empty,
            turn.Id,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            skipReason,
            durable,
            recalled);

        // Only sessions with a non-blank id are written to the shared cache; the runtime event
        // below is still emitted.
        if (!string.IsNullOrWhiteSpace(_options.SessionId))
        {
            TurnMemoryContextCache.Shared.Set(_options.SessionId!, snapshot);
        }

        var runtimeSink = _emitRuntimeEvent;
        if (runtimeSink is not null)
        {
            try
            {
                // Any sink failure, cancellation included, is swallowed so telemetry never
                // interrupts the turn.
                await runtimeSink(new CodeAgentMemoryContextEvent(snapshot), ct).ConfigureAwait(false);
            }
            catch
            {
                /* best-effort dev telemetry */
            }
        }
    }

    private static bool IsContinuationPrompt(string text)
    {
        // Continuation prompts are detected only through the ContinuationRe pattern; a match skips
        // recall entirely.
        return ContinuationRe.IsMatch(text);
    }

    /// <summary>
    /// Best-effort transient-failure classifier for LLM/provider calls.
    /// Matches the host <c>IsTransientLlmError</c> shape: HTTP 408/429/5xx,
    /// timeouts, socket/network errors. Unknown exceptions are treated as
    /// non-transient so we never amplify spend on permanent failures (e.g.
    /// auth, schema, context-length) — those should fail fast.
    /// </summary>
    private static bool IsTransientLlmError(Exception ex)
    {
        // Typed HTTP status used by HttpRequestException; cleanest signal.
        if (ex is HttpRequestException hre)
        {
            // A known status is decisive: 503 or 429 is retried, while 401 or 400 is not.
            if (hre.StatusCode is { } status)
            {
                var s = (int)status;
                return s == 408 || s == 429 || s >= 500;
            }

            // No status surfaced — likely a transport error before response.
            return true;
        }

        // Token / streaming timeouts.
        if (ex is TimeoutException || ex is System.Net.Sockets.SocketException || ex is System.IO.IOException)
        {
            // IOException also covers its derived exception types, so any stream-level I/O failure
            // counts as transient.
            return true;
        }

        // Fall back to message scan for providers that don't use HttpRequestException.
        var msg = ex.Message;
        if (!string.IsNullOrEmpty(msg))
        {
            // The leading space keeps codes from matching inside longer digit runs: "status 503"
            // matches, but "code=503" and "1500" do not.
            if (msg.Contains(" 429", StringComparison.Ordinal)
                || msg.Contains(" 500", StringComparison.Ordinal)
                || msg.Contains(" 502", StringComparison.Ordinal)
                || msg.Contains(" 503", StringComparison.Ordinal)
                || msg.Contains(" 504", StringComparison.Ordinal)
                || msg.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("overloaded", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Walks the inner-exception chain recursively and stops at the first exception with no
        // inner one.
        return ex.InnerException is not null && IsTransientLlmError(ex.InnerException);
    }

    /// <summary>
    /// Prefers the host-shared HTTP client and otherwise uses FallbackMemoryHttpClient; the other
    /// options are passed through unchanged.
    /// </summary>
    private SemanticMemoryClient BuildRetriever() =>
        new SemanticMemoryClient(
            _options.SharedMemoryHttpClient ?? FallbackMemoryHttpClient,
            _options.DramenexServerUrl,
            _options.DramenexServerToken,
            _options.Memory,
            _options.WorkspaceId,
            _options.SessionId,
            _logger);

    /// <summary>
    /// Builds an <see cref="TaskComplexityRouter"/> from explicit config
    /// (set by the host from a JSON file) with a fallback to env vars so
    /// the routing demo can be smoke-tested via shell. Config wins when set.
    /// </summary>
    private static TaskComplexityRouter BuildRouter(AutoRouterConfig? config) => new(new TaskComplexityRouterOptions
    {
        TrivialEffort  = CoalesceStr(config?.Tiers.Trivial.Effort,  EnvOr("DRAMENEX_CODE_ROUTER_TRIVIAL_EFFORT",  "medium")),
        NormalEffort   = CoalesceStr(config?.Tiers.Normal.Effort,   EnvOr("DRAMENEX_CODE_ROUTER_NORMAL_EFFORT",   "high")),
        HardEffort     = CoalesceStr(config?.Tiers.Hard.Effort,     EnvOr("DRAMENEX_CODE_ROUTER_HARD_EFFORT",     "xhigh")),
        VeryHardEffort = CoalesceStr(config?.Tiers.VeryHard.Effort, EnvOr("DRAMENEX_CODE_ROUTER_VERYHARD_EFFORT", "xhigh")),

        TrivialModel    = CoalesceOpt(config?.Tiers.Trivial.Model,  EnvOrNull("DRAMENEX_CODE_ROUTER_TRIVIAL_MODEL")),
        NormalModel     = CoalesceOpt(config?.Tiers.Normal.Model,   EnvOrNull("DRAMENEX_CODE_ROUTER_NORMAL_MODEL")),
        HardModel       = CoalesceOpt(config?.Tiers.Hard.Model,     EnvOrNull("DRAMENEX_CODE_ROUTER_HARD_MODEL")),
        VeryHardModel   = CoalesceOpt(config?.Tiers.VeryHard.Model, EnvOrNull("DRAMENEX_CODE_ROUTER_VERYHARD_MODEL")),

        TrivialIntegrationAccountId = config?.Tiers.Trivial.IntegrationAccountId,
        NormalIntegrationAccountId = config?.Tiers.Normal.IntegrationAccountId,
        HardIntegrationAccountId = config?.Tiers.Hard.IntegrationAccountId,
        VeryHardIntegrationAccountId = config?.Tiers.VeryHard.IntegrationAccountId,

        // Explicit "Route by task complexity" toggle — orthogonal to the
        // Classifier toggle below. When omitted, it is inferred from the
        // per-tier model environment variables.
        EnableTierRouting = config?.TierRoutingEnabled
            ?? !string.IsNullOrWhiteSpace(EnvOrNull("DRAMENEX_CODE_ROUTER_TRIVIAL_MODEL"))
            || !string.IsNullOrWhiteSpace(EnvOrNull("DRAMENEX_CODE_ROUTER_NORMAL_MODEL"))
            || !string.IsNullOrWhiteSpace(EnvOrNull("DRAMENEX_CODE_ROUTER_HARD_MODEL"))
            || !string.IsNullOrWhiteSpace(EnvOrNull("DRAMENEX_CODE_ROUTER_VERYHARD_MODEL")),

        // Config decides when present; otherwise the classifier stays on
        // unless the environment variable is set to a falsy value.
        EnableClassifier = config is not null
            ? config.ClassifierEnabled
            : !IsFalsy(System.Environment.GetEnvironmentVariable("DRAMENEX_CODE_ROUTER_CLASSIFIER")),
    });

    /// <summary>
    /// A whitespace-only preferred value counts as absent; a used preferred value is trimmed, while
    /// the fallback is returned as given and may be null.
    /// </summary>
    private static string? CoalesceOpt(string? preferred, string? fallback)
        => !string.IsNullOrWhiteSpace(preferred) ? preferred!.Trim() : fallback;

    private static string CoalesceStr(string? preferred, string fallback)
        => !string.IsNullOrWhiteSpace(preferred) ? preferred!.Trim() : fallback;

    /// <summary>
    /// The value is not trimmed, so " false" or "0 " is not falsy, while "FALSE" and "Off" are.
    /// </summary>
    private static bool IsFalsy(string? v) =>
        v is not null && (v.Equals("0", StringComparison.Ordinal)
            || v.Equals("false", StringComparison.OrdinalIgnoreCase)
            || v.Equals("no", StringComparison.OrdinalIgnoreCase)
            || v.Equals("off", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Blank variables count as unset; values are trimmed before use.
    /// </summary>
    private static string EnvOr(string name, string fallback)
    {
        var v = System.Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
    }

    private static string? EnvOrNull(string name)
    {
        var v = System.Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>
    /// Splits the provider-reported input-token count into system, tool-declaration, history,
    /// current-turn and tool-result shares, each proportional to its character count.
    /// </summary>
    private static PromptComposition EstimatePromptComposition(
        IReadOnlyList<ChatMessage> messages,
        IList<AITool>? tools,
        long inputTokens)
    {
        // Counts text, reasoning text, function-call name plus serialized arguments, and the
        // string form of function results; any other content type adds nothing.
        static long MsgChars(ChatMessage m)
        {
            long c = 0;
            foreach (var content in m.Contents)
            {
                switch (content)
                {
                    case TextContent t: c += t.Text?.Length ?? 0; break;
                    case TextReasoningContent tr: c += tr.Text?.Length ?? 0; break;
                    case FunctionCallContent fc: c += (fc.Name?.Length ?? 0) + (fc.Arguments == null ? 0 : JsonSerializer.Serialize(fc.Arguments).Length); break;
                    case FunctionResultContent fr: c += fr.Result?.ToString()?.Length ?? 0; break;
                }
            }
            return c;
        }

        // A zero or negative token count, or an empty message list, returns the all-zero default.
        if (inputTokens <= 0 || messages.Count == 0) return default;

        // Only the last user message counts as the current turn; earlier user messages fall into
        // history, and with no user message lastUser stays -1.
        int lastUser = -1;
        for (var i = 0; i < messages.Count; i++)
            if (messages[i].Role == ChatRole.User) lastUser = i;

        long systemChars = 0, historyChars = 0, turnChars = 0, toolChars = 0;
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            var c = MsgChars(m);
            // Assistant messages, earlier user messages and any other role are counted as history.
            if (m.Role == ChatRole.System) systemChars += c;
            else if (m.Role == ChatRole.Tool) toolChars += c;
            else if (m.Role == ChatRole.User && i == lastUser) turnChars += c;
            else historyChars += c;
        }

        // Only AIFunctionDeclaration tools are counted; a "dramenex.parametersSchema" property
        // replaces the declared JSON schema in the size estimate.
        long toolsChars = 0;
        if (tools is not null)
            foreach (var t in tools)
                if (t is AIFunctionDeclaration f)
                    toolsChars += (f.Name?.Length ?? 0) + (f.Description?.Length ?? 0)
                        + (f.AdditionalProperties.TryGetValue("dramenex.parametersSchema", out var schema) && schema is not null
                            ? schema.ToString()?.Length ?? 0
                            : f.JsonSchema.ToString().Length);

        var total = systemChars + toolsChars + historyChars + turnChars + toolChars;
        // Defined before the zero-total check but only called after it, so it never divides by
        // zero.
        int Scale(long c) => (int)Math.Round(inputTokens * (double)c / total);

        if (total <= 0)
            return default;
        var system = Scale(systemChars);
        var tls = Scale(toolsChars);
        var history = Scale(historyChars);
        var turn = Scale(turnChars);
        var tool = Scale(toolChars);
        // The rounding residue goes into history so the parts add up to inputTokens. Example: 10
        // tokens over system, history and turn at 1 character each gives 3 apiece, and history
        // becomes 4.
        history += (int)inputTokens - (system + tls + history + turn + tool);
        // Clamping a negative history to zero makes the parts sum to more than inputTokens in that
        // case.
        if (history < 0) history = 0;
        return new PromptComposition(system, tls, history, turn, tool);
    }

    /// <summary>
    /// A budget is authoritative only when every provider/request limit is explicit and internally
    /// consistent. Partial, negative, or overflow-derived values must not influence the request.
    /// </summary>
    private static bool IsValidRequestBudget(ChatRequestBudget budget)
    {
        // The context window must be positive, while input, output and margin may be zero.
        if (budget.InputTokens < 0
            || budget.ContextWindowTokens <= 0
            || budget.MaxOutputTokens < 0
            || budget.SafetyMarginTokens < 0)
        {
            return false;
        }

        // The sum is computed in long so it cannot wrap; MaxOutputTokens of int.MaxValue with a
        // margin of 1 is rejected.
        return (long)budget.MaxOutputTokens + budget.SafetyMarginTokens <= int.MaxValue;
    }

    private static bool RequestFits(ChatRequestBudget budget)
    {
        // Widened to long before adding; for example 100000 input, 8000 output and 2000 margin
        // need 110000, which fits a 128000 window.
        var required = (long)budget.InputTokens + budget.MaxOutputTokens + budget.SafetyMarginTokens;
        return required <= budget.ContextWindowTokens;
    }

    private static IReadOnlyList<AITool> OrderToolsForRequestBudget(
        IReadOnlyList<AITool> tools,
        string? requiredToolName,
        string? turnText)
    {
        var turnTextLower = turnText?.ToLowerInvariant() ?? string.Empty;
        // OrderBy is stable and ties also break on the original index, so equal-priority tools
        // keep their incoming order.
        return tools
            .Select((tool, index) => (tool, index, name: GetDeclaredToolName(tool)))
            .OrderBy(item => ToolRequestPriority(item.name, requiredToolName, turnTextLower))
            .ThenBy(item => item.index)
            .Select(item => item.tool)
            .ToArray();
    }

    /// <summary>
    /// Lower sorts first: -2 for the required tool, -1 when the full name appears in the turn text,
    /// 0 for essential tools, 1 for a meaningful name-token match, 2 otherwise, 3 for memory tools
    /// and 4 for tools without a declared name.
    /// </summary>
    private static int ToolRequestPriority(string? name, string? requiredToolName, string turnTextLower)
    {
        if (name is null)
        {
            return 4;
        }
        // The required-tool comparison is case-sensitive, unlike the turn-text checks that follow.
        if (!string.IsNullOrWhiteSpace(requiredToolName) && string.Equals(name, requiredToolName, StringComparison.Ordinal))
        {
            return -2;
        }
        if (turnTextLower.Contains(name.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return -1;
        }
        // Essential status is checked before memory status, so a name matching both lists ranks 0.
        if (IsEssentialRequestTool(name))
        {
            return 0;
        }
        if (IsMemoryRequestTool(name))
        {
            return 3;
        }

        // "mcp__" and "code_" are removed wherever they occur before splitting on underscores and
        // spaces. For example, "mcp__github_create_issue" yields github, create and issue, and a
        // turn mentioning "issue" ranks it 1, unless that token is listed in GenericToolTokens.
        var tokens = name.ToLowerInvariant()
            .Replace("mcp__", " ", StringComparison.Ordinal)
            .Replace("code_", " ", StringComparison.Ordinal)
            .Split(['_', ' '], StringSplitOptions.RemoveEmptyEntries);
        return tokens.Any(token => token.Length >= 3 && !GenericToolTokens.Contains(token) && turnTextLower.Contains(token, StringComparison.Ordinal))
            ? 1
            : 2;
    }

    private static bool IsEssentialRequestTool(string name) =>
        new[] { "bash", "read_file", "write_file", "_edit", "apply_patch", "ripgrep", "glob", "list_dir", "code_diff", "git_status", "todo" }
            .Any(token => name.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static bool IsMemoryRequestTool(string name) =>
        new[] { "search_project_memory", "remember", "workspace_memory" }
            .Any(token => name.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tools that are not AIFunctionDeclaration instances have no name here and rank last.
    /// </summary>
    private static string? GetDeclaredToolName(AITool tool) => tool is AIFunctionDeclaration function ? function.Name : null;
}
