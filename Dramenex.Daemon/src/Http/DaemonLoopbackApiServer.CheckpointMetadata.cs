using Dramenex.Auth;
using Dramenex.Daemon.Resume;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer
{
    /// <summary>
    /// The session's recorded workspace (code-config cwd, else its path), normalised, must equal the
    /// requested root; runtimeMode is the recorded runtime mode ("none" when unrecorded).
    /// </summary>
    private static bool TryValidateCheckpointMetadata(
        ResumableMetadata metadata,
        string expectedWorkspaceRoot,
        out string actualWorkspaceRoot,
        out string runtimeMode,
        out string error)
    {
        actualWorkspaceRoot = string.Empty;
        runtimeMode = string.IsNullOrWhiteSpace(metadata.CodeConfig?.RuntimeMode) ? "none" : metadata.CodeConfig!.RuntimeMode!;
        error = string.Empty;
        var recorded = string.IsNullOrWhiteSpace(metadata.CodeConfig?.Cwd) ? metadata.Path : metadata.CodeConfig!.Cwd;
        if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(recorded, out var normalized))
        {
            error = "session checkpoint workspace is not recorded";
            return false;
        }

        if (!string.Equals(normalized, expectedWorkspaceRoot, StringComparison.Ordinal))
        {
            error = "session checkpoint workspace did not match the request";
            return false;
        }

        actualWorkspaceRoot = normalized;
        return true;
    }
}
