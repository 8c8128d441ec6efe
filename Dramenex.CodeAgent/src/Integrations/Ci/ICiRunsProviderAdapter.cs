/*
 * Adapter for one CI provider (named by Provider) that lists runs by query and gets, cancels or
 * retries a run by repository and run id.
 */
namespace Dramenex.CodeAgent.Integrations.Ci;

public interface ICiRunsProviderAdapter
{
    string Provider { get; }

    Task<IReadOnlyList<CiRun>> ListRunsAsync(CiRunQuery query, CancellationToken ct);

    Task<CiRun> GetRunAsync(string repository, string runId, CancellationToken ct);

    Task<CiRun> CancelRunAsync(string repository, string runId, CancellationToken ct);

    Task<CiRun> RetryRunAsync(string repository, string runId, CancellationToken ct);
}
