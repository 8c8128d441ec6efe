/*
 * Runs a guided project-mapping process as a set of request actions that read and write revisioned
 * records through the project intelligence store. ExecuteAsync checks permissions and sends each
 * action to its handler. Discover must run first: it creates the mapping_run record, keyed by the
 * workflow run id, which holds the pinned source revisions, the budget and a JSON discovery
 * cursor. Every later handler loads that run through RequireRun and checks it against the same
 * workflow, account and project. Answers and review findings feed a baseline draft, which
 * accept_baseline activates and publishes, and complete closes the run as completed or partial.
 * Writes carry expected revision numbers, and WriteOnce leaves existing records untouched, so a
 * repeated action does not overwrite what an earlier attempt stored.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Dramenex.CodeAgent;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Carries no mutable state of its own: all progress lives in store records, so any instance can
/// continue a run another instance started. The control event publisher is optional, and when it is
/// absent writes raise no invalidation.
/// </summary>
internal sealed class ProjectIntelligenceProcessService(IDbContextFactory<CellDbContext> contextFactory, ProjectIntelligenceStore store, WorkflowRuntimeOptions runtimeOptions, ProjectIntelligencePublicationService publications, ControlEventPublisher? controlEvents = null)
{
    /// <summary>
    /// Web defaults write and read camelCase property names, which is why the code reads stored
    /// payloads with names such as "runId", "sourceId" and "lifecycle".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    internal static readonly System.Text.Json.JsonElement ActionSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        properties = new { action = new { type = "string", @enum = new[] { "discover", "source_page", "read_source", "answer", "draft", "accept_baseline", "review_findings", "adopt_features", "complete" } }, sessionId = new { type = "string" }, answerNodeId = new { type = "string" }, path = new { type = "string" }, stage = new { type = "string" }, data = new { type = "object" }, offset = new { type = "integer", minimum = 0, maximum = 512 } },
        required = new[] { "action" },
        additionalProperties = false
    }, (JsonSerializerOptions?)null);
    /// <summary>
    /// Narrower schema that allows only the two read-only actions, with the path capped at 512
    /// characters and the same offset range as ActionSchema.
    /// </summary>
    internal static readonly System.Text.Json.JsonElement ReadSchema = JsonSerializer.SerializeToElement(new
    {
        type = "object",
        properties = new { action = new { type = "string", @enum = new[] { "source_page", "read_source" } }, path = new { type = "string", maxLength = 512 }, offset = new { type = "integer", minimum = 0, maximum = 512 } },
        required = new[] { "action" },
        additionalProperties = false
    }, (JsonSerializerOptions?)null);
    /// <summary>
    /// Both authorization demands run before any record is read, so a caller without
    /// projects.manage or access to this project gets nothing back, not even an error about the
    /// run. The handler result is serialized with the Web options, so anonymous objects and records
    /// come back in camelCase.
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string nodeId, JsonElement request, CancellationToken cancellationToken)
    {
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // Text returns "" when "action" is absent or not a string, so such a request falls through
        // to the unsupported-action exception.
        object value = Text(request, "action") switch
        {
            "discover" => await DiscoverAsync(actor, projectId, workflow, Text(request, "sessionId"), cancellationToken),
            "read_source" => await ReadSourceAsync(actor, projectId, workflow, Text(request, "path"), cancellationToken),
            "source_page" => await SourcePage(actor, projectId, await RequireRun(actor, projectId, workflow, cancellationToken), request.TryGetProperty("offset", out var offset) ? offset.GetInt32() : 0, cancellationToken),
            "answer" => await AnswerAsync(actor, projectId, workflow, Text(request, "answerNodeId"), Text(request, "stage"), cancellationToken),
            "draft" => await DraftAsync(actor, projectId, workflow, request.GetProperty("data"), cancellationToken),
            "accept_baseline" => await AcceptBaselineAsync(actor, projectId, workflow, Text(request, "answerNodeId"), cancellationToken),
            "review_findings" => await ReviewFindingsAsync(actor, projectId, workflow, request.GetProperty("data"), cancellationToken),
            "adopt_features" => await AdoptFeaturesAsync(actor, projectId, workflow, Text(request, "answerNodeId"), cancellationToken),
            "complete" => await CompleteAsync(actor, projectId, workflow, cancellationToken),
            _ => throw new InvalidOperationException("unsupported_project_intelligence_action")
        };
        return JsonSerializer.SerializeToElement(value, JsonOptions);
    }

    /// <summary>
    /// Stored as JSON in the run's Cursor field. Paths is the inventory captured on the first call,
    /// NextBatch is the index of the first 32-path batch not yet charged to the run's budget,
    /// Complete and Gaps come from the inventory, and SessionId ties every later read to the
    /// session that discovery started with.
    /// </summary>
    private sealed record DiscoveryCursor(string[] Paths, int NextBatch, bool Complete, string[] Gaps, string SessionId);

    /// <summary>
    /// Can be called more than once for the same run. Each call analyzes every batch again, but
    /// only batches at or after the cursor's NextBatch add to the budget and create a new run
    /// revision. Coverage records are write-once, so a repeated call keeps the coverage stored the
    /// first time.
    /// </summary>
    private async Task<object> DiscoverAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string sessionId, CancellationToken ct)
    {
        var run = await Read<ProjectIntelligenceMappingRunRevision>(actor, projectId, "mapping_run", workflow.RunId, ct);
        // A run with this id that was created for a different workflow reference is rejected
        // before anything else happens.
        if (run is not null && run.Workflow != workflow) throw new InvalidOperationException("mapping_run_scope_mismatch");
        if (run is null)
        {
            await using var db = await contextFactory.CreateDbContextAsync(ct);
            // The session must belong to this account, project and workspace and must be active
            // and not archived. This check runs only when no run exists yet; after that, the
            // cursor's SessionId check below takes its place.
            var ownsSession = await db.Sessions.AsNoTracking().AnyAsync(session => session.AccountId == actor.AccountId && session.ProjectId == projectId && session.WorkspaceId == workflow.WorkspaceId && session.Id == sessionId && session.Active && !session.Archived, ct);
            if (!ownsSession) throw new InvalidOperationException("discovery_session_scope_mismatch");
        }
        var captureScope = new ProjectIntelligenceSourceCaptureService(contextFactory, store, runtimeOptions, workflow.WorkspaceId);
        // The cursor is stored as a serialized string inside the run, so a resumed call continues
        // from the saved path list and does not take a new inventory.
        var cursor = run?.Cursor is null ? null : JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor, JsonOptions)!;
        if (cursor is null)
        {
            var inventory = await captureScope.InventoryAsync(actor, projectId, sessionId, 256, ct);
            if (inventory.Inventory is null) throw new InvalidOperationException(inventory.Code);
            // An inventory with no readable paths stops discovery before any run is written.
            if (inventory.Inventory.Paths.Count == 0) throw new InvalidOperationException("no_readable_project_sources");
            cursor = new DiscoveryCursor(inventory.Inventory.Paths.ToArray(), 0, inventory.Inventory.Complete, inventory.Inventory.Gaps.ToArray(), sessionId);
        }
        // Always true for a cursor created just above. On a resumed run, a call with a different
        // session id fails here, so one run never mixes sources from two sessions.
        if (cursor.SessionId != sessionId) throw new InvalidOperationException("discovery_session_changed");
        // Splits the saved paths into groups of 32: for example 70 paths give batches of 32, 32
        // and 6, at indexes 0, 1 and 2.
        var batches = cursor.Paths.Chunk(32).ToArray();
        for (var index = 0; index < batches.Length; index++)
        {
            var batch = batches[index];
            // A fresh analysis service is created for each batch. The key passed with the batch is
            // built from the run id and the batch index, so a repeated call sends the same key for
            // the same batch.
            var analysis = new ProjectIntelligenceSourceAnalysisService(contextFactory, store, runtimeOptions, workflow.WorkspaceId);
            var result = await analysis.AnalyzeAsync(actor, projectId, new(sessionId, batch, Key(workflow.RunId, "capture", index.ToString())), ct);
            if (!result.Ok || result.Capture?.Scope is null) throw new InvalidOperationException(result.Code);
            var scope = result.Capture.Scope;
            // The first batch of a fresh run sets the run's scope. Every later batch, and every
            // batch on a resumed run, must report the same scope or discovery stops.
            if (run is not null && run.Scope != scope) throw new InvalidOperationException("discovery_scope_changed");
            // Only captured files that have both a source id and a revision become pinned
            // references; other files can still produce partial coverage below.
            var references = (result.Capture.Files ?? []).Where(file => file.SourceId is not null && file.SourceRevision is not null).Select(file => new ProjectIntelligenceSourceRevisionReference(file.SourceId!, file.SourceRevision!.Value)).ToArray();
            // Checked only while no run exists, which in practice means the first batch of a fresh
            // discovery: a project whose first batch pins nothing never gets a run record.
            if (run is null && references.Length == 0) throw new InvalidOperationException("no_readable_project_sources");
            var observedAt = DateTimeOffset.UtcNow;
            if (index >= cursor.NextBatch)
            {
                // Budget counting applies only to batches not yet charged. The with-expression
                // adds this batch's file count to FilesRead and the analysis's byte count to
                // BytesRead. For example, a FilesRead of 32 becomes 64 after a second batch of 32,
                // and Validate decides whether the new totals are still allowed.
                var budget = run?.Budget ?? new(256, 8 * 1024 * 1024, 24, 128000, 0, 0);
                var next = budget with { FilesRead = budget.FilesRead + batch.Length, BytesRead = budget.BytesRead + result.BytesRead };
                if (!ProjectIntelligenceValidation.Validate(next).IsValid) throw new InvalidOperationException("discovery_budget_exceeded");
                // NextBatch is advanced before the cursor is serialized into the new run revision,
                // so a later call re-analyzes this batch without charging the budget for it again.
                cursor = cursor with { NextBatch = index + 1 };
                // Builds the next run revision: the revision is one more than the previous (or 1),
                // the start time is kept from the first revision, and the pinned sources are the
                // union of earlier and new references, with duplicates removed by record equality.
                var revised = new ProjectIntelligenceMappingRunRevision(workflow.RunId, (run?.Revision ?? 0) + 1, run?.Revision, scope, "pi-guided-v1", "running", (run?.Sources ?? Array.Empty<ProjectIntelligenceSourceRevisionReference>()).Concat(references).Distinct().ToArray(), run?.StartedAtUtc ?? observedAt, observedAt, workflow, next, JsonSerializer.Serialize(cursor, JsonOptions));
                // The expected revision is the previous run revision, or 0 when creating the run.
                // A failed write throws, and then the cursor and budget stay as they were.
                await Write(actor, "mapping_run", revised.RunId, revised.Scope, run?.Revision ?? 0, revised, ct);
                // Later batches in this loop compare against and build on this revision.
                run = revised;
            }
            foreach (var file in result.Capture.Files ?? [])
            {
                if (file.SourceId is null || file.SourceRevision is null) continue;
                var outcome = result.Files?.FirstOrDefault(item => item.Path == file.Path);
                // A file counts as complete only when the whole batch lost no observations, the
                // capture status is "captured" and the analysis outcome for the same path is
                // "analyzed" or "no_observations".
                bool complete = result.OmittedObservationCount == 0 && file.Status == "captured" && outcome?.Status is "analyzed" or "no_observations";
                // The reason for partial coverage is chosen in order:
                // "observation_budget_exceeded" if the batch omitted any observation, then the
                // first non-blank of the analysis detail and the exclusion reason, and otherwise
                // "source_not_fully_interpreted". The coverage id comes from the run id and source
                // id.
                var coverage = new ProjectIntelligenceMappingCoverageRevision(Key(workflow.RunId, "coverage", file.SourceId), 1, null, workflow.RunId, file.SourceId, file.SourceRevision.Value, scope, complete ? "complete" : "partial", complete ? null : result.OmittedObservationCount > 0 ? "observation_budget_exceeded" : (new[] { outcome?.Detail, file.ExclusionReason }.FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason)) ?? "source_not_fully_interpreted"), file.Path, observedAt);
                await WriteOnce(actor, projectId, "mapping_coverage", coverage.CoverageId, scope, coverage, ct);
            }
        }
        // Stage records are write-once, so the discover stage keeps the completion time of the
        // first call that reached this point.
        await Stage(actor, projectId, run!, "discover", 1, ct);
        return await Summary(actor, projectId, run!, ct);
    }

    /// <summary>
    /// Returns the current text of one discovered path, but only while it still matches the source
    /// revision pinned in the run. The path must be one of the cursor's paths under ordinal
    /// comparison.
    /// </summary>
    private async Task<object> ReadSourceAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string path, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
        if (!cursor.Paths.Contains(path, StringComparer.Ordinal)) throw new InvalidOperationException("source_not_selected");
        var snapshot = await new ProjectIntelligenceSourceCaptureService(contextFactory, store, runtimeOptions, workflow.WorkspaceId).ReadCurrentSnapshotAsync(actor, projectId, cursor.SessionId, [path], ct);
        // A missing snapshot also fails here, because its scope is then null and cannot equal the
        // run's scope.
        if (snapshot.Snapshot?.Scope != run.Scope) throw new InvalidOperationException("review_source_scope_changed");
        // Single throws unless the snapshot holds exactly one file for the one requested path.
        var file = snapshot.Snapshot.Files.Single();
        var sources = await store.ListProcessRecordsAsync(actor, projectId, "source", ct);
        // Finds the stored source whose locator is the path with the "working-tree/" prefix, whose
        // scope is the run's, and whose id and revision are pinned in the run.
        var source = sources.Select(row => JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(row.Payload, JsonOptions)!).FirstOrDefault(item => item.Locator == $"working-tree/{path}" && item.Scope == run.Scope && run.Sources.Any(pin => pin.SourceId == item.SourceId && pin.Revision == item.Revision));
        // The pinned source's digest must equal the digest of the file now on disk, so edits made
        // after discovery make this read fail instead of returning unpinned text.
        if (source is null || source.ContentDigest != file.ContentDigest || file.Status != "captured") throw new InvalidOperationException("review_source_stale_or_incomplete");
        // Content is cut to 12000 characters: a 15000-character file returns its first 12000
        // characters with complete false, and a 9000-character file returns all of it with
        // complete true.
        return new { path, sourceId = source.SourceId, sourceRevision = source.Revision, content = file.Content[..Math.Min(file.Content.Length, 12000)], complete = file.Content.Length <= 12000 };
    }

    /// <summary>
    /// Turns a resolved human task into a clarification question and answer for one stage. Unless
    /// the answer was skipped, it also creates a human-answer source, evidence, coverage and a
    /// candidate claim, and pins the new source into the run.
    /// </summary>
    private async Task<object> AnswerAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string answerNodeId, string stage, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        // Fails unless the workflow node has a resolved, resumed human task with a stored result;
        // see HumanAnswer.
        var task = await HumanAnswer(actor.AccountId, workflow, answerNodeId, ct);
        var result = JsonSerializer.Deserialize<WorkflowVNextHumanTaskResult>(task.ResultJson!, JsonOptions)!;
        var questionId = Key(workflow.RunId, "question", stage);
        // The switch is evaluated as an argument before Stage runs, so an unknown stage name
        // throws before anything is written. The four known stages map to sequence numbers 2 to 5.
        await Stage(actor, projectId, run, stage, stage switch { "purpose" => 2, "areas" => 3, "rules" => 4, "procedures" => 5, _ => throw new InvalidOperationException("unknown_mapping_stage") }, ct);
        // The question id comes from the run id and stage, so each stage has one clarification per
        // run, and WriteOnce keeps the first one.
        var question = new ProjectIntelligenceClarificationRevision(questionId, 1, null, run.RunId, stage, run.Scope, "free_text", task.Prompt, [], "open", DateTimeOffset.FromUnixTimeMilliseconds(task.CreatedAt), null, null);
        await WriteOnce(actor, projectId, "clarification", questionId, run.Scope, question, ct);
        // A skipped answer is stored as a fixed placeholder. A string value is stored as its text,
        // and any other JSON value as its raw JSON text.
        var value = result.ChoiceId == "skip" ? "Not provided; still needs checking." : result.Value.ValueKind == JsonValueKind.String ? result.Value.GetString()! : result.Value.GetRawText();
        // The responder is the user id if present, otherwise the app id; a result with neither
        // throws before the answer is written.
        var answer = new ProjectIntelligenceClarificationAnswerRevision(Key(questionId, "answer"), 1, null, questionId, 1, run.Scope, "free_text", value, result.ResponderUserId ?? result.ResponderAppId ?? throw new InvalidOperationException("answer_responder_missing"), DateTimeOffset.FromUnixTimeMilliseconds(result.RespondedAt));
        await WriteOnce(actor, projectId, "clarification_answer", answer.AnswerId, run.Scope, answer, ct);
        // The question is read again so a repeated call sees whether an earlier call already
        // marked it answered.
        var current = await Read<ProjectIntelligenceClarificationRevision>(actor, projectId, "clarification", questionId, ct);
        // Only an open question moves to revision 2, with the answer id and time; if it is already
        // answered, nothing is rewritten.
        if (current!.Status == "open") await Write(actor, "clarification", questionId, run.Scope, 1, question with { Revision = 2, PredecessorRevision = 1, Status = "answered", AnswerId = answer.AnswerId, AnsweredAtUtc = answer.SubmittedAtUtc }, ct);
        if (result.ChoiceId != "skip")
        {
            // Ids for the human source and evidence come from the task id, so answering the same
            // task again reuses them. The content digest is the lowercase hex SHA-256 of the
            // answer text encoded as UTF-8.
            var sourceId = Key(task.Id, "human-source");
            var source = new ProjectIntelligenceSourceRevision(sourceId, 1, null, run.Scope, "human_answer", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(answer.Value))).ToLowerInvariant(), $"workflow-human-task/{task.Id}", answer.SubmittedAtUtc);
            await WriteOnce(actor, projectId, "source", sourceId, run.Scope, source, ct);
            var evidenceId = Key(task.Id, "human-evidence");
            await WriteOnce(actor, projectId, "evidence", evidenceId, run.Scope, new ProjectIntelligenceEvidenceRevision(evidenceId, 1, null, run.Scope, sourceId, 1, sourceId, source.Locator, source.ContentDigest, "authorized_human_answer", answer.SubmittedAtUtc), ct);
            // The human source is pinned into the run only once. The new run revision keeps the
            // cursor and budget and adds the pin at revision 1.
            if (!run.Sources.Any(pin => pin.SourceId == sourceId))
            {
                var next = run with { Revision = run.Revision + 1, PredecessorRevision = run.Revision, Sources = [.. run.Sources, new(sourceId, 1)], UpdatedAtUtc = DateTimeOffset.UtcNow };
                await Write(actor, "mapping_run", run.RunId, run.Scope, run.Revision, next, ct);
                run = next;
            }
            // A human answer always gets complete coverage, so it never stops CompleteAsync from
            // marking the run completed.
            var coverage = new ProjectIntelligenceMappingCoverageRevision(
                Key(workflow.RunId, "coverage", sourceId), 1, null, run.RunId, sourceId, 1,
                run.Scope, "complete", null, source.Locator, answer.SubmittedAtUtc);
            await WriteOnce(actor, projectId, "mapping_coverage", coverage.CoverageId, run.Scope, coverage, ct);
            // This claim id, built from the run id and stage, is the same one DraftAsync looks up
            // for each stage, which is how answered stages enter the draft.
            var claimId = Key(run.RunId, "answer-claim", stage);
            await WriteOnce(actor, projectId, "claim", claimId, run.Scope, new ProjectIntelligenceClaimRevision(claimId, 1, null, run.Scope, $"User's description of {stage}", value, "user_assertion", "candidate", "authorized_human_answer", [new(evidenceId, 1, "supports")]), ct);
        }
        return new { recorded = stage, value, skipped = result.ChoiceId == "skip", summary = await Summary(actor, projectId, run, ct) };
    }

    /// <summary>
    /// Creates the run's single baseline draft, whose id is the run id, from caller-supplied
    /// claims, rules, areas and a summary. If a draft already exists it is returned unchanged and
    /// the new data is ignored.
    /// </summary>
    private async Task<object> DraftAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, JsonElement data, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        var existing = await Read<ProjectIntelligenceBaselineDraftRevision>(actor, projectId, "mapping_draft", workflow.RunId, ct);
        if (existing is not null) return existing;
        // The raw data may be at most 32000 characters, and the summary must be 1 to 8000
        // characters; a missing summary is "" and fails.
        if (data.GetRawText().Length > 32000 || Text(data, "summary").Length is < 1 or > 8000) throw new InvalidOperationException("invalid_baseline_draft");
        var claims = new List<string>();
        var rules = new List<string>();
        // Adds the answer claims of every stage that AnswerAsync recorded without a skip; skipped
        // stages have no claim and are left out.
        foreach (var stage in new[] { "purpose", "areas", "rules", "procedures" })
        {
            var answerClaimId = Key(run.RunId, "answer-claim", stage);
            if (await Read<ProjectIntelligenceClaimRevision>(actor, projectId, "claim", answerClaimId, ct) is not null) claims.Add(answerClaimId);
        }
        // At most 48 claims are accepted. A claim with no evidence references is skipped without
        // error, but any invalid reference makes PinnedEvidence throw for the whole draft.
        foreach (var item in Items(data, "claims", 48))
        {
            var links = await PinnedEvidence(actor, projectId, run, item, ct);
            if (links.Count == 0) continue;
            // The id comes from the run, predicate and value, so two items with the same predicate
            // and value become one claim.
            var id = Key(workflow.RunId, "claim", Text(item, "predicate"), Text(item, "value"));
            var claim = new ProjectIntelligenceClaimRevision(id, 1, null, run.Scope, Text(item, "predicate"), Text(item, "value"), "fact", "candidate", "guided_project_discovery", links);
            foreach (var link in links)
            {
                var evidence = await Read<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", link.EvidenceId, ct);
                // If any linked evidence comes from an authorized human answer, the claim is
                // recorded as a user assertion and not as a fact.
                if (evidence?.EvidenceClass == "authorized_human_answer") claim = claim with { AssertionKind = "user_assertion" };
            }
            // WriteOnce keeps an existing claim with this id, but its id is still added to the
            // draft.
            await WriteOnce(actor, projectId, "claim", id, run.Scope, claim, ct);
            claims.Add(id);
        }
        // At most 24 rules, each stored as a candidate with "proposed" authority; as with claims,
        // rules without evidence are skipped.
        foreach (var item in Items(data, "rules", 24))
        {
            var links = await PinnedEvidence(actor, projectId, run, item, ct);
            if (links.Count == 0) continue;
            var id = Key(workflow.RunId, "rule", Text(item, "statement"));
            await WriteOnce(actor, projectId, "rule", id, run.Scope, new ProjectIntelligenceRuleRevision(id, 1, null, run.Scope, Text(item, "statement"), "candidate", "proposed", null, links), ct);
            rules.Add(id);
        }
        // Areas are kept only when they are an array of at most 16 entries; anything else becomes
        // an empty array without error. Clone copies the element so it stays valid after the
        // request's JSON document is released.
        var areas = data.TryGetProperty("areas", out var areaItems) && areaItems.ValueKind == JsonValueKind.Array && areaItems.GetArrayLength() <= 16 ? areaItems.Clone() : JsonSerializer.SerializeToElement(Array.Empty<object>(), (JsonSerializerOptions?)null);
        var records = new List<ProjectIntelligenceBaselineRecordPin>();
        // Each record is pinned at the revision stored at draft time. AcceptBaselineAsync later
        // loads exactly these revisions and checks that nothing changed since the draft was made.
        foreach (var claimId in claims.Distinct(StringComparer.Ordinal))
            records.Add(new("claim", claimId, (await store.GetAsync(actor, projectId, "claim", claimId, ct))!.Revision));
        foreach (var ruleId in rules.Distinct(StringComparer.Ordinal))
            records.Add(new("rule", ruleId, (await store.GetAsync(actor, projectId, "rule", ruleId, ct))!.Revision));
        var draft = new ProjectIntelligenceBaselineDraftRevision(workflow.RunId, 1, null, run.Scope, run.RunId, Text(data, "summary"), claims.Distinct(StringComparer.Ordinal).ToArray(), rules.Distinct(StringComparer.Ordinal).ToArray(), areas, "candidate", null, records);
        await WriteOnce(actor, projectId, "mapping_draft", draft.DraftId, run.Scope, draft, ct);
        // The draft stage is written only when a new draft is created, since an existing draft
        // returns earlier.
        await Stage(actor, projectId, run, "draft", 6, ct);
        return draft;
    }

    /// <summary>
    /// Accepts the draft once a human approves it. It checks that the draft and every pinned claim
    /// and rule are unchanged, activates claims, adopts rules through decision records, creates
    /// areas, publishes a claim manifest and marks the draft accepted. Each write is skipped when
    /// it is already in its final form, so a call retried after a partial failure can finish the
    /// work.
    /// </summary>
    private async Task<object> AcceptBaselineAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string answerNodeId, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        var task = await HumanAnswer(actor.AccountId, workflow, answerNodeId, ct);
        var result = JsonSerializer.Deserialize<WorkflowVNextHumanTaskResult>(task.ResultJson!, JsonOptions)!;
        var draft = await Read<ProjectIntelligenceBaselineDraftRevision>(actor, projectId, "mapping_draft", workflow.RunId, ct) ?? throw new InvalidOperationException("baseline_draft_missing");
        // A draft that is no longer a candidate, for example one already accepted, is returned
        // unchanged, so repeating the action does nothing.
        if (draft.Status != "candidate") return draft;
        // Any choice other than "accept" leaves every record as it is and reports that changes are
        // needed.
        if (result.ChoiceId != "accept") return new { status = "needs_changes", summary = draft.Summary };
        // The reviewed subject is revision 1 of the draft. The current draft must still be that
        // exact revision with identical JSON and must carry record pins.
        var reviewed = JsonSerializer.Deserialize<ProjectIntelligenceBaselineDraftRevision>((await store.GetRevisionAsync(actor, projectId, "mapping_draft", workflow.RunId, 1, ct))!.Payload, JsonOptions)!;
        if (draft.Revision != reviewed.Revision || !SameJson(draft, reviewed) || reviewed.Records is null) throw new InvalidOperationException("baseline_review_subject_changed");
        var approvedClaims = new List<ProjectIntelligenceClaimRevision>();
        var approvedRules = new List<ProjectIntelligenceRuleRevision>();
        foreach (var pin in reviewed.Records)
        {
            var row = await store.GetRevisionAsync(actor, projectId, pin.Kind, pin.Id, pin.Revision, ct) ?? throw new InvalidOperationException("baseline_review_subject_changed");
            if (pin.Kind == "claim")
            {
                var claim = row.Payload.Deserialize<ProjectIntelligenceClaimRevision>(JsonOptions)!;
                var current = await Read<ProjectIntelligenceClaimRevision>(actor, projectId, "claim", pin.Id, ct);
                var active = claim with { Revision = claim.Revision + 1, PredecessorRevision = claim.Revision, Lifecycle = "active" };
                // The current claim must be either the pinned revision or the activated form this
                // method would write, one revision higher. The second case covers a retry after an
                // earlier call activated it.
                if (!SameJson(current, claim) && !SameJson(current, active)) throw new InvalidOperationException("baseline_review_subject_changed");
                approvedClaims.Add(claim);
            }
            else
            {
                var rule = row.Payload.Deserialize<ProjectIntelligenceRuleRevision>(JsonOptions)!;
                var current = await Read<ProjectIntelligenceRuleRevision>(actor, projectId, "rule", pin.Id, ct);
                var adopted = rule with { Revision = rule.Revision + 1, PredecessorRevision = rule.Revision, Lifecycle = "active", Authority = "adopted", DecisionId = AdoptionDecisionId(rule.RuleId) };
                // Rules follow the same check, with the adopted form also setting authority
                // "adopted" and the fixed decision id for the rule.
                if (!SameJson(current, rule) && !SameJson(current, adopted)) throw new InvalidOperationException("baseline_review_subject_changed");
                approvedRules.Add(rule);
            }
        }
        // Every pinned source must still match the working tree before any activation is written.
        await EnsureFreshSources(actor, projectId, run, ct);
        // Activation raises each claim's revision by one, so the manifest must list these later
        // revisions: a claim pinned at revision 1 is expected at revision 2.
        var approvedClaimRevisions = approvedClaims.Select(claim => (ClaimId: claim.ClaimId, Revision: claim.Revision + 1)).ToArray();
        var manifestId = BaselineManifestId(run.RunId);
        // The manifest id is fixed for the run. A manifest published by an earlier attempt must
        // already list exactly the approved claim revisions in the run's scope.
        var manifest = await publications.GetCurrentAsync(actor, projectId, manifestId, ct);
        if (manifest is not null && !BaselineManifestMatches(manifest, run.Scope, approvedClaimRevisions)) throw new InvalidOperationException("baseline_publication_review_subject_changed");
        // A baseline needs at least one claim; a draft with only rules cannot be accepted.
        if (draft.ClaimIds.Count == 0) throw new InvalidOperationException("baseline_support_required");
        var responder = result.ResponderUserId ?? result.ResponderAppId;
        foreach (var claim in approvedClaims)
        {
            var active = claim with { Revision = claim.Revision + 1, PredecessorRevision = claim.Revision, Lifecycle = "active" };
            // SameJson returns false when the claim is missing, so the activated revision is
            // written unless the stored claim already equals it.
            if (!SameJson(await Read<ProjectIntelligenceClaimRevision>(actor, projectId, "claim", claim.ClaimId, ct), active))
                await Write(actor, "claim", claim.ClaimId, run.Scope, claim.Revision, active, ct);
        }
        foreach (var rule in approvedRules)
        {
            var decisionId = AdoptionDecisionId(rule.RuleId);
            var adopted = rule with { Revision = rule.Revision + 1, PredecessorRevision = rule.Revision, Lifecycle = "active", Authority = "adopted", DecisionId = decisionId };
            if (!SameJson(await Read<ProjectIntelligenceRuleRevision>(actor, projectId, "rule", rule.RuleId, ct), adopted))
            {
                // The decision is write-once and is created before the rule revision that points
                // to it, so an adopted rule's decision id always refers to a stored decision.
                await WriteOnce(actor, projectId, "decision", decisionId, run.Scope, new ProjectIntelligenceDecisionRevision(decisionId, 1, null, run.Scope, "Review of the guided project baseline", rule.Statement, ["Keep as a proposal"], "Explicitly adopted through the authorized Flow review task.", ["Apply this rule in its recorded project scope"], responder, "active", rule.Evidence, null), ct);
                await Write(actor, "rule", rule.RuleId, run.Scope, rule.Revision, adopted, ct);
            }
        }
        foreach (var area in draft.Areas.EnumerateArray())
        {
            var name = Text(area, "name");
            // Each area name must be 1 to 120 characters; a missing name is "" and fails.
            if (name.Length is < 1 or > 120) throw new InvalidOperationException("invalid_baseline_area");
            // The area id comes from the project and the trimmed, lower-cased name, so "Billing"
            // and " billing " map to the same area, and WriteOnce keeps whichever was stored
            // first. The area scope has only account and project, so areas are shared across
            // repositories and branches.
            var areaId = Key(projectId, "area", name.Trim().ToLowerInvariant());
            var areaScope = new ProjectIntelligenceScope(actor.AccountId, projectId);
            await WriteOnce(actor, projectId, "area", areaId, areaScope, new ProjectIntelligenceAreaRevision(areaId, 1, null, areaScope, name, Text(area, "description"), "active", [], Items(area, "paths", 32).Select(item => item.GetString()!).ToArray(), null, null, null), ct);
        }
        if (manifest is null)
        {
            // Publishes only when no manifest exists yet. The set is prepared from the draft's
            // claim ids with the expected post-activation revisions, then given the run's fixed
            // manifest id and the human response time as its publication time.
            var preparation = await publications.PrepareSetAsync(actor, projectId, draft.ClaimIds, ct, approvedClaimRevisions.ToDictionary(item => item.ClaimId, item => item.Revision, StringComparer.Ordinal));
            if (!preparation.Ok) throw new InvalidOperationException(preparation.Code);
            manifest = preparation.Manifest! with { ManifestId = manifestId, PublishedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(result.RespondedAt) };
            var published = await publications.PublishAsync(actor, manifest, Key(run.RunId, "publication"), ct);
            if (!published.Ok) throw new InvalidOperationException(published.Issues?.FirstOrDefault()?.Code ?? published.Code);
        }
        // Checked again whether the manifest was just published or found earlier.
        if (!BaselineManifestMatches(manifest, run.Scope, approvedClaimRevisions)) throw new InvalidOperationException("baseline_publication_review_subject_changed");
        foreach (var reference in manifest.Records.Where(reference => reference.RecordKind == "claim"))
        {
            // Each claim in the manifest must still be at the published revision, so a claim
            // changed by another writer during acceptance stops the draft from being marked
            // accepted.
            var current = await store.GetAsync(actor, projectId, "claim", reference.RecordId, ct);
            if (current?.Revision != reference.RecordRevision) throw new InvalidOperationException("baseline_changed_after_publication");
        }
        // The draft moves to revision 2 with status "accepted" and the manifest id, and the check
        // at the top of this method makes later calls return it unchanged.
        var accepted = draft with { Revision = draft.Revision + 1, PredecessorRevision = draft.Revision, Status = "accepted", ManifestId = manifestId };
        await Write(actor, "mapping_draft", draft.DraftId, run.Scope, draft.Revision, accepted, ct);
        await Stage(actor, projectId, run, "baseline", 7, ct);
        return accepted;
    }

    /// <summary>
    /// Closes a running mapping run. It becomes "completed" only when the inventory was complete,
    /// every pinned source has complete coverage for its exact revision, and no draft is still
    /// waiting as a candidate; otherwise it becomes "partial". A run that is not running is
    /// returned as is.
    /// </summary>
    private async Task<object> CompleteAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        if (run.Status != "running") return run;
        // Coverage records are listed for the whole project and filtered to this run by the runId
        // in their payload.
        var coverage = (await store.ListProcessRecordsAsync(actor, projectId, "mapping_coverage", ct)).Where(row => row.Payload.GetProperty("runId").GetString() == run.RunId).ToArray();
        var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
        // For example, a run pinning three sources where one file has only "partial" coverage ends
        // as partial even with a complete inventory.
        var full = cursor.Complete && run.Sources.All(pin => coverage.Any(row => row.Payload.GetProperty("sourceId").GetString() == pin.SourceId && row.Payload.GetProperty("sourceRevision").GetInt64() == pin.Revision && row.Payload.GetProperty("status").GetString() == "complete"));
        var draft = await Read<ProjectIntelligenceBaselineDraftRevision>(actor, projectId, "mapping_draft", run.RunId, ct);
        if (draft is not null && draft.Status == "candidate") full = false;
        var next = run with { Revision = run.Revision + 1, PredecessorRevision = run.Revision, Status = full ? "completed" : "partial", UpdatedAtUtc = DateTimeOffset.UtcNow };
        await Write(actor, "mapping_run", run.RunId, run.Scope, run.Revision, next, ct);
        return next;
    }

    /// <summary>
    /// Loads the human task for a workflow node and accepts it only when it belongs to the same
    /// workflow instance, is resolved, was resumed and has a stored result. Every case that fails
    /// throws the same error.
    /// </summary>
    private async Task<WorkflowVNextHumanTaskRecord> HumanAnswer(string accountId, ProjectIntelligenceWorkflowReference workflow, string nodeId, CancellationToken ct)
    {
        var store = new WorkflowVNextStore(contextFactory, null, null, null, null);
        var task = await store.GetHumanTaskIdentityAsync(accountId, workflow.RunId, nodeId, ct) ?? throw new InvalidOperationException("persisted_human_answer_required");
        if (task.InstanceId != workflow.InstanceId || task.Status != "resolved" || !task.Resumed || task.ResultJson is null) throw new InvalidOperationException("persisted_human_answer_required");
        return task;
    }

    /// <summary>
    /// Marks a stage completed once per run; the record id comes from the run id and stage id. The
    /// stage's start time is the run's start, and its end time is the time of the first call that
    /// writes it.
    /// </summary>
    private async Task Stage(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, string id, int sequence, CancellationToken ct)
    {
        var stage = new ProjectIntelligenceMappingStageRevision(run.RunId, id, 1, null, run.Scope, sequence, id, "completed", run.StartedAtUtc, DateTimeOffset.UtcNow);
        await WriteOnce(actor, projectId, "mapping_stage", ProjectIntelligenceProcessRecordKind.StageId(run.RunId, id), run.Scope, stage, ct);
    }
    /// <summary>
    /// Loads the run for the workflow's run id and requires that it was created for the same
    /// workflow reference and that its scope has the caller's account and this project.
    /// </summary>
    private async Task<ProjectIntelligenceMappingRunRevision> RequireRun(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, CancellationToken ct)
    {
        var run = await Read<ProjectIntelligenceMappingRunRevision>(actor, projectId, "mapping_run", workflow.RunId, ct) ?? throw new InvalidOperationException("mapping_run_missing");
        if (run.Workflow != workflow || run.Scope.AccountId != actor.AccountId || run.Scope.ProjectId != projectId) throw new InvalidOperationException("mapping_run_scope_mismatch");
        return run;
    }
    /// <summary>
    /// Builds a compact, size-limited view of what the run has found so far: pinned sources and
    /// their evidence, candidate claims in the run's exact scope, clarification answers, and active
    /// claims and adopted rules that apply to the run's scope.
    /// </summary>
    private async Task<object> Summary(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, CancellationToken ct)
    {
        // Sources and evidence are matched by exact pinned id and revision, so older revisions of
        // a source do not appear.
        var sources = (await store.ListProcessRecordsAsync(actor, projectId, "source", ct)).Where(row => run.Sources.Any(pin => pin.SourceId == row.RecordId && pin.Revision == row.Revision)).ToArray();
        var evidence = (await store.ListProcessRecordsAsync(actor, projectId, "evidence", ct)).Where(row => run.Sources.Any(pin => pin.SourceId == row.Payload.GetProperty("sourceId").GetString() && pin.Revision == row.Payload.GetProperty("sourceRevision").GetInt64())).ToArray();
        // Candidates need a scope exactly equal to the run's and are capped at 48. Accepted claims
        // and adopted rules below instead use Applicable, so broader records can appear, capped at
        // 24 each.
        var candidates = (await store.ListProcessRecordsAsync(actor, projectId, "claim", ct)).Where(row => row.Scope == run.Scope && row.Payload.GetProperty("lifecycle").GetString() == "candidate").Take(48).ToArray();
        var questions = (await store.ListProcessRecordsAsync(actor, projectId, "clarification", ct)).Where(row => row.Payload.GetProperty("runId").GetString() == run.RunId).ToArray();
        var answers = new List<object>();
        foreach (var question in questions)
        {
            var answerId = question.Payload.GetProperty("answerId").GetString();
            // Only answered questions carry an answer id. The answer's payload is added as stored.
            if (answerId is not null) answers.Add((await store.GetAsync(actor, projectId, "clarification_answer", answerId, ct))!.Payload);
        }
        var accepted = (await store.ListProcessRecordsAsync(actor, projectId, "claim", ct)).Where(row => row.Payload.GetProperty("lifecycle").GetString() == "active" && Applicable(row.Scope, run.Scope)).Take(24);
        var rules = (await store.ListProcessRecordsAsync(actor, projectId, "rule", ct)).Where(row => row.Payload.GetProperty("lifecycle").GetString() == "active" && row.Payload.GetProperty("authority").GetString() == "adopted" && Applicable(row.Scope, run.Scope)).Take(24);
        var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
        var projection = new
        {
            run.RunId, run.Scope, run.Budget, sourceCount = run.Sources.Count,
            expansion = "Use project.intelligence action source_page with offset 0,32,64,... for more pinned source paths and evidence.",
            sources = sources.Select(row => new { sourceId = row.RecordId, revision = row.Revision, path = row.Payload.GetProperty("locator").GetString() }),
            evidence = evidence.Take(96).Select(row => new { evidenceId = row.RecordId, revision = row.Revision, sourcePath = row.Payload.GetProperty("locator").GetString() }),
            candidates = candidates.Select(row => new { claimId = row.RecordId, revision = row.Revision, predicate = row.Payload.GetProperty("predicate").GetString(), value = row.Payload.GetProperty("value").GetString() }),
            acceptedKnowledge = accepted.Select(row => new { claimId = row.RecordId, revision = row.Revision, predicate = row.Payload.GetProperty("predicate").GetString(), value = row.Payload.GetProperty("value").GetString() }),
            adoptedRules = rules.Select(row => new { ruleId = row.RecordId, revision = row.Revision, statement = row.Payload.GetProperty("statement").GetString() }),
            answers,
            cursor.Gaps
        };
        // Serializing to a JsonNode makes the arrays editable so the size limit below can trim
        // them.
        var full = JsonSerializer.SerializeToNode(projection, JsonOptions)!.AsObject();
        var limited = false;
        // Trims from the end of each array, in this order, until the whole object is at most
        // 24,000 UTF-8 bytes. For example, a 30,000-byte view loses candidates one by one, and
        // reaches acceptedKnowledge only if candidates are emptied and the view is still too
        // large. The whole object is serialized again after each removal.
        foreach (var name in new[] { "candidates", "acceptedKnowledge", "adoptedRules", "evidence", "sources" })
        {
            var array = full[name]!.AsArray();
            while (array.Count > 0 && Encoding.UTF8.GetByteCount(full.ToJsonString()) > 24_000) { array.RemoveAt(array.Count - 1); limited = true; }
        }
        // Tells the caller that entries were dropped, so it can page through sources with
        // source_page instead.
        full["contextLimited"] = limited;
        return full;
    }
    /// <summary>
    /// Returns one page of up to 32 cursor paths, with the pinned sources for those paths and up to
    /// 64 of their evidence records.
    /// </summary>
    private async Task<object> SourcePage(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, int offset, CancellationToken ct)
    {
        if (offset is < 0 or > 512) throw new InvalidOperationException("source_page_offset_invalid");
        var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
        // With 70 paths, offset 32 returns paths 32 to 63 with nextOffset 64, and offset 64
        // returns the last 6 with nextOffset null because 64 + 6 reaches 70.
        var paths = cursor.Paths.Skip(offset).Take(32).ToArray();
        // A source belongs to the page when it is pinned at its exact revision and its locator,
        // with the "working-tree/" text removed, is one of the page's paths.
        var sources = (await store.ListProcessRecordsAsync(actor, projectId, "source", ct)).Where(row => run.Sources.Any(pin => pin.SourceId == row.RecordId && pin.Revision == row.Revision) && paths.Contains((row.Payload.GetProperty("locator").GetString() ?? "").Replace("working-tree/", "", StringComparison.Ordinal), StringComparer.Ordinal)).ToArray();
        var evidence = (await store.ListProcessRecordsAsync(actor, projectId, "evidence", ct)).Where(row => sources.Any(source => source.RecordId == row.Payload.GetProperty("sourceId").GetString() && source.Revision == row.Payload.GetProperty("sourceRevision").GetInt64()));
        return new { paths, totalPaths = cursor.Paths.Length, nextOffset = offset + paths.Length >= cursor.Paths.Length ? null : (int?)(offset + paths.Length), evidence = evidence.Take(64).Select(row => new { evidenceId = row.RecordId, revision = row.Revision, sourcePath = row.Payload.GetProperty("locator").GetString() }) };
    }
    /// <summary>
    /// A stored record applies to the selected scope when account and project match and any
    /// repository or branch it names matches too. Records tied to an area, or without an area but
    /// with product ids, never apply. For example, a claim with no repository, branch, area or
    /// products applies to every repository and branch of the project.
    /// </summary>
    private static bool Applicable(ProjectIntelligenceScope source, ProjectIntelligenceScope selected)
        => source.AccountId == selected.AccountId && source.ProjectId == selected.ProjectId
            && (source.RepositoryId is null || source.RepositoryId == selected.RepositoryId)
            && (source.Branch is null || source.Branch == selected.Branch)
            && (source.AreaId is null ? (source.ProductIds?.Count ?? 0) == 0 : false);
    /// <summary>
    /// Returns null when the record does not exist; otherwise deserializes the current payload into
    /// the requested type.
    /// </summary>
    private async Task<T?> Read<T>(AuthorizedAccountContext actor, string projectId, string kind, string id, CancellationToken ct) where T : class
        => (await store.GetAsync(actor, projectId, kind, id, ct))?.Payload.Deserialize<T>(JsonOptions);
    /// <summary>
    /// Writes revision 1 only when no record with this kind and id exists. An existing record is
    /// left unchanged even if the new value differs, which is what makes most writes in this class
    /// safe to repeat.
    /// </summary>
    private async Task WriteOnce(AuthorizedAccountContext actor, string projectId, string kind, string id, ProjectIntelligenceScope scope, object value, CancellationToken ct)
    {
        if (await store.GetAsync(actor, projectId, kind, id, ct) is null) await Write(actor, kind, id, scope, 0, value, ct);
    }
    /// <summary>
    /// Asks the store to move the record from the expected revision to the next one. The
    /// idempotency key comes from the id, kind and expected revision, so a retry of the same step
    /// sends the same key. A rejected write throws the first issue code, or the overall code if
    /// there are no issues.
    /// </summary>
    private async Task Write(AuthorizedAccountContext actor, string kind, string id, ProjectIntelligenceScope scope, long expected, object value, CancellationToken ct)
    {
        var saved = await store.WriteAsync(actor, new(kind, id, scope, expected, expected + 1), JsonSerializer.SerializeToElement(value, JsonOptions), Key(id, kind, expected.ToString()), ct);
        if (!saved.Ok) throw new InvalidOperationException(saved.Issues?.FirstOrDefault()?.Code ?? saved.Code);
        // Each successful write sends one account invalidation tagged with the scope's project id.
        if (controlEvents is not null) await controlEvents.InvalidateAccountAsync(actor.AccountId, "project-intelligence", new { projectId = scope.ProjectId }, ct);
    }
    /// <summary>
    /// A missing field and a field that is not a string both become "", so callers treat them the
    /// same as an empty value.
    /// </summary>
    private static string Text(JsonElement value, string field) => value.TryGetProperty(field, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
    /// <summary>
    /// Ids are "pi_" plus the first 32 lowercase hex characters of the SHA-256 of the parts joined
    /// by newlines, 35 characters in all. The separator makes ("a", "b") hash differently from
    /// ("ab").
    /// </summary>
    private static string Key(params string[] parts) => "pi_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)))).Substring(0, 32);

    /// <summary>
    /// Compares two values by their serialized JSON trees. A null left side always gives false, so
    /// a missing stored record never counts as already written.
    /// </summary>
    private static bool SameJson(object? left, object? right)
        => left is not null && JsonElement.DeepEquals(JsonSerializer.SerializeToElement(left, JsonOptions), JsonSerializer.SerializeToElement(right, JsonOptions));

    /// <summary>
    /// Fixed per rule, so repeated acceptance reuses the same decision record.
    /// </summary>
    internal static string AdoptionDecisionId(string ruleId) => Key(ruleId, "adoption");

    /// <summary>
    /// Fixed per run, so AcceptBaselineAsync can find a manifest published by an earlier attempt.
    /// </summary>
    internal static string BaselineManifestId(string runId) => Key(runId, "baseline-manifest");

    /// <summary>
    /// True only when the manifest has the expected scope and no null records, the expected list
    /// has 1 to 64 distinct, non-blank claim ids at revision 1 or higher, and the manifest's claim
    /// references match that list one-to-one by id and revision. Non-claim references are ignored.
    /// For example, expected {A:2, B:2} matches claim references A@2 and B@2 but not A@2 and B@1.
    /// </summary>
    internal static bool BaselineManifestMatches(ProjectIntelligencePublicationManifest? manifest, ProjectIntelligenceScope scope, IEnumerable<(string ClaimId, long Revision)> approvedClaimRevisions)
    {
        if (manifest is null || manifest.Scope != scope || manifest.Records is null || manifest.Records.Any(reference => reference is null))
            return false;
        var expected = approvedClaimRevisions.ToArray();
        if (expected.Length is < 1 or > 64
            || expected.Any(item => string.IsNullOrWhiteSpace(item.ClaimId) || item.Revision < 1)
            || expected.Select(item => item.ClaimId).Distinct(StringComparer.Ordinal).Count() != expected.Length)
            return false;
        var references = manifest.Records.Where(reference => reference.RecordKind == "claim").ToArray();
        if (references.Length != expected.Length || references.Select(reference => reference.RecordId).Distinct(StringComparer.Ordinal).Count() != references.Length) return false;
        var approved = expected.ToDictionary(item => item.ClaimId, item => item.Revision, StringComparer.Ordinal);
        return references.All(reference => approved.TryGetValue(reference.RecordId, out var revision) && reference.RecordRevision == revision);
    }

    /// <summary>
    /// Turns approved feature findings from this run into proposed features, each linked to one
    /// implementation task work item, and marks the findings as linked. A "skip" answer keeps them
    /// as suggestions and writes nothing.
    /// </summary>
    private async Task<object> AdoptFeaturesAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, string answerNodeId, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        var response = JsonSerializer.Deserialize<WorkflowVNextHumanTaskResult>((await HumanAnswer(actor.AccountId, workflow, answerNodeId, ct)).ResultJson!, JsonOptions)!;
        if (response.ChoiceId == "skip") return new { summary = "suggestions_retained" };
        if (response.ChoiceId != "adopt" || response.Value.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("feature_adoption_answer_required");
        // Sources must still match the working tree before anything is adopted.
        await EnsureFreshSources(actor, projectId, run, ct);
        var areaId = Text(response.Value, "areaId");
        var area = areaId is "" ? null : await Read<ProjectIntelligenceAreaRevision>(actor, projectId, "area", areaId, ct);
        // A given area must exist, be active, and have a scope that supports the run's scope
        // narrowed to that area and its products; a missing or empty areaId uses the shared
        // default area below.
        if (areaId is not "" && (area is null || !ProjectIntelligenceStore.SupportsScope(area.Scope, run.Scope with { AreaId = area.AreaId, ProductIds = area.Scope.ProductIds }) || area.Lifecycle != "active"))
            throw new InvalidOperationException("feature_area_scope_mismatch");
        if (area is null)
        {
            // The default "Review ideas" area has a fixed id per project and project-wide scope,
            // and is created only the first time it is needed.
            areaId = Key(projectId, "review-ideas-area");
            var areaScope = new ProjectIntelligenceScope(actor.AccountId, projectId);
            area = await Read<ProjectIntelligenceAreaRevision>(actor, projectId, "area", areaId, ct) ?? new(areaId, 1, null, areaScope, "Review ideas", "Capabilities adopted from project review", "active", [], [], null, null, null);
            await WriteOnce(actor, projectId, "area", areaId, areaScope, area, ct);
        }
        var adopted = new List<string>();
        // At most 16 ids, with duplicates removed. Each must name a feature finding from this run
        // and scope that is still proposed, under investigation or already linked.
        foreach (var findingId in Items(response.Value, "featureIds", 16).Select(item => item.GetString()!).Distinct(StringComparer.Ordinal))
        {
            var finding = await Read<ProjectIntelligenceReviewFindingRevision>(actor, projectId, "review_finding", findingId, ct);
            if (finding is null || finding.RunId != run.RunId || finding.Category != "feature" || finding.Scope != run.Scope || finding.Status is not ("proposed" or "needs_investigation" or "linked"))
                throw new InvalidOperationException("feature_finding_scope_mismatch");
            var scope = run.Scope with { AreaId = areaId, ProductIds = area.Scope.ProductIds };
            // The feature id comes from the project, the serialized run scope, the area and the
            // finding's fingerprint, and the work item id is "piw_" plus an operation id derived
            // from it. Adopting the same finding into the same area again therefore reuses both.
            var featureId = Key(projectId, JsonSerializer.Serialize(run.Scope, JsonOptions), areaId, "feature", finding.Fingerprint);
            var operationId = Key(featureId, "implementation-task");
            var workId = "piw_" + operationId;
            var source = new ProjectIntelligenceMaintenanceSource("", "", "workflow", workflow, finding.FindingId, finding.Revision);
            var work = await Read<ProjectIntelligenceWorkItemRevision>(actor, projectId, "work_item", workId, ct);
            if (work is null)
            {
                var title = "Implement " + finding.Title;
                // The title is limited to 240 characters. The work item records the finding as its
                // source and its expected behavior as an unverified acceptance criterion.
                work = new ProjectIntelligenceWorkItemRevision(workId, 1, null, scope, title[..Math.Min(title.Length, 240)], "task", "proposed", "manual", null, [], "proposed", "unverified", [new("capability", finding.ExpectedBehavior, "unverified", finding.Evidence)], null, null, null, [$"project-intelligence:feature/{featureId}", $"project-intelligence:review_finding/{finding.FindingId}@{finding.Revision}"], finding.ExpectedBehavior, workflow.WorkspaceId, null, null, finding.Verification, operationId, null, null, Priority: 3, Description: $"{finding.Impact}\n{finding.ExpectedBehavior}", Source: source);
                var saved = await store.WriteAsync(actor, new("work_item", workId, scope, 0, 1), JsonSerializer.SerializeToElement(work, JsonOptions), "pi-maint:" + operationId, ct, new(operationId, source, "work.create", workId, ["kind", "title", "acceptanceCriteria", "source"], true, null, "work_item"));
                // If the create fails but a work item with the same id, scope, task kind and
                // operation id now exists, that item is used; any other failure throws.
                if (!saved.Ok)
                {
                    work = await Read<ProjectIntelligenceWorkItemRevision>(actor, projectId, "work_item", workId, ct);
                    if (work is null || work.Scope != scope || work.Kind != "task" || work.OperationId != operationId)
                        throw new InvalidOperationException(saved.Issues?.FirstOrDefault()?.Code ?? saved.Code);
                }
            }
            // The feature links to the work item at the revision just read or created, and
            // WriteOnce keeps an existing feature as it is.
            var feature = new ProjectIntelligenceFeatureRevision(featureId, 1, null, scope, areaId, area.Revision, finding.Title, finding.ExpectedBehavior, "proposed", [], [], [], [], [new(workId, work.Revision, "implements", scope)], null, null, null, null, false);
            await WriteOnce(actor, projectId, "feature", featureId, scope, feature, ct);
            // A finding already linked is not rewritten, so repeating the adoption does not bump
            // its revision.
            if (finding.Status != "linked") await Write(actor, "review_finding", finding.FindingId, run.Scope, finding.Revision, finding with { Revision = finding.Revision + 1, PredecessorRevision = finding.Revision, Status = "linked", WorkItemId = workId, Resolution = "Feature adopted through the authorized review task; implementation remains unverified." }, ct);
            adopted.Add(featureId);
        }
        await Stage(actor, projectId, run, "feature-adoption", 3, ct);
        return new { adopted, status = "adopted", implementationWork = "planned" };
    }
    /// <summary>
    /// Throws unless every pinned source is still stored at its pinned revision and scope, and
    /// every pinned file's digest equals the digest of the current working-tree file. Sources whose
    /// kind is not "file", such as human answers, get only the revision and scope check.
    /// </summary>
    private async Task EnsureFreshSources(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, CancellationToken ct)
    {
        var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
        var pinned = new List<ProjectIntelligenceSourceRevision>();
        foreach (var pin in run.Sources)
        {
            var source = await Read<ProjectIntelligenceSourceRevision>(actor, projectId, "source", pin.SourceId, ct);
            if (source is null || source.Revision != pin.Revision || source.Scope != run.Scope) throw new InvalidOperationException("mapping_sources_changed");
            pinned.Add(source);
        }
        // The working tree is read in the same 32-path batches as discovery, and each snapshot
        // must report the run's scope.
        foreach (var batch in cursor.Paths.Chunk(32))
        {
            var snapshot = await new ProjectIntelligenceSourceCaptureService(contextFactory, store, runtimeOptions, run.Workflow.WorkspaceId).ReadCurrentSnapshotAsync(actor, projectId, cursor.SessionId, batch, ct);
            if (snapshot.Snapshot?.Scope != run.Scope) throw new InvalidOperationException("mapping_source_scope_changed");
            foreach (var source in pinned.Where(source => source.Kind == "file" && batch.Contains(source.Locator.Replace("working-tree/", "", StringComparison.Ordinal), StringComparer.Ordinal)))
            {
                // A pinned file that is missing from the current snapshot, or that has no digest,
                // counts as changed.
                var file = snapshot.Snapshot.Files.SingleOrDefault(file => $"working-tree/{file.Path}" == source.Locator);
                if (file?.ContentDigest is null || source.ContentDigest != file.ContentDigest) throw new InvalidOperationException("mapping_sources_changed");
            }
        }
    }
    /// <summary>
    /// Turns an item's evidence references, at most 8, into "supports" links. Each reference must
    /// name evidence that exists at exactly the stated revision, in the run's scope, and from a
    /// source revision pinned in the run. One bad reference throws for the whole request, and an
    /// item without an evidence field returns no links.
    /// </summary>
    private async Task<IReadOnlyList<ProjectIntelligenceEvidenceLink>> PinnedEvidence(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, JsonElement item, CancellationToken ct)
    {
        var links = new List<ProjectIntelligenceEvidenceLink>();
        foreach (var reference in Items(item, "evidence", 8))
        {
            var evidence = await Read<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", Text(reference, "evidenceId"), ct);
            if (evidence is null || !reference.TryGetProperty("evidenceRevision", out var revision) || revision.GetInt64() != evidence.Revision || !run.Sources.Any(pin => pin.SourceId == evidence.SourceId && pin.Revision == evidence.SourceRevision) || evidence.Scope != run.Scope)
                throw new InvalidOperationException("evidence_not_in_mapping_snapshot");
            links.Add(new(evidence.EvidenceId, evidence.Revision, "supports"));
        }
        return links;
    }
    /// <summary>
    /// A missing field gives an empty list, but a field that is present and not an array, or longer
    /// than the maximum, throws.
    /// </summary>
    private static IReadOnlyList<JsonElement> Items(JsonElement data, string field, int maximum)
    {
        if (!data.TryGetProperty(field, out var value)) return [];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum) throw new InvalidOperationException("process_collection_limit");
        return [.. value.EnumerateArray()];
    }
    /// <summary>
    /// Records review findings for the run, at most 32 per call, and turns each finding that
    /// CanCreateBug accepts into a bug work item linked back to the finding. Sources are checked
    /// for freshness first, so findings are never stored against a changed working tree.
    /// </summary>
    private async Task<object> ReviewFindingsAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceWorkflowReference workflow, JsonElement data, CancellationToken ct)
    {
        var run = await RequireRun(actor, projectId, workflow, ct);
        await EnsureFreshSources(actor, projectId, run, ct);
        var results = new List<object>();
        foreach (var item in Items(data, "findings", 32))
        {
            var links = await PinnedEvidence(actor, projectId, run, item, ct);
            var category = Text(item, "category");
            if (category is not ("bug" or "feature")) throw new InvalidOperationException("unsupported_finding_category");
            // The fingerprint uses the repository, category, component and trigger. The finding id
            // adds the run id, so the same problem gets a separate finding in each run, while the
            // bug's operation id below leaves the run id out, so every run maps that problem to
            // the same work item.
            var fingerprint = ProjectIntelligenceReviewFindings.Fingerprint(run.Scope.RepositoryId ?? "", category, Text(item, "component"), Text(item, "trigger"));
            var id = Key(projectId, run.Scope.RepositoryId ?? "", "finding", fingerprint, run.RunId);
            var finding = await Read<ProjectIntelligenceReviewFindingRevision>(actor, projectId, "review_finding", id, ct);
            // An existing finding is not rewritten from the new input; it is only evaluated again
            // for bug creation.
            if (finding is null)
            {
                finding = new ProjectIntelligenceReviewFindingRevision(id, 1, null, run.Scope, run.RunId, fingerprint, category, Text(item, "title"), Text(item, "component"), Text(item, "trigger"), Text(item, "expectedBehavior"), Text(item, "actualBehavior"), Text(item, "impact"), Text(item, "evidenceStrength"), Text(item, "status"), Text(item, "verification"), links);
                // The rules below are applied in order and later ones override earlier ones:
                // "reproduced" becomes "code_path", features are always proposed hypotheses,
                // missing evidence or a verification shorter than 20 characters forces
                // "needs_investigation", and a supported bug needs code-path evidence.
                if (finding.EvidenceStrength == "reproduced") finding = finding with { EvidenceStrength = "code_path" };
                if (category == "feature") finding = finding with { Status = "proposed", EvidenceStrength = "hypothesis" };
                if (links.Count == 0 || finding.Verification.Length < 20) finding = finding with { Status = "needs_investigation", EvidenceStrength = "hypothesis" };
                // For example, a bug marked "supported" whose evidence points at "src/A.cs" while
                // its component is "src/B.cs" has no matching code path and becomes
                // "needs_investigation".
                if (category == "bug" && finding.Status == "supported" && !await HasCodePathEvidence(actor, projectId, run, finding, ct)) finding = finding with { Status = "needs_investigation", EvidenceStrength = "hypothesis" };
                await WriteOnce(actor, projectId, "review_finding", id, run.Scope, finding, ct);
            }
            if (ProjectIntelligenceReviewFindings.CanCreateBug(finding))
            {
                var operationId = Key(actor.AccountId, projectId, JsonSerializer.Serialize(run.Scope, JsonOptions), "review-bug", fingerprint);
                var workId = "piw_" + operationId;
                var source = new ProjectIntelligenceMaintenanceSource("", "", "workflow", workflow, id, finding.Revision);
                var work = await Read<ProjectIntelligenceWorkItemRevision>(actor, projectId, "work_item", workId, ct);
                if (work is null)
                {
                    // The bug's description is built from the finding's trigger, expected and
                    // observed behavior, impact and evidence strength, and it is tagged
                    // "project-review".
                    work = new(workId, 1, null, run.Scope, finding.Title, "bug", "proposed", "manual", null, [], "proposed", "unverified", [new("expected-behavior", finding.ExpectedBehavior, "unverified", links)], null, null, null, [$"project-intelligence:review_finding/{id}@{finding.Revision}"], finding.ExpectedBehavior, workflow.WorkspaceId, null, null, finding.Verification, operationId, null, null, Priority: 3, Description: $"Trigger: {finding.Trigger}\nExpected: {finding.ExpectedBehavior}\nObserved: {finding.ActualBehavior}\nImpact: {finding.Impact}\nEvidence: {finding.EvidenceStrength}", Tags: ["project-review"], Source: source);
                    var written = await store.WriteAsync(actor, new("work_item", workId, run.Scope, 0, 1), JsonSerializer.SerializeToElement(work, JsonOptions), "pi-maint:" + operationId, ct, new(operationId, source, "work.create", workId, ["kind", "title", "description", "acceptanceCriteria", "source"], true, null, "work_item"));
                    // As in AdoptFeaturesAsync, a failed create is accepted only if an item with
                    // the same id, scope, bug kind and operation id now exists.
                    if (!written.Ok)
                    {
                        work = await Read<ProjectIntelligenceWorkItemRevision>(actor, projectId, "work_item", workId, ct);
                        if (work is null || work.Scope != run.Scope || work.Kind != "bug" || work.OperationId != operationId)
                            throw new InvalidOperationException(written.Issues?.FirstOrDefault()?.Code ?? written.Code);
                    }
                }
                // A work item that is no longer a bug, or whose scope does not support the
                // finding's scope, is not linked. The finding then needs investigation, and an
                // archived bug makes the finding "dismissed".
                var linkableWork = work.Kind == "bug" && ProjectIntelligenceStore.SupportsScope(finding.Scope, work.Scope);
                var linked = finding with { Revision = finding.Revision + 1, PredecessorRevision = finding.Revision, Status = !linkableWork ? "needs_investigation" : work.Archived ? "dismissed" : "linked", WorkItemId = linkableWork ? workId : null, Resolution = !linkableWork ? "Existing work was reclassified; review it in Planning before creating another Bug." : work.Archived ? "Existing review work was archived; retained for investigation before reopening." : null };
                // This runs each time CanCreateBug accepts the finding, so every such call writes
                // a new finding revision.
                await Write(actor, "review_finding", id, run.Scope, finding.Revision, linked, ct);
                finding = linked;
            }
            results.Add(finding);
        }
        // The review stage is written once per run, even if findings are submitted over several
        // calls.
        await Stage(actor, projectId, run, "review", 2, ct);
        return new { findings = results, summary = "Supported defects are in the backlog. Feature ideas remain suggestions; uncertain findings need investigation." };
    }

    /// <summary>
    /// True when at least one evidence link points to a working-tree file whose path equals the
    /// finding's component, whose extension is one of the listed source-code types, and whose
    /// current captured content still has the digest stored for the source.
    /// </summary>
    private async Task<bool> HasCodePathEvidence(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceMappingRunRevision run, ProjectIntelligenceReviewFindingRevision finding, CancellationToken ct)
    {
        // Backslashes become slashes and anything after the first '#' is dropped, so
        // "src\\Api.cs#Run" is compared as "src/Api.cs".
        var component = finding.Component.Replace('\\', '/').Split('#', StringSplitOptions.None)[0];
        foreach (var link in finding.Evidence)
        {
            var evidence = await Read<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", link.EvidenceId, ct);
            var source = evidence is null ? null : await Read<ProjectIntelligenceSourceRevision>(actor, projectId, "source", evidence.SourceId, ct);
            if (source?.Kind is "file" && source.Locator.StartsWith("working-tree/", StringComparison.Ordinal))
            {
                var path = source.Locator["working-tree/".Length..];
                if (path != component) continue;
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension is not (".cs" or ".ts" or ".js" or ".py" or ".rs" or ".go" or ".tsx" or ".jsx" or ".mjs" or ".cpp" or ".java" or ".c")) continue;
                var cursor = JsonSerializer.Deserialize<DiscoveryCursor>(run.Cursor!, JsonOptions)!;
                // The file is read again from the run's session, so evidence pointing to a file
                // edited since capture does not count.
                var snapshot = await new ProjectIntelligenceSourceCaptureService(contextFactory, store, runtimeOptions, run.Workflow.WorkspaceId).ReadCurrentSnapshotAsync(actor, projectId, cursor.SessionId, [path], ct);
                var file = snapshot.Snapshot?.Files.SingleOrDefault();
                if (file is { Status: "captured" } && file.ContentDigest == source.ContentDigest) return true;
            }
        }
        return false;
    }
}
