/*
 * Handles the RPC calls for session digests: building a draft of candidate facts from a session's
 * turns, reading it back, and accepting or rejecting one candidate. Each handler resolves a
 * workspace memory root from the request's workspace id, cwd and memory root. The handlers that
 * write register that root, hold a per-session transaction from SessionDigestStore, load the
 * stored document, change it and save it. Accepting also sends the scrubbed candidate text to the
 * semantic memory service, saving a write-intent state before that call and the outcome after it.
 * Reading takes no transaction and registers nothing.
 */
using System.Net.Http;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

public static class SessionDigestRpcHandlers
{
    /// <summary>
    /// Builds or refreshes the digest for one session and returns it. When the request carries no
    /// turns, it rebuilds them from project memory run digests, and the previously stored document
    /// is handed to the digester together with the turns.
    /// </summary>
    public static async Task<SessionDigestHttpResponse> RunAsync(
        SessionDigestRunRequest req,
        DramenexPaths paths,
        string accountId,
        string serverUrl,
        string bearerToken,
        CodeAgentMemoryOptions memoryOptions,
        HttpClient httpClient,
        ILogger logger,
        CancellationToken ct)
    {
        // Null or whitespace session and workspace ids throw here, before any registration or disk
        // work.
        ArgumentNullException.ThrowIfNull(req);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);

        WorkspaceMemoryRoot root = WorkspaceMemoryRoot.Resolve(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths.HomeDir);
        // A blank cwd falls back to the resolved root directory, the same fallback the other
        // writing handlers use.
        await ExtensionStateMemoryRootRegistrationService
            .RegisterAsync(accountId, req.WorkspaceId, root, string.IsNullOrWhiteSpace(req.Cwd) ? root.Root : req.Cwd, paths.HomeDir, allowPersistedMemoryAgentEnvDac: false, ct)
            .ConfigureAwait(false);
        root.EnsureDirectories();
        // The session-digests folder under the memory directory is created up front;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(Path.Combine(root.MemoryDir, "session-digests"));
        var store = new SessionDigestStore(root);
        // The transaction lives until the method returns, so it covers the load, the digest and
        // the save below.
        using var transaction = await store.AcquireSessionTransactionAsync(req.SessionId, ct).ConfigureAwait(false);
        // Null on a session's first run; the digester then gets no previous document.
        SessionDigestDocument? previous = await store.TryLoadAsync(req.SessionId, ct).ConfigureAwait(false);

        IReadOnlyList<SessionDigestTurnInput> turns = req.Turns ?? Array.Empty<SessionDigestTurnInput>();
        if (turns.Count == 0)
        {
            string generalRoot = string.IsNullOrWhiteSpace(req.Cwd) ? root.Root : req.Cwd;
            using var general = new ProjectMemoryStore(
                generalRoot,
                serverUrl,
                bearerToken,
                httpClient,
                new WorkspaceMemoryPack(root),
                skillContext: null,
                memoryOptions: memoryOptions,
                workspaceId: req.WorkspaceId,
                sessionId: req.SessionId);

            // Reads run digests with 200 as the argument and turns them into turn inputs filtered
            // for this session id.
            IReadOnlyList<ProjectMemoryRun> runs = await general.ReadRunDigestsAsync(200, ct).ConfigureAwait(false);
            turns = SessionDigester.FromProjectRuns(runs, req.SessionId);
        }

        // The sequence the digest covers: a positive ThroughSeq wins; otherwise the highest turn
        // Seq; with no turns, the previous DigestedThroughSeq, else 0. Example: ThroughSeq 0 with
        // turns at 3, 7 and 5 gives 7; ThroughSeq 0, no turns and a previous digest at 12 gives
        // 12.
        long through = req.ThroughSeq > 0
            ? req.ThroughSeq
            : (turns.Count > 0
                ? turns.Max(static t => t.Seq)
                : previous?.DigestedThroughSeq ?? 0);

        var digester = new SessionDigester();
        SessionDigestDocument doc = digester.Digest(req.SessionId, req.WorkspaceId, through, turns, previous);
        // The document is scrubbed before it is saved, so the stored copy and the returned copy
        // match.
        doc = SessionDigestHttpResponse.ScrubDocument(doc);
        await store.SaveAsync(doc, ct).ConfigureAwait(false);
        logger.LogInformation(
            "Session digest draft for {SessionId}: {CandidateCount} candidates through seq {Seq}.",
            req.SessionId,
            doc.Candidates.Count,
            doc.DigestedThroughSeq);
        // No memory write happens here, so there are no write results to report.
        return SessionDigestHttpResponse.From(doc, writeResults: null);
    }

    /// <summary>
    /// Read-only lookup: it takes no transaction, registers nothing and creates no folders. A
    /// missing document gives an Empty response for the ids rather than a failure.
    /// </summary>
    public static async Task<SessionDigestHttpResponse> GetAsync(
        SessionDigestGetRequest req,
        DramenexPaths paths,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);

        WorkspaceMemoryRoot root = WorkspaceMemoryRoot.Resolve(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths.HomeDir);
        var store = new SessionDigestStore(root);
        SessionDigestDocument? doc = await store.TryLoadAsync(req.SessionId, ct).ConfigureAwait(false);

        return doc is null
            ? SessionDigestHttpResponse.Empty(req.SessionId, req.WorkspaceId)
            : SessionDigestHttpResponse.From(doc, writeResults: null);
    }

    /// <summary>
    /// Accepts one candidate by writing its scrubbed text to semantic memory and recording the
    /// write outcome on the candidate. Known problems come back as Failed responses with a code and
    /// do not throw.
    /// </summary>
    public static async Task<SessionDigestHttpResponse> AcceptAsync(
        SessionDigestCandidateActionRequest req,
        DramenexPaths paths,
        string accountId,
        string serverUrl,
        string bearerToken,
        CodeAgentMemoryOptions memoryOptions,
        HttpClient httpClient,
        ILogger logger,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.CandidateId);

        WorkspaceMemoryRoot root = WorkspaceMemoryRoot.Resolve(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths.HomeDir);
        await ExtensionStateMemoryRootRegistrationService
            .RegisterAsync(
                accountId,
                req.WorkspaceId,
                root,
                string.IsNullOrWhiteSpace(req.Cwd) ? root.Root : req.Cwd,
                paths.HomeDir,
                allowPersistedMemoryAgentEnvDac: false,
                ct)
            .ConfigureAwait(false);
        var store = new SessionDigestStore(root);
        using var transaction = await store.AcquireSessionTransactionAsync(req.SessionId, ct).ConfigureAwait(false);
        SessionDigestDocument? doc = await store.TryLoadAsync(req.SessionId, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return SessionDigestHttpResponse.Failed("digest_not_found");
        }

        // Ordinal linear search by candidate id; if ids repeat, the first match is used.
        int idx = -1;
        for (int i = 0; i < doc.Candidates.Count; i++)
        {
            if (string.Equals(doc.Candidates[i].Id, req.CandidateId, StringComparison.Ordinal))
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            return SessionDigestHttpResponse.Failed("candidate_not_found");
        }

        SessionDigestCandidate candidate = doc.Candidates[idx];
        // Accepted candidates whose write status is failed, outcome_unknown or pending go through
        // the write again. Any other accepted candidate, for example indexed, is returned
        // unchanged. A candidate that is neither accepted nor proposed, such as a rejected one,
        // fails.
        bool existingAccepted = string.Equals(candidate.Status, "accepted", StringComparison.Ordinal);
        bool existingWriteFailed = existingAccepted
            && string.Equals(candidate.WriteStatus, "failed", StringComparison.Ordinal);
        bool existingOutcomeUnknown = existingAccepted
            && (string.Equals(candidate.WriteStatus, "outcome_unknown", StringComparison.Ordinal)
                || string.Equals(candidate.WriteStatus, "pending", StringComparison.Ordinal));

        if (existingAccepted && !existingWriteFailed && !existingOutcomeUnknown)
        {
            return SessionDigestHttpResponse.From(doc, writeResults: null);
        }
        if (!existingAccepted && !string.Equals(candidate.Status, "proposed", StringComparison.Ordinal))
        {
            return SessionDigestHttpResponse.Failed("candidate_not_proposed");
        }

        // A blank entity type defaults to session-fact; code-note text gets a session-fact prefix
        // before it is stored.
        string entityType = string.IsNullOrWhiteSpace(candidate.EntityType)
            ? "session-fact"
            : candidate.EntityType!;
        string storeText = string.Equals(entityType, "code-note", StringComparison.Ordinal)
            ? "[session-fact] " + candidate.Text
            : candidate.Text;
        // After scrubbing, the redaction markers are removed only for the secret check. Text that
        // is empty after scrubbing, or that still looks secret, is refused before any network
        // call.
        string scrubbed = MemorySecretFilter.Scrub(storeText).Trim();
        string secretProbe = scrubbed.Replace(
            "[redacted]",
            string.Empty,
            StringComparison.Ordinal);
        if (string.IsNullOrWhiteSpace(scrubbed) || MemorySecretFilter.LooksSecret(secretProbe))
        {
            return SessionDigestHttpResponse.Failed("candidate_scrubbed_empty");
        }

        // A null options object is replaced with defaults before the client is built.
        memoryOptions ??= new CodeAgentMemoryOptions();
        var client = new SemanticMemoryClient(
            httpClient,
            serverUrl,
            bearerToken,
            memoryOptions,
            workspaceId: req.WorkspaceId,
            sessionId: req.SessionId,
            logger: logger);

        // Persist write intent before the external write.
        var pending = doc.Candidates.ToList();
        // Marking the candidate outcome_unknown and clearing ProviderEventId means that, if the
        // process stops or the write throws after this save, the stored candidate is in a state
        // the retry check above accepts.
        pending[idx] = candidate with { Status = "accepted", WriteStatus = "outcome_unknown", ProviderEventId = null };
        SessionDigestDocument writeIntent = SessionDigestHttpResponse.ScrubDocument(doc with
        {
            UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Candidates = pending
        });
        // A separate 15-second token, not ct, bounds this save, so cancelling the request does not
        // stop the intent from being stored.
        using (var intentCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            await store.SaveAsync(writeIntent, intentCts.Token).ConfigureAwait(false);

        // This call uses the request token; if it throws, the saved document stays at
        // outcome_unknown.
        MemoryWriteResult result = await client.AcceptSessionDigestCandidateAsync(
            req.SessionId,
            req.WorkspaceId,
            req.CandidateId,
            scrubbed,
            entityType,
            ct).ConfigureAwait(false);
        MemoryWriteResult[] results = [result];

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var updatedCandidates = writeIntent.Candidates.ToList();
        // Rebuilt from the candidate as loaded, carrying the new write status; ProviderEventId is
        // kept only when the service reports pending.
        updatedCandidates[idx] = candidate with
        {
            Status = "accepted",
            WriteStatus = result.Status,
            ProviderEventId = result.Status == "pending" ? result.EventId : null
        };

        var written = writeIntent.WrittenFactIds.ToList();
        // Only an indexed result adds its event id to WrittenFactIds, and the ordinal Contains
        // check keeps a retried accept from adding the same id twice.
        string? addedFact = result.Status == "indexed" ? result.EventId : null;
        if (!string.IsNullOrWhiteSpace(addedFact) &&
            !written.Contains(addedFact, StringComparer.Ordinal))
        {
            written.Add(addedFact!);
        }

        SessionDigestDocument updated = writeIntent with
        {
            UpdatedAtMs = now,
            Candidates = updatedCandidates,
            WrittenFactIds = written
        };
        updated = SessionDigestHttpResponse.ScrubDocument(updated);

        // The outcome is saved under its own 15-second token, so a request cancelled after the
        // external write still records the result.
        using (var intentCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            await store.SaveAsync(updated, intentCts.Token).ConfigureAwait(false);

        // Unlike the other responses, this one includes the single write result.
        return SessionDigestHttpResponse.From(updated, results);
    }

    /// <summary>
    /// Marks one proposed candidate as rejected, with no call to the memory service.
    /// </summary>
    public static async Task<SessionDigestHttpResponse> RejectAsync(
        SessionDigestCandidateActionRequest req,
        DramenexPaths paths,
        string accountId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(req.CandidateId);

        WorkspaceMemoryRoot root = WorkspaceMemoryRoot.Resolve(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths.HomeDir);
        await ExtensionStateMemoryRootRegistrationService
            .RegisterAsync(
                accountId,
                req.WorkspaceId,
                root,
                string.IsNullOrWhiteSpace(req.Cwd) ? root.Root : req.Cwd,
                paths.HomeDir,
                allowPersistedMemoryAgentEnvDac: false,
                ct)
            .ConfigureAwait(false);
        var store = new SessionDigestStore(root);
        using var transaction = await store.AcquireSessionTransactionAsync(req.SessionId, ct).ConfigureAwait(false);
        SessionDigestDocument? doc = await store.TryLoadAsync(req.SessionId, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return SessionDigestHttpResponse.Failed("digest_not_found");
        }

        int idx = -1;
        for (int i = 0; i < doc.Candidates.Count; i++)
        {
            if (string.Equals(doc.Candidates[i].Id, req.CandidateId, StringComparison.Ordinal))
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            return SessionDigestHttpResponse.Failed("candidate_not_found");
        }

        SessionDigestCandidate candidate = doc.Candidates[idx];
        // Rejected and accepted candidates are both returned unchanged, so a candidate that is
        // already accepted cannot be rejected afterwards.
        if (string.Equals(candidate.Status, "rejected", StringComparison.Ordinal) ||
            string.Equals(candidate.Status, "accepted", StringComparison.Ordinal))
        {
            return SessionDigestHttpResponse.From(doc, writeResults: null);
        }

        var updatedCandidates = doc.Candidates.ToList();
        updatedCandidates[idx] = candidate with { Status = "rejected" };

        SessionDigestDocument updated = doc with
        {
            UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Candidates = updatedCandidates
        };
        updated = SessionDigestHttpResponse.ScrubDocument(updated);
        // This save uses the request token directly, since no external write has to be recorded.
        await store.SaveAsync(updated, ct).ConfigureAwait(false);
        return SessionDigestHttpResponse.From(updated, writeResults: null);
    }
}
