/*
 * An immutable record that bundles a working directory, an optional memory pack, workspace and
 * session ids, an optional shared-memory server URL and token, memory options and a
 * root-registered flag.
 */
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;

namespace Dramenex.Code.Server;

internal sealed record LanvedorMcpMemoryCallContext(
    string WorkingDirectory,
    WorkspaceMemoryPack? MemoryPack,
    string? WorkspaceLabel,
    string SessionId,
    string WorkspaceId,
    string? SharedMemoryServerUrl,
    string? SharedMemoryBearerToken,
    CodeAgentMemoryOptions Memory,
    bool MemoryRootRegistered);
