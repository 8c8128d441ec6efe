/*
 * Verifies a signed product install bundle, or an installed copy of it. It checks that the
 * manifest's attestation lists every required artifact with safe paths, that each artifact's
 * SHA-256 on disk matches its record, and that the publisher signature covers a canonical byte
 * payload built from the manifest and those records. Both public entry points run the same
 * sequence: normalize the root, validate the attestation, hash the artifacts, build the payload,
 * then verify the signature. The helpers reject reparse points, path escapes and special files.
 * Every failure is raised as an exception carrying a short machine-readable code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Installation.Products;

public static class ProductInstallBundleAttestationVerifier
{
    /// <summary>
    /// Serves three roles: the value the attestation's SchemaVersion must equal, a property inside
    /// the signed JSON, and the text line prefixed to the payload bytes.
    /// </summary>
    public const string SchemaVersion = "dramenex.product-install-bundle-attestation.v1";
    /// <summary>
    /// Passed to the signature verifier so it knows which canonicalization rules produced the
    /// payload.
    /// </summary>
    public const int CanonicalizationVersion = 1;
    public const string CanonicalDomain = SchemaVersion;
    /// <summary>
    /// VerifySignature rejects any certificate whose PublisherId differs from this value by ordinal
    /// comparison.
    /// </summary>
    public const string RequiredPublisherId = "dramenex-product";
    /// <summary>
    /// Prefix for directory listings before hashing, so a directory digest is computed over
    /// different text than a signed payload.
    /// </summary>
    private const string DirectoryDigestDomain = "dramenex.product-install-directory.v1";

    /// <summary>
    /// Escaping decides the exact bytes that are hashed and signed, so changing this encoder
    /// changes every payload and directory digest.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static VerifiedProductInstallBundleAttestation VerifyDirectory(string bundleDirectory, ProductInstallManifest? expectedManifest = null)
    {
        // Reads product.json from the bundle, so the manifest on disk and its attestation come
        // from the same directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleDirectory);
        string bundleRoot = NormalizeRoot(bundleDirectory);
        string manifestPath = Path.Combine(bundleRoot, "product.json");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("signed_product_manifest_missing");
        // Runs after the existence check because File.GetAttributes throws on a missing path.
        EnsureNoReparsePath(bundleRoot, manifestPath);
        ProductInstallManifest manifest = ProductInstallManifestReader.ReadFile(manifestPath);
        // Compares canonical projections, so only the fields in ManifestProjection must match and
        // the attestation block is ignored; a null expectedManifest skips the check.
        if (expectedManifest is not null && !string.Equals(BuildCanonicalManifest(expectedManifest), BuildCanonicalManifest(manifest), StringComparison.Ordinal)) throw new InvalidDataException("signed_product_manifest_mismatch");
        ProductInstallBundleAttestation attestation = RequireAttestation(manifest);
        // Artifact digests are checked against bundle-relative paths before the signature is
        // checked over the same records.
        IReadOnlyList<VerifiedProductArtifact> artifacts = VerifyBundleArtifacts(bundleRoot, manifest, attestation);
        byte[] payload = BuildCanonicalPayload(manifest, attestation.Artifacts);
        var signer = VerifySignature(payload, attestation.PublisherSignature!);
        // The returned digest is the lowercase hex SHA-256 of the exact payload bytes that were
        // checked against the signature.
        return new VerifiedProductInstallBundleAttestation(manifest, HashHex(SHA256.HashData(payload)), signer.publisherId, signer.fingerprintSha256, signer.rootFingerprintSha256, artifacts);
    }

    /// <summary>
    /// Does not read product.json; the caller supplies the signed manifest, and artifacts are
    /// located through their install-relative paths.
    /// </summary>
    public static VerifiedProductInstallBundleAttestation VerifyInstalledDirectory(string installationDirectory, ProductInstallManifest signedManifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationDirectory);
        ArgumentNullException.ThrowIfNull(signedManifest);
        string installRoot = NormalizeRoot(installationDirectory);
        ProductInstallBundleAttestation attestation = RequireAttestation(signedManifest);
        IReadOnlyList<VerifiedProductArtifact> artifacts = VerifyInstalledArtifacts(installRoot, signedManifest, attestation);
        byte[] payload = BuildCanonicalPayload(signedManifest, attestation.Artifacts);
        var signer = VerifySignature(payload, attestation.PublisherSignature!);
        return new VerifiedProductInstallBundleAttestation(signedManifest, HashHex(SHA256.HashData(payload)), signer.publisherId, signer.fingerprintSha256, signer.rootFingerprintSha256, artifacts);
    }

    public static byte[] BuildCanonicalPayload(ProductInstallManifest manifest, IReadOnlyList<ProductArtifactAttestation> artifacts)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(artifacts);
        // Artifacts are sorted by ArtifactId, then by InstallRelativePath, so the order of records
        // in the manifest does not change the payload. Canonicalize then sorts the top-level keys
        // into Artifacts, Manifest, SchemaVersion.
        string json = Canonicalize(JsonSerializer.SerializeToElement(new
        {
            SchemaVersion, Manifest = ManifestProjection(manifest), Artifacts = artifacts.OrderBy(artifact => artifact.ArtifactId, StringComparer.Ordinal).ThenBy(artifact => artifact.InstallRelativePath, StringComparer.Ordinal).Select(ArtifactProjection).ToArray()
        }, CanonicalJsonOptions));
        // Final bytes are the UTF-8 text "<schema>\n<canonical json>", with no trailing newline.
        return Encoding.UTF8.GetBytes(SchemaVersion + "\n" + json);
    }

    public static string ComputeFileSha256(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        // Hashes by streaming, so large files are not loaded into memory; the result is 64
        // lowercase hex characters.
        return HashHex(SHA256.HashData(stream));
    }

    public static string ComputeDirectorySha256(string directoryPath)
    {
        string root = NormalizeRoot(directoryPath);
        // Each entry pairs a '/'-separated path relative to the root with that file's digest, for
        // example {"path":"sub/b.bin","sha256":"..."}. Sorting by path makes the digest
        // independent of enumeration order. Empty directories contribute nothing, and an empty
        // tree hashes the listing "[]".
        var files = EnumerateRegularFiles(root)
            .Select(path => new
            {
                path = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'),
                sha256 = ComputeFileSha256(path)
            })
            .OrderBy(file => file.path, StringComparer.Ordinal)
            .ToArray();
        JsonElement filesElement = JsonSerializer.SerializeToElement(files, CanonicalJsonOptions);
        string listing = DirectoryDigestDomain + "\n" + Canonicalize(filesElement);
        return HashHex(SHA256.HashData(Encoding.UTF8.GetBytes(listing)));
    }

    /// <summary>
    /// Besides the schema and signature presence, requires a launch entry point whose artifact is a
    /// required binary; SingleOrDefault throws if two artifacts share that id.
    /// </summary>
    private static ProductInstallBundleAttestation RequireAttestation(ProductInstallManifest manifest)
    {
        ProductInstallBundleAttestation? attestation = manifest.Attestation;
        if (attestation is null || !string.Equals(attestation.SchemaVersion, SchemaVersion, StringComparison.Ordinal) || attestation.PublisherSignature is null)
            throw new InvalidDataException("signed_product_attestation_missing");
        if (manifest.LaunchEntryPoint is null) throw new InvalidDataException("signed_product_launch_entrypoint_missing");
        ProductArtifactManifest? launchArtifact = manifest.Artifacts.SingleOrDefault(artifact => string.Equals(artifact.Id, manifest.LaunchEntryPoint.ArtifactId, StringComparison.Ordinal));
        if (launchArtifact is null || launchArtifact.Kind != ProductArtifactKind.Binary || !launchArtifact.Required)
            throw new InvalidDataException("signed_product_launch_artifact_invalid");
        // Record validation runs last because it dereferences LaunchEntryPoint, which was checked
        // for null above.
        ValidateArtifactRecords(manifest, attestation.Artifacts);
        return attestation;
    }

    private static void ValidateArtifactRecords(ProductInstallManifest manifest, IReadOnlyList<ProductArtifactAttestation> artifactRecords)
    {
        // ToDictionary throws on duplicate artifact ids in the manifest.
        Dictionary<string, ProductArtifactManifest> definitions = manifest.Artifacts.ToDictionary(artifact => artifact.Id, StringComparer.Ordinal);
        HashSet<string> present = new(StringComparer.Ordinal);
        foreach (ProductArtifactAttestation record in artifactRecords)
        {
            // A record is rejected if its id repeats, is not defined in the manifest, names a
            // different Kind, or has a digest that is not 64 lowercase hex characters.
            if (!present.Add(record.ArtifactId) || !definitions.TryGetValue(record.ArtifactId, out ProductArtifactManifest? definition) || definition.Kind != record.Kind || !IsSha256(record.Sha256))
                throw new InvalidDataException("signed_product_artifact_record_invalid");
            ValidateRelativePath(record.BundleRelativePath);
            ValidateRelativePath(record.InstallRelativePath);
            ValidateArtifactPathBinding(definition, record);
        }
        // Optional artifacts may be omitted, but every required one must have exactly one record.
        foreach (ProductArtifactManifest definition in manifest.Artifacts.Where(artifact => artifact.Required))
            if (!present.Contains(definition.Id)) throw new InvalidDataException("signed_product_artifact_missing:" + definition.Id);
        if (!present.Contains(manifest.LaunchEntryPoint!.ArtifactId)) throw new InvalidDataException("signed_product_launch_artifact_missing");
    }

    private static void ValidateArtifactPathBinding(ProductArtifactManifest definition, ProductArtifactAttestation record)
    {
        if (definition.Kind == ProductArtifactKind.Directory)
        {
            string source = NormalizeManifestRelativePath(definition.SourceRelativePath ?? definition.BaseName);
            string target = NormalizeManifestRelativePath(definition.TargetRelativePath ?? definition.SourceRelativePath ?? definition.BaseName);
            if (!string.Equals(record.BundleRelativePath, source, StringComparison.Ordinal) || !string.Equals(record.InstallRelativePath, target, StringComparison.Ordinal))
                throw new InvalidDataException("signed_product_directory_path_mismatch");
            return;
        }
        // Allowed names are BaseName and any alternates, each with and without ".exe", compared
        // case-insensitively. For example, BaseName "host" allows "host" and "host.exe", so
        // "HOST.EXE" also matches.
        HashSet<string> allowedFileNames = ((definition.AlternateBaseNames ?? Array.Empty<string>()).Prepend(definition.BaseName))
            .SelectMany(name => new[] { name, name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe" })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string bundleFileName = record.BundleRelativePath[(record.BundleRelativePath.LastIndexOf('/') + 1)..];
        string installFileName = record.InstallRelativePath[(record.InstallRelativePath.LastIndexOf('/') + 1)..];
        // The install path of a binary must be a bare file name at the install root, and its name
        // must equal the bundle file name ordinally. For example, bundle "bin/host.exe" requires
        // install "host.exe".
        if (record.InstallRelativePath.Contains('/') || !allowedFileNames.Contains(bundleFileName) || !string.Equals(bundleFileName, installFileName, StringComparison.Ordinal))
            throw new InvalidDataException("signed_product_binary_path_mismatch");
    }

    private static IReadOnlyList<VerifiedProductArtifact> VerifyBundleArtifacts(string bundleRoot, ProductInstallManifest manifest, ProductInstallBundleAttestation attestation)
    {
        var verified = new List<VerifiedProductArtifact>();
        foreach (ProductArtifactAttestation record in attestation.Artifacts)
        {
            string path = ResolveUnderRoot(bundleRoot, record.BundleRelativePath);
            // A kind mismatch on disk, such as a directory where a binary is recorded, falls
            // through to the not-found error.
            string actual = record.Kind switch { ProductArtifactKind.Binary when File.Exists(path) => ComputeFileSha256(path), ProductArtifactKind.Directory when Directory.Exists(path) => ComputeDirectorySha256(path), _ => throw new InvalidDataException("signed_product_artifact_not_found:" + record.ArtifactId) };
            EnsureDigestMatches(record, actual);
            verified.Add(ToVerifiedArtifact(record));
        }
        // Result order is by ArtifactId, independent of record order.
        return verified.OrderBy(artifact => artifact.ArtifactId, StringComparer.Ordinal).ToArray();
    }

    private static IReadOnlyList<VerifiedProductArtifact> VerifyInstalledArtifacts(string installRoot, ProductInstallManifest manifest, ProductInstallBundleAttestation attestation)
    {
        var verified = new List<VerifiedProductArtifact>();
        foreach (ProductArtifactAttestation record in attestation.Artifacts)
        {
            string path = ResolveUnderRoot(installRoot, record.InstallRelativePath);
            // Same checks as the bundle pass, but paths resolve under the install root and the
            // error code is prefixed "installed_".
            string actual = record.Kind switch { ProductArtifactKind.Binary when File.Exists(path) => ComputeFileSha256(path), ProductArtifactKind.Directory when Directory.Exists(path) => ComputeDirectorySha256(path), _ => throw new InvalidDataException("installed_product_artifact_not_found:" + record.ArtifactId) };
            EnsureDigestMatches(record, actual);
            verified.Add(ToVerifiedArtifact(record));
        }
        return verified.OrderBy(artifact => artifact.ArtifactId, StringComparer.Ordinal).ToArray();
    }

    private static (string publisherId, string fingerprintSha256, string rootFingerprintSha256) VerifySignature(byte[] canonicalPayload, ModulePublisherSignature? signature)
    {
        // Certificate, publisher id and key id are checked before any cryptographic work.
        if (signature?.Cert is null || !string.Equals(signature.Cert.PublisherId, RequiredPublisherId, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(signature.KeyId)) throw new InvalidDataException("signed_product_publisher_identity_invalid");
        PublisherTrustResult result = PublisherSignatureVerifier.VerifyCanonicalPayload(canonicalPayload, signature, CanonicalizationVersion);
        // Any status other than "verified" is appended to the error code, for example
        // "signed_product_signature_<status>".
        if (!string.Equals(result.Status, "verified", StringComparison.Ordinal)) throw new InvalidDataException("signed_product_signature_" + result.Status);
        string rootFingerprint;
        // A FormatException from reading the root fingerprint is rewrapped so callers see only
        // InvalidDataException codes.
        try { rootFingerprint = PublisherTrustRoot.GetActiveRootFingerprintSha256(); } catch (FormatException exception) { throw new InvalidDataException("signed_product_root_invalid", exception); }
        // The second element carries the signature's KeyId.
        return (signature.Cert.PublisherId, signature.KeyId, rootFingerprint);
    }

    /// <summary>
    /// Defines which manifest fields are signed and compared. Kind is lowercased, so enum casing is
    /// fixed in the payload, and a field left out here is neither signed nor compared.
    /// </summary>
    private static object ManifestProjection(ProductInstallManifest manifest) => new
    {
        manifest.Id, manifest.DisplayName, manifest.Version, manifest.Product,
        Runtime = new { manifest.Runtime.Profile, manifest.Runtime.ServerUrl, manifest.Runtime.ServerPort, manifest.Runtime.BundledLocalMode },
        Home = new { manifest.Home.ParentDirectoryName, manifest.Home.RelativeHomeDir },
        Artifacts = manifest.Artifacts.Select(artifact => new { artifact.Id, artifact.DisplayName, Kind = artifact.Kind.ToString().ToLowerInvariant(), artifact.BaseName, artifact.Required, artifact.AlternateBaseNames, artifact.SourceRelativePath, artifact.TargetRelativePath }).ToArray(),
        PostInstall = new { manifest.PostInstall.InitializeDatabase, manifest.PostInstall.StartBundledStack, manifest.PostInstall.LaunchCellHost, manifest.PostInstall.LaunchDesktopApp, manifest.PostInstall.ConfigureAutostart, manifest.PostInstall.CreateDesktopShortcut },
        Scripts = manifest.Scripts,
        LaunchEntryPoint = manifest.LaunchEntryPoint is null ? null : new { manifest.LaunchEntryPoint.ApplicationId, manifest.LaunchEntryPoint.ArtifactId, manifest.LaunchEntryPoint.LaunchEntryPointId, manifest.LaunchEntryPoint.HandoffProtocol }
    };

    private static string BuildCanonicalManifest(ProductInstallManifest manifest) => Canonicalize(JsonSerializer.SerializeToElement(ManifestProjection(manifest), CanonicalJsonOptions));
    /// <summary>
    /// Lowercases Sha256 so the payload text does not depend on digest casing.
    /// </summary>
    private static object ArtifactProjection(ProductArtifactAttestation artifact) => new { artifact.ArtifactId, Kind = artifact.Kind.ToString().ToLowerInvariant(), artifact.BundleRelativePath, artifact.InstallRelativePath, Sha256 = artifact.Sha256.ToLowerInvariant() };

    /// <summary>
    /// Object keys are sorted ordinally, so uppercase sorts before lowercase. For example,
    /// {"b":1,"A":2} becomes {"A":2,"b":1}. Arrays keep their order, strings are re-escaped with
    /// the relaxed encoder, and numbers keep their raw text.
    /// </summary>
    private static string Canonicalize(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property => JsonSerializer.Serialize(property.Name, CanonicalJsonOptions) + ":" + Canonicalize(property.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", element.EnumerateArray().Select(Canonicalize)) + "]",
        JsonValueKind.String => JsonSerializer.Serialize(element.GetString(), CanonicalJsonOptions),
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "null",
        _ => throw new InvalidDataException("signed_product_canonical_json_invalid")
    };

    /// <summary>
    /// Walks depth-first with an explicit stack. Because this is a lazy iterator, reparse-point and
    /// special-file errors surface only when the caller enumerates.
    /// </summary>
    private static IEnumerable<string> EnumerateRegularFiles(string root)
    {
        Stack<string> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            // Every directory is checked again when popped, and every entry is checked before it
            // is followed, so no symlink or junction is traversed.
            EnsureNotReparsePoint(directory);
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                EnsureNotReparsePoint(entry);
                // An entry that is neither a directory nor a regular file, such as a device or
                // socket, is rejected.
                if (Directory.Exists(entry)) pending.Push(entry);
                else if (File.Exists(entry)) yield return entry;
                else throw new InvalidDataException("signed_product_special_file_rejected");
            }
        }
    }

    private static string ResolveUnderRoot(string root, string relativePath)
    {
        ValidateRelativePath(relativePath);
        // Converts '/' to the platform separator and resolves the path, so the prefix test below
        // sees the real target.
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator stops a sibling such as "/root2" from passing as a child of
        // "/root". Comparison is case-insensitive only on Windows.
        string rootWithSeparator = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("signed_product_path_escapes_root");
        // The prefix test only checks the text of the path, so each existing segment is also
        // checked for reparse points.
        EnsureNoReparsePath(root, full);
        return full;
    }

    private static void EnsureNoReparsePath(string root, string fullPath)
    {
        EnsureNotReparsePoint(root);
        string current = root;
        // Checks each existing path segment from the root downward; segments that do not exist yet
        // are skipped.
        foreach (string segment in Path.GetRelativePath(root, fullPath).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (File.Exists(current) || Directory.Exists(current)) EnsureNotReparsePoint(current);
        }
    }

    private static void EnsureNotReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("signed_product_reparse_point_rejected");
    }

    private static string NormalizeRoot(string path)
    {
        // Trimming the trailing separator lets ResolveUnderRoot append exactly one separator for
        // its prefix check.
        string full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("signed_product_directory_missing");
        EnsureNotReparsePoint(full);
        return Path.TrimEndingDirectorySeparator(full);
    }

    private static void ValidateRelativePath(string path)
    {
        // Only '/'-separated relative paths are allowed: no backslash, no leading slash and no
        // colon, which rules out drive letters and rooted paths.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.StartsWith("/", StringComparison.Ordinal) || path.Contains(':')) throw new InvalidDataException("signed_product_relative_path_invalid");
        // Empty, "." and ".." segments are rejected, so "a//b", "./a" and "a/../b" all fail.
        if (path.Split('/').Any(segment => segment.Length == 0 || segment is "." or "..")) throw new InvalidDataException("signed_product_relative_path_invalid");
    }

    private static string NormalizeManifestRelativePath(string path)
    {
        // Manifest paths may use backslashes and are converted to '/' before validation;
        // attestation paths must already use '/'.
        string normalized = path.Replace('\\', '/');
        ValidateRelativePath(normalized);
        return normalized;
    }

    /// <summary>
    /// Uppercase hex is rejected, which matches HashHex's lowercase output for the ordinal
    /// comparison in EnsureDigestMatches.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    private static void EnsureDigestMatches(ProductArtifactAttestation record, string actualDigest)
    {
        if (!string.Equals(record.Sha256, actualDigest, StringComparison.Ordinal)) throw new InvalidDataException("signed_product_artifact_digest_mismatch:" + record.ArtifactId);
    }

    private static VerifiedProductArtifact ToVerifiedArtifact(ProductArtifactAttestation artifact) => new(artifact.ArtifactId, artifact.Kind, artifact.BundleRelativePath, artifact.InstallRelativePath, artifact.Sha256);
    /// <summary>
    /// Convert.ToHexString produces uppercase, so the result is lowercased to the form IsSha256 and
    /// the recorded digests use.
    /// </summary>
    private static string HashHex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
