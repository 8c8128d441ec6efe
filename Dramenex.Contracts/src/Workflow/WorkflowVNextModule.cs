using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Typed module-local variable.
/// </summary>
public sealed record ModuleLocalVariable(string Name, string ValueType, JsonElement? DefaultValue = null);

/// <summary>
/// Immutable contract snapshot.
/// </summary>
public sealed record ModuleVersionRecord(
    string Id,
    string PackageId,
    string ModuleId,
    string Slug,
    int VersionNumber,
    string SemVer,
    string AccountId,
    string WorkspaceId,
    string Digest,
    JsonElement Graph,
    JsonElement InputSchema,
    JsonElement OutputSchema,
    IReadOnlyList<ModuleLocalVariable> LocalVariables,
    IReadOnlyList<AgentPermission> Capabilities,
    string RecursionPolicy,
    int MaxDepth,
    bool Immutable,
    JsonElement? Output,
    long PublishedAt);

/// <summary>
/// Locked module reference.
/// </summary>
public sealed record ModuleLock(string PackageId, string ModuleId, string VersionId, string LockedDigest);
