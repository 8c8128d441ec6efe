using System.Text.Json.Nodes;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

/// <summary>One exact package-declared permission. No granted consequence or effective scope can be represented here.</summary>
public sealed record DeclaredPermission(string Id, JsonObject Scope, string Reason);

/// <summary>The only host capability surface that may authorize a verified installed package.</summary>
public sealed record InstalledPackageCapabilities(
    CapabilityBundle Declared,
    IReadOnlyList<DeclaredPermission> Permissions,
    IReadOnlySet<string> InstallAccepted);
