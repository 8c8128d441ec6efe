using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Cell.Db;

/// <summary>A native dependency's manifest as admitted, with the publisher its certificate names.</summary>
public sealed record NativeDependencyManifestEvidence(ModuleManifest Manifest, string PublisherId);

/// <summary>
/// Keeps the manifest each staged native dependency artifact was admitted with, one JSON file per
/// (package, version, RID, artifact digest) under Root. Storing and reading both run the
/// native-dependency trust policy against the current approvals, so a publisher or digest revoked
/// since staging is refused on read with InvalidDataException
/// "native_manifest_evidence_not_admitted:&lt;code&gt;".
/// </summary>
public sealed class NativeDependencyManifestEvidenceStore
{
    public NativeDependencyManifestEvidenceStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    /// <summary>The evidence root that belongs beside a staging root (or home directory).</summary>
    public static string GetDefaultRootForStagingRoot(string stagingRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        return Path.Combine(Path.GetFullPath(stagingRoot), "native-dependency-manifest-evidence");
    }

    public async Task StoreVerifiedAsync(
        ModuleManifest manifest,
        string packageId,
        string version,
        string rid,
        string artifactDigest,
        INativeDependencyApprovalRegistry approvals,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var path = PathFor(packageId, version, rid, artifactDigest);
        Verify(manifest, packageId, version, rid, artifactDigest, approvals);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(manifest), ct).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<NativeDependencyManifestEvidence> ReadVerifiedAsync(
        string packageId,
        string version,
        string rid,
        string artifactDigest,
        INativeDependencyApprovalRegistry approvals,
        CancellationToken ct = default)
    {
        var path = PathFor(packageId, version, rid, artifactDigest);
        await using var stream = File.OpenRead(path);
        var manifest = await JsonSerializer.DeserializeAsync<ModuleManifest>(stream, cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("native_manifest_evidence_empty");
        return new NativeDependencyManifestEvidence(manifest, Verify(manifest, packageId, version, rid, artifactDigest, approvals));
    }

    private static string Verify(
        ModuleManifest manifest,
        string packageId,
        string version,
        string rid,
        string artifactDigest,
        INativeDependencyApprovalRegistry approvals)
    {
        ArgumentNullException.ThrowIfNull(approvals);
        if (!string.Equals(manifest.Id, packageId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("native_manifest_evidence_not_admitted:package_mismatch");
        }

        var admission = NativeDependencyTrustPolicy.Evaluate(
            new NativeDependencyAdmissionRequest(
                NativeDependencyPackageClass.NativeDependency, manifest, rid, artifactDigest, version),
            approvals);
        if (!admission.Allowed)
        {
            throw new InvalidDataException("native_manifest_evidence_not_admitted:" + admission.Code);
        }

        return manifest.PublisherSignature!.Cert!.PublisherId;
    }

    private string PathFor(string packageId, string version, string rid, string artifactDigest)
    {
        if (!PackageDigest.TryParse(artifactDigest, out var digest))
        {
            throw new InvalidDataException("native_manifest_evidence_invalid_digest");
        }

        foreach (var segment in new[] { packageId, version, rid })
        {
            if (string.IsNullOrWhiteSpace(segment) || segment is "." or ".."
                || segment.IndexOfAny(['/', '\\', ':']) >= 0 || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("native_manifest_evidence_invalid_identity");
            }
        }

        return Path.Combine(Root, packageId, version, rid, digest.Hex + ".json");
    }
}
