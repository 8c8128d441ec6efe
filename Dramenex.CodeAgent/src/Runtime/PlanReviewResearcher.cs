/*
 * Runs the read-only planning stage: from the user turn and prior chat history, it first preloads
 * workspace files that the request names or hints at, then loops with the chat model and runs only
 * allow-listed read-only tools. It stops once the model answers without tool calls and at least
 * one source file has been read. Each successful code_read_file becomes a SourceEvidence record (a
 * normalized path plus the line range seen in the output), and only these ranges may be cited. The
 * Markdown answer is then normalized, its citations are rewritten onto verified paths, and it is
 * checked against the required sections and evidence rules. The model gets up to two repair
 * requests before the method gives up. Preload and the main loop share one tool-call budget of
 * sixteen.
 */
using System.Collections.Generic;
using System.Buffers;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Wire;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Produces a read-only, evidence-grounded design proposal without performing implementation work.
/// </summary>
internal sealed class PlanReviewResearcher
{
    /// <summary>
    /// Captures a token that ends in a dot plus a 1-12 character alphanumeric extension, optionally
    /// preceded by directory segments split by / or \. The lookbehind stops a match from starting
    /// inside a longer token, and the lookahead rejects one followed by a word character, dot or
    /// hyphen. Example: "update src/App.tsx now" yields "src/App.tsx"; "version 1.2" also yields
    /// "1.2", which is dropped later unless such a file exists in the workspace.
    /// </summary>
    private static readonly Regex ExplicitWorkspacePathPattern = new(
        @"(?<![\w./\\])(?<path>(?:[\w.-]+[\\/])*[\w.-]+\.[A-Za-z0-9]{1,12})(?![\w.-])",
        RegexOptions.Compiled);

    /// <summary>
    /// Takes text between backticks, double quotes or single quotes that starts with a letter, so a
    /// term is 2 to 81 characters long. The opening and closing quote characters need not be the
    /// same kind.
    /// </summary>
    private static readonly Regex QuotedDiscoveryTermPattern = new(
        @"[`""'](?<term>[A-Za-z][A-Za-z0-9 _.-]{1,80})[`""']",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches words of three or more characters that start with an uppercase letter, such as
    /// "LoginForm" or "API"; two-letter words never match.
    /// </summary>
    private static readonly Regex CapitalizedDiscoveryTermPattern = new(
        @"\b[A-Z][A-Za-z0-9_]{2,}\b",
        RegexOptions.Compiled);

    /// <summary>
    /// A tool is offered to the model only if its name is in this set and the provider also marks
    /// its effective effect as ReadOnly; meeting just one of the two conditions is not enough.
    /// </summary>
    private static readonly HashSet<string> AllowedToolNames = new(StringComparer.Ordinal)
    {
        "code_read_file",
        "code_ripgrep",
        "code_glob",
        "code_list_dir",
        "code_git_status",
        "code_request_user_input",
    };

    /// <summary>
    /// Only results from these tools can produce SourceEvidence, so search, glob, listing and git
    /// status output never satisfies the requirement to read source before planning.
    /// </summary>
    private static readonly HashSet<string> SubstantiveSourceToolNames = new(StringComparer.Ordinal)
    {
        "code_read_file",
    };

    /// <summary>
    /// Compared case-insensitively with extracted discovery terms, so sentence-initial verbs like
    /// "Fix" or "Please", which the capitalized-word pattern would pick up, are not sent to
    /// ripgrep.
    /// </summary>
    private static readonly HashSet<string> DiscoveryStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Add",
        "Analyze",
        "Answer",
        "Build",
        "Change",
        "Check",
        "Code",
        "Component",
        "Configure",
        "Coordinate",
        "Create",
        "Delete",
        "Describe",
        "Desktop",
        "Execute",
        "Explain",
        "File",
        "Files",
        "Find",
        "Fix",
        "Folder",
        "Dramenex",
        "Implement",
        "Improve",
        "Investigate",
        "List",
        "Locate",
        "Make",
        "Mobile",
        "Plan",
        "Please",
        "Project",
        "Read",
        "Remove",
        "Review",
        "Run",
        "Show",
        "Should",
        "Summarize",
        "That",
        "The",
        "This",
        "Test",
        "Update",
        "Use",
        "Verify",
        "Write",
    };

    /// <summary>
    /// A path is rejected for preloading if any of its '/'-separated segments equals one of these
    /// names, ignoring case; for example "web/node_modules/x/index.js". The model's own tool calls
    /// are not filtered by this set.
    /// </summary>
    private static readonly HashSet<string> ExcludedPlanPathSegments = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".next",
        ".yarn",
        "bin",
        "build",
        "dist",
        "node_modules",
        "obj",
    };

    private static readonly HashSet<string> SourceFileExtensions = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ".c",
        ".cs",
        ".cshtml",
        ".css",
        ".cjs",
        ".go",
        ".html",
        ".java",
        ".js",
        ".json",
        ".jsx",
        ".kt",
        ".md",
        ".mjs",
        ".py",
        ".rs",
        ".scss",
        ".sql",
        ".svelte",
        ".swift",
        ".toml",
        ".ts",
        ".tsx",
        ".vue",
        ".xml",
        ".yaml",
        ".yml",
    };

    private static readonly string[] UnsupportedFindingHedges =
    [
        "likely",
        "probably",
        "may be",
        "might be",
        "appears",
        "suggests",
    ];

    /// <summary>
    /// Each name must appear as an exact "## " heading, ignoring case, for a plan to pass
    /// validation; their order is not checked. NormalizePlanMarkdown rewrites loosely formatted
    /// headings to these spellings.
    /// </summary>
    private static readonly string[] RequiredPlanSections =
    [
        "Goal and scope",
        "What I found",
        "Proposed design",
        "Milestones",
        "Files and changes",
        "Verification and acceptance",
        "Risks and recovery",
        "Decision log",
    ];

    /// <summary>
    /// The effective round count is the turn override or MaxIterations, clamped into 1..6.
    /// </summary>
    private const int MaxResearchRounds = 6;
    /// <summary>
    /// Calls made during preload count toward this cap; once it is reached, each further model call
    /// gets a limit message as its result instead of running.
    /// </summary>
    private const int MaxToolCalls = 16;
    /// <summary>
    /// FinalizePlanAsync validates at most three candidates: the first answer plus two repaired
    /// ones.
    /// </summary>
    private const int MaxPlanRepairRounds = 2;
    /// <summary>
    /// Caps successful preloaded reads, and also how many explicit paths from the request are even
    /// considered.
    /// </summary>
    private const int MaxPreloadedSources = 3;
    /// <summary>
    /// Caps how many discovery terms preload passes to ripgrep.
    /// </summary>
    private const int MaxDiscoveryTerms = 4;
    /// <summary>
    /// Sent as a user message whenever the model answers without tool calls before any source file
    /// has been read, which pushes it back into research.
    /// </summary>
    private const string ResearchRequiredPrompt =
        "Do not present a plan yet. You may use search, globbing, directory listings, and git status to orient yourself, but then directly inspect a relevant source file with code_read_file. Navigation and search results only map the workspace; they do not establish how code works. Use the direct source read to identify concrete files, symbols, contracts, and tests before producing the design document.";

    /// <summary>
    /// The section list requested here mirrors RequiredPlanSections, and TryValidatePlan enforces
    /// it, so changing one without the other makes every plan fail validation.
    /// </summary>
    private const string SystemPrompt =
        "You are the read-only planning stage for Dramenex Code. This is a reconnaissance and design workflow, not an implementation checklist.\r\n\r\n"
        + "You can inspect only the active session workspace. Never cite package caches, tool installations, system files, or any path that was not returned by a workspace tool. You may use code_ripgrep, code_glob, code_list_dir, and code_git_status to orient yourself, but before presenting a plan you must directly inspect the relevant source with code_read_file. A search hit does not establish how code works. On a revision, use the prior grounded plan as context, then re-establish source evidence before presenting the revision.\r\n\r\n"
        + "You may use only the advertised read-only tools. Never write, edit, patch, rename, create files, run shell commands, start tests, change git state, invoke external actions, or claim that implementation work has happened.\r\n\r\n"
        + "If a genuinely material product or implementation decision has multiple defensible answers and guessing would substantially change the plan, use code_request_user_input before finalizing. Ask one decision at a time, provide 2-3 mutually exclusive labelled choices with short tradeoff descriptions, mark exactly one recommended choice, and allow custom input. Do not ask about details that source inspection can resolve, do not ask for trivial confirmation, and never use this question tool as permission for a tool call or destructive action.\r\n\r\n"
        + "When research is sufficient, return only a self-contained Markdown execution plan using this exact structure:\r\n"
        + "# Short title\r\n"
        + "## Goal and scope\r\n"
        + "## What I found\r\n"
        + "- Cite actual findings as `path:line` or `path:start-end` with the relevant symbol or behavior. Make source-backed statements, not guesses; put uncertainty in Risks and recovery or Decision log.\r\n"
        + "## Proposed design\r\n"
        + "## Milestones\r\n"
        + "1. Independently verifiable increment and its observable result.\r\n"
        + "## Files and changes\r\n"
        + "1. `path` — concrete change and rationale.\r\n"
        + "## Verification and acceptance\r\n"
        + "## Risks and recovery\r\n"
        + "## Decision log\r\n\r\n"
        + "Treat the document as a technical design review and execution handoff, not a shallow checklist. Goal and scope must state the user-visible outcome, explicit non-goals, assumptions, and constraints. What I found must be an evidence-backed account of the current control flow, data contract, and ownership boundary. Proposed design must explain end-to-end control and data flow, compatibility, failure handling, security or operational effects where relevant, and why the design fits the current system. Milestones must be ordered, independently verifiable increments with observable results. Files and changes must map those milestones to concrete `path` values, symbols or regions, exact behavior to add or preserve, and ownership rationale. Verification and acceptance must give exact focused commands or checks where known, expected outcomes, and user-observable acceptance criteria. Risks and recovery must cover migrations, concurrency or compatibility hazards, rollout, rollback or retry behavior, and safe recovery after partial failure; state \"No special recovery required\" only when justified. Decision log must list consequential choices, rationale, rejected alternatives when meaningful, and genuinely unresolved questions. Do not hide uncertainty in What I found.\r\n\r\n"
        + "Scale detail to the task, but make the plan self-contained enough that another senior engineer can resume from the document alone. Prefer safe, idempotent implementation steps and do not defer core design decisions to implementation.\r\n\r\n"
        + "Do not make \"inspect the repository\" an implementation step; that work must be complete before the plan is shown. If the requested source is not in the active workspace, say so plainly in Risks and recovery and do not invent an external path. State an explicit assumption or open question when evidence is genuinely missing rather than inventing behavior. Execution begins only after user approval.";

    private readonly IChatClient _chatClient;
    private readonly ICodeAgentToolProvider _toolProvider;
    private readonly ICodeAgentSession _session;
    private readonly CodeAgentRunOptions _options;
    private readonly ILogger _logger;

    /// <summary>
    /// Every dependency is required; passing null for any of them throws ArgumentNullException.
    /// </summary>
    public PlanReviewResearcher(
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        ILogger logger)
    {
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _toolProvider = toolProvider ?? throw new ArgumentNullException(nameof(toolProvider));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns a validated Markdown plan or throws. It throws PlanWorkspaceRequiredException when
    /// there is no workspace and InvalidOperationException when no source was read, no read tool is
    /// offered, or repairs run out. A non-blank previousPlan switches to revision mode, and
    /// guidance is appended to the user's text.
    /// </summary>
    public async Task<string> BuildAsync(
        IReadOnlyList<ChatMessage> priorHistory,
        CodeAgentTurn turn,
        string? guidance,
        string? previousPlan,
        CancellationToken ct)
    {
        // Checked before any status is emitted, so a missing workspace produces no progress
        // messages.
        if (!_options.HasWorkspace)
        {
            throw new PlanWorkspaceRequiredException();
        }

        EmitPlanningStatus(
            turn,
            string.IsNullOrWhiteSpace(previousPlan)
                ? "Planning: scanning the workspace..."
                : "Planning: revising from your feedback...");

        // Works on a copy so the caller's priorHistory is never changed; the extra capacity covers
        // the messages added below.
        var history = new List<ChatMessage>(priorHistory.Count + 4);
        history.AddRange(priorHistory);
        // The pruning runs on the copy before the system prompt and user turn are added, so only
        // the earlier history is affected.
        SingleAgentChatHelpers.PruneDanglingToolCallHistory(history);
        history.Add(new ChatMessage(ChatRole.System, SystemPrompt));

        if (!string.IsNullOrWhiteSpace(previousPlan))
        {
            // The prior plan is added as a system message so its findings can be kept; evidence
            // must still be collected again this turn, because validation only accepts ranges read
            // in this call.
            history.Add(new ChatMessage(
                ChatRole.System,
                "The user is revising the previously researched plan below. Preserve its grounded findings unless new research disproves them. Inspect additional source only when the feedback changes scope or leaves a relevant implementation detail unknown.\r\n\r\nPrior plan draft:\r\n" + previousPlan.Trim()));
        }

        // The guidance is appended to the same user message, so the model sees one request rather
        // than two turns.
        history.Add(new ChatMessage(
            ChatRole.User,
            string.IsNullOrWhiteSpace(guidance)
                ? turn.Text
                : turn.Text + "\n\nPlan revision guidance from the user:\n" + guidance.Trim()));

        var tools = AvailableTools();
        // Fails early if code_read_file is not offered, since without it hasSubstantiveEvidence
        // can never become true.
        if (!tools.Any(tool => SubstantiveSourceToolNames.Contains(tool.Name)))
        {
            throw new InvalidOperationException("Plan mode needs code_read_file to inspect source before it can present a plan.");
        }
        // evidencePaths holds normalized lowercase paths for membership checks; sourceEvidence
        // holds the exact line ranges that citations must fall inside.
        var evidencePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceEvidence = new List<SourceEvidence>();
        // Preloading may append system messages with file contents to history and uses up part of
        // the shared tool budget.
        var preloadedResearch = await PreloadWorkspaceEvidenceAsync(history, tools, turn, ct).ConfigureAwait(false);
        evidencePaths.UnionWith(preloadedResearch.EvidencePaths);
        sourceEvidence.AddRange(preloadedResearch.SourceEvidence);
        // If preload already read a file, the first round does not force a tool call and the model
        // may answer straight away.
        var hasSubstantiveEvidence = preloadedResearch.SourceEvidence.Count > 0;
        var toolCallsUsed = preloadedResearch.ToolCallsUsed;
        // Example: MaxIterations 20 gives 6 rounds, an override of 0 gives 1 round, and 3 stays 3.
        var maxRounds = Math.Clamp(turn.MaxIterationsOverride ?? _options.MaxIterations, 1, MaxResearchRounds);
        EmitPlanningStatus(
            turn,
            hasSubstantiveEvidence
                ? $"Planning: found {sourceEvidence.Count} source file(s)..."
                : "Planning: researching the request...");

        for (var round = 0; round < maxRounds; round++)
        {
            ct.ThrowIfCancellationRequested();
            EmitPlanningStatus(turn, $"Planning: thinking (round {round + 1}/{maxRounds})...");

            // A tool call is required until substantive evidence exists; CreateOptions sets the
            // flag only when tools are present.
            var response = await _chatClient
                .GetResponseAsync(history, CreateOptions(turn, tools, requireToolCall: !hasSubstantiveEvidence), ct)
                .ConfigureAwait(false);
            var responseText = ResponseText(response);
            var toolCalls = ResponseToolCalls(response);
            // A reply without tool calls is either the finished plan or an attempt to plan without
            // evidence.
            if (toolCalls.Count == 0)
            {
                if (hasSubstantiveEvidence)
                {
                    // Returns from inside the loop; FinalizePlanAsync may still ask the model for
                    // repairs.
                    return await FinalizePlanAsync(
                            turn,
                            history,
                            responseText,
                            evidencePaths,
                            sourceEvidence,
                            ct)
                        .ConfigureAwait(false);
                }

                // The premature draft stays in history as assistant text, followed by the
                // instruction to read source, so the next round has context.
                AddAssistantText(history, responseText);
                history.Add(new ChatMessage(ChatRole.User, ResearchRequiredPrompt));
                continue;
            }

            // The assistant message carrying the calls must come before the tool results that
            // answer them by CallId.
            history.Add(AssistantToolCallMessage(response, toolCalls));
            var results = new List<AIContent>(toolCalls.Count);
            foreach (var call in toolCalls)
            {
                // Every call still gets a FunctionResultContent so no CallId is left unanswered;
                // only the tool execution is skipped.
                if (toolCallsUsed >= MaxToolCalls)
                {
                    results.Add(new FunctionResultContent(
                        call.CallId,
                        "Planning research limit reached. Produce the final plan from the evidence already collected."));
                    continue;
                }

                toolCallsUsed++;
                EmitPlanningStatus(turn, FormatPlanningToolStatus(call.Name, ParseArguments(call.Arguments)));
                var toolResult = await ExecuteReadOnlyToolAsync(call, tools, turn, ct).ConfigureAwait(false);
                evidencePaths.UnionWith(toolResult.EvidencePaths);
                sourceEvidence.AddRange(toolResult.SourceEvidence);
                // Only a successful code_read_file that yielded a parsed line range sets the flag;
                // once true, it stays true for the rest of the build.
                hasSubstantiveEvidence |= toolResult.Succeeded
                    && IsSubstantiveSourceTool(call.Name)
                    && toolResult.SourceEvidence.Count > 0;
                results.Add(new FunctionResultContent(call.CallId, toolResult.Output));
            }

            // All results of one round are sent back together in a single Tool message.
            history.Add(new ChatMessage(ChatRole.Tool, results));
        }

        // The rounds ran out without a source read, so no plan is requested.
        if (!hasSubstantiveEvidence)
        {
            throw new InvalidOperationException(
                "The planner could not inspect source files before its research budget ended. Retry plan mode so it can gather workspace evidence.");
        }

        // One last call with no tools offered forces a plain-text plan from the evidence already
        // collected.
        history.Add(new ChatMessage(
            ChatRole.User,
            "Research is complete. Do not call tools. Produce the final grounded Markdown design document now."));
        EmitPlanningStatus(turn, "Planning: drafting the plan...");
        var final = await _chatClient.GetResponseAsync(history, CreateOptions(turn, null, requireToolCall: false), ct)
            .ConfigureAwait(false);
        return await FinalizePlanAsync(
                turn,
                history,
                ResponseText(final),
                evidencePaths,
                sourceEvidence,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Filters the provider's tools by both effect and name, and copies the result to an array so
    /// the same set is used for the whole build.
    /// </summary>
    private IReadOnlyList<ToolDefinition> AvailableTools()
        => _toolProvider.GetTools()
            .Where(tool => tool.EffectiveEffect == ToolEffectKind.ReadOnly
                && AllowedToolNames.Contains(tool.Name))
            .ToArray();

    /// <summary>
    /// Sends short progress text to the session stream; blank text is ignored and any exception
    /// from the session is swallowed.
    /// </summary>
    private void EmitPlanningStatus(CodeAgentTurn turn, string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        try
        {
            _session.EmitStreamDelta(turn.Id, status.Trim(), thinking: false, turn.Model);
        }
        catch
        {
            // Progress display must never change the planning outcome.
        }
    }

    /// <summary>
    /// Uses two switches: the first builds a detailed message when an argument detail exists, and
    /// the second falls back to generic text when the first gives an empty string. Example:
    /// code_ripgrep with pattern "Foo" gives "Planning: searching for Foo...";
    /// code_request_user_input always ends as "Planning: using code_request_user_input...".
    /// </summary>
    private static string FormatPlanningToolStatus(string toolName, JsonElement arguments)
    {
        var detail = TryPlanningToolDetail(arguments);
        return toolName switch
        {
            "code_read_file" when !string.IsNullOrEmpty(detail) => $"Planning: reading {detail}...",
            "code_ripgrep" when !string.IsNullOrEmpty(detail) => $"Planning: searching for {detail}...",
            "code_glob" when !string.IsNullOrEmpty(detail) => $"Planning: matching {detail}...",
            "code_list_dir" when !string.IsNullOrEmpty(detail) => $"Planning: listing {detail}...",
            "code_git_status" => "Planning: checking git status...",
            _ => string.Empty,
        } switch
        {
            var status when !string.IsNullOrWhiteSpace(status) => status,
            _ when toolName == "code_read_file" => "Planning: reading a file...",
            _ when toolName == "code_ripgrep" => "Planning: searching the workspace...",
            _ when toolName == "code_glob" => "Planning: matching files...",
            _ when toolName == "code_list_dir" => "Planning: listing a folder...",
            _ => $"Planning: using {toolName}...",
        };
    }

    /// <summary>
    /// Returns the first non-blank string among the listed argument names, in the listed order,
    /// shortened for display; non-object arguments give null.
    /// </summary>
    private static string? TryPlanningToolDetail(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in new[] { "path", "file_path", "target_directory", "glob_pattern", "pattern" })
        {
            if (arguments.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } text
                && !string.IsNullOrWhiteSpace(text))
            {
                return TruncatePlanningDetail(text.Trim());
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes separators, then shortens anything over 48 characters to its file name when that
    /// fits, and otherwise to the last 48 characters. Example: a 70-character path ending in
    /// "/PlanReviewResearcher.cs" becomes "PlanReviewResearcher.cs".
    /// </summary>
    private static string TruncatePlanningDetail(string value)
    {
        var normalized = value.Replace('\\', '/');
        const int maxLength = 48;
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        var lastSlash = normalized.LastIndexOf('/');
        if (lastSlash >= 0)
        {
            var tail = normalized.Length - lastSlash - 1;
            if (tail > 0 && tail <= maxLength)
            {
                return normalized[(lastSlash + 1)..];
            }
        }

        return normalized[(normalized.Length - maxLength)..];
    }

    /// <summary>
    /// Converts the model's argument dictionary to JSON and passes on the CallId, which enables
    /// question transport for code_request_user_input.
    /// </summary>
    private async Task<ResearchToolResult> ExecuteReadOnlyToolAsync(
        FunctionCallContent call,
        IReadOnlyList<ToolDefinition> tools,
        CodeAgentTurn turn,
        CancellationToken ct)
    {
        var arguments = ParseArguments(call.Arguments);
        return await ExecuteReadOnlyToolAsync(call.Name, arguments, tools, turn, ct, call.CallId).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one tool and never throws except on cancellation; failures come back as a result with
    /// Succeeded false and no evidence, and the text explains the failure to the model.
    /// </summary>
    private async Task<ResearchToolResult> ExecuteReadOnlyToolAsync(
        string toolName,
        JsonElement arguments,
        IReadOnlyList<ToolDefinition> tools,
        CodeAgentTurn turn,
        CancellationToken ct,
        string? toolCallId = null)
    {
        // Looks only among the tools offered this build, so a call to any other name, even one the
        // provider knows, is refused without running.
        var tool = tools.FirstOrDefault(candidate => string.Equals(candidate.Name, toolName, StringComparison.Ordinal));
        if (tool is null)
        {
            return new ResearchToolResult(
                $"Planning may only use read-only project tools. `{toolName}` was not run.",
                Succeeded: false,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Array.Empty<SourceEvidence>());
        }

        try
        {
            // Preload calls pass no toolCallId, so explicit start and end events are sent only for
            // model-issued user-input requests.
            var ownsQuestionTransport = string.Equals(
                    tool.Name,
                    "code_request_user_input",
                    StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(toolCallId);

            // The start event carries the tool title, or "Question" when there is no title
            // factory, plus the arguments as a dictionary.
            if (ownsQuestionTransport)
            {
                // Deliver the question separately from the normal worker event stream.
                _session.SendEnvelope(SessionEnvelopeFactory.Create(
                    SessionRole.Agent,
                    new SessionToolCallStartEvent(
                        toolCallId!,
                        tool.Name,
                        tool.TitleFactory?.Invoke(arguments) ?? "Question",
                        tool.Description,
                        Tools.JsonSchemas.ToDictionary(arguments)),
                    toolCallId,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    turn.Id,
                    agentId: _options.AgentId));
            }

            // The context fixes PermissionMode to "readOnly" and passes the turn's cancellation
            // token and the session identity to the tool.
            var toolContext = new ToolCallContext
            {
                WorkingDirectory = _options.WorkingDirectory,
                Session = _session,
                CancellationToken = ct,
                AgentId = _options.AgentId,
                ToolCallId = toolCallId,
                TurnId = turn.Id,
                SessionId = _options.SessionId,
                PermissionMode = "readOnly",
                SharedMemoryServerUrl = _options.DramenexServerUrl,
                SharedMemoryBearerToken = _options.DramenexServerToken,
                SharedMemoryHttpClient = _options.SharedMemoryHttpClient,
                ProjectIntelligenceReadGrant = _options.GetProjectIntelligenceReadGrant?.Invoke(),
                Memory = _options.Memory,
                ResolveIntegration = _options.ResolveIntegration,
                MemoryPack = _options.MemoryPack,
                DramenexHomeDir = _options.DramenexHomeDir,
                WorkspaceId = _options.WorkspaceId,
                AccountId = _options.AttachmentAccountId,
                ToolEnvironment = _options.ToolEnvironment,
            };
            var output = await tool.Execute(arguments, toolContext).ConfigureAwait(false);
            // Sends the matching end event with the tool's output and its error flag, so the
            // question started above is closed.
            if (ownsQuestionTransport)
            {
                _session.SendEnvelope(SessionEnvelopeFactory.Create(
                    SessionRole.Agent,
                    new SessionToolCallEndEvent(
                        toolCallId!,
                        Permissions: null,
                        output,
                        toolContext.ErrorSink.IsError),
                    id: null,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    turn.Id,
                    agentId: _options.AgentId));
            }

            // An error reported through ErrorSink makes the result a failure with no evidence,
            // even though the tool returned output.
            return toolContext.ErrorSink.IsError
                ? new ResearchToolResult(
                    $"Tool reported an error: {output}",
                    Succeeded: false,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    Array.Empty<SourceEvidence>())
                : ResearchResultFromSourceRead(toolName, arguments, output);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it stops the whole build instead of becoming a failed
            // tool result.
            throw;
        }
        catch (Exception ex)
        {
            // Sends an error end event so a question whose start was announced is still closed
            // when the tool throws.
            if (string.Equals(tool.Name, "code_request_user_input", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(toolCallId))
            {
                _session.SendEnvelope(SessionEnvelopeFactory.Create(
                    SessionRole.Agent,
                    new SessionToolCallEndEvent(
                        toolCallId!,
                        Permissions: null,
                        "Error: " + ex.Message,
                        IsError: true),
                    id: null,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    turn.Id,
                    agentId: _options.AgentId));
            }

            // The exception is logged at debug level and its message is returned to the model as
            // the tool result.
            _logger.LogDebug(ex, "Plan research tool failed: {Tool}.", toolName);
            return new ResearchToolResult(
                $"Could not inspect with `{toolName}`: {ex.Message}",
                Succeeded: false,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Array.Empty<SourceEvidence>());
        }
    }

    /// <summary>
    /// Preloads in two phases: it first reads file paths written in the request, and only if none
    /// of them produce evidence it searches for discovery terms and reads matching files. Both
    /// phases stop at three successful reads or when the shared tool budget runs out.
    /// </summary>
    private async Task<PreloadedResearch> PreloadWorkspaceEvidenceAsync(
        List<ChatMessage> history,
        IReadOnlyList<ToolDefinition> tools,
        CodeAgentTurn turn,
        CancellationToken ct)
    {
        var preloaded = new PreloadedResearch();
        var explicitPaths = ExtractExplicitWorkspacePaths(turn.Text);
        foreach (var candidate in explicitPaths)
        {
            if (preloaded.ToolCallsUsed >= MaxToolCalls || preloaded.SourceEvidence.Count >= MaxPreloadedSources)
            {
                break;
            }

            // A candidate is read only if it resolves to an existing file in the workspace and
            // passes the directory and extension filters.
            if (TryGetWorkspaceRelativeFile(candidate) is { } path && IsAllowedPlanSourcePath(path))
            {
                await PreloadSourceAsync(path, history, tools, turn, preloaded, ct).ConfigureAwait(false);
            }
        }

        // Explicit paths take priority: if any of them gave evidence, discovery search is skipped.
        if (preloaded.SourceEvidence.Count > 0)
        {
            return preloaded;
        }

        foreach (var term in ExtractDiscoveryTerms(turn.Text))
        {
            if (preloaded.ToolCallsUsed >= MaxToolCalls || preloaded.SourceEvidence.Count >= MaxPreloadedSources)
            {
                break;
            }

            // The term is regex-escaped so names containing dots or other symbols are searched
            // literally; each search counts toward the tool budget.
            var search = await ExecutePreloadToolAsync(
                    "code_ripgrep",
                    new { pattern = Regex.Escape(term), maxResults = 8 },
                    tools,
                    turn,
                    preloaded,
                    ct)
                .ConfigureAwait(false);
            if (!search.Succeeded)
            {
                continue;
            }

            // Hit paths are already resolved to existing workspace files; each one is read at most
            // once because of the EvidencePaths check below.
            foreach (var path in ExtractSearchResultPaths(search.Output))
            {
                if (preloaded.ToolCallsUsed >= MaxToolCalls || preloaded.SourceEvidence.Count >= MaxPreloadedSources)
                {
                    break;
                }

                if (IsAllowedPlanSourcePath(path) && !preloaded.EvidencePaths.Contains(NormalizeEvidencePath(path)))
                {
                    await PreloadSourceAsync(path, history, tools, turn, preloaded, ct).ConfigureAwait(false);
                }
            }

            // The first term that gives any evidence ends discovery, so later terms are not
            // searched.
            if (preloaded.SourceEvidence.Count > 0)
            {
                break;
            }
        }

        return preloaded;
    }

    /// <summary>
    /// Reads one file and, when a line range was parsed, records it and adds the raw output to
    /// history as a system message with the citable range. Failed or unparsed reads leave both
    /// history and the accumulator unchanged.
    /// </summary>
    private async Task PreloadSourceAsync(
        string path,
        List<ChatMessage> history,
        IReadOnlyList<ToolDefinition> tools,
        CodeAgentTurn turn,
        PreloadedResearch preloaded,
        CancellationToken ct)
    {
        var result = await ExecutePreloadToolAsync(
                "code_read_file",
                new { path },
                tools,
                turn,
                preloaded,
                ct)
            .ConfigureAwait(false);
        if (!result.Succeeded || result.SourceEvidence.Count == 0)
        {
            return;
        }

        preloaded.EvidencePaths.UnionWith(result.EvidencePaths);
        preloaded.SourceEvidence.AddRange(result.SourceEvidence);
        history.Add(new ChatMessage(
            ChatRole.System,
            "Verified workspace source preloaded by the planning runtime. This is read-only evidence, not implementation work. "
                + "Cite only the shown location range in What I found: "
                + FormatSourceEvidence(result.SourceEvidence)
                + ".\r\n\r\n"
                + result.Output));
    }

    /// <summary>
    /// Counts the call before running it, so failed calls also use up budget. The anonymous
    /// arguments object is turned into a JsonElement, and Clone keeps it valid after the document
    /// is disposed.
    /// </summary>
    private async Task<ResearchToolResult> ExecutePreloadToolAsync(
        string toolName,
        object arguments,
        IReadOnlyList<ToolDefinition> tools,
        CodeAgentTurn turn,
        PreloadedResearch preloaded,
        CancellationToken ct)
    {
        preloaded.ToolCallsUsed++;
        var argumentsJson = JsonSerializer.Serialize(arguments);
        using var document = JsonDocument.Parse(argumentsJson);
        var parsedArguments = document.RootElement.Clone();
        EmitPlanningStatus(turn, FormatPlanningToolStatus(toolName, parsedArguments));
        return await ExecuteReadOnlyToolAsync(toolName, parsedArguments, tools, turn, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Take(3) runs before the existence check, so only the first three distinct path-like tokens
    /// are ever tried, even if some of them do not exist.
    /// </summary>
    private static IEnumerable<string> ExtractExplicitWorkspacePaths(string text)
        => ExplicitWorkspacePathPattern.Matches(text)
            .Select(match => match.Groups["path"].Value)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxPreloadedSources);

    /// <summary>
    /// Quoted terms come before capitalized words, duplicates are removed ignoring case, and then
    /// four are kept. Example: "Fix the `LoginForm` in Dashboard" gives "LoginForm" and
    /// "Dashboard"; "Fix" is a stop word and "the" is lowercase.
    /// </summary>
    private static IEnumerable<string> ExtractDiscoveryTerms(string text)
        => QuotedDiscoveryTermPattern.Matches(text)
            .Select(match => match.Groups["term"].Value)
            .Concat(CapitalizedDiscoveryTermPattern.Matches(text).Select(match => match.Value))
            .Select(term => term.Trim())
            .Where(term => term.Length is >= 2 and <= 80)
            .Where(term => !DiscoveryStopWords.Contains(term))
            .Where(term => term.Any(char.IsLetterOrDigit))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxDiscoveryTerms)
            .ToArray();

    /// <summary>
    /// Parses ripgrep-style lines of the form "path:line:" or "path:line". The lazy match ends the
    /// path at the first colon followed by digits, so "src/a.cs:12:var x" gives "src/a.cs". Paths
    /// that are not existing workspace files are dropped.
    /// </summary>
    private IEnumerable<string> ExtractSearchResultPaths(string output)
        => output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Match(line, @"^(?<path>.+?):\d+(?::|$)"))
            .Where(match => match.Success)
            .Select(match => match.Groups["path"].Value)
            .Select(TryGetWorkspaceRelativeFile)
            .Where(path => path is not null)
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decides preload eligibility: the path must be non-empty after normalization, have no
    /// excluded directory segment and have a listed extension. Files with no extension fail,
    /// because GetExtension returns an empty string.
    /// </summary>
    private static bool IsAllowedPlanSourcePath(string path)
    {
        var normalized = NormalizeEvidencePath(path);
        if (normalized.Length == 0)
        {
            return false;
        }

        var underExcludedDirectory = normalized
            .Split('/')
            .Any(ExcludedPlanPathSegments.Contains);
        if (underExcludedDirectory)
        {
            return false;
        }

        return SourceFileExtensions.Contains(Path.GetExtension(normalized));
    }

    /// <summary>
    /// Each candidate is trimmed (empty text throws at once), normalized and given canonical
    /// citations before validation. On failure, the normalized draft and a message naming the
    /// problem go back to the model, and its next answer becomes the new candidate.
    /// </summary>
    private async Task<string> FinalizePlanAsync(
        CodeAgentTurn turn,
        List<ChatMessage> history,
        string candidate,
        IReadOnlySet<string> evidencePaths,
        IReadOnlyList<SourceEvidence> sourceEvidence,
        CancellationToken ct)
    {
        EmitPlanningStatus(turn, "Planning: drafting the plan...");
        for (var repair = 0; repair <= MaxPlanRepairRounds; repair++)
        {
            var plan = CanonicalizeEvidenceReferences(
                NormalizePlanMarkdown(RequirePlan(candidate)),
                sourceEvidence);
            if (TryValidatePlan(plan, evidencePaths, sourceEvidence, out var problem))
            {
                return plan;
            }

            if (repair == MaxPlanRepairRounds)
            {
                throw new InvalidOperationException(
                    $"The planner returned an incomplete design document ({problem}). Retry plan mode to generate a grounded plan.");
            }

            EmitPlanningStatus(turn, "Planning: refining the draft...");
            AddAssistantText(history, plan);
            history.Add(new ChatMessage(
                ChatRole.User,
                $"The plan draft cannot be shown yet because it is missing {problem}. Verified workspace source ranges: {FormatSourceEvidence(sourceEvidence)}. Rewrite it as the required Markdown execution plan. In What I found, cite only verified source locations as `path:line` or `path:start-end`, keep the source facts already collected, move uncertainty to Risks and recovery or Decision log, do not perform implementation work, and do not use tools."));
            // No tools are offered during repair, so the reply can only be text.
            var repaired = await _chatClient.GetResponseAsync(history, CreateOptions(turn, tools: null), ct)
                .ConfigureAwait(false);
            candidate = ResponseText(repaired);
        }

        throw new InvalidOperationException("The planner did not return a usable plan.");
    }

    /// <summary>
    /// Runs the checks in a fixed order and reports only the first failure, so the repair message
    /// names one problem at a time.
    /// </summary>
    private static bool TryValidatePlan(
        string plan,
        IReadOnlySet<string> evidencePaths,
        IReadOnlyList<SourceEvidence> sourceEvidence,
        out string problem)
    {
        // NormalizePlanMarkdown normally supplies a title, so this fails mainly when the text
        // starts with whitespace or other content before the heading.
        if (!plan.StartsWith("# ", StringComparison.Ordinal))
        {
            problem = "a top-level Markdown title";
            return false;
        }

        var missingSections = RequiredPlanSections.Where(section => !HasHeading(plan, section)).ToArray();
        if (missingSections.Length > 0)
        {
            problem = "the required section(s): " + string.Join(", ", missingSections);
            return false;
        }

        var findingReferences = ExtractBacktickedValues(SectionBody(plan, "What I found"));
        var unverifiedReference = findingReferences.FirstOrDefault(reference =>
            LooksLikeEvidencePath(reference) && !evidencePaths.Contains(NormalizeEvidencePath(reference)));
        if (unverifiedReference is not null)
        {
            problem = "an unverified workspace path in What I found (" + unverifiedReference + ")";
            return false;
        }

        // At least one reference must name a read file, and at least one of those must also carry
        // a line range inside a read range.
        var evidenceReferences = findingReferences
            .Where(reference => evidencePaths.Contains(NormalizeEvidencePath(reference)))
            .ToArray();
        if (evidenceReferences.Length == 0)
        {
            problem = "a verified workspace file reference in What I found";
            return false;
        }

        if (!evidenceReferences.Any(reference => IsVerifiedSourceLocation(reference, sourceEvidence)))
        {
            problem = "a verified source location (`path:line` or `path:start-end`) in What I found";
            return false;
        }

        // Paths here only need to look like files and need not exist, since a plan may add new
        // files.
        var filesAndChanges = SectionBody(plan, "Files and changes");
        if (!ExtractBacktickedValues(filesAndChanges).Any(LooksLikeConcreteFilePath))
        {
            problem = "a concrete file reference in Files and changes";
            return false;
        }

        if (!HasActionablePlanItem(filesAndChanges))
        {
            problem = "an ordered concrete change in Files and changes";
            return false;
        }

        if (!HasActionablePlanItem(SectionBody(plan, "Milestones")))
        {
            problem = "an ordered independently verifiable milestone";
            return false;
        }

        if (!HasActionablePlanItem(SectionBody(plan, "Verification and acceptance")))
        {
            problem = "an actionable verification and acceptance step";
            return false;
        }

        if (!HasActionablePlanItem(SectionBody(plan, "Risks and recovery")))
        {
            problem = "a concrete risk and recovery entry";
            return false;
        }

        if (!HasActionablePlanItem(SectionBody(plan, "Decision log")))
        {
            problem = "a concrete decision-log entry";
            return false;
        }

        // The hedge check comes last, so structural and citation problems are reported first.
        if (ContainsUnsupportedFindingHedge(SectionBody(plan, "What I found")))
        {
            problem = "source-backed statements in What I found rather than hedge wording";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Each line is trimmed, so CRLF endings and indentation do not hide a heading.
    /// </summary>
    private static bool HasHeading(string plan, string section)
        => plan.Split('\n').Any(line => string.Equals(
            line.Trim(),
            "## " + section,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the lines between the heading and the next "## " heading. "### " subheadings do not
    /// end the section because their third character is not a space. A missing heading gives an
    /// empty body, which fails the later checks.
    /// </summary>
    private static string SectionBody(string plan, string heading)
    {
        var lines = plan.Split('\r', '\n');
        var start = Array.FindIndex(lines, line => string.Equals(
            line.Trim(),
            "## " + heading,
            StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            return string.Empty;
        }

        var next = Array.FindIndex(lines, start + 1, line =>
            line.TrimStart().StartsWith("## ", StringComparison.Ordinal));
        return string.Join('\n', lines[(start + 1)..(next < 0 ? lines.Length : next)]);
    }

    /// <summary>
    /// Odd-numbered fields after splitting on backticks are the inside of backtick spans. Example:
    /// "see `a.cs:3` and `b`" gives "a.cs:3" and "b". Blank spans are skipped.
    /// </summary>
    private static IReadOnlyList<string> ExtractBacktickedValues(string text)
    {
        var values = new List<string>();
        var fields = text.Split('`');
        for (var index = 1; index < fields.Length; index += 2)
        {
            var value = fields[index].Trim();
            if (value.Length > 0)
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// A value counts as a path if it contains a separator or ends in a known source extension, so
    /// `Foo.Bar` and `Run()` are not treated as paths.
    /// </summary>
    private static bool LooksLikeEvidencePath(string value)
    {
        var normalized = NormalizeEvidencePath(value);
        return normalized.Contains('/')
            || normalized.Contains('\\')
            || SourceFileExtensions.Contains(Path.GetExtension(normalized));
    }

    /// <summary>
    /// Whitespace or any bracket means code or prose rather than a file, so `List&lt;T&gt;` and
    /// `Run()` are rejected; a separator or any extension is accepted, such as `README.md` or
    /// `src/app`.
    /// </summary>
    private static bool LooksLikeConcreteFilePath(string value)
    {
        var normalized = NormalizeEvidencePath(value);
        if (normalized.Length == 0 || normalized.Any(char.IsWhiteSpace)
            || normalized.IndexOfAny(new[] { '(', ')', '[', ']', '{', '}', '<', '>' }) >= 0)
        {
            return false;
        }

        return normalized.Contains('/')
            || normalized.Contains('\\')
            || Path.HasExtension(normalized)
            || normalized.StartsWith(".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires a line suffix, and the whole requested range must lie inside one read range of the
    /// same file. Example: with src/foo.cs read at 1-200, `src/Foo.cs:40-60` passes and
    /// `src/Foo.cs:190-210` fails.
    /// </summary>
    private static bool IsVerifiedSourceLocation(string value, IReadOnlyList<SourceEvidence> sourceEvidence)
    {
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || !TryParseSourceLineRange(value[(colon + 1)..], out var firstLine, out var lastLine))
        {
            return false;
        }

        var path = NormalizeEvidencePath(value[..colon]);
        return sourceEvidence.Any(evidence =>
            string.Equals(evidence.Path, path, StringComparison.OrdinalIgnoreCase)
            && firstLine >= evidence.FirstLine
            && lastLine <= evidence.LastLine);
    }

    private static bool ContainsUnsupportedFindingHedge(string findings)
        => UnsupportedFindingHedges.Any(hedge => findings.Contains(
            hedge, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts "- " bullets or numbered items like "1. " and "2) "; "* " bullets and plain
    /// paragraphs do not count.
    /// </summary>
    private static bool HasActionablePlanItem(string section)
        => section.Split('\r', '\n').Any(line =>
            line.TrimStart().StartsWith("- ", StringComparison.Ordinal)
            || Regex.IsMatch(line.TrimStart(), @"^\d+[.)]\s+"));

    /// <summary>
    /// Gives the comparison key for paths: it drops a valid line suffix, uses forward slashes,
    /// removes leading dots and slashes and trailing slashes, and lowercases. Example:
    /// "./Src\App.cs:10-12" becomes "src/app.cs".
    /// </summary>
    private static string NormalizeEvidencePath(string value)
    {
        var trimmed = value.Trim();
        var remainder = trimmed;
        var colon = trimmed.LastIndexOf(':');
        if (colon > 0 && TryParseSourceLineRange(trimmed[(colon + 1)..], out _, out _))
        {
            remainder = trimmed[..colon];
        }

        return remainder.Replace('\\', '/')
            .TrimStart('.')
            .TrimStart('/')
            .TrimEnd('/')
            .ToLowerInvariant();
    }

    /// <summary>
    /// Accepts "N" or "N-M" with N at least 1 and M at least N. Example: "12" gives 12-12, "10-20"
    /// is accepted, and "20-10", "0" and "abc" are rejected.
    /// </summary>
    private static bool TryParseSourceLineRange(string value, out int firstLine, out int lastLine)
    {
        firstLine = 0;
        lastLine = 0;
        var dash = value.IndexOf('-');
        var firstText = dash >= 0 ? value[..dash] : value;
        var lastText = dash >= 0 ? value[(dash + 1)..] : firstText;
        return int.TryParse(firstText, out firstLine)
            && int.TryParse(lastText, out lastLine)
            && firstLine > 0
            && lastLine >= firstLine;
    }

    private static bool IsSubstantiveSourceTool(string name)
        => SubstantiveSourceToolNames.Contains(name);

    /// <summary>
    /// Every successful tool result passes its output through unchanged; evidence is attached only
    /// for code_read_file results.
    /// </summary>
    private ResearchToolResult ResearchResultFromSourceRead(
        string toolName,
        JsonElement arguments,
        string output)
    {
        var sourceEvidence = ExtractWorkspaceEvidence(toolName, arguments, output);
        var evidencePaths = sourceEvidence
            .Select(static evidence => evidence.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ResearchToolResult(output, Succeeded: true, evidencePaths, sourceEvidence);
    }

    /// <summary>
    /// Evidence needs three things: a "path" argument, a path that resolves to an existing
    /// workspace file, and numbered lines in the output. The normalized path is the match key and
    /// the relative path, in its original case, is used for display.
    /// </summary>
    private IReadOnlyList<SourceEvidence> ExtractWorkspaceEvidence(
        string toolName,
        JsonElement arguments,
        string output)
    {
        if (!IsSubstantiveSourceTool(toolName))
        {
            return Array.Empty<SourceEvidence>();
        }

        var path = Tools.JsonSchemas.GetString(arguments, "path");
        if (path is null || TryGetWorkspaceRelativeFile(path) is not { } relativePath
            || ReadLineRange(output) is not { } lineRange)
        {
            return Array.Empty<SourceEvidence>();
        }

        return [new SourceEvidence(
            NormalizeEvidencePath(relativePath),
            lineRange.FirstLine,
            lineRange.LastLine,
            DisplayPath: relativePath)];
    }

    /// <summary>
    /// Resolves through the workspace guard and returns a '/'-separated path relative to the
    /// working directory, or null when the file does not exist or the guard throws one of the
    /// listed exception types.
    /// </summary>
    private string? TryGetWorkspaceRelativeFile(string candidate)
    {
        try
        {
            var resolved = WorkingDirectoryGuard.Resolve(_options.WorkingDirectory, candidate);
            if (!File.Exists(resolved))
            {
                return null;
            }

            // Form, do not invent, citations from the guarded workspace path.
            return Path.GetRelativePath(_options.WorkingDirectory, resolved)
                .Replace('\\', '/');
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans lines of the form "N&lt;tab&gt;text" and returns the lowest and highest N. Example:
    /// lines numbered 10, 11 and 12 give 10-12. Gaps are not detected, and output with no numbered
    /// lines gives null, which means no evidence.
    /// </summary>
    private static SourceLineRange? ReadLineRange(string output)
    {
        var first = int.MaxValue;
        var last = 0;
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var tab = line.IndexOf('\t');
            if (tab <= 0 || !int.TryParse(line[..tab].Trim(), out var lineNumber) || lineNumber < 1)
            {
                continue;
            }

            first = Math.Min(first, lineNumber);
            last = Math.Max(last, lineNumber);
        }

        return first == int.MaxValue ? null : new SourceLineRange(first, last);
    }

    /// <summary>
    /// Lists at most twelve ranges as backticked citations for prompts; an empty list becomes
    /// "(none)".
    /// </summary>
    private static string FormatSourceEvidence(IReadOnlyList<SourceEvidence> sourceEvidence)
    {
        var parts = sourceEvidence.Take(12)
            .Select(evidence => $"`{evidence.CitationPath}:{evidence.FirstLine}-{evidence.LastLine}`")
            .ToArray();
        return parts.Length == 0 ? "(none)" : string.Join(", ", parts);
    }

    /// <summary>
    /// Blank text is skipped so no empty assistant message enters history.
    /// </summary>
    private static void AddAssistantText(ICollection<ChatMessage> history, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            history.Add(new ChatMessage(ChatRole.Assistant, text));
        }
    }

    private sealed record ResearchToolResult(
        string Output,
        bool Succeeded,
        IReadOnlySet<string> EvidencePaths,
        IReadOnlyList<SourceEvidence> SourceEvidence);

    /// <summary>
    /// Path is the normalized lowercase key used for matching; DisplayPath keeps the
    /// workspace-relative casing, and citations prefer it.
    /// </summary>
    internal sealed record SourceEvidence(
        string Path,
        int FirstLine,
        int LastLine,
        string? DisplayPath = null)
    {
        public string CitationPath => DisplayPath ?? Path;
    }

    private readonly record struct SourceLineRange(int FirstLine, int LastLine);

    /// <summary>
    /// A mutable accumulator shared by the preload helpers; its ToolCallsUsed becomes the starting
    /// count of the main loop.
    /// </summary>
    private sealed class PreloadedResearch
    {
        public int ToolCallsUsed { get; set; }
        public HashSet<string> EvidencePaths { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<SourceEvidence> SourceEvidence { get; } = new();
    }

    /// <summary>
    /// Uses the turn's model when it is set, and the configured model otherwise. The tool-choice
    /// flag is set only when tools are both present and required. Reasoning effort comes from the
    /// turn first and then from the options, and the properties dictionary is attached only when it
    /// holds at least one entry.
    /// </summary>
    private ChatOptions CreateOptions(
        CodeAgentTurn turn,
        IReadOnlyList<ToolDefinition>? tools,
        bool requireToolCall = false)
    {
        var options = new ChatOptions
        {
            ModelId = string.IsNullOrWhiteSpace(turn.Model) ? _options.Model : turn.Model.Trim(),
            MaxOutputTokens = 4096,
        };

        if (tools is { Count: > 0 })
        {
            options.Tools = tools.Select(CreateTool).Cast<AITool>().ToList();
        }

        var properties = new AdditionalPropertiesDictionary();
        if (requireToolCall && options.Tools is { Count: > 0 })
        {
            properties["dramenex.tool_choice.require"] = true;
        }

        var thinking = ReasoningEffortNormalizer.Normalize(turn.Thinking)
            ?? ReasoningEffortNormalizer.Normalize(_options.ReasoningEffort);
        if (thinking is not null)
        {
            properties["reasoning_effort"] = thinking;
        }

        if (properties.Count > 0)
        {
            options.AdditionalProperties = properties;
        }

        return options;
    }

    /// <summary>
    /// Creates a declaration without an implementation, so the chat client can only describe tools
    /// to the model; the calls themselves are run by ExecuteReadOnlyToolAsync.
    /// </summary>
    private static AIFunctionDeclaration CreateTool(ToolDefinition tool)
        => AIFunctionFactory.CreateDeclaration(tool.Name, tool.Description, tool.ParametersSchema.Clone());

    /// <summary>
    /// Null arguments become an empty JSON object; the root is cloned so it stays valid after the
    /// document is disposed.
    /// </summary>
    private static JsonElement ParseArguments(IDictionary<string, object?>? arguments)
    {
        var json = arguments is null
            ? "{}"
            : JsonSerializer.Serialize(arguments);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Joins all text parts of all response messages with no separator.
    /// </summary>
    private static string ResponseText(ChatResponse response)
        => string.Join(string.Empty, response.Messages.SelectMany(message => message.Contents)
            .OfType<TextContent>()
            .Select(content => content.Text));

    private static List<FunctionCallContent> ResponseToolCalls(ChatResponse response)
        => response.Messages.SelectMany(message => message.Contents)
            .OfType<FunctionCallContent>()
            .ToList();

    /// <summary>
    /// Keeps text and function calls from the response and drops other content types; if nothing
    /// remains, the extracted calls alone make up the message.
    /// </summary>
    private static ChatMessage AssistantToolCallMessage(
        ChatResponse response,
        IReadOnlyList<FunctionCallContent> calls)
    {
        var contents = response.Messages.SelectMany(message => message.Contents)
            .Where(item => item is TextContent or FunctionCallContent)
            .ToList();
        if (contents.Count == 0)
        {
            contents.AddRange(calls);
        }

        return new ChatMessage(ChatRole.Assistant, contents);
    }

    /// <summary>
    /// Trims the text and throws when the model gave none; this failure is not repaired.
    /// </summary>
    private static string RequirePlan(string? text)
    {
        var trimmed = text?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        throw new InvalidOperationException("The model did not return a plan. Try the request again.");
    }

    internal static string NormalizePlanMarkdown(string text)
    {
        var lines = StripOuterMarkdownFence(text)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .ToList();
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        var firstContent = lines.FindIndex(line => !string.IsNullOrWhiteSpace(line));
        if (firstContent >= 0 && !lines[firstContent].TrimStart().StartsWith("# ", StringComparison.Ordinal))
        {
            var title = StripHeadingMarkers(lines[firstContent]);
            if (title.Length > 0 && !RequiredPlanSections.Any(section =>
                    string.Equals(title, section, StringComparison.OrdinalIgnoreCase)))
            {
                lines[firstContent] = "# " + title;
            }
            else
            {
                lines.Insert(firstContent, "# Implementation plan");
            }
        }

        // With fewer than three matching lines, the text is taken not to follow the template, and
        // its lines are left as they are.
        var sectionMatches = lines.Count(line =>
            RequiredPlanSections.Any(section => IsPlainSectionHeading(line, section)));
        if (sectionMatches < 3)
        {
            return string.Join('\n', lines).Trim();
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var canonical = RequiredPlanSections.FirstOrDefault(candidate =>
                IsPlainSectionHeading(lines[index], candidate));
            if (canonical is not null)
            {
                lines[index] = "## " + canonical;
            }
        }

        return string.Join('\n', lines).Trim();
    }

    /// <summary>
    /// Rewrites only the text inside backtick spans and puts the backticks back, so prose outside
    /// them is untouched. Example: `foo.cs:12`, with src/Foo.cs read at 1-80, becomes
    /// `src/Foo.cs:12`.
    /// </summary>
    internal static string CanonicalizeEvidenceReferences(
        string plan,
        IReadOnlyList<SourceEvidence> sourceEvidence)
    {
        if (sourceEvidence.Count == 0 || !plan.Contains('`', StringComparison.Ordinal))
        {
            return plan;
        }

        var fields = plan.Split('`');
        var output = new StringBuilder(plan.Length);
        for (var index = 0; index < fields.Length; index++)
        {
            output.Append(index % 2 == 1
                ? CanonicalizeEvidenceReference(fields[index], sourceEvidence)
                : fields[index]);
            if (index < fields.Length - 1)
            {
                output.Append('`');
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Tries an exact match on the normalized path first, then a match on the file name alone.
    /// Unmatched references are returned unchanged, so validation still judges them.
    /// </summary>
    private static string CanonicalizeEvidenceReference(
        string reference,
        IReadOnlyList<SourceEvidence> sourceEvidence)
    {
        var value = reference.Trim();
        if (value.Length == 0)
        {
            return reference;
        }

        var colon = value.LastIndexOf(':');
        var path = value;
        var suffix = string.Empty;
        int? requestedFirstLine = null;
        int? requestedLastLine = null;
        // The suffix keeps its colon, so it can be appended directly to the canonical path.
        if (colon > 0 && TryParseSourceLineRange(value[(colon + 1)..], out var firstLine, out var lastLine))
        {
            path = value[..colon];
            suffix = value[colon..];
            requestedFirstLine = firstLine;
            requestedLastLine = lastLine;
        }

        var normalized = NormalizeEvidencePath(path);
        var exact = sourceEvidence.FirstOrDefault(evidence =>
            string.Equals(evidence.Path, normalized, StringComparison.OrdinalIgnoreCase));
        // Without a suffix, the first line of the read range is appended so the reference becomes
        // a location. Example: `src/foo.cs` read at 1-80 becomes `src/Foo.cs:1`.
        if (exact is not null)
        {
            return suffix.Length == 0
                ? $"{exact.CitationPath}:{exact.FirstLine}"
                : exact.CitationPath + suffix;
        }

        // A reference that has a directory but no exact match is not rewritten by file name.
        if (normalized.Contains('/'))
        {
            return reference;
        }

        var basenameMatches = sourceEvidence
            .Where(candidate => string.Equals(FileName(candidate.CitationPath), normalized, StringComparison.OrdinalIgnoreCase))
            .GroupBy(candidate => candidate.CitationPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With a requested range, only files whose read range covers it are kept, so
        // `Program.cs:500` does not map to a file read only at 1-80.
        if (requestedFirstLine is not null)
        {
            basenameMatches = basenameMatches
                .Where(group => group.Any(candidate =>
                    requestedFirstLine >= candidate.FirstLine
                    && requestedLastLine <= candidate.LastLine))
                .ToArray();
        }

        var canonical = basenameMatches
            .Select(group =>
            {
                var evidence = group.First();
                // A basename-only reference has no line number to preserve,
                // so use the first range.
                return requestedFirstLine is null
                    ? $"{evidence.CitationPath}:{evidence.FirstLine}"
                    : evidence.CitationPath + suffix;
            })
            .ToArray();

        // Several matches are joined with "` and `" so that, inside the surrounding backticks,
        // each becomes its own span. Example: `Program.cs:5` gives `a/Program.cs:5` and
        // `b/Program.cs:5`.
        return canonical.Length == 0 ? reference : string.Join("` and `", canonical);
    }

    private static string FileName(string path)
    {
        var normalized = path.Replace('\\', '/').TrimEnd('/');
        var slash = normalized.LastIndexOf('/');
        return slash < 0 ? normalized : normalized[(slash + 1)..];
    }

    /// <summary>
    /// Text that starts with ``` loses its opening fence line and everything from the last ``` on.
    /// If there is no later fence, only the opening line is dropped; text that is a single line is
    /// returned as it is.
    /// </summary>
    private static string StripOuterMarkdownFence(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }

        var firstLineEnd = trimmed.IndexOf('\n');
        if (firstLineEnd < 0)
        {
            return trimmed;
        }

        var closingFence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
        if (closingFence <= firstLineEnd)
        {
            return trimmed[(firstLineEnd + 1)..];
        }

        return trimmed[(firstLineEnd + 1)..closingFence].Trim();
    }

    private static bool IsPlainSectionHeading(string line, string section)
        => string.Equals(StripHeadingMarkers(line), section, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes surrounding #, * and trailing colons. Example: "## **Milestones:**" becomes
    /// "Milestones".
    /// </summary>
    private static string StripHeadingMarkers(string line)
        => line.Trim().TrimStart('#').Trim().Trim('*').Trim().TrimEnd(':').Trim();
}
