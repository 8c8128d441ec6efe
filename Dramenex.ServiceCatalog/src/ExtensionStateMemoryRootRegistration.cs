namespace Dramenex.ServiceCatalog;

/// <summary>A memory root to register: the account and binding that own it, and its canonical path.</summary>
public sealed record ExtensionStateMemoryRootRegistration(
    string AccountId,
    ExtensionStateMemoryRootBindingKind BindingKind,
    string BindingId,
    string CanonicalRootPath);
