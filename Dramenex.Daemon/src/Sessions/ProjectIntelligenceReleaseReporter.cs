/*
 * Posts a release capture for a granted session to the server, and turns the JSON reply into a
 * receipt only when the reply echoes the caller's scope. RecordAsync builds the request from the
 * grant and the included work items, and sends both the machine bearer token and the grant token.
 * It reads at most 16 KiB of reply through ReadBoundedResponseAsync and parses the body before it
 * looks at the status. A success must match every scope field and confirm each included work item
 * by position. A failure with an in-scope, well-formed code goes to TryCreatePartialReceipt, whose
 * result is carried by a partial exception, and any other reply surfaces as an HTTP or data
 * exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Keeps no per-call state; the constructor sets the client, base URL and bearer token once, and
/// each RecordAsync call builds its own request and response.
/// </summary>
internal sealed class ProjectIntelligenceReleaseReporter
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, so a reply field
    /// "accountId" binds to AccountId. MaxDepth makes the parser reject replies nested more than
    /// twelve levels deep.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 12 };
    private readonly HttpClient httpClient;
    private readonly string serverUrl;
    private readonly string machineBearerToken;
    /// <summary>
    /// The reply body is capped at 16 * 1024 = 16384 bytes, checked against the declared
    /// Content-Length and again against the bytes actually read.
    /// </summary>
    private const int MaxReceiptBytes = 16 * 1024;

    public ProjectIntelligenceReleaseReporter(
        HttpClient httpClient,
        string serverUrl,
        string machineBearerToken)
    {
        this.httpClient = httpClient;
        this.serverUrl = serverUrl;
        this.machineBearerToken = machineBearerToken;
    }

    /// <summary>
    /// Only grant and includedWorkItems are null-checked here. The order of includedWorkItems
    /// matters, because a successful reply must list its relations in that same order.
    /// </summary>
    public async Task<CodeAgentProjectIntelligenceReleaseReceipt> RecordAsync(
        CodeAgentProjectIntelligenceExecutionGrant grant,
        string expectedAccountId,
        string sourceMessageId,
        string toolCallId,
        string version,
        string stream,
        string platform,
        string channel,
        string intendedScope,
        string artifactReference,
        IReadOnlyList<CodeAgentProjectIntelligenceReleaseIncludedWorkItem> includedWorkItems,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(includedWorkItems);
        // TrimEnd drops any trailing slash from the base URL so the path never gets a double
        // slash. EscapeDataString keeps characters such as '/' or '?' in the session id from
        // changing the route.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            serverUrl.TrimEnd('/')
                + "/v1/sessions/"
                + Uri.EscapeDataString(grant.SessionId)
                + "/project-intelligence/releases"
        )
        {
            Content = JsonContent.Create(new Request(
                sourceMessageId, toolCallId, version, stream, platform, channel,
                intendedScope, artifactReference,
                includedWorkItems.Select(item => new IncludedWorkItem(item.WorkItemId, item.ExpectedRevision)).ToArray()
            )),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            machineBearerToken
        );
        // The grant token travels in its own header beside the bearer token.
        // TryAddWithoutValidation adds it without parsing its format.
        request.Headers.TryAddWithoutValidation(
            "X-Dramenex-Project-Intelligence-Execution-Grant",
            grant.Token
        );
        // ResponseHeadersRead returns once headers arrive, so the body is pulled by the bounded
        // reader instead of being buffered whole by the client.
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken
        ).ConfigureAwait(false);
        var body = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is parsed before the status check, so a failure reply that is not valid JSON
        // raises a JSON error rather than an HTTP error. A JSON null literal yields null and is
        // turned into InvalidDataException.
        var saved = JsonSerializer.Deserialize<Response>(body, JsonOptions)
            ?? throw new InvalidDataException("The release capture response was empty.");
        // A non-success reply becomes a partial-save exception only if its code, scope and receipt
        // fields pass every check; otherwise EnsureSuccessStatusCode throws the plain HTTP error.
        if (!response.IsSuccessStatusCode)
        {
            // A missing code, the success code "accepted", a code over 128 characters, or a reply
            // naming another account, project, session, workspace or work item cannot describe a
            // partial save.
            if (saved.Code is null or "accepted" || saved.Code.Length > 128
                || !HasValidScope(saved, grant, expectedAccountId))
                response.EnsureSuccessStatusCode();
            if (!TryCreatePartialReceipt(saved, includedWorkItems, out var partial))
                response.EnsureSuccessStatusCode();
            // The inner HttpRequestException keeps the numeric status. The outer exception carries
            // the server's code and the confirmed identities.
            throw new CodeAgentProjectIntelligenceReleasePartialException(
                saved.Code,
                $"The release capture was saved in part ({saved.Code}).",
                partial,
                new HttpRequestException($"The release capture answered {(int)response.StatusCode}.", null, response.StatusCode)
            );
        }
        // Unlike HasValidScope, a success must name exactly the grant's work item, carry every id
        // with a positive revision, and return one relation per requested item.
        if (saved.Code != "accepted"
            || saved.AccountId != expectedAccountId
            || saved.ProjectId != grant.ProjectId
            || saved.SessionId != grant.SessionId
            || saved.WorkspaceId != grant.WorkspaceId
            || saved.WorkItemId != grant.WorkItemId
            || saved.WorkItemRevision is null or < 1
            || string.IsNullOrWhiteSpace(saved.ReleaseId) || saved.ReleaseId.Length > 512
            || saved.ReleaseRevision is null or < 1
            || string.IsNullOrWhiteSpace(saved.SourceId) || saved.SourceId.Length > 512
            || saved.SourceRevision is null or < 1
            || string.IsNullOrWhiteSpace(saved.EvidenceId) || saved.EvidenceId.Length > 512
            || saved.EvidenceRevision is null or < 1
            || saved.Relations is null
            || saved.Relations.Count != includedWorkItems.Count
            || saved.Relations.Any(item => item is null
                || string.IsNullOrWhiteSpace(item.WorkItemId)
                || item.WorkItemRevision is null or < 1
                || string.IsNullOrWhiteSpace(item.RelationId) || item.RelationId.Length > 512
                || item.RelationRevision is null or < 1))
        {
            throw new InvalidDataException("The release capture response did not match the bound execution scope.");
        }
        // Relations are matched by position, not as a set. For example, a request of [A rev 2, B
        // rev 5] answered with [B 5, A 2] is rejected even though the same pairs appear.
        for (var index = 0; index < saved.Relations.Count; index++)
        {
            if (saved.Relations[index].WorkItemId != includedWorkItems[index].WorkItemId
                || saved.Relations[index].WorkItemRevision != includedWorkItems[index].ExpectedRevision)
                throw new InvalidDataException(
                    "The release capture response did not confirm the requested included work revisions."
                );
        }
        // The null-forgiving operators rest on the null and range checks made above.
        return new CodeAgentProjectIntelligenceReleaseReceipt(
            saved.AccountId,
            saved.ProjectId,
            saved.SessionId,
            saved.WorkspaceId,
            saved.WorkItemId,
            saved.WorkItemRevision!.Value,
            saved.ReleaseId,
            saved.ReleaseRevision!.Value,
            [.. saved.Relations.Select(item => new CodeAgentProjectIntelligenceReleaseRelationReceipt(
                item.WorkItemId,
                item.WorkItemRevision!.Value,
                item.RelationId,
                item.RelationRevision!.Value
            ))],
            saved.SourceId,
            saved.SourceRevision!.Value,
            saved.EvidenceId,
            saved.EvidenceRevision!.Value
        );
    }

    /// <summary>
    /// The work item may be absent in a failure reply, since a partial save need not have reached
    /// it; if it is present, it must equal the grant's.
    /// </summary>
    private static bool HasValidScope(
        Response saved,
        CodeAgentProjectIntelligenceExecutionGrant grant,
        string accountId)
        => saved.AccountId == accountId
            && saved.ProjectId == grant.ProjectId
            && saved.SessionId == grant.SessionId
            && saved.WorkspaceId == grant.WorkspaceId
            && (saved.WorkItemId is null || saved.WorkItemId == grant.WorkItemId);

    /// <summary>
    /// Returns false whenever the reply cannot be trusted as a partial record. The out receipt is
    /// non-null only when the method returns true.
    /// </summary>
    private static bool TryCreatePartialReceipt(
        Response saved,
        IReadOnlyList<CodeAgentProjectIntelligenceReleaseIncludedWorkItem> requested,
        out CodeAgentProjectIntelligenceReleasePartialReceipt? receipt
    )
    {
        receipt = null;
        // Each id/revision pair must be wholly absent or carry a usable id; a revision with no id,
        // such as (null, 3), fails.
        if (string.IsNullOrWhiteSpace(saved.Code)
            || saved.Code.Length > 128
            || saved.Code == "accepted"
            || !OptionalReceiptPairIsWellFormed(saved.ReleaseId, saved.ReleaseRevision)
            || !OptionalReceiptPairIsWellFormed(saved.SourceId, saved.SourceRevision)
            || !OptionalReceiptPairIsWellFormed(saved.EvidenceId, saved.EvidenceRevision)
            || !OptionalReceiptPairIsWellFormed(saved.WorkItemId, saved.WorkItemRevision))
        {
            return false;
        }
        // A missing relation list counts as empty. Relations may then be fewer than requested, but
        // none may repeat a work item or name an item or revision that was not requested.
        var relations = saved.Relations ?? Array.Empty<Relation>();
        if (relations.Count > requested.Count
            || relations.Any(relation => relation is null
                || string.IsNullOrWhiteSpace(relation.WorkItemId)
                || relation.WorkItemRevision is null or < 1
                || string.IsNullOrWhiteSpace(relation.RelationId) || relation.RelationId.Length > 512
                || relation.RelationRevision is null or < 1)
            || relations.Select(relation => relation.WorkItemId).Distinct(StringComparer.Ordinal).Count() != relations.Count
            || relations.Any(relation => !requested.Any(item =>
                   item.WorkItemId == relation.WorkItemId
                   && item.ExpectedRevision == relation.WorkItemRevision)))
        {
            return false;
        }
        // A partial authenticated failure is only reported when the
        // server supplied at least one confirmed operational identity.
        if (saved.ReleaseRevision is null && saved.SourceRevision is null
            && saved.EvidenceRevision is null && relations.Count == 0)
            return false;
        // Ids whose revision is absent are dropped here. For example, ReleaseId "r" with no
        // ReleaseRevision passes the pair check but reaches the receipt as null.
        receipt = new CodeAgentProjectIntelligenceReleasePartialReceipt(
            saved.AccountId,
            saved.ProjectId,
            saved.SessionId,
            saved.WorkspaceId,
            ConfirmedId(saved.WorkItemId, saved.WorkItemRevision),
            ConfirmedRevision(saved.WorkItemRevision),
            ConfirmedId(saved.ReleaseId, saved.ReleaseRevision),
            ConfirmedRevision(saved.ReleaseRevision),
            [.. relations.Select(item => new CodeAgentProjectIntelligenceReleaseRelationReceipt(
                item.WorkItemId,
                item.WorkItemRevision!.Value,
                item.RelationId,
                item.RelationRevision!.Value))],
            ConfirmedId(saved.SourceId, saved.SourceRevision),
            ConfirmedRevision(saved.SourceRevision),
            ConfirmedId(saved.EvidenceId, saved.EvidenceRevision),
            ConfirmedRevision(saved.EvidenceRevision)
        );
        return true;
    }

    /// <summary>
    /// Accepts a pair when both values are absent, or when the id is non-blank, at most 512
    /// characters, and the revision is absent or positive.
    /// </summary>
    private static bool OptionalReceiptPairIsWellFormed(string? id, long? revision)
        => (id is null && revision is null)
            || (!string.IsNullOrWhiteSpace(id)
                && id.Length <= 512
                && revision is null or > 0);

    /// <summary>
    /// Together with ConfirmedRevision, this keeps an id only when its revision is positive, so the
    /// partial receipt reports only confirmed identities.
    /// </summary>
    private static string? ConfirmedId(string? id, long? revision)
        => revision is > 0 ? id : null;

    private static long? ConfirmedRevision(long? revision)
        => revision is > 0 ? revision : null;

    private static bool Paired(string? id, long? revision)
        => (id is null && revision is null)
            || (!string.IsNullOrWhiteSpace(id)
                && id.Length <= 512
                && revision is > 0);

    /// <summary>
    /// Bounds the body in two steps: a declared Content-Length over the cap fails before any read,
    /// and a missing or understated length is caught while streaming.
    /// </summary>
    private static async Task<byte[]> ReadBoundedResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken
    )
    {
        if (response.Content.Headers.ContentLength is > MaxReceiptBytes)
            throw new InvalidDataException("The release capture response exceeded its size limit.");
        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in 1024-byte chunks. A body of exactly 16384 bytes, sixteen full chunks, is
        // accepted, while one more byte trips the limit before it is written.
        var chunk = new byte[1024];
        while (true)
        {
            var read = await responseStream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                break;
            if (buffer.Length + read > MaxReceiptBytes)
                throw new InvalidDataException("The release capture response exceeded its size limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Mirrors the caller's work item as id plus expected revision. These are sent in request
    /// order, which the success check relies on.
    /// </summary>
    private sealed record IncludedWorkItem(string WorkItemId, long ExpectedRevision);
    private sealed record Request(
        string SourceMessageId,
        string ToolCallId,
        string Version,
        string Stream,
        string Platform,
        string Channel,
        string IntendedScope,
        string ArtifactReference,
        IReadOnlyList<IncludedWorkItem> IncludedWorkItems
    );
    /// <summary>
    /// Revisions are nullable so that an absent value in a reply can be told apart from zero and
    /// rejected, rather than defaulting silently.
    /// </summary>
    private sealed record Relation(string WorkItemId, long? WorkItemRevision, string RelationId, long? RelationRevision);
    /// <summary>
    /// Code is read without a null check, so a reply without it is caught by the explicit null
    /// tests in RecordAsync. The other nullable fields may be absent in partial failure replies.
    /// </summary>
    private sealed record Response(
        string Code,
        string AccountId,
        string ProjectId,
        string SessionId,
        string WorkspaceId,
        string? WorkItemId,
        long? WorkItemRevision,
        string? ReleaseId,
        long? ReleaseRevision,
        IReadOnlyList<Relation>? Relations,
        string? SourceId,
        long? SourceRevision,
        string? EvidenceId,
        long? EvidenceRevision
    );
}
