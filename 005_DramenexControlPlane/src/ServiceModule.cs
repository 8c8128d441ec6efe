namespace Dramenex.ControlPlane;

/// <summary>Service module capability description.</summary>
public sealed record ServiceModuleDescriptor(
    string Id,
    string Name,
    string Description,
    string Version,
    string Source,
    ModuleTrustLevel TrustLevel,
    IReadOnlyList<string> Capabilities,
    ModuleHealth Health,
    string UiSchema,
    bool Installed,
    ModuleLifecycle Lifecycle = ModuleLifecycle.Unknown);

/// <summary>Independent service health.</summary>
public sealed record ModuleHealth(
    ModuleHealthStatus Status,
    string FriendlyMessage,
    DateTimeOffset? LastChecked,
    string? DiagnosticsSummary);
