using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Status of one package entry in the catalog.</summary>
public enum CatalogPackageStatus
{
    /// <summary>The package is available.</summary>
    Available,

    /// <summary>The package is a stub entry.</summary>
    Stub,

    /// <summary>The package entry is invalid.</summary>
    Invalid,

    /// <summary>The package is incompatible.</summary>
    Incompatible,
}

/// <summary>Status of one catalog source.</summary>
public enum CatalogSourceStatus
{
    /// <summary>The source status is unknown.</summary>
    Unknown,

    /// <summary>The source is ready.</summary>
    Ready,

    /// <summary>The source is empty.</summary>
    Empty,

    /// <summary>The source is unavailable.</summary>
    Unavailable,

    /// <summary>The source is invalid.</summary>
    Invalid,

    /// <summary>The source is disabled.</summary>
    Disabled,
}

/// <summary>Current custody state for an extension state memory root.</summary>
public enum ExtensionStateMemoryRootBindingKind
{
    /// <summary>The root is a protected Workspace scope.</summary>
    Workspace,

    /// <summary>The root is legacy Project rootPath compatibility.</summary>
    Project,

    /// <summary>The root is an approved Repository root attestation.</summary>
    Repository,
}
