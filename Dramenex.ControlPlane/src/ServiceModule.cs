namespace Dramenex.ControlPlane;

/// <summary>Service module capability description.</summary>
public sealed record ServiceModuleDescriptor(
    string Id,
    string Name,
    string Description,
    string Version,
    string SourceKind,
    ModuleTrustLevel TrustLevel,
    IReadOnlyList<string> Capabilities,
    ModuleHealth Health,
    string? PackageId,
    bool Enabled,
    ModuleLifecycle Lifecycle = ModuleLifecycle.Unknown);

/// <summary>Independent service health.</summary>
public sealed record ModuleHealth(
    ModuleHealthStatus Status,
    string FriendlyMessage,
    DateTimeOffset? LastChecked,
    string? DiagnosticsSummary = null);
