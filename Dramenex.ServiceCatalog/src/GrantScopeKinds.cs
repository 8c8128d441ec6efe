namespace Dramenex.ServiceCatalog;

/// <summary>Well-known grant scope kinds for the state capability.</summary>
public static class GrantScopeKinds
{
    /// <summary>Scoped to a named consumer workspace.</summary>
    public const string Workspace = "workspace";
    /// <summary>Scoped to the current process session.</summary>
    public const string Session = "session";
    /// <summary>Scoped to the current machine.</summary>
    public const string Machine = "machine";
    /// <summary>Scoped to an approved absolute root path.</summary>
    public const string ApprovedAbsolute = "approvedAbsolute";
}
