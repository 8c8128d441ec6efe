/*
 * Immutable records describe a module's planned composition, which is a list of components, each
 * with its launch command, endpoints and private-database request; being records, they compare by
 * value.
 */
namespace Dramenex.Hosting;

public sealed record CellCompositionPlan(
    string ModuleId,
    string? Version,
    IReadOnlyList<CellComponentPlan> Components);

public sealed record CellComponentPlan(
    string ComponentId,
    string Cell,
    string Scope,
    string Runtime,
    string LaunchMode,
    string? AspireMaterializationHint,
    string Command,
    IReadOnlyList<string> Args,
    string? WorkingDirectory,
    string? HealthPath,
    IReadOnlyList<string> EnvVarNames,
    IReadOnlyList<CellComponentEndpointPlan> Endpoints,
    string? LogPathHint,
    ModulePrivateDatabaseRequest ModulePrivateDatabaseRequest);

public sealed record CellComponentEndpointPlan(
    string Name,
    string Path,
    string Protocol);

/// <summary>
/// Requested and Scope are set independently, and nothing here requires a Scope when Requested is
/// true.
/// </summary>
public sealed record ModulePrivateDatabaseRequest(
    bool Requested,
    string? Scope);
