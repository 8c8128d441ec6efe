namespace Dramenex.ServiceCatalog;

/// <summary>A host-what-you-need component after runtime/version, component, provenance, dependency, and launch validation.</summary>
public sealed record ResolvedModuleComponent(
    string ComponentId,
    string Cell,
    string Scope,
    string RuntimeKind,
    string RuntimeVersion,
    ModuleEntry Entry,
    IReadOnlyList<string> Requires,
    IReadOnlyList<string> Capabilities,
    string LaunchMode,
    string InstallSubdirectory,
    ModuleComponentPlacementDeclaration? Placement,
    bool DefaultEnabled);
