/*
 * Checks an installed package's on-disk state against its verified manifest and returns a
 * VerifiedPackageAuthority, throwing InvalidOperationException with a colon-separated reason code
 * at the first mismatch. Verify reads the manifest of record and binds each WebAssembly component
 * to its artifact file, digest and recorded install state through BindComponents. It then checks
 * that every LLM, storage, git, event and canonical contribution names a component whose world
 * fits that contribution. ResolveContribution finds that owner by explicit id or, failing that, by
 * the package's single provider component. IsActivatable is a separate gate that looks only at
 * lifecycle state.
 */
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

/// <summary>The only authority for embedded package component paths, exact world bindings, bytes, contributions, and event grants.</summary>
public static class InstalledPackageAuthority
{
    /// <summary>The package manifest and component state bind one pub/sub event component.</summary>
    public const string EventWorld = "event-compat";
    /// <summary>The package manifest and component state bind one tool-contribution component.</summary>
    public const string ToolWorld = "tool-compat";
    /// <summary>A single verified package authority cannot bind multiple provider components.</summary>
    public const string MultipleProviderComponents = "multiple-provider-components";
    /// <summary>Determines whether the exact resolved LLM component world is a provider contract; source package kind is not authority.</summary>
    public static bool IsLlmWorld(string? world) => !string.IsNullOrWhiteSpace(world) &&
        world.Contains("llm", StringComparison.OrdinalIgnoreCase) &&
        (world.Contains("provider-compat", StringComparison.OrdinalIgnoreCase) || world.Contains("provider-async", StringComparison.OrdinalIgnoreCase));
    /// <summary>Determines whether an exact resolved component world is a storage provider contract.</summary>
    public static bool IsStorageWorld(string? world) => !string.IsNullOrWhiteSpace(world) && world.Contains("storage", StringComparison.OrdinalIgnoreCase) &&
        (world.Contains("provider-compat", StringComparison.OrdinalIgnoreCase) || world.Contains("provider-async", StringComparison.OrdinalIgnoreCase));
    /// <summary>Determines whether a bound component uses the pub/sub event ABI.</summary>
    public static bool IsEventWorld(string? world) => string.Equals(world, EventWorld, StringComparison.OrdinalIgnoreCase);
    /// <summary>Determines whether lifecycle state permits launching a verified package. Installation alone is insufficient.</summary>
    public static bool IsActivatable(ModuleInstallState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A quarantine flag blocks activation whatever the status string says.
        if (state.Quarantine.Quarantined) return false;
        // These statuses are refused here before CanActivate is asked, so they stay blocked even
        // if CanActivate would accept them.
        if (ModuleInstallStatuses.IsDisabledOrQuarantined(state.Status) || string.Equals(state.Status, "uninstalled", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state.Status, "installed-not-active", StringComparison.OrdinalIgnoreCase) || string.Equals(state.Status, "installed-not-started", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state.Status, "start-blocked", StringComparison.OrdinalIgnoreCase)) return false;
        // A status that may activate is still not enough: an active digest must be recorded and
        // the package digest must be in canonical form.
        return ModuleInstallStatuses.CanActivate(state.Status) && !string.IsNullOrWhiteSpace(state.ActiveDigest) && PackageDigest.IsCanonical(state.PackageDigest);
    }
    /// <summary>Verifies one independent active record without enumerating or relying on an active package collection.</summary>
    public static VerifiedPackageAuthority Verify(ModuleInstallState state, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        // Everything below works from this manifest read through the install state and root, not
        // from any other record of active packages.
        ManifestOfRecord manifest = InstalledManifestOfRecord.ReadVerified(state, installRoot);
        using JsonDocument document = JsonDocument.Parse(manifest.Json);
        // The document is disposed when Verify returns, so root and any element taken from it are
        // valid only inside this method.
        JsonElement root = document.RootElement;
        // Components are bound first because every contribution check below resolves its owner
        // from this list.
        IReadOnlyList<BoundComponent> components = BindComponents(state, installRoot, root);
        // Manifests converted from the v1 compat format carry full provider contributions, while
        // other origins are read as v2 references.
        IReadOnlyList<LlmProviderContribution> llmProviders = string.Equals(state.ManifestOrigin, "compat-v1-conversion", StringComparison.OrdinalIgnoreCase)
            ? LlmProviderContributionReader.ReadContributions(manifest.Contributions, state.ModuleId)
            : LlmProviderContributionReader.ReadV2References(manifest.Contributions, state.ModuleId);
        IReadOnlyList<LlmProviderFamilyContribution> providerFamilies = LlmProviderContributionReader.ReadProviderFamilies(manifest.Contributions, state.ModuleId);
        // Each provider must name a namespaced family, offer at least one auth method and declare
        // an execution block.
        foreach (LlmProviderContribution provider in llmProviders)
        {
            // Provider family/auth/execution/model are one inseparable content contract; a detached
            // provider id must never admit an arbitrary UI, transport, credential, or model catalog.
            if (!LlmProviderContributionContract.IsNamespacedProviderId(provider.FamilyId) || provider.AuthMethods.Count == 0 || provider.Execution is null)
                throw new InvalidOperationException("provider-contract-required:" + provider.Id);
            // A family id under this module's own prefix, such as "<moduleId>/x", must be defined
            // in the same manifest's provider families.
            if (provider.FamilyId.StartsWith(state.ModuleId + "/", StringComparison.Ordinal) &&
                !providerFamilies.Any(family => string.Equals(family.Id, provider.FamilyId, StringComparison.Ordinal)))
                throw new InvalidOperationException("provider-family-self-reference-unresolved:" + provider.Id);
        }
        // Brand assets are validated against the families read above, so the families must be read
        // first.
        IReadOnlyList<LlmProviderBrandAsset> providerFamilyAssets = InstalledProviderFamilyAssets.ReadAndValidate(installRoot, manifest.Json, providerFamilies);
        IReadOnlyList<StorageProviderContribution> storageProviders = StorageProviderContributionReader.ReadContributions(manifest.Contributions, state.ModuleId);
        IReadOnlyList<GitProviderDescriptor> gitProviders = GitProviderContributionReader.ReadV2References(manifest.Contributions, state.ModuleId);
        // Git providers are accepted only from a manifest of origin shipped-v2 whose source kind
        // is not apm.
        if (gitProviders.Count > 0 && (!string.Equals(state.ManifestOrigin, "shipped-v2", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state.SourceKind, "apm", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("git-provider-shipped-v2-required");
        IReadOnlyList<ExtensionSubscriptionGrant> requestedSubscriptions = ModulePackageLifecycle.SubscriptionsIn(manifest.Json);
        IReadOnlyList<InstalledToolContribution> toolContributions = InstalledToolContributionReader.ReadContributions(manifest.Contributions);
        // A single provider component lets LLM and storage contributions that name no component be
        // assigned to it.
        BoundComponent[] providerComponents = [.. components.Where(component => IsLlmWorld(component.World) || IsStorageWorld(component.World))];
        // Two provider components would make that implicit assignment ambiguous, so such a package
        // is rejected outright.
        if (providerComponents.Length > 1) throw new InvalidOperationException(MultipleProviderComponents);
        foreach (LlmProviderContribution provider in llmProviders)
        {
            // The component name comes from the raw contribution JSON and is null when absent or
            // not a string.
            BoundComponent owner = ResolveContribution(components, providerComponents, RawComponent(provider.Raw), "llmProviders", provider.Id);
            // The owner must have an LLM world even when it was named explicitly, so a storage
            // component cannot host an LLM provider.
            if (!IsLlmWorld(owner.World)) throw new InvalidOperationException("contribution-world-mismatch:llmProviders:" + provider.Id);
        }
        foreach (StorageProviderContribution storage in storageProviders)
        {
            // Storage contributions resolve the same way as LLM ones and must land on a
            // storage-world component.
            BoundComponent owner = ResolveContribution(components, providerComponents, RawComponent(storage.Raw), "storageProviders", storage.Id);
            if (!IsStorageWorld(owner.World)) throw new InvalidOperationException("contribution-world-mismatch:storageProviders:" + storage.Id);
        }
        foreach (GitProviderDescriptor contribution in gitProviders)
        {
            // A git provider with no component is not bound to any component here.
            if (contribution.Component == null) continue;
            // An empty provider list means a blank but non-null component name always throws
            // contribution-component-required.
            BoundComponent owner = ResolveContribution(components, [], contribution.Component, "gitProviders", contribution.Id);
            // The owner's world must equal the contribution world exactly, and a world declared on
            // the descriptor must match it too.
            if (!string.Equals(owner.World, "dramenex:contribution/contribution@1.0.0", StringComparison.Ordinal) ||
                (contribution.World != null && !string.Equals(contribution.World, owner.World, StringComparison.Ordinal)))
                throw new InvalidOperationException("contribution-world-mismatch:gitProviders:" + contribution.Id);
        }
        foreach (ExtensionSubscriptionGrant subscription in requestedSubscriptions)
        {
            // Subscription component ids are compared case-insensitively, as in
            // ResolveContribution.
            BoundComponent? owner = components.FirstOrDefault(item => string.Equals(item.Id, subscription.ComponentId, StringComparison.OrdinalIgnoreCase));
            // Only a component bound to the event-compat world may receive event subscriptions.
            if (owner is null || !IsEventWorld(owner.World)) throw new InvalidOperationException("event-component-mismatch:" + subscription.ComponentId);
        }
        if (root.TryGetProperty("contributions", out JsonElement canonicalContributions))
        {
            // Only these five canonical kinds are checked here; LLM and storage providers were
            // resolved above.
            foreach (string kind in new[] { "actions", "tools", "dataSources", "backgroundServices", "messageMiddleware" })
            {
                if (!canonicalContributions.TryGetProperty(kind, out JsonElement items)) continue;
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // Every canonical item needs a string id, which is also used in the error
                    // code.
                    string id = Text(item, "id") ?? throw new InvalidOperationException("contribution-id-missing");
                    string? componentId = Text(item, "component");
                    // This match is ordinal, and an item with no component field finds no owner
                    // and fails the check below.
                    BoundComponent? owner = components.SingleOrDefault(item => item.Id == componentId);
                    // Tools may target the generic contribution world or tool-compat; the other
                    // kinds accept only the generic contribution world.
                    bool compatible = kind == "tools" ? owner?.World is "dramenex:contribution/contribution@1.0.0" or ToolWorld
                        : owner?.World == "dramenex:contribution/contribution@1.0.0";
                    if (!compatible) throw new InvalidOperationException("contribution-component-mismatch:" + kind + ":" + id);
                }
            }
        }
        // A blank manifest origin is recorded as "unknown" rather than left empty.
        var verified = new VerifiedPackageAuthority(state, installRoot, manifest, string.IsNullOrWhiteSpace(state.ManifestOrigin) ? "unknown" : state.ManifestOrigin,
            components, llmProviders, storageProviders, requestedSubscriptions, toolContributions)
        {
            GitProviders = gitProviders,
            ProviderFamilies = providerFamilies,
            ProviderFamilyAssets = providerFamilyAssets
        };
        // Packages with git providers must pass the signed-package check before their
        // configuration assets are read.
        if (gitProviders.Count > 0)
        {
            // This runs after construction because the signature check takes the assembled
            // authority as input.
            InstalledConfigurationAssets.VerifySignedPackage(verified);
            IReadOnlyList<InstalledConfigurationAsset> assets = InstalledConfigurationAssets.Read(verified);
            // Each git provider that names a configuration must find an asset with that exact id,
            // compared ordinally.
            foreach (GitProviderDescriptor contribution in gitProviders.Where(item => item.Configuration is not null))
                if (!assets.Any(asset => string.Equals(asset.Id, contribution.Configuration, StringComparison.Ordinal)))
                    throw new InvalidOperationException("git-provider-configuration-unbound:" + contribution.Id);
        }
        return verified;
    }
    /// <summary>
    /// Returns the component name only when the raw value is a JSON object holding a string
    /// component property.
    /// </summary>
    private static string? RawComponent(JsonElement raw) => raw.ValueKind == JsonValueKind.Object && raw.TryGetProperty("component", out JsonElement value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() : null;
    /// <summary>
    /// A non-blank name must match a bound component case-insensitively; otherwise the contribution
    /// falls back to the sole provider.
    /// </summary>
    private static BoundComponent ResolveContribution(IReadOnlyList<BoundComponent> components, IReadOnlyList<BoundComponent> providers, string? named, string kind, string contributionId)
    {
        if (!string.IsNullOrWhiteSpace(named))
            return components.FirstOrDefault(item => string.Equals(item.Id, named, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"contribution-component-missing:{kind}:{contributionId}:{named}");
        // With zero or several provider candidates there is no implicit owner, so the contribution
        // must name one.
        if (providers.Count != 1) throw new InvalidOperationException("contribution-component-required:" + kind + ":" + contributionId);
        return providers[0];
    }
    private static IReadOnlyList<BoundComponent> BindComponents(ModuleInstallState state, string installRoot, JsonElement root)
    {
        var bound = new List<BoundComponent>();
        var recorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing or non-array components property leaves nothing bound, which the check after
        // the loop may reject.
        if (root.TryGetProperty("components", out JsonElement components) && components.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement component in components.EnumerateArray())
            {
                // Entries with a runtime other than a WebAssembly component are skipped and never
                // bound.
                if (!ModuleRuntimeKinds.IsWasmComponent(Text(component, "runtime"))) continue;
                string componentId = Text(component, "id") ?? throw new InvalidOperationException("component-id-missing");
            string artifact = Text(component, "artifact") ?? throw new InvalidOperationException("component-artifact-missing:" + componentId);
            string? digest = Text(component, "digest");
            // The digest must be canonical before it is parsed for the file comparison below.
            if (!PackageDigest.IsCanonical(digest)) throw new InvalidOperationException("component-digest-required:" + componentId);
            string? declaredWorld = Text(component, "world");
            // The world must be non-blank and supported; the error code includes the declared
            // value.
            if (string.IsNullOrWhiteSpace(declaredWorld) || !ModuleRuntimeKinds.IsSupportedWorld(declaredWorld)) throw new InvalidOperationException("component-world-unsupported:" + componentId + ":" + declaredWorld);
            // Ids are unique case-insensitively, and the recorded set is reused afterwards to find
            // state entries absent from the manifest.
            if (!recorded.Add(componentId)) throw new InvalidOperationException("component-duplicate:" + componentId);
                string path;
                // The artifact path must resolve to a file inside installRoot; a resolver failure
                // is reported as an escape for this component.
                try { path = Dramenex.ExtensionHost.RunnerArtifactResolver.ResolveContainedFile(installRoot, artifact); }
                catch (InvalidOperationException) { throw new InvalidOperationException("component-artifact-escaped:" + componentId); }
                if (!File.Exists(path)) throw new InvalidOperationException("component-artifact-absent:" + componentId);
                // The file is read whole and hashed, and its digest must equal the manifest
                // digest.
                if (!PackageDigest.Compute(File.ReadAllBytes(path)).Equals(PackageDigest.Parse(digest))) throw new InvalidOperationException("component-digest-mismatch:" + componentId);
                // Backslashes become forward slashes so a Windows-style path in either record
                // compares equal.
                string normalized = artifact.Replace('\\', '/');
                // The install state must hold exactly one record for this id; more than one makes
                // SingleOrDefault throw.
                ModuleComponentInstallState? activeComponent = state.Components.SingleOrDefault(candidate => string.Equals(candidate.ComponentId, componentId, StringComparison.OrdinalIgnoreCase));
                if (activeComponent is null) throw new InvalidOperationException("component-state-mismatch:" + componentId + ":missing");
                if (!ModuleRuntimeKinds.IsWasmComponent(activeComponent.Runtime)) throw new InvalidOperationException("component-state-mismatch:" + componentId + ":runtime");
                // The state digest is compared ordinally with the parsed digest's Value, not with
                // the raw manifest text.
                if (!string.Equals(activeComponent.Digest, PackageDigest.Parse(digest).Value, StringComparison.Ordinal)) throw new InvalidOperationException("component-state-mismatch:" + componentId + ":digest");
                if (!string.Equals(activeComponent.World, declaredWorld, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("component-state-mismatch:" + componentId + ":world");
                // Artifact paths compare case-insensitively after the same slash normalization on
                // both sides.
                if (!string.Equals(activeComponent.ArtifactRelativePath?.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("component-state-mismatch:" + componentId + ":artifact");
                bound.Add(new BoundComponent(componentId, declaredWorld, normalized, path, PackageDigest.Parse(digest).Value));
            }
        }
        // A package with no bound component may not declare any non-empty array of these
        // contribution kinds.
        if (bound.Count == 0 && root.TryGetProperty("contributions", out JsonElement contributions) &&
            contributions.EnumerateObject().Any(kind => kind.Name is "llmProviders" or "storageProviders" or "tools" or "actions" or "dataSources" or "backgroundServices" or "messageMiddleware" &&
                kind.Value.ValueKind == JsonValueKind.Array && kind.Value.GetArrayLength() > 0)) throw new InvalidOperationException("components-missing");
        // This is the reverse check: every WebAssembly component in the install state must also
        // appear in the manifest.
        foreach (ModuleComponentInstallState activeComponent in state.Components.Where(component => ModuleRuntimeKinds.IsWasmComponent(component.Runtime)))
            if (!recorded.Contains(activeComponent.ComponentId)) throw new InvalidOperationException("component-unrecorded:" + activeComponent.ComponentId);
        return bound;
    }
    /// <summary>
    /// Returns null when the property is missing or holds a non-string value such as a number or
    /// JSON null.
    /// </summary>
    private static string? Text(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
