/*
 * Produces an activation decision for one package capability on a given host and account, taking
 * the package digest explicitly plus an optional contribution and evaluation time.
 */
namespace Dramenex.Auth;

public interface IApplicationActivationEvaluator
{
    Task<ApplicationActivationDecision> EvaluateAsync(
        string hostInstanceId,
        string accountId,
        string applicationId,
        string packageId,
        string packageDigest,
        string capability,
        string contributionId = null,
        long? now = null,
        CancellationToken cancellationToken = default);
}
