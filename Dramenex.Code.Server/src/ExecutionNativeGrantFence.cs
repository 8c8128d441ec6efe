using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using System.Globalization;

namespace Dramenex.Code.Server;

/// <summary>
/// Deterministic native-work grant fences include the durable writer epoch, so a split or reclaimed
/// writer cannot collide with a preexisting replay for a logically identical operation.
/// </summary>
internal static class ExecutionNativeGrantFence
{
    internal static string Create(WorkflowRunNativeWorkExecutionGrantContext grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        return Create(grant.Binding.WriterFencingToken, grant.GrantGeneration);
    }

    /// <summary>The fence of a grant as issued: its writer fencing token and generation.</summary>
    internal static string Create(long writerFencingToken, string grantGeneration)
    {
        if (writerFencingToken < 1L
            || !ExecutionWorkIdentityPolicy.IsDigest(grantGeneration))
        {
            throw new ArgumentException("The native-work grant fence is invalid.", nameof(grantGeneration));
        }

        // Formatted with the invariant culture so the fence string does not depend on locale; for
        // example, token 7 yields "native-v1:7:" followed by the generation digest.
        return string.Concat(
            "native-v1:",
            writerFencingToken.ToString(CultureInfo.InvariantCulture),
            ":",
            grantGeneration);
    }
}
