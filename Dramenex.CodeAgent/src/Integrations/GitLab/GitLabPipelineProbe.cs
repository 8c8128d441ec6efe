/*
 * Reads the local Git checkout and reports on a GitLab pipeline. GitLabRepo runs the git
 * executable to get the origin remote URL, HEAD commit and branch, and turns the remote URL into a
 * namespace/repo path. The records hold the parts of the GitLab pipeline and job JSON that are
 * used, and a snapshot combines them for serialization. On each poll, GitLabPipelineProbe fetches
 * the pipeline and takes its watch state from the pipeline status, then fetches the jobs to build
 * the status line.
 */
using Dramenex.CodeAgent.Watch;

namespace Dramenex.CodeAgent.Integrations.GitLab;

public static class GitLabRepo
{
    /// <summary>
    /// Resolves the project path (namespace/repo) from the local `.git` remote URL.
    /// </summary>
    public static async Task<string?> ResolveProjectPathAsync(string workingDir, CancellationToken ct)
    {
        // A null result means git is missing, exited with a non-zero code, or printed nothing, for
        // example when there is no origin remote.
        var remote = await GitAsync(workingDir, ct, ["remote", "get-url", "origin"]).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(remote)) return null;
        remote = remote.Trim();

        // Handle both SSH (git@host:ns/repo.git) and HTTPS (https://host/ns/repo.git)
        string? path;
        // Handles SCP-style remotes with no scheme: for "git@host:ns/repo.git" the path is
        // everything after the first colon, "ns/repo.git".
        if (remote.StartsWith("git@", StringComparison.Ordinal)
            || (remote.Contains('@') && remote.Contains(':') && !remote.Contains("://")))
        {
            var idx = remote.IndexOf(':', StringComparison.Ordinal);
            if (idx < 0) return null;
            path = remote[(idx + 1)..];
        }
        else if (Uri.TryCreate(remote, UriKind.Absolute, out var uri))
        {
            path = uri.AbsolutePath.TrimStart('/');
        }
        else
        {
            return null;
        }

        // The suffix check ignores case, so "ns/repo.GIT" also becomes "ns/repo".
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            path = path[..^4];
        // Strips leftover slashes, such as the one in a remote ending "repo/". If nothing is left,
        // the result is null rather than an empty path.
        path = path.Trim('/');
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public static Task<string?> HeadShaAsync(string workingDir, CancellationToken ct) =>
        GitAsync(workingDir, ct, ["rev-parse", "HEAD"]);

    /// <summary>
    /// In a detached HEAD state, git prints the literal "HEAD" instead of a branch name.
    /// </summary>
    public static Task<string?> CurrentBranchAsync(string workingDir, CancellationToken ct) =>
        GitAsync(workingDir, ct, ["rev-parse", "--abbrev-ref", "HEAD"]);

    private static async Task<string?> GitAsync(string workingDir, CancellationToken ct, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "git",
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as its own value, so no shell quoting is involved.
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = new System.Diagnostics.Process { StartInfo = psi };
            p.Start();
            // Both streams are drained at the same time, before waiting for exit, so the child
            // cannot stall on a full output pipe.
            var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = p.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            // Stderr is read only to keep the pipe moving. On failure it is dropped, and the
            // caller sees null.
            if (p.ExitCode != 0) return null;
            var stdout = stdoutTask.Result.Trim();
            return string.IsNullOrWhiteSpace(stdout) ? null : stdout;
        }
        catch (System.ComponentModel.Win32Exception) // git not installed
        {
            // Only a failure to start the process is turned into null. Cancellation and other
            // exceptions reach the caller.
            return null;
        }
    }
}

/// <summary>
/// Subset of the GitLab pipeline object that we care about. Anything else
/// the API returns is ignored by the deserializer (it's lenient by default).
/// </summary>
public sealed record GitLabPipeline
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; init; }
    /// <summary>
    /// Defaults to "unknown" when the response has no status field.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; init; } = "unknown";
    [System.Text.Json.Serialization.JsonPropertyName("ref")]
    public string? Ref { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("sha")]
    public string? Sha { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("source")]
    public string? Source { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("web_url")]
    public string? WebUrl { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("started_at")]
    public string? StartedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("finished_at")]
    public string? FinishedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("duration")]
    public double? Duration { get; init; }
}

/// <summary>
/// Subset of the GitLab job object.
/// </summary>
public sealed record GitLabJob
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("stage")]
    public string Stage { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; init; } = "unknown";
    [System.Text.Json.Serialization.JsonPropertyName("web_url")]
    public string? WebUrl { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("duration")]
    public double? Duration { get; init; }
    /// <summary>
    /// When true, the probe leaves a failed job out of its failed count.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("allow_failure")]
    public bool AllowFailure { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("started_at")]
    public string? StartedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("finished_at")]
    public string? FinishedAt { get; init; }
}

/// <summary>
/// Combines the project path, pipeline, jobs and watch details into one JSON object with camelCase
/// property names.
/// </summary>
public sealed record GitLabPipelineSnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("projectPath")]
    public required string ProjectPath { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("pipeline")]
    public required GitLabPipeline Pipeline { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("jobs")]
    public IReadOnlyList<GitLabJob> Jobs { get; init; } = [];
    /// <summary>Watch id for live polling. Null when the agent isn't actively watching.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("watchId")]
    public string? WatchId { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("watching")]
    public bool Watching { get; init; }
}

/// <summary>
/// Polls a single GitLab pipeline and surfaces a synthesized status line
/// suitable for the watch list (e.g. "Pipeline running — 4/9 job(s) done.").
/// </summary>
public sealed class GitLabPipelineProbe : IWatchProbe
{
    private readonly GitLabClient _client;
    private readonly string _projectId;
    /// <summary>
    /// Used only in Title. API calls use _projectId.
    /// </summary>
    private readonly string _projectPath;
    private readonly long _pipelineId;

    public GitLabPipelineProbe(GitLabClient client, string projectId, string projectPath, long pipelineId)
    {
        _client = client; _projectId = projectId; _projectPath = projectPath; _pipelineId = pipelineId;
    }

    public string Kind => "gitlab-pipeline";
    /// <summary>
    /// For example, pipeline 42 in "group/app" gives "Pipeline #42 · group/app".
    /// </summary>
    public string Title => $"Pipeline #{_pipelineId} · {_projectPath}";

    public async Task<WatchPoll> PollAsync(CancellationToken ct)
    {
        // This fetch is outside the try, so an error here fails the whole poll.
        var pipeline = await _client.GetPipelineAsync(_projectId, _pipelineId, ct).ConfigureAwait(false);
        var state = GitLabClient.MapState(pipeline.Status);
        string line;
        try
        {
            var jobs = await _client.GetPipelineJobsAsync(_projectId, _pipelineId, ct).ConfigureAwait(false);
            // Counts jobs in a terminal status. With 9 jobs where 4 have status success, failed,
            // canceled or skipped, a running pipeline reads "Pipeline running — 4/9 job(s) done."
            var done = jobs.Count(j => j.Status is "success" or "failed" or "canceled" or "skipped");
            // Counts only failed jobs that are not allowed to fail. With 2 such jobs out of 7, the
            // failed line reads "2 of 7 job(s) failed."
            var failed = jobs.Count(j => j.Status == "failed" && !j.AllowFailure);
            // Any state other than succeeded, failed or canceled shows the raw GitLab status with
            // the progress count.
            line = state switch
            {
                WatchState.Succeeded => $"Pipeline passed — {jobs.Count} job(s) succeeded.",
                WatchState.Failed => $"Pipeline failed — {failed} of {jobs.Count} job(s) failed.",
                WatchState.Canceled => "Pipeline was canceled.",
                _ => $"Pipeline {pipeline.Status} — {done}/{jobs.Count} job(s) done.",
            };
        }
        catch
        {
            // If fetching the jobs throws for any reason, the poll still returns the pipeline
            // status, just without job counts.
            line = "Pipeline " + pipeline.Status + ".";
        }
        // The state comes only from the pipeline status. The job list changes the text, never the
        // state.
        return new WatchPoll(state, line);
    }
}
