/*
 * Adapts GitHub Actions workflow runs to the provider-neutral CiRun model under the provider name
 * "github". Listing maps runs without their jobs, while fetching one run also loads its jobs,
 * their steps and, for failed jobs, a log excerpt. Cancel and retry first re-read the run and
 * check its mapped status, then send the provider call and return a freshly fetched run. Every
 * status passes through MapStatus, so the operation checks and the capability flags on each run
 * agree.
 */
namespace Dramenex.CodeAgent.Integrations.Ci;

public sealed class GitHubActionsAdapter(GitHubActionsClient client) : ICiRunsProviderAdapter
{
    public string Provider => "github";
    public async Task<IReadOnlyList<CiRun>> ListRunsAsync(CiRunQuery query, CancellationToken ct)
    {
        // Jobs are not loaded for listed runs, so a listing costs one request instead of extra job
        // and log requests per run.
        var runs = await client.ListRunsAsync(query.Repository, query.Ref, query.Limit, ct).ConfigureAwait(false);
        var mapped = new List<CiRun>(runs.Count);
        foreach (var run in runs) mapped.Add(await MapAsync(query.Repository, run, false, ct).ConfigureAwait(false));
        return mapped;
    }
    public async Task<CiRun> GetRunAsync(string repository, string runId, CancellationToken ct)
    {
        if (!long.TryParse(runId, out var id)) throw new CiRunOperationException("invalid_run_id", "GitHub run ids must be numeric.");
        var run = await client.GetRunAsync(repository, id, ct).ConfigureAwait(false);
        return await MapAsync(repository, run, true, ct).ConfigureAwait(false);
    }
    public async Task<CiRun> CancelRunAsync(string repository, string runId, CancellationToken ct)
    {
        // Run ids arrive as strings, and a non-numeric id fails with invalid_run_id before any
        // request is sent.
        var id = ParseId(runId); var run = await client.GetRunAsync(repository, id, ct).ConfigureAwait(false);
        var status = MapStatus(run.Status, run.Conclusion);
        // Only queued, running and waiting runs can be cancelled, which is the same set that sets
        // CanCancel in MapAsync; for example, conclusion "success" maps to succeeded and is
        // rejected here.
        if (status is not ("queued" or "running" or "waiting")) throw new CiRunOperationException("not_cancellable", "This GitHub Actions run cannot be cancelled in its current state.");
        await client.CancelRunAsync(repository, id, ct).ConfigureAwait(false);
        // Re-reading through GetRunAsync returns the run, with its jobs, as the provider reports
        // it after accepting the request.
        return await GetRunAsync(repository, runId, ct).ConfigureAwait(false);
    }
    public async Task<CiRun> RetryRunAsync(string repository, string runId, CancellationToken ct)
    {
        var id = ParseId(runId); var run = await client.GetRunAsync(repository, id, ct).ConfigureAwait(false);
        // Retry reruns only failed jobs, so it is allowed just when the run maps to failed, which
        // matches CanRetry.
        if (MapStatus(run.Status, run.Conclusion) is not "failed") throw new CiRunOperationException("not_retryable", "This GitHub Actions run has no retryable failed jobs.");
        await client.RetryFailedJobsAsync(repository, id, ct).ConfigureAwait(false);
        return await GetRunAsync(repository, runId, ct).ConfigureAwait(false);
    }
    private static long ParseId(string runId) => long.TryParse(runId, out var id) ? id : throw new CiRunOperationException("invalid_run_id", "GitHub run ids must be numeric.");
    private async Task<CiRun> MapAsync(string repository, GitHubWorkflowRun run, bool includeJobs, CancellationToken ct)
    {
        var jobsRaw = includeJobs ? await client.GetJobsAsync(repository, run.Id, ct).ConfigureAwait(false) : [];
        var jobs = new List<CiJob>();
        foreach (var job in jobsRaw)
        {
            var jobId = job.Id.ToString();
            string? failure = null;
            if (MapStatus(job.Status, job.Conclusion) == "failed")
                try { failure = CiFailureExcerpt.Create(await client.GetJobLogAsync(repository, job.Id, ct).ConfigureAwait(false)); } catch (CiRunOperationException) { }
            jobs.Add(new CiJob { Id = jobId, Name = job.Name, Status = MapStatus(job.Status, job.Conclusion), StartedAt = job.StartedAt, CompletedAt = job.CompletedAt, CanonicalUrl = CiRunUri.Sanitize(job.HtmlUrl), FailureExcerpt = failure });
            // Steps are flattened into the same list as child entries keyed by job and step
            // number, and they reuse the job's URL. For example, step 3 of job 42 becomes
            // "42:step:3" with ParentId "42".
            jobs.AddRange(job.Steps.Select(step => new CiJob { Id = $"{jobId}:step:{step.Number}", ParentId = jobId, Name = step.Name, Stage = "step", Status = MapStatus(step.Status, step.Conclusion), StartedAt = step.StartedAt, CompletedAt = step.CompletedAt, CanonicalUrl = CiRunUri.Sanitize(job.HtmlUrl) }));
        }
        var status = MapStatus(run.Status, run.Conclusion);
        // UpdatedAt is used as the completion time only when the mapped status is terminal. When
        // both names are missing, a fallback name is built from the run id.
        return new CiRun
        {
            Provider = Provider, Repository = repository, Id = run.Id.ToString(), Name = run.Name ?? run.DisplayTitle ?? $"Workflow run #{run.Id}",
            Ref = run.HeadBranch, Revision = run.HeadSha, Status = status, CreatedAt = run.CreatedAt, StartedAt = run.RunStartedAt,
            CompletedAt = CiRunStatuses.IsTerminal(status) ? run.UpdatedAt : null, CanonicalUrl = CiRunUri.Sanitize(run.HtmlUrl), Jobs = jobs,
            Capabilities = new() { CanCancel = status is "queued" or "running" or "waiting", CanRetry = status == "failed", CanWatch = !CiRunStatuses.IsTerminal(status) }
        };
    }
    /// <summary>
    /// Conclusion takes precedence over status: conclusion "timed_out" gives failed whatever the
    /// status, and a null conclusion with status "in_progress" gives running. Any value not listed
    /// maps to unknown.
    /// </summary>
    internal static string MapStatus(string? status, string? conclusion) => conclusion switch
    {
        "success" => "succeeded", "failure" or "timed_out" or "action_required" or "stale" => "failed",
        "cancelled" => "cancelled", "skipped" or "neutral" => "skipped",
        _ => status switch { "in_progress" => "running", "waiting" or "pending" or "requested" => "waiting",
            "queued" => "queued", "completed" when conclusion is null => "unknown", _ => "unknown" }
    };
}
