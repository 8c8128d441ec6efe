using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.ServiceCatalog;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Runs host-provided Git commands for catalog source materialization.
/// </summary>
public interface IGitCommandRunner
{
    /// <summary>Runs a Git command and throws when the process exits unsuccessfully.</summary>
    Task RunAsync(IReadOnlyList<string> args, CancellationToken ct = default);
}
