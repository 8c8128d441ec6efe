/*
 * Builds, for one account and session, the list of local-server message middleware it may run, by
 * walking every module install-state file under the home directory's modules folder. For each
 * module it resolves the verified package authority, reads the manifest's messageMiddleware
 * contributions and keeps those whose component is enabled, local, on the contribution world and
 * aimed at the calling application. Each survivor gets a fresh invocation context, must pass the
 * entitlement check, and then keeps only the hooks its current grants allow. Nothing is cached
 * between calls, so every call reflects the current files and grants.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Discovers enabled local-server message middleware against current verified package identity and
/// CapabilityBundle authority. Resolution is per account/session and stores no cross-account cache.
/// </summary>
internal sealed class InstalledMessageMiddlewareResolver(
    InstalledMessageMiddlewareHostOptions options,
    IInvocationCapabilityResolver capabilities,
    IInvocationEntitlement entitlement)
{
    /// <summary>
    /// Returns an empty list rather than throwing for contexts without a real host session, and
    /// silently skips any module or contribution that fails a check, so one bad package never hides
    /// the others.
    /// </summary>
    public async Task<IReadOnlyList<InstalledMessageMiddleware>> ResolveAsync(
        ExtensionExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The same conditions as HasHostSession; checking them here avoids disk and entitlement
        // work for synthetic or anonymous callers.
        if (!context.HasHostCallingIdentity || string.IsNullOrWhiteSpace(context.AccountId) ||
            ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId) ||
            string.IsNullOrWhiteSpace(context.SessionId))
            return [];

        var modules = Path.GetFullPath(Path.Combine(options.HomeDirectory, "modules"));
        if (!Directory.Exists(modules)) return [];
        var resolved = new List<InstalledMessageMiddleware>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The search is recursive, so nested install-state files are found too; enumeration order
        // decides which file wins when two share a module id.
        foreach (var path in Directory.EnumerateFiles(modules, "module-install-state.json", SearchOption.AllDirectories))
        {
            ModuleInstallState? discovered;
            try { discovered = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(path)); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { continue; }
            var moduleId = discovered?.ModuleId;
            // The id is recorded before authority is resolved, so a later file with the same id is
            // skipped even when the first one then fails.
            if (moduleId is null || moduleId.Length == 0 || !seen.Add(moduleId)) continue;
            VerifiedPackageAuthority authority;
            InstalledPackageCapabilities declared;
            try
            {
                authority = InstalledContributionInvoker.ResolveAuthority(options.HomeDirectory, moduleId);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException) { continue; }
            declared = InstalledPackageBundles.Build(authority);
            // Permission ids that are both declared and accepted at install; a grant is only ever
            // tested for ids in this set.
            var installed = declared.Declared.Declarations
                .Where(item => item.TryGetProperty("id", out var id) && id.GetString() is { } text && declared.InstallAccepted.Contains(text))
                .Select(item => item.GetProperty("id").GetString()!)
                .ToHashSet(StringComparer.Ordinal);
            using var manifestDocument = JsonDocument.Parse(authority.Record.Json);
            // A manifest without a contributions.messageMiddleware array contributes nothing,
            // which is not an error.
            if (!manifestDocument.RootElement.TryGetProperty("contributions", out var contributions) ||
                !contributions.TryGetProperty("messageMiddleware", out var declarations) ||
                declarations.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var contribution in declarations.EnumerateArray())
            {
                var contributionId = ReadString(contribution, "id");
                var componentId = ReadString(contribution, "component");
                if (contributionId is null || componentId is null) continue;
                var component = authority.ComponentFor(componentId);
                var instance = authority.State.Components.SingleOrDefault(item => item.ComponentId == componentId);
                // The component must be enabled, run on the local server (see IsLocalServer) and
                // target exactly the contribution world string, compared ordinally.
                if (component is null || instance is null || !instance.Enabled || !IsLocalServer(instance) ||
                    !string.Equals(component.World, "dramenex:contribution/contribution@1.0.0", StringComparison.Ordinal))
                    continue;
                // A missing or non-array targetApplications means every application; an array
                // limits the contribution to listed string ids, so an empty array matches none.
                if (contribution.TryGetProperty("targetApplications", out var targets) && targets.ValueKind == JsonValueKind.Array &&
                    !targets.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String &&
                        string.Equals(item.GetString(), context.CallingApplicationId, StringComparison.Ordinal)))
                    continue;
                var operations = ParseHooks(contribution);
                // ParseHooks returns empty for any malformed hooks list, so such a contribution is
                // dropped whole rather than partly kept.
                if (operations.Count == 0) continue;
                // Only the exact strings "continue" and "block" are accepted; a missing or other
                // policy drops the contribution instead of picking a default.
                var failurePolicy = ReadString(contribution, "failurePolicy") switch
                {
                    "continue" => MessageMiddlewareFailurePolicy.Continue,
                    "block" => MessageMiddlewareFailurePolicy.Block,
                    _ => (MessageMiddlewareFailurePolicy?)null
                };
                if (failurePolicy is null) continue;
                // Each contribution gets its own copy of the caller context with a new invocation
                // id and empty resource handles, so checks for one contribution never share state
                // with another.
                var invocation = context with
                {
                    ExtensionId = moduleId,
                    PackageDigest = authority.State.PackageDigest,
                    InvocationId = Guid.NewGuid().ToString("N"),
                    InvocationKind = "contribution-invoke",
                    ContributionId = contributionId,
                    ResourceHandles = new Dictionary<string, string>(StringComparer.Ordinal)
                };
                if (!await entitlement.IsEntitledAsync(
                        invocation,
                        moduleId,
                        authority.State.PackageDigest,
                        contributionId,
                        cancellationToken).ConfigureAwait(false)) continue;
                var binding = new InstalledCapabilityTemplate(
                    moduleId,
                    authority.State.PackageDigest,
                    contributionId,
                    declared.Declared,
                    declared.InstallAccepted);
                var bundle = await capabilities.ResolveAsync(invocation, binding, cancellationToken).ConfigureAwait(false);
                // Each installed permission is tested against the resolved bundle with the
                // invocation context, whose package digest is the one just verified.
                var grants = installed.Where(permission => HasCurrentGrant(bundle, invocation, permission)).ToHashSet(StringComparer.Ordinal);
                // Hooks whose permissions were not all granted are removed; if none remain the
                // contribution is not registered.
                operations = FilterHooks(operations, grants);
                if (operations.Count == 0) continue;
                // Order, timeout and byte limit fall back to 0, 750 and 65536 when absent, not
                // numeric or outside int range, e.g. "timeoutMs": 1.5 gives 750.
                resolved.Add(new InstalledMessageMiddleware(
                    moduleId, contributionId, componentId, authority.State.Version,
                    authority.State.PackageDigest, operations,
                    contribution.TryGetProperty("order", out var ordering) && ordering.ValueKind == JsonValueKind.Number && ordering.TryGetInt32(out var order) ? order : 0,
                    failurePolicy.Value,
                    contribution.TryGetProperty("timeoutMs", out var timeout) && timeout.ValueKind == JsonValueKind.Number && timeout.TryGetInt32(out var timeoutValue) ? timeoutValue : 750,
                    contribution.TryGetProperty("maxBytes", out var maximum) && maximum.ValueKind == JsonValueKind.Number && maximum.TryGetInt32(out var maximumValue) ? maximumValue : 65536,
                    grants));
            }
        }

        return resolved;
    }

    /// <summary>
    /// A grant counts only if both the declaration and the account's grant carry the context's
    /// package digest, both allow the session, and the grant's account field equals the caller's
    /// account, so an older package version or another account's grant never applies.
    /// </summary>
    internal static bool HasCurrentGrant(CapabilityBundle bundle, ExtensionExecutionContext context, string permission) =>
        HasHostSession(context) &&
        bundle.TryFindDeclaration(permission, out var declaration) &&
        bundle.TryFindGrant(permission, context.AccountId!, out var grant) &&
        HasCurrentDigest(declaration, context.PackageDigest) &&
        HasCurrentDigest(grant, context.PackageDigest) &&
        HasSessionScope(declaration, context.SessionId!) &&
        HasSessionScope(grant, context.SessionId!) &&
        grant.TryGetProperty("account", out var grantedAccount) &&
        string.Equals(grantedAccount.GetString(), context.AccountId, StringComparison.Ordinal);

    internal static bool HasSessionScope(JsonElement authority, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        // No scope means any session; a scope must be an object, and with no sessions list it
        // allows any session, otherwise the session id must appear as a string, e.g.
        // {"sessions":["a"]} allows "a" only.
        return !authority.TryGetProperty("scope", out var scope) ||
               scope.ValueKind == JsonValueKind.Object &&
               (!scope.TryGetProperty("sessions", out var sessions) ||
                sessions.ValueKind == JsonValueKind.Array &&
                sessions.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String &&
                    string.Equals(item.GetString(), sessionId, StringComparison.Ordinal)));
    }

    private static bool HasHostSession(ExtensionExecutionContext context) =>
        context.HasHostCallingIdentity &&
        !string.IsNullOrWhiteSpace(context.AccountId) &&
        !ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId) &&
        !string.IsNullOrWhiteSpace(context.SessionId);

    /// <summary>
    /// A null digest never matches, since a string-kind element always yields a non-null string.
    /// </summary>
    private static bool HasCurrentDigest(JsonElement authority, string? digest) =>
        authority.TryGetProperty("digest", out var value) && value.ValueKind == JsonValueKind.String &&
        string.Equals(value.GetString(), digest, StringComparison.Ordinal);

    /// <summary>
    /// Read-only hooks need message.metadata.read; input and output transforms each also need
    /// message.content.read plus their own transform permission, and unknown operations are always
    /// removed.
    /// </summary>
    private static IReadOnlyList<MessageMiddlewareOperation> FilterHooks(
        IReadOnlyList<MessageMiddlewareOperation> hooks,
        IReadOnlySet<string> grants) =>
        hooks.Where(operation => operation switch
        {
            MessageMiddlewareOperation.CommittedInput or MessageMiddlewareOperation.ProviderCompleted => grants.Contains("message.metadata.read"),
            MessageMiddlewareOperation.BeforeProviderRequest => grants.Contains("message.content.read") && grants.Contains("message.input.transform"),
            MessageMiddlewareOperation.TransformAssistantResponse => grants.Contains("message.content.read") && grants.Contains("message.output.transform"),
            _ => false
        }).ToArray();

    /// <summary>
    /// Requires the server cell and a placement of kind server or currentMachine; a null placement
    /// fails.
    /// </summary>
    internal static bool IsLocalServer(ModuleComponentInstallState component) =>
        component.Cell == "server" && component.Placement is not null &&
        component.Placement.Kind is "server" or "currentMachine";

    /// <summary>
    /// Parsing is all or nothing: a non-string item, unknown name or repeated name empties the
    /// whole list, e.g. ["committed","committed"] yields none.
    /// </summary>
    internal static IReadOnlyList<MessageMiddlewareOperation> ParseHooks(JsonElement declaration)
    {
        if (!declaration.TryGetProperty("hooks", out var hooks) || hooks.ValueKind != JsonValueKind.Array)
            return [];
        var values = new List<MessageMiddlewareOperation>();
        foreach (var item in hooks.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return [];
            var value = item.GetString() switch
            {
                "committed" => MessageMiddlewareOperation.CommittedInput,
                "before-provider" => MessageMiddlewareOperation.BeforeProviderRequest,
                "completed" => MessageMiddlewareOperation.ProviderCompleted,
                "transform-response" => MessageMiddlewareOperation.TransformAssistantResponse,
                _ => (MessageMiddlewareOperation?)null
            };
            if (value is null || values.Contains(value.Value)) return [];
            values.Add(value.Value);
        }

        return values;
    }
    /// <summary>
    /// Returns null for missing or non-string properties, so a numeric id is treated the same as an
    /// absent one.
    /// </summary>
    private static string? ReadString(JsonElement value, string name) =>
        value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
}
