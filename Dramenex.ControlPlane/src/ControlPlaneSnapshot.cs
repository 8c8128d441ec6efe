namespace Dramenex.ControlPlane;

/// <summary>Complete control plane state.</summary>
public sealed record ControlPlaneSnapshot(
    MachineStatus Machine,
    IReadOnlyList<ServiceModuleDescriptor> Modules,
    UpdateStatus Update,
    DiagnosticBundleSummary Diagnostics,
    DateTimeOffset GeneratedAt);
