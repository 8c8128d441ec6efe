namespace Dramenex.ServiceCatalog;

/// <summary>Result of restoring a verified governed memory archive.</summary>
public sealed record ExtensionStateMemoryRootArchiveRestoreResult(
    int FormatVersion,
    string SourceRegistryDigest,
    IReadOnlyList<ExtensionStateMemoryRootArchiveRebinding> Rebindings,
    ExtensionStateMemoryRootRegistrySnapshot DestinationSnapshot);
