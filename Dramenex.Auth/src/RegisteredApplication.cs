/*
 * Holds a fixed registry of application identities and resolves client product strings and token
 * application ids against it. Every entry is a static property built once during type
 * initialization. Three named clients and the catch-all legacy client come from one factory that
 * grants the full client action set, while the daemon and internal services declare their own
 * scopes and actions. Two private tables index the same nine entries by id, compared ordinally,
 * and by product alias, ignoring case. Resolve maps the product first, then requires any supplied
 * token application id to name that same entry.
 */
namespace Dramenex.Auth;

/// <summary>
/// Immutable registry entry. Intentionally not mutable at runtime: application
/// identities are security policy, not tenant data.
/// </summary>
public sealed record RegisteredApplication(
    string Id,
    string Profile,
    string Audience,
    IReadOnlyList<string> ProductAliases,
    IReadOnlyList<string> Scopes,
    IReadOnlySet<string> Actions,
    IReadOnlySet<string> ResourceKinds,
    bool UsesLegacyScopeCompatibility,
    string RetirementPlan);

public static class RegisteredApplications
{
    /// <summary>
    /// These ids are the keys of ById, so TryGet, Get and Resolve must match them exactly, case
    /// included.
    /// </summary>
    public const string Code = "app.dramenex-code";
    public const string Os = "app.dramenex-os";
    public const string Mobile = "app.dramenex-mobile";
    public const string Daemon = "app.dramenex-daemon";
    public const string WorkflowDesigner = "app.dramenex-workflow-designer";
    public const string Platform = "app.dramenex-platform";
    public const string ExtensionHost = "app.dramenex-extension-host";
    public const string WorkflowRuntime = "app.dramenex-workflow-runtime";
    public const string LegacyClient = "app.legacy-client";

    /// <summary>
    /// CreateLegacyClient picks this text only for the catch-all entry; the named legacy clients
    /// get NamedLegacyRetirement.
    /// </summary>
    private const string LegacyRetirement =
        "Keep full Auth V3 client entitlements until the named product is registered or the client migrates onto an explicit application id. Unknown product strings are telemetried as app.legacy-client and must not be silently narrowed.";

    private const string NamedLegacyRetirement =
        "Issued Code, OS, and mobile clients keep the historical client action set. New least-privilege apps must register separately; do not reuse this profile to shrink released tokens.";

    /// <summary>
    /// Every entry built here has the public-client audience, the mobile scope set, legacy-client
    /// resource kinds and UsesLegacyScopeCompatibility true; only the id, aliases and retirement
    /// text differ.
    /// </summary>
    private static RegisteredApplication CreateLegacyClient(string id, IReadOnlyList<string> aliases)
        => new(
            id,
            "legacy-compatibility",
            "public-client",
            aliases,
            DeviceAuthScopes.MobileApp,
            new HashSet<string>(AccountActions.ClientProductActions, StringComparer.Ordinal),
            AuthorizationResourceKinds.LegacyClient,
            true,
            id == LegacyClient ? LegacyRetirement : NamedLegacyRetirement);

    /// <summary>
    /// ResolveProduct consults this only after the alias lookup misses, ignoring case, so
    /// "Dramenex-Legacy" also resolves to LegacyClientApp.
    /// </summary>
    public static IReadOnlySet<string> GrandfatheredLegacyProducts { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dramenex-legacy" };

    /// <summary>
    /// Aliases feed ByProduct; for example "dramenex-code-standalone" resolves to CodeApp, and so
    /// does a blank product.
    /// </summary>
    public static RegisteredApplication CodeApp { get; } = CreateLegacyClient(Code, ["dramenex-code", "dramenex-code-standalone"]);
    public static RegisteredApplication OsApp { get; } = CreateLegacyClient(Os, ["dramenex-os"]);
    public static RegisteredApplication MobileApp { get; } = CreateLegacyClient(Mobile, ["dramenex-mobile", "dramenex-ios", "dramenex-android"]);

    public static RegisteredApplication DaemonApp { get; } = new(
        Daemon, "daemon", "daemon-control", ["dramenex-daemon"], DeviceAuthScopes.Daemon,
        new HashSet<string>(AccountActions.MachineCapabilityActions, StringComparer.Ordinal),
        AuthorizationResourceKinds.Daemon, true,
        "Daemon tokens stay on the daemon-control audience and machine actions. They are not public app clients.");

    public static RegisteredApplication WorkflowDesignerApp { get; } = new(
        WorkflowDesigner, "workflow-designer", "public-client", ["dramenex-workflow-designer"], DeviceAuthScopes.WorkflowDesigner,
        new HashSet<string>(AccountActions.WorkflowDesignerActions, StringComparer.Ordinal),
        AuthorizationResourceKinds.WorkflowDesigner, false,
        "Least-privilege public client. Expand only through this registration.");

    /// <summary>
    /// With no aliases, this entry and the other internal-service ones cannot come from a product
    /// string; TryGet and Get find them, but Resolve rejects their id because no product maps to
    /// them.
    /// </summary>
    public static RegisteredApplication PlatformApp { get; } = new(
        Platform, "platform", "internal-service", [], DeviceAuthScopes.Platform,
        new HashSet<string>(AccountActions.PlatformActions, StringComparer.Ordinal),
        AuthorizationResourceKinds.Platform, false,
        "Internal host identity. Not a pairable public client.");

    public static RegisteredApplication ExtensionHostApp { get; } = new(
        ExtensionHost, "extension-host", "internal-service", [], DeviceAuthScopes.ExtensionHost,
        new HashSet<string>(AccountActions.ExtensionHostActions, StringComparer.Ordinal),
        AuthorizationResourceKinds.ExtensionHost, false,
        "Internal extension-host identity. Not a pairable public client.");

    public static RegisteredApplication WorkflowRuntimeApp { get; } = new(
        WorkflowRuntime, "workflow-runtime", "internal-service", [], DeviceAuthScopes.WorkflowRuntime,
        new HashSet<string>(AccountActions.WorkflowRuntimeActions, StringComparer.Ordinal),
        AuthorizationResourceKinds.WorkflowRuntime, false,
        "Internal workflow-runtime identity. New executions persist PrincipalKind=workflow.");

    /// <summary>
    /// Has no aliases, so products reach it only through GrandfatheredLegacyProducts.
    /// </summary>
    public static RegisteredApplication LegacyClientApp { get; } =
        CreateLegacyClient(LegacyClient, []);

    /// <summary>
    /// Declared after every entry property because static initializers run in textual order; placed
    /// above them, the array would hold nulls and reading app.Id would throw during type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, RegisteredApplication> ById =
        new[] { CodeApp, OsApp, MobileApp, DaemonApp, WorkflowDesignerApp, PlatformApp, ExtensionHostApp, WorkflowRuntimeApp, LegacyClientApp }
        .ToDictionary(app => app.Id, StringComparer.Ordinal);

    /// <summary>
    /// ToDictionary throws on a repeated key, so two entries sharing an alias, even one differing
    /// only in case, fail type initialization instead of one silently winning.
    /// </summary>
    private static readonly Dictionary<string, RegisteredApplication> ByProduct =
        new[] { CodeApp, OsApp, MobileApp, DaemonApp, WorkflowDesignerApp, PlatformApp, ExtensionHostApp, WorkflowRuntimeApp, LegacyClientApp }
            .SelectMany(app => app.ProductAliases.Select(alias => (alias, app)))
            .ToDictionary(entry => entry.alias, entry => entry.app, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lists the same nine entries in the same order as both lookup tables.
    /// </summary>
    public static IReadOnlyList<RegisteredApplication> All { get; } =
        [CodeApp, OsApp, MobileApp, DaemonApp, WorkflowDesignerApp, PlatformApp, ExtensionHostApp, WorkflowRuntimeApp, LegacyClientApp];

    /// <summary>Resolves the client product string into an immutable registry entry.</summary>
    private static RegisteredApplication ResolveProduct(string? product)
    {
        // A missing or blank product resolves to the Code entry; otherwise surrounding whitespace
        // is trimmed, so " Dramenex-OS " finds OsApp.
        var normalized = string.IsNullOrWhiteSpace(product) ? "dramenex-code" : product.Trim();
        if (ByProduct.TryGetValue(normalized, out var registered))
            return registered;

        // Explicit old product compatibility may remain full legacy-client.
        if (GrandfatheredLegacyProducts.Contains(normalized))
            return LegacyClientApp;

        // Any other product, including an application id passed as a product, is rejected rather
        // than mapped to the legacy client.
        throw new AccountAuthorizationException("unknown_application", "The enrolled product is not a registered application.");
    }

    public static string ResolveId(string? product)
        => ResolveProduct(product).Id;

    /// <summary>When both product and application id are known, identity must match.</summary>
    public static RegisteredApplication Resolve(string? product, string? applicationId = null)
    {
        // Because the product is resolved first, an unknown product throws before the application
        // id is examined.
        var app = ResolveProduct(product);
        // A missing or blank id skips the identity check.
        if (string.IsNullOrWhiteSpace(applicationId))
            return app;

        // The id is trimmed but compared ordinally, so "APP.DRAMENEX-CODE" counts as unregistered.
        if (!ById.TryGetValue(applicationId.Trim(), out var byId))
            throw new AccountAuthorizationException("unknown_application", "The token application is not registered.");
        // For example, product "dramenex-ios" resolves to MobileApp, so a token id of
        // app.dramenex-code names a registered but different entry and is rejected as forged.
        if (!string.Equals(byId.Id, app.Id, StringComparison.Ordinal))
            throw new AccountAuthorizationException("forged_application_identity", "The token application does not match the enrolled product.");
        return app;
    }

    /// <summary>
    /// On a miss the out value is null despite its non-nullable type, so callers must check the
    /// return value; the id is not trimmed.
    /// </summary>
    public static bool TryGet(string applicationId, out RegisteredApplication application)
        => ById.TryGetValue(applicationId, out application!);

    /// <summary>Reserved ids are internal and may never be enrolled by public clients.</summary>
    public static bool IsReserved(string applicationId)
        => TryGet(applicationId.Trim(), out _);

    /// <summary>Seeding existing public client exchange rows is allowed; daemon/legacy-client rows are not.</summary>
    public static bool IsSeedableProduct(string applicationId)
        => applicationId == Code || applicationId == Os || applicationId == Mobile || applicationId == WorkflowDesigner;

    /// <summary>
    /// Like TryGet it does no trimming, but a miss throws unknown_application instead of returning
    /// false.
    /// </summary>
    public static RegisteredApplication Get(string applicationId)
        => TryGet(applicationId, out var application)
            ? application
            : throw new AccountAuthorizationException("unknown_application", "The token application is not registered.");
}
