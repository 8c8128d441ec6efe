using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>Body for POST <c>/session-digest/run</c> (one synchronous Runner-Doom run + Binder apply).</summary>
public sealed record SessionDigestRunRequest(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot = null,
    [property: JsonPropertyName("throughSeq")] long ThroughSeq = 0,
    /// <summary>
    /// Optional transcript turns to distill this run. When omitted/empty, the endpoint reads the
    /// session's OWN buffered transcript (<c>transcript.jsonl</c> under the session-state dir,
    /// captured from the outbox by <c>ContextPackAssembler</c>): user text, filtered assistant
    /// text, and tool actions condensed by <c>ToolEventDigester</c> (no raw args/output payloads).
    /// <c>ThroughSeq</c> is both the external cursor AND the already-consumed watermark for that
    /// buffer, and stays authoritative when supplied.
    /// </summary>
    [property: JsonPropertyName("turns")] IReadOnlyList<SessionDigestTurnInput>? Turns = null);

/// <summary>Body for GET <c>/session-digest</c>.</summary>
public sealed record SessionDigestGetRequest(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot = null);

/// <summary>
/// Deterministic maintenance action over one durable candidate.
/// Currently only <c>incorporate</c>: reconverge and write/reference the fact (never deleting
/// evidence) WITHOUT invoking the model, i.e. no provider credits are spent.
/// </summary>
public sealed record SessionDigestCandidateActionRequest(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("candidateId")] string CandidateId,
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot = null);

/// <summary>JSON response for session-digest daemon endpoints.</summary>
public sealed record SessionDigestHttpResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("digest")] SessionDigestDocument? Digest,
    [property: JsonPropertyName("writeResults")] IReadOnlyList<MemoryWriteResult>? WriteResults = null)
{
    /// <summary>
    /// Scrubs both the document and the write results, so callers pass them in unfiltered.
    /// </summary>
    public static SessionDigestHttpResponse From(SessionDigestDocument document,
        IReadOnlyList<MemoryWriteResult>? writeResults = null)
        => new(Ok: true, Error: null, Digest: ScrubDocument(document),
            WriteResults: ScrubWriteResults(writeResults));

    /// <summary>
    /// Collections are empty arrays rather than null, and nothing goes through the filter because
    /// the digest carries only the two given IDs.
    /// </summary>
    public static SessionDigestHttpResponse Empty(string sessionId, string workspaceId)
        => new(Ok: true, Error: null,
            Digest: new SessionDigestDocument(sessionId, workspaceId, 0, 0, "idle", null,
                Array.Empty<SessionDigestCandidate>(), Array.Empty<string>(), Array.Empty<string>(), 0),
            WriteResults: null);

    /// <summary>
    /// Digest and write results stay null; only Ok and Error are set.
    /// </summary>
    public static SessionDigestHttpResponse Failed(string error)
        => new(Ok: false, Error: error, Digest: null);

    /// <summary>
    /// Last-mile secret guard for the digest response: every prose-bearing field is routed
    /// through <see cref="MemorySecretFilter.Scrub"/> so a secret copied into the digest cannot
    /// leak through the HTTP response. Candidates left empty after scrubbing are dropped.
    /// </summary>
    internal static SessionDigestDocument ScrubDocument(SessionDigestDocument doc)
    {
        // Text is scrubbed, then trimmed, then tested, so a candidate whose text was nothing but a
        // secret ends up blank and is dropped. The returned list can therefore be shorter than the
        // input. A null ProviderEventId stays null.
        var candidates = doc.Candidates
            .Select(c => c with
            {
                Text = MemorySecretFilter.Scrub(c.Text).Trim(),
                ProviderEventId = c.ProviderEventId is null
                    ? null
                    : MemorySecretFilter.Scrub(c.ProviderEventId).Trim(),
            })
            .Where(c => !string.IsNullOrWhiteSpace(c.Text))
            .ToArray();
        // Written fact IDs are scrubbed but never filtered out. The list keeps its length and
        // order even if an ID becomes empty.
        return doc with
        {
            Summary = doc.Summary is null ? null : MemorySecretFilter.Scrub(doc.Summary).Trim(),
            Candidates = candidates,
            WrittenFactIds = doc.WrittenFactIds
                .Select(id => MemorySecretFilter.Scrub(id).Trim())
                .ToArray(),
        };
    }

    private static IReadOnlyList<MemoryWriteResult>? ScrubWriteResults(
        IReadOnlyList<MemoryWriteResult>? results)
    {
        // Null stays null, so "no write results" stays distinct from an empty list.
        if (results is null)
        {
            return null;
        }
        // Every entry is kept, even if its fields become empty, unlike candidates.
        return results.Select(r => r with
        {
            Provider = MemorySecretFilter.Scrub(r.Provider).Trim(),
            EventId = r.EventId is null ? null : MemorySecretFilter.Scrub(r.EventId).Trim(),
            Error = r.Error is null ? null : MemorySecretFilter.Scrub(r.Error).Trim(),
        }).ToArray();
    }
}
