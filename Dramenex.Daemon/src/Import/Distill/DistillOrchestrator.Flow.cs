/*
 * Runs import distillation jobs in the background and then writes the facts a user confirms to the
 * server's project memory. StartRunAsync registers a RunState under a fresh run id in a shared
 * concurrent map and starts ExecuteAsync without awaiting it. That task re-parses each source with
 * a matching parser, sends the parsed sessions to the extractor and stores the resulting draft on
 * the RunState. Callers poll GetStatus, and CommitAsync works only once the run has both a draft
 * and the finished flag. When a journal is supplied, every stage also updates a background task
 * whose id is "task_distill_" plus the run id.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Import.Distill;

public sealed partial class DistillOrchestrator
{
    /// <summary>
    /// Copied into a list once, so each run searches the same parser set in the same order.
    /// </summary>
    private readonly IReadOnlyList<IImportSourceParser> _parsers;
    private readonly IDistillExtractor _extractor;
    private readonly ServerAuthTokenSource _credentials;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILogger<DistillOrchestrator> _logger;
    /// <summary>
    /// Optional. When it is null, no journal calls are made anywhere in this class.
    /// </summary>
    private readonly BackgroundTasks.DaemonBackgroundTaskJournal? _backgroundTasks;
    /// <summary>
    /// Entries leave the map only through PruneCompletedRuns or when StartRunAsync fails. A run
    /// that never finishes has no FinishedAt and is never pruned.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunState> _runs = new(StringComparer.Ordinal);

    public DistillOrchestrator(
        IEnumerable<IImportSourceParser> parsers,
        IDistillExtractor extractor,
        ServerAuthTokenSource credentials,
        IHttpClientFactory httpFactory,
        IOptions<DramenexOptions> options,
        ILogger<DistillOrchestrator> logger,
        BackgroundTasks.DaemonBackgroundTaskJournal? backgroundTasks = null)
    {
        _parsers = parsers.ToList();
        _extractor = extractor;
        _credentials = credentials;
        _httpFactory = httpFactory;
        _options = options;
        _logger = logger;
        _backgroundTasks = backgroundTasks;
    }

    /// <summary>Queue distillation for the given sources; returns a run id immediately.</summary>
    public async Task<string> StartRunAsync(DistillRunRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty source list is rejected before any run state is created.
        if (request.Sources.Count == 0)
        {
            throw new ArgumentException("At least one source is required.", nameof(request));
        }

        PruneCompletedRuns();
        // The "N" format gives 32 hex digits with no hyphens. The same string is used inside the
        // journal task id.
        var runId = Guid.NewGuid().ToString("N");
        var state = new RunState(request);
        // The state is registered before the journal call and before the worker starts, so
        // GetStatus can find the id as soon as it is returned.
        _runs[runId] = state;
        try
        {
            if (_backgroundTasks is not null)
            {
                await _backgroundTasks.StartAsync(
                    "distillation.review",
                    runId,
                    "Distill imported sessions",
                    summary: $"Analyzing {request.Sources.Count} sessions.",
                    projectId: request.ProjectId,
                    workspaceId: request.WorkspaceId,
                    id: "task_distill_" + runId).ConfigureAwait(false);
            }
        }
        catch
        {
            // If the journal start throws, the run is removed. Otherwise it would stay unfinished
            // and could never be pruned.
            _runs.TryRemove(runId, out _);
            throw;
        }

        // The task is not awaited, so the caller gets the id before any parsing begins.
        _ = Task.Run(() => ExecuteAsync(runId, request, state));
        return runId;
    }

    public DistillRunStatus? GetStatus(string distillRunId)
    {
        PruneCompletedRuns();
        return _runs.TryGetValue(distillRunId, out var state) ? state.Snapshot(distillRunId) : null;
    }

    /// <summary>
    /// Works in two passes. The first drops finished runs older than the retention window. The
    /// second keeps only the newest MaxRetainedCompletedRuns finished runs. For example, 40 runs
    /// finished within the last day leave 32, and the 8 oldest are removed. Unfinished runs are
    /// never touched.
    /// </summary>
    private void PruneCompletedRuns()
    {
        var cutoff = DateTimeOffset.UtcNow - CompletedRunRetention;
        foreach (var pair in _runs)
        {
            var finishedAt = pair.Value.FinishedAt;
            if (finishedAt is { } value && value < cutoff)
            {
                _runs.TryRemove(pair.Key, out _);
            }
        }

        var retained = _runs
            .Where(pair => pair.Value.FinishedAt is not null)
            .OrderByDescending(pair => pair.Value.FinishedAt)
            .Skip(MaxRetainedCompletedRuns)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var id in retained)
        {
            _runs.TryRemove(id, out _);
        }
    }

    /// <summary>Write user-confirmed facts into the existing project memory store as fact lines.</summary>
    public async Task<DistillCommitResult> CommitAsync(
        DistillCommitRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        PruneCompletedRuns();
        // A blank, unknown or pruned id counts as not found. So does a run without a draft, which
        // covers runs still parsing and runs that failed. The draft is set before MarkFinished, so
        // a short window reports not finished instead.
        if (string.IsNullOrWhiteSpace(request.DistillRunId)
            || !_runs.TryGetValue(request.DistillRunId, out var state)
            || state.Draft is null)
        {
            return new DistillCommitResult(
                false,
                0,
                0,
                ["distill_run_not_found"],
                []);
        }

        if (!state.Finished)
        {
            return new DistillCommitResult(
                false,
                0,
                0,
                ["distill_run_not_finished"],
                []);
        }

        // Draft fact ids must be unique, because ToDictionary throws on a duplicate key.
        var draftById = state.Draft.Facts.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var toWrite = new List<DistillFactDraft>();
        var skipped = 0;

        foreach (var commit in request.Facts)
        {
            // Only Accepted and Edited facts are written. Any other status, and any id missing
            // from the draft, adds to skipped.
            if (commit.Status is not (DistillFactStatus.Accepted or DistillFactStatus.Edited))
            {
                skipped++;
                continue;
            }

            if (!draftById.TryGetValue(commit.Id, out var draft))
            {
                skipped++;
                continue;
            }

            // Non-blank commit text replaces the draft text. The result is scrubbed and trimmed,
            // and it is skipped if it ends up empty or still looks secret.
            var text = MemorySecretFilter.Scrub(
                !string.IsNullOrWhiteSpace(commit.Text) ? commit.Text.Trim() : draft.Text).Trim();
            if (string.IsNullOrWhiteSpace(text) || MemorySecretFilter.LooksSecret(text))
            {
                skipped++;
                continue;
            }

            var kind = draft.Kind;
            // The draft id is kept only when the final text equals the draft text exactly. Any
            // change, even one the scrub made, gives an id derived from kind and text.
            var factId = string.Equals(text, draft.Text, StringComparison.Ordinal)
                ? draft.Id
                : DistillFactId.For(kind, text);
            toWrite.Add(draft with
            {
                Id = factId,
                Text = text,
                Status = commit.Status
            });
        }

        if (toWrite.Count == 0)
        {
            // When nothing is left to write, the result is Ok. This happens without credentials,
            // without contacting the server and without a journal update.
            return new DistillCommitResult(true, 0, skipped, [], []);
        }

        var credentials = await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false);
        if (credentials is null || string.IsNullOrWhiteSpace(credentials.Token))
        {
            return new DistillCommitResult(
                false,
                0,
                skipped,
                ["No account credentials available on this machine."],
                []);
        }

        // The trailing slash is trimmed, so joining it with "/v1/memory/fact" yields a single
        // slash.
        var serverUrl = _options.Value.EffectiveServerUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return new DistillCommitResult(
                false,
                0,
                skipped,
                ["Dramenex server URL is not configured."],
                []);
        }

        // A non-blank workspace id in the commit request overrides the one recorded in the draft.
        var workspaceId = !string.IsNullOrWhiteSpace(request.WorkspaceId)
            ? request.WorkspaceId.Trim()
            : state.Draft.WorkspaceId;
        var http = _httpFactory.CreateClient("ProjectMemoryStore");
        var errors = new List<string>();
        var writtenIds = new List<string>();

        var written = 0;
        // Facts are written one at a time. A failed write is recorded and the loop moves on.
        // Cancellation escapes mid-loop, leaving earlier writes in place and skipping the journal
        // update.
        foreach (var fact in toWrite)
        {
            ct.ThrowIfCancellationRequested();
            var memoryText = FormatStoredFact(fact);
            try
            {
                if (await WriteFactAsync(http, serverUrl, credentials.Token, fact.Id, memoryText, workspaceId, ct)
                        .ConfigureAwait(false))
                {
                    written++;
                    writtenIds.Add(fact.Id);
                    continue;
                }
                // Reached when the server answers with a non-success status. Thrown exceptions are
                // recorded with their message instead.
                errors.Add($"Failed to write fact {fact.Id}.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Distill commit failed for fact {FactId}.", fact.Id);
                errors.Add($"{fact.Id}: {ex.Message}");
            }
        }

        // Ok requires every attempted write to succeed. Skipped facts do not affect it.
        var result = new DistillCommitResult(errors.Count == 0, written, skipped, errors, writtenIds);
        if (_backgroundTasks is not null)
        {
            await _backgroundTasks.UpdateAsync(
                "task_distill_" + request.DistillRunId,
                result.Ok ? "succeeded" : "failed",
                result.Ok ? "Distilled facts committed." : "Distilled fact commit failed.",
                errorCode: result.Ok ? null : "distill_commit_failed").ConfigureAwait(false);
        }
        return result;
    }

    private async Task ExecuteAsync(string runId, DistillRunRequest request, RunState state)
    {
        // The caps are fixed for every run and are passed to both the parsers (through ImportCaps)
        // and the extractor.
        var caps = new DistillCaps(
            MaxSessions: 40,
            MaxMessagesPerSession: 40,
            MaxTextCharsPerMessage: 400,
            MaxTotalInputChars: 48_000);

        try
        {
            // The first MaxSessions sources are taken in request order. For example, 55 sources
            // yield 40 parses and the note "Capped distill to 40 of 55 sources."
            var selected = request.Sources.Take(caps.MaxSessions).ToList();
            if (request.Sources.Count > caps.MaxSessions)
            {
                state.AddNote($"Capped distill to {caps.MaxSessions} of {request.Sources.Count} sources.");
            }

            // Replaces the total set in the RunState constructor, which counted every source, so
            // progress is measured against the capped count.
            state.SetTotal(selected.Count);

            var sessions = new List<NormalizedSession>();
            foreach (var source in selected)
            {
                state.StartSource(source);
                if (_backgroundTasks is not null)
                {
                    var snapshot = state.Snapshot(runId);
                    await _backgroundTasks.UpdateAsync(
                        "task_distill_" + runId,
                        "running",
                        $"Analyzing {source.Tool} session {source.SourceId}.",
                        snapshot.Done,
                        Math.Max(1, snapshot.Total),
                        "sessions").ConfigureAwait(false);
                }
                // Per-source failures become notes and the loop goes on. The finally block runs
                // even on the continue paths, so Done advances for skipped sources too.
                try
                {
                    var parser = _parsers.FirstOrDefault(p => p.Tool == source.Tool);
                    if (parser is null)
                    {
                        state.AddNote($"No parser for {source.Tool}; skipped {source.SourceId}.");
                        continue;
                    }

                    if (!parser.IsAvailable())
                    {
                        state.AddNote($"{source.Tool} store unavailable; skipped {source.SourceId}.");
                        continue;
                    }

                    // CancellationToken.None is passed, so a run cannot be cancelled once started.
                    var session = await parser.ParseAsync(source.SourceId, caps.ImportCaps, CancellationToken.None).ConfigureAwait(false);
                    sessions.Add(session);
                }
                catch (ImportSourceTooLargeException ex)
                {
                    state.AddNote($"Over-cap source skipped ({source.Tool}/{source.SourceId}): {ex.Message}");
                }
                catch (OperationCanceledException)
                {
                    // Rethrown here so the outer catch records it as a run error instead of a
                    // per-source note.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Distill parse failed for {Tool}/{SourceId}.", source.Tool, source.SourceId);
                    state.AddNote($"Parse failed for {source.Tool}/{source.SourceId}: {ex.Message}");
                }
                finally
                {
                    state.MarkSourceDone();
                    if (_backgroundTasks is not null)
                    {
                        var snapshot = state.Snapshot(runId);
                        await _backgroundTasks.UpdateAsync(
                            "task_distill_" + runId,
                            "running",
                            $"Analyzed {snapshot.Done} of {snapshot.Total} sessions.",
                            snapshot.Done,
                            Math.Max(1, snapshot.Total),
                            "sessions").ConfigureAwait(false);
                    }
                }
            }

            IReadOnlyList<DistillFactDraft> facts = Array.Empty<DistillFactDraft>();
            // The extractor runs only if at least one session was parsed. Otherwise the draft
            // still exists, with no facts.
            if (sessions.Count > 0)
            {
                facts = await _extractor.ExtractAsync(sessions, caps, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                state.AddNote("No sessions could be re-parsed for distill.");
            }

            // Pack sections are always empty in drafts built here.
            var packSections = Array.Empty<DistillPackSectionDraft>();
            var notes = state.NotesSnapshot();
            var draft = new DistillDraft(runId, request.ProjectId, request.WorkspaceId, facts, packSections, notes);
            state.SetDraft(draft);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Distill run {RunId} failed.", runId);
            state.AddError(ex.Message);
        }
        finally
        {
            // Marked finished before the final journal update, so its snapshot shows the finished
            // state. Setting FinishedAt also makes the run eligible for pruning.
            state.MarkFinished();
            if (_backgroundTasks is not null)
            {
                var snapshot = state.Snapshot(runId);
                // The run is reported as failed if any error was recorded or no draft was
                // produced. Otherwise it waits for the user to review.
                var failed = snapshot.Errors.Count > 0 || snapshot.Draft is null;
                await _backgroundTasks.UpdateAsync(
                    "task_distill_" + runId,
                    failed ? "failed" : "waiting_for_user",
                    failed ? "Distillation failed." : "Review distilled facts.",
                    snapshot.Done,
                    Math.Max(1, snapshot.Total),
                    "sessions",
                    errorCode: failed ? "distill_failed" : null).ConfigureAwait(false);
            }
            PruneCompletedRuns();
        }
    }

    /// <summary>
    /// The kind's enum name is lowercased and wrapped in a prefix tag placed before the fact text.
    /// </summary>
    internal static string FormatStoredFact(DistillFactDraft fact)
    {
        var kind = fact.Kind.ToString().ToLowerInvariant();
        return $"[import-fact:{kind}] {fact.Text}";
    }

    /// <summary>
    /// Returns false only for a non-success status. Transport exceptions propagate to the catch in
    /// CommitAsync.
    /// </summary>
    private static async Task<bool> WriteFactAsync(
        HttpClient http,
        string serverUrl,
        string bearerToken,
        string id,
        string text,
        string? workspaceId,
        CancellationToken ct)
    {
        // The JSON body always sends kind as "import-fact". workspaceId may be null.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/v1/memory/fact")
        {
            Content = JsonContent.Create(new
            {
                id,
                kind = "import-fact",
                text,
                workspaceId
            })
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        using var response = await http.SendAsync(req, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }
}
