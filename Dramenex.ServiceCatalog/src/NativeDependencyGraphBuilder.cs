/*
 * Turns a consumer manifest's native dependency declarations into graph nodes for one runtime
 * identifier. Dependencies are visited in ordinal package-id order. Each one needs a matching
 * catalog manifest, an artifact for the RID and approval from NativeDependencyTrustPolicy against
 * the supplied registry. An optional dependency that fails any check is left out, while a required
 * one ends the build with a failure code and no nodes.
 */
namespace Dramenex.ServiceCatalog;

public readonly record struct NativeDependencyGraphBuildResult(
    bool Ok,
    string? Code = null,
    string? Message = null,
    IReadOnlyList<NativeDependencyGraphNode>? Nodes = null);

public static class NativeDependencyGraphBuilder
{
    public static NativeDependencyGraphBuildResult Build(
        ModuleManifest consumerManifest,
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        string rid,
        INativeDependencyApprovalRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(consumerManifest);
        ArgumentNullException.ThrowIfNull(nativeDependencyManifestsByPackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);
        ArgumentNullException.ThrowIfNull(registry);

        var consumerDependencies = consumerManifest.NativeDependencies ?? Array.Empty<NativeDependencyDeclaration>();
        // The publisher signature is checked only when native dependencies are declared, and it
        // must report "verified" with canonicalization version 2. A manifest with no native
        // dependencies yields Ok with an empty node list.
        if (consumerDependencies.Count > 0)
        {
            var consumerVerification = PublisherSignatureVerifier.Verify(consumerManifest);
            if (consumerVerification.Status != "verified"
                || consumerManifest.PublisherSignature?.CanonicalizationVersion != 2)
            {
                return new(false, "signature_not_verified", "A consumer manifest declaring native dependencies requires a Dramenex-root-anchored publisher signature over canonicalizationVersion 2.");
            }
        }

        var nodes = new List<NativeDependencyGraphNode>();
        // Ordinal ordering makes the node order independent of declaration order.
        foreach (var dependency in consumerDependencies.OrderBy(d => d.PackageId, StringComparer.Ordinal))
        {
            if (!nativeDependencyManifestsByPackageId.TryGetValue(dependency.PackageId, out var dependencyManifest))
            {
                if (!dependency.Required)
                {
                    continue;
                }
                return new(false, "missing_native_dependency", $"Required native dependency '{dependency.PackageId}' has no catalog manifest.");
            }
            // Rejects a dictionary entry keyed by one package id but holding another package's
            // manifest.
            if (!string.Equals(dependencyManifest.Id, dependency.PackageId, StringComparison.Ordinal))
            {
                if (!dependency.Required)
                {
                    continue;
                }
                return new(false, "package_id_mismatch", $"Resolved native dependency manifest id '{dependencyManifest.Id}' does not match declared package id '{dependency.PackageId}'.");
            }
            // The first artifact whose RID matches, ignoring case, is used, and later artifacts
            // for the same RID are ignored.
            var artifact = dependency.Artifacts.FirstOrDefault(item => string.Equals(item.Rid, rid, StringComparison.OrdinalIgnoreCase));
            if (artifact is null)
            {
                if (!dependency.Required)
                {
                    continue;
                }
                return new(false, "unsupported_rid", $"Required native dependency '{dependency.PackageId}' declares no artifact for RID '{rid}'.");
            }
            // The policy receives the artifact hash and declared version chosen here. When it
            // refuses a required dependency, its own code and message are returned unchanged.
            var admission = NativeDependencyTrustPolicy.Evaluate(
                new NativeDependencyAdmissionRequest(NativeDependencyPackageClass.NativeDependency, dependencyManifest, rid, artifact.Sha256, dependency.Version),
                registry);
            if (!admission.Allowed)
            {
                if (!dependency.Required)
                {
                    continue;
                }
                return new(false, admission.Code, admission.Message);
            }
            nodes.Add(new(
                dependency.PackageId,
                dependency.Version,
                rid,
                artifact.Sha256,
                dependency.Required,
                dependency.ServiceAbi,
                dependency.Capabilities));
        }

        return new(true, Nodes: nodes);
    }
}
