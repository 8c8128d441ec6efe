/*
 * Returns an environment snapshot, with BlockedReason left null unless a value is given.
 */
namespace Dramenex.Code.Server
{
    internal sealed record ExecutionEnvironmentMutationResult(
        ExecutionEnvironmentSnapshot Environment,
        string? BlockedReason = null);
}
