/*
 * Sends a markdown artifact capture record (path, digest, byte length, capture time) to the server
 * for one session, then checks that the reply matches the execution grant before returning a
 * receipt. RecordAsync builds the POST, authenticating with both the machine bearer token and the
 * grant token header. ReadBoundedResponseAsync then reads at most 8 KiB of the reply. The JSON is
 * deserialized and accepted only if it echoes the grant's scope and carries valid ids and
 * revisions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Revisions are nullable, so a field missing from the reply deserializes to null and is rejected
/// by the range checks instead of passing as zero.
/// </summary>
internal sealed record ProjectIntelligenceMarkdownArtifactResponse(string Code,string WorkItemId,string SourceId,long? SourceRevision,string EvidenceId,long? EvidenceRevision,long? WorkItemRevision,string AccountId,string ProjectId,string SessionId,string WorkspaceId);

internal sealed class ProjectIntelligenceMarkdownArtifactReporter(HttpClient httpClient,string serverUrl,string machineBearerToken)
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, and MaxDepth limits how
    /// deeply the reply can nest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){MaxDepth=8};
    private const int MaxReceiptBytes=8*1024;

    public async Task<CodeAgentProjectIntelligenceMarkdownArtifactReceipt>RecordAsync(CodeAgentProjectIntelligenceExecutionGrant grant,string expectedAccountId,string relativePath,string contentDigest,long byteLength,DateTimeOffset capturedAtUtc,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grant);
        if(string.IsNullOrWhiteSpace(expectedAccountId))throw new InvalidDataException("The expected account scope is missing.");
        // TrimEnd prevents a double slash when serverUrl ends in '/', and escaping keeps the
        // session id inside a single path segment.
        using var request=new HttpRequestMessage(HttpMethod.Post,serverUrl.TrimEnd('/')+"/v1/sessions/"+Uri.EscapeDataString(grant.SessionId)+"/project-intelligence/markdown-artifacts")
        {Content=JsonContent.Create(new ProjectIntelligenceMarkdownArtifactRequest(relativePath,contentDigest,byteLength,capturedAtUtc))};
        request.Headers.Authorization=new("Bearer",machineBearerToken);
        request.Headers.TryAddWithoutValidation("X-Dramenex-Project-Intelligence-Execution-Grant",grant.Token);
        // ResponseHeadersRead returns before the body is buffered, so the size limit in
        // ReadBoundedResponseAsync controls how much is read.
        using var response=await httpClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var responseBytes=await ReadBoundedResponseAsync(response,cancellationToken).ConfigureAwait(false);
        var value=JsonSerializer.Deserialize<ProjectIntelligenceMarkdownArtifactResponse>(responseBytes,JsonOptions)??throw new InvalidDataException("The artifact capture response was empty.");
        // Any mismatch in the code, scope ids, id length or revision rejects the whole reply.
        if(value.Code!="accepted"||
            value.AccountId!=expectedAccountId||
            value.ProjectId!=grant.ProjectId||value.SessionId!=grant.SessionId||
            value.WorkspaceId!=grant.WorkspaceId||value.WorkItemId!=grant.WorkItemId||
            string.IsNullOrWhiteSpace(value.SourceId)||value.SourceId.Length>512||
            value.SourceRevision is not >=1||string.IsNullOrWhiteSpace(value.EvidenceId)||
            value.EvidenceId.Length>512||value.EvidenceRevision is not >=1||
            value.WorkItemRevision is not >=1)
            throw new InvalidDataException("The artifact capture response did not match the bound execution scope.");
        // The .Value reads cannot throw here because null revisions already failed the checks
        // above.
        return new(value.AccountId,value.ProjectId,value.SessionId,value.WorkspaceId,value.WorkItemId,value.WorkItemRevision.Value,value.SourceId,value.SourceRevision.Value,value.EvidenceId,value.EvidenceRevision.Value);
    }

    private static async Task<byte[]>ReadBoundedResponseAsync(HttpResponseMessage response,CancellationToken cancellationToken)
    {
        // A declared Content-Length over the limit is rejected before any read, and a missing
        // length falls through to the running count below.
        if(response.Content.Headers.ContentLength is > MaxReceiptBytes)throw new InvalidDataException("The artifact capture response exceeded its size limit.");
        await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer=new MemoryStream();
        var chunk=new byte[1024];
        while(true)
        {
            var count=await stream.ReadAsync(chunk,cancellationToken).ConfigureAwait(false);
            if(count==0)break;
            // For example, eight 1024-byte chunks total exactly 8192 bytes and pass, but any
            // further byte makes the sum exceed 8192 and throws.
            if(buffer.Length+count>MaxReceiptBytes)throw new InvalidDataException("The artifact capture response exceeded its size limit.");
            buffer.Write(chunk,0,count);
        }
        return buffer.ToArray();
    }
}
