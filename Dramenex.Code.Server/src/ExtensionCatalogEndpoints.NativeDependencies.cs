using System.Collections.Concurrent;
using Dramenex.Auth;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

// What the native dependency handlers of ExtensionCatalogEndpoints.NativeDependencyHandlers.cs call, written from their calls.
internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>One gate per account and calling application, shared by activate, rollback and revoke.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> NativeDependencyGraphMutationGates = new(StringComparer.Ordinal);

    /// <summary>
    /// The calling applications a native dependency graph may be bound to: the desktop clients,
    /// which host installed extensions on this machine.
    /// </summary>
    private static readonly IReadOnlySet<string> NativeDependencyCallingApplications =
        new HashSet<string>(StringComparer.Ordinal) { RegisteredApplications.Code, RegisteredApplications.Os };

    /// <summary>The browser session's authorized context, else the bearer's.</summary>
    private static (AuthorizedAccountContext? Identity, IResult? Error) ResolveNativeDependencyActor(HttpContext http)
    {
        if (http.Items[BrowserSessionBffMiddleware.AuthorizedContextItemKey] is AuthorizedAccountContext { AccountId.Length: > 0 } authorized)
            return (authorized, null);
        var (failure, account) = ContributionConfigurationEndpoints.Authenticate(http, http.RequestServices.GetRequiredService<DeviceAuthService>());
        return (account, failure);
    }

    /// <summary>
    /// The graph the consumer's native dependencies resolve to on this host's RID: each declared
    /// dependency's manifest comes from the catalog, the builder admits them through the approval
    /// registry, and the lock's digest (graph revision 1) and capability set are what consent names.
    /// </summary>
    private static async Task<NativeDependencyGraphPlan> BuildNativeDependencyGraphPlanAsync(
        string homeDir, ModuleManifest consumerManifest, INativeDependencyApprovalRegistry approvals, CancellationToken ct)
    {
        var rid = RunnerArtifactResolver.CurrentRid;
        var manifests = new Dictionary<string, ModuleManifest>(StringComparer.Ordinal);
        foreach (var dependency in consumerManifest.NativeDependencies)
        {
            var resolved = await ResolveCatalogItemAsync(homeDir, dependency.PackageId, ct, refreshSources: false).ConfigureAwait(false);
            if (resolved is not null)
                manifests[dependency.PackageId] = await ModuleManifestReader.ReadFileAsync(resolved.Value.ManifestPath, ct).ConfigureAwait(false);
        }
        var built = NativeDependencyGraphBuilder.Build(consumerManifest, manifests, rid, approvals);
        if (!built.Ok)
            return new NativeDependencyGraphPlan(false, rid, [], null, [], manifests, built.Code, built.Message);
        var nodes = built.Nodes ?? [];
        return new NativeDependencyGraphPlan(true, rid, nodes, NativeDependencyGraphLock.ComputeDigest(nodes, 1).ToString(),
            NativeDependencyGraphLock.CapabilitySet(nodes), manifests);
    }

    private static object ToNativeDependencyGraphPreview(string extensionId, NativeDependencyGraphPlan plan) => new
    {
        extensionId,
        admitted = plan.Admitted,
        rid = plan.Rid,
        nodes = plan.Nodes,
        graphDigest = plan.GraphDigest,
        capabilitySet = plan.CapabilitySet,
        code = plan.Code,
        message = plan.Message,
    };
}
