/*
 * Sends one captured decision (title, summary, source message and tool call ids) to the server's
 * per-session project-intelligence endpoint. It then turns the reply into a receipt. RecordAsync
 * sends the request, and ReadBoundedResponseAsync reads a size-capped body. The parsed Response
 * must match the grant and the expected account before a receipt is built. A failed status, an
 * oversized or empty body, or any mismatch throws instead.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// The client, base URL and token are held per instance and reused for every call. RecordAsync
/// trims any trailing slash from serverUrl.
/// </summary>
internal sealed class ProjectIntelligenceDecisionReporter(
    HttpClient httpClient,
    string serverUrl,
    string machineBearerToken)
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching. MaxDepth 8 leaves room
    /// above the flat Response shape and rejects deeper nesting.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8
    };

    /// <summary>
    /// Byte cap on the reply body. It applies both to a declared Content-Length and to the bytes
    /// actually read.
    /// </summary>
    private const int MaxReceiptBytes = 8192;

    public async Task<CodeAgentProjectIntelligenceDecisionReceipt> RecordAsync(
        CodeAgentProjectIntelligenceExecutionGrant grant,
        string expectedAccountId,
        string sourceMessageId,
        string toolCallId,
        string title,
        string summary,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grant);

        using HttpRequestMessage request = new(
            HttpMethod.Post,
            $"{serverUrl.TrimEnd('/')}/v1/sessions/{Uri.EscapeDataString(grant.SessionId)}/project-intelligence/decisions")
        {
            Content = JsonContent.Create(new Request(
                SourceMessageId: sourceMessageId,
                ToolCallId: toolCallId,
                Title: title,
                Summary: summary))
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", machineBearerToken);
        // The grant token goes into its own header alongside the bearer token.
        // TryAddWithoutValidation stores it without header-value parsing.
        request.Headers.TryAddWithoutValidation(
            "X-Dramenex-Project-Intelligence-Execution-Grant",
            grant.Token);

        using HttpResponseMessage response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // A non-2xx status throws here, before any body is read.
        response.EnsureSuccessStatusCode();

        byte[] payload = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        Response body = JsonSerializer.Deserialize<Response>(payload, JsonOptions)
            ?? throw new InvalidDataException("The decision capture response was empty.");
        // Echoed scope fields must equal the grant's, ids must be non-blank and at most 512
        // characters, and revisions must be at least 1. A work-item revision is required exactly
        // when the grant names a work item. For example, a null grant.WorkItemId with
        // WorkItemRevision 3 fails.
        if (body.Code != "accepted"
            || body.AccountId != expectedAccountId
            || body.ProjectId != grant.ProjectId
            || body.SessionId != grant.SessionId
            || body.WorkspaceId != grant.WorkspaceId
            || body.WorkItemId != grant.WorkItemId
            || string.IsNullOrWhiteSpace(body.DecisionId)
            || body.DecisionId.Length > 512
            || body.DecisionRevision is null or < 1
            || string.IsNullOrWhiteSpace(body.SourceId)
            || body.SourceId.Length > 512
            || body.SourceRevision is null or < 1
            || string.IsNullOrWhiteSpace(body.EvidenceId)
            || body.EvidenceId.Length > 512
            || body.EvidenceRevision is null or < 1
            || (grant.WorkItemId is not null && body.WorkItemRevision is null or < 1)
            || (grant.WorkItemId is null && body.WorkItemRevision is not null))
        {
            throw new InvalidDataException("The decision capture response did not match the bound execution scope.");
        }

        // The null-forgiving reads of Value hold because the check above rejected null revisions.
        return new CodeAgentProjectIntelligenceDecisionReceipt(
            body.AccountId,
            body.ProjectId,
            body.SessionId,
            body.WorkspaceId,
            body.WorkItemId,
            body.DecisionId,
            body.DecisionRevision!.Value,
            body.SourceId,
            body.SourceRevision!.Value,
            body.EvidenceId,
            body.EvidenceRevision!.Value,
            body.WorkItemRevision);
    }

    private static async Task<byte[]> ReadBoundedResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A declared length over the cap fails before reading. A missing Content-Length falls
        // through to the counted loop.
        if (response.Content.Headers.ContentLength is > MaxReceiptBytes)
        {
            throw new InvalidDataException("The decision capture response exceeded its size limit.");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[1024];
        while (true)
        {
            int read = await stream
                .ReadAsync(chunk.AsMemory(), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // The check runs before writing, so an 8192-byte body passes and an 8193rd byte
            // throws, even without a Content-Length header.
            if (buffer.Length + read > MaxReceiptBytes)
            {
                throw new InvalidDataException("The decision capture response exceeded its size limit.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private sealed record Request(
        string SourceMessageId,
        string ToolCallId,
        string Title,
        string Summary);

    /// <summary>
    /// Nullable revisions let the check catch an absent value as well as one below 1.
    /// </summary>
    private sealed record Response(
        string Code,
        string AccountId,
        string ProjectId,
        string SessionId,
        string WorkspaceId,
        string? WorkItemId,
        string DecisionId,
        long? DecisionRevision,
        string SourceId,
        long? SourceRevision,
        string EvidenceId,
        long? EvidenceRevision,
        long? WorkItemRevision);
}
