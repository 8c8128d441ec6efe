/*
 * Read-only shape of an agent memory query; SinceUtcMs and Limit are optional and may be null.
 */
using System.Text.Json;
using Sodium;

namespace Dramenex.Daemon.Sessions;

public interface IAgentMemoryRequest
{
    string WorkspaceId { get; }
    string Cwd { get; }
    string MemoryRoot { get; }
    string Source { get; }
    string Scope { get; }
    long? SinceUtcMs { get; }
    int? Limit { get; }
}
