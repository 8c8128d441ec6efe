/*
 * Adapts GitLab pipelines to the provider-neutral CI run model by listing, fetching, cancelling
 * and retrying pipelines through GitLabClient and mapping each result into a CiRun with normalized
 * status names. Cancel and retry first re-read the pipeline and check its mapped status, throwing
 * CiRunOperationException with a code before any change is requested. Jobs, with failure excerpts
 * taken from job traces, are loaded only for single-run results, never for list queries.
 */
using Dramenex.CodeAgent.Integrations.GitLab;

namespace Dramenex.CodeAgent.Integrations.Ci;

public sealed class GitLabCiRunsAdapter(GitLabClient client) : ICiRunsProviderAdapter
{
    public string Provider => "gitlab";

    public async Task<IReadOnlyList<CiRun>> ListRunsAsync(CiRunQuery query, CancellationToken ct)
    {
        // The limit is clamped before the call, so a limit of 0 becomes 1 and a limit of 200
        // becomes 50.
        var pipelines = await client.ListPipelinesAsync(query.Repository, query.Ref, Math.Clamp(query.Limit, 1, 50), ct).ConfigureAwait(false);
        var runs = new List<CiRun>(pipelines.Count);
        // Pipelines are mapped one after another with includeJobs false, so listing makes no
        // per-pipeline job or trace requests.
        foreach (var pipeline in pipelines) runs.Add(await MapAsync(query.Repository, pipeline, false, ct).ConfigureAwait(false));
        return runs;
    }

    public async Task<CiRun> GetRunAsync(string repository, string runId, CancellationToken ct)
    {
        // A non-numeric id such as "abc" is rejected here before any API call, with the same code
        // and message as ParseId.
        if (!long.TryParse(runId, out var id)) throw new CiRunOperationException("invalid_run_id", "GitLab run ids must be numeric.");
        var pipeline = await client.GetPipelineAsync(repository, id, ct).ConfigureAwait(false);
        return await MapAsync(repository, pipeline, true, ct).ConfigureAwait(false);
    }

    public async Task<CiRun> CancelRunAsync(string repository, string runId, CancellationToken ct)
    {
        var id = ParseId(runId);
        var current = MapStatus((await client.GetPipelineAsync(repository, id, ct).ConfigureAwait(false)).Status);
        // The check uses mapped names, so GitLab's "manual" and "waiting_for_resource" both count
        // as "waiting" and are cancellable.
        if (current != "queued" && current != "running" && current != "waiting") throw new CiRunOperationException("not_cancellable", "This GitLab pipeline cannot be cancelled in its current state.");
        var pipeline = await client.CancelPipelineAsync(repository, id, ct).ConfigureAwait(false);
        return await MapAsync(repository, pipeline, true, ct).ConfigureAwait(false);
    }

    public async Task<CiRun> RetryRunAsync(string repository, string runId, CancellationToken ct)
    {
        var id = ParseId(runId);
        var current = MapStatus((await client.GetPipelineAsync(repository, id, ct).ConfigureAwait(false)).Status);
        // GitLab reports "canceled" while the check expects "cancelled"; MapStatus converts
        // between the two spellings.
        if (current != "failed" && current != "cancelled") throw new CiRunOperationException("not_retryable", "This GitLab pipeline has no retryable failed or cancelled jobs.");
        var pipeline = await client.RetryPipelineAsync(repository, id, ct).ConfigureAwait(false);
        return await MapAsync(repository, pipeline, true, ct).ConfigureAwait(false);
    }

    private static long ParseId(string runId)
    {
        if (!long.TryParse(runId, out var id)) throw new CiRunOperationException("invalid_run_id", "GitLab run ids must be numeric.");
        return id;
    }

    private async Task<CiRun> MapAsync(string repository, GitLabPipeline pipeline, bool includeJobs, CancellationToken ct)
    {
        // When jobs are not requested, an empty collection stands in, so the loop below does
        // nothing and Jobs ends up empty.
        var gitlabJobs = includeJobs ? await client.GetPipelineJobsAsync(repository, pipeline.Id, ct).ConfigureAwait(false) : [];
        var jobs = new List<CiJob>(gitlabJobs.Count);
        foreach (var job in gitlabJobs)
        {
            string? excerpt = null;
            // This compares the raw GitLab status, before it is mapped.
            if (job.Status == "failed")
            {
                // A GitLabApiException while fetching a trace is swallowed and leaves the excerpt
                // null, so one unreadable trace does not fail the whole run; other exceptions
                // still propagate.
                try
                {
                    var trace = await client.GetJobTraceAsync(repository, job.Id, ct).ConfigureAwait(false);
                    excerpt = CiFailureExcerpt.Create(trace);
                }
                catch (GitLabApiException) { }
            }
            jobs.Add(new CiJob { Id = job.Id.ToString(), Name = job.Name, Stage = job.Stage, Status = MapStatus(job.Status), StartedAt = ParseTime(job.StartedAt), CompletedAt = ParseTime(job.FinishedAt), CanonicalUrl = CiRunUri.Sanitize(job.WebUrl), FailureExcerpt = excerpt });
        }
        // Capabilities are derived from the same status rules that CancelRunAsync and
        // RetryRunAsync enforce.
        var status = MapStatus(pipeline.Status);
        return new CiRun
        {
            Provider = Provider,
            Repository = repository,
            Id = pipeline.Id.ToString(),
            Name = $"Pipeline #{pipeline.Id}",
            Ref = pipeline.Ref,
            Revision = pipeline.Sha,
            Status = status,
            CreatedAt = ParseTime(pipeline.CreatedAt),
            StartedAt = ParseTime(pipeline.StartedAt),
            CompletedAt = ParseTime(pipeline.FinishedAt),
            CanonicalUrl = CiRunUri.Sanitize(pipeline.WebUrl),
            Jobs = jobs,
            Capabilities = new CiRunCapabilities { CanCancel = status is "queued" or "running" or "waiting", CanRetry = status is "failed" or "cancelled", CanWatch = !CiRunStatuses.IsTerminal(status) }
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive, so any status not listed, such as "Success", becomes
    /// "unknown".
    /// </summary>
    internal static string MapStatus(string status) => status switch
    {
        "success" => "succeeded", "failed" => "failed", "canceled" => "cancelled", "skipped" => "skipped",
        "running" => "running", "manual" or "waiting_for_resource" => "waiting",
        "created" or "pending" or "preparing" or "scheduled" => "queued",
        _ => "unknown"
    };

    /// <summary>
    /// A null, empty or unparseable timestamp yields null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value) => DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
}
