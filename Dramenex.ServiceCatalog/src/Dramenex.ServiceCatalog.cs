/*
 * Locates and checks the installed product on disk, builds the canonical JSON that publisher
 * signatures are computed over, and decides how far a module manifest's signature can be trusted.
 * ProductRuntimePaths resolves an install root and maps relative paths inside it, rejecting
 * escapes and reparse points or symbolic links anywhere along the path. PublisherSignatureVerifier
 * rebuilds a byte-exact payload from a manifest and checks an Ed25519 detached signature with
 * libsodium. It then checks a certificate chain against a root key that PublisherTrustRoot
 * resolves once from assembly metadata or the environment. Root configuration failures surface as
 * PublisherRootConfigurationException with a short string code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Crypto;
using Sodium;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// All path resolution funnels through ResolveInstallRoot and ResolvePath, which throw rather than
/// return a partial path.
/// </summary>
public static class ProductRuntimePaths
{
    public const string InstallDirectoryEnvironmentVariable = "DRAMENEX_INSTALL_DIR";

    /// <summary>
    /// A variable that is set but empty counts as an explicit value, so it reaches
    /// ResolveInstallRoot and fails there instead of silently using the fallback.
    /// </summary>
    public static string ResolveInstallRootFromEnvironment(string fallbackBaseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackBaseDirectory);
        var explicitInstallDirectory = Environment.GetEnvironmentVariable(InstallDirectoryEnvironmentVariable);
        if (explicitInstallDirectory is not null)
        {
            return ResolveInstallRoot(fallbackBaseDirectory, explicitInstallDirectory);
        }

        return Path.GetFullPath(fallbackBaseDirectory);
    }

    /// <summary>
    /// A null explicit directory means the fallback is used unchecked, only made absolute. A
    /// non-null one must be a fully qualified existing directory with no reparse component, holding
    /// product.json and the platform binary as regular files. The binary is "dramenex.exe" on
    /// Windows and "dramenex" elsewhere unless canonicalBinaryName overrides it.
    /// </summary>
    public static string ResolveInstallRoot(
        string fallbackBaseDirectory,
        string? explicitInstallDirectory,
        string? canonicalBinaryName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackBaseDirectory);
        if (explicitInstallDirectory is null) return Path.GetFullPath(fallbackBaseDirectory);
        if (string.IsNullOrWhiteSpace(explicitInstallDirectory))
            throw new InvalidDataException($"{InstallDirectoryEnvironmentVariable} is explicitly set but empty.");
        var installRoot = Path.GetFullPath(explicitInstallDirectory);
        // IsPathFullyQualified is tested on the raw input, not on the GetFullPath result, so a
        // relative value such as "app" is rejected even though it would resolve against the
        // current directory.
        if (!Path.IsPathFullyQualified(explicitInstallDirectory) ||
            !Directory.Exists(installRoot))
            throw new InvalidDataException($"{InstallDirectoryEnvironmentVariable} does not name an existing absolute product root: {installRoot}");
        EnsureNoReparseComponents(installRoot);
        RequireRegularFile(Path.Combine(installRoot, "product.json"), "product manifest");
        var expectedBinary = canonicalBinaryName ?? (OperatingSystem.IsWindows() ? "dramenex.exe" : "dramenex");
        RequireRegularFile(Path.Combine(installRoot, expectedBinary), "canonical product dramenex artifact");
        return installRoot;
    }

    /// <summary>
    /// Maps a relative path under the install root to an absolute one. With requireExists false,
    /// only the containment and link checks apply, so a path that does not exist yet can be
    /// returned.
    /// </summary>
    public static string ResolvePath(
        string installRoot,
        string relativePath,
        bool requireExists = true,
        bool expectDirectory = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Segments are split without removing empties, so "a//b" passes while "bin/../x" or "./x"
        // are refused before any filesystem access.
        if (Path.IsPathRooted(relativePath) ||
            relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.None)
                .Any(part => part is ".." or "."))
            throw new InvalidDataException("Product runtime path must be relative to the install root.");

        var root = Path.GetFullPath(installRoot);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Product runtime root does not exist: {root}");
        EnsureNoReparseComponents(root);
        var resolved = Path.GetFullPath(Path.Combine(root, relativePath));
        // Appending a separator keeps a sibling from matching by prefix: with root "/opt/app",
        // "/opt/app2/x" fails the StartsWith test against "/opt/app/".
        var rootPrefix = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        // Windows paths compare case-insensitively and others ordinally, matching how each
        // platform usually treats file names.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!resolved.StartsWith(rootPrefix, comparison))
            throw new InvalidDataException("Product runtime path escapes the install root.");
        // The root was checked already, but the components below it must also be checked, since a
        // link inside the tree could redirect the resolved path elsewhere.
        EnsureNoReparseComponents(resolved);
        if (requireExists && (expectDirectory ? !Directory.Exists(resolved) : !File.Exists(resolved)))
            throw new FileNotFoundException($"Required product runtime path is missing: {resolved}", resolved);
        if (requireExists && !expectDirectory) RequireRegularFile(resolved, "product runtime file");
        return resolved;
    }

    /// <summary>
    /// Walks from the filesystem root down one component at a time, so every existing ancestor is
    /// inspected. Components that do not exist are skipped, which lets not-yet-created paths pass.
    /// </summary>
    private static void EnsureNoReparseComponents(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath)
            ?? throw new InvalidDataException($"Path has no filesystem root: {fullPath}");
        var current = root;
        RejectReparsePoint(current);
        foreach (var component in fullPath[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            if (File.Exists(current) || Directory.Exists(current)) RejectReparsePoint(current);
        }
    }

    /// <summary>
    /// Demands that the path exists as a file and is not itself a link; a directory of the same
    /// name fails the File.Exists test.
    /// </summary>
    private static void RequireRegularFile(string path, string description)
    {
        if (!File.Exists(path))
            throw new InvalidDataException($"Missing {description}: {path}");
        RejectReparsePoint(path);
    }

    /// <summary>
    /// A path that exists neither as file nor directory returns without error. Directories are
    /// checked first, so a name that is a directory is never inspected through FileInfo.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        // Both the ReparsePoint attribute and LinkTarget are tested, covering Windows reparse
        // points as well as symbolic links reported only through LinkTarget.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null)
            throw new InvalidDataException($"Product runtime path contains a reparse point: {path}");
    }
}

/// <summary>
/// Publisher/provenance trust for a Dramenex-managed bundle. Independent of the transport layer:
/// an official release is signed with Dramenex's root key; everything else reports honestly as
/// <c>unsigned</c> or <c>untrusted</c> rather than being rejected outright.
/// </summary>
public readonly record struct PublisherTrustResult(string Status, string Message);

/// <summary>
/// Version 1 payloads cover id, version, artifacts and channel; version 2 adds native dependencies.
/// Each verifier returns one of "unsigned", "untrusted", "bad" or "verified".
/// </summary>
public static class PublisherSignatureVerifier
{
    public const int CanonicalizationVersion = 1;
    public const int NativeDependencyCanonicalizationVersion = 2;

    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Yields a quoted JSON string literal, so callers embed the result without adding their own
    /// quotes.
    /// </summary>
    private static string J(string value) => JsonSerializer.Serialize(value, CanonicalJson);

    /// <summary>
    /// The exact byte payload the publisher signed for a bundle: fixed field order,
    /// artifacts sorted by rid, sha256 lowercase, no whitespace.
    /// </summary>
    public static string BuildCanonicalPayload(
        string id,
        string version,
        IEnumerable<ModuleArtifact> artifacts,
        string channel,
        int canonicalizationVersion = CanonicalizationVersion)
    {
        // This overload only builds version 1; version 2 is produced by the manifest overload.
        if (canonicalizationVersion != CanonicalizationVersion)
            throw new ArgumentOutOfRangeException(nameof(canonicalizationVersion));

        var sortedArtifacts = string.Join(
            ",",
            artifacts
                .OrderBy(a => a.Rid, StringComparer.Ordinal)
                .Select(a => $$"""{"rid":{{J(a.Rid)}},"sha256":{{J(a.Sha256.ToLowerInvariant())}}}"""));

        // Example: id "a", version "1.0", one artifact rid "linux-x64" sha "AB", channel "stable"
        // gives
        // {"canonicalizationVersion":1,"id":"a","version":"1.0","artifacts":[{"rid":"linux-x64","sha256":"ab"}],"channel":"stable"}.
        return $$"""{"canonicalizationVersion":{{canonicalizationVersion}},"id":{{J(id)}},"version":{{J(version)}},"artifacts":[{{sortedArtifacts}}],"channel":{{J(channel)}}}""";
    }

    /// <summary>
    /// Picks the layout from the version recorded in the signature. A blank channel is signed as
    /// "stable" in both layouts, so a missing channel and "stable" verify identically.
    /// </summary>
    public static string BuildCanonicalPayload(ModuleManifest manifest, int canonicalizationVersion)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (canonicalizationVersion == CanonicalizationVersion)
        {
            // Version 1 has no field for native dependencies, so signing such a manifest with it
            // would leave them unprotected; it is refused instead.
            if ((manifest.NativeDependencies?.Count ?? 0) > 0)
                throw new ArgumentException(
                    "Manifests declaring native dependencies require publisher signature canonicalizationVersion 2.",
                    nameof(canonicalizationVersion));
            return BuildCanonicalPayload(
                manifest.Id,
                manifest.Version,
                manifest.Artifacts,
                string.IsNullOrWhiteSpace(manifest.Channel) ? "stable" : manifest.Channel!,
                canonicalizationVersion);
        }

        if (canonicalizationVersion != NativeDependencyCanonicalizationVersion)
            throw new ArgumentOutOfRangeException(nameof(canonicalizationVersion));

        // Unlike version 1, ties on rid are broken by hash, so two artifacts with one rid still
        // yield a single ordering regardless of input order.
        var sortedArtifacts = string.Join(
            ",",
            manifest.Artifacts
                .OrderBy(a => a.Rid, StringComparer.Ordinal)
                .ThenBy(a => a.Sha256.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(a => $$"""{"rid":{{J(a.Rid)}},"sha256":{{J(a.Sha256.ToLowerInvariant())}}}"""));
        // Dependencies are projected first and then sorted by package id, version and finally the
        // whole projection text. Duplicates of one package and version therefore still get a
        // deterministic order.
        var sortedDependencies = string.Join(
            ",",
            (manifest.NativeDependencies ?? Array.Empty<NativeDependencyDeclaration>())
                .Select(BuildCanonicalNativeDependencyProjection)
                .OrderBy(dependency => dependency.PackageId, StringComparer.Ordinal)
                .ThenBy(dependency => dependency.Version, StringComparer.Ordinal)
                .ThenBy(dependency => dependency.Projection, StringComparer.Ordinal)
                .Select(dependency => dependency.Projection));

        // Field order is fixed, with nativeDependencies between artifacts and channel; reordering
        // any field changes the signed bytes and breaks every existing signature.
        return $$"""{"canonicalizationVersion":{{NativeDependencyCanonicalizationVersion}},"id":{{J(manifest.Id)}},"version":{{J(manifest.Version)}},"artifacts":[{{sortedArtifacts}}],"nativeDependencies":[{{sortedDependencies}}],"channel":{{J(string.IsNullOrWhiteSpace(manifest.Channel) ? "stable" : manifest.Channel!)}}}""";
    }

    /// <summary>
    /// Capabilities are sorted ordinally and artifacts by rid then lowercased hash; a null list
    /// becomes an empty JSON array, so null and empty sign the same.
    /// </summary>
    private static (string PackageId, string Version, string Projection) BuildCanonicalNativeDependencyProjection(
        NativeDependencyDeclaration dependency)
    {
        var capabilities = string.Join(
            ",",
            (dependency.Capabilities ?? Array.Empty<string>())
                .OrderBy(capability => capability, StringComparer.Ordinal)
                .Select(J));
        var artifacts = string.Join(
            ",",
            (dependency.Artifacts ?? Array.Empty<ModuleArtifact>())
                .OrderBy(artifact => artifact.Rid, StringComparer.Ordinal)
                .ThenBy(artifact => artifact.Sha256.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(artifact =>
                    $$"""{"rid":{{J(artifact.Rid)}},"sha256":{{J(artifact.Sha256.ToLowerInvariant())}}}"""));
        var projection =
            $$"""{"packageId":{{J(dependency.PackageId)}},"version":{{J(dependency.Version)}},"required":{{(dependency.Required ? "true" : "false")}},"serviceAbi":{{J(dependency.ServiceAbi)}},"capabilities":[{{capabilities}}],"artifacts":[{{artifacts}}]}""";
        return (dependency.PackageId, dependency.Version, projection);
    }

    /// <summary>
    /// Checks run cheapest first: presence, algorithm, canonicalization version, key presence,
    /// base64 and length, then the signature itself and finally the certificate chain. A signature
    /// that fails to match yields "bad", whereas a valid signature whose key lacks a valid chain is
    /// only "untrusted".
    /// </summary>
    public static PublisherTrustResult Verify(ModuleManifest? manifest)
    {
        var sig = manifest?.PublisherSignature;
        if (manifest is null || sig is null || string.IsNullOrWhiteSpace(sig.Value))
            return new PublisherTrustResult("unsigned", "No publisher signature.");
        if (!string.Equals(sig.Alg, "ed25519", StringComparison.Ordinal))
            return new PublisherTrustResult("untrusted", $"Unsupported signature algorithm '{sig.Alg}'.");
        if (sig.CanonicalizationVersion is not CanonicalizationVersion and not NativeDependencyCanonicalizationVersion)
            return new PublisherTrustResult("untrusted", $"Unsupported publisher signature canonicalizationVersion '{sig.CanonicalizationVersion}'.");
        // A manifest with dependencies signed under version 1 is reported here rather than left to
        // the payload builder's exception.
        if ((manifest.NativeDependencies?.Count ?? 0) > 0 &&
            sig.CanonicalizationVersion != NativeDependencyCanonicalizationVersion)
            return new PublisherTrustResult("untrusted", "Manifests declaring native dependencies require publisher signature canonicalizationVersion 2.");
        if (string.IsNullOrWhiteSpace(sig.PublicKey))
            return new PublisherTrustResult("untrusted", "No publisher public key to verify against.");

        byte[] keyBytes, sigBytes;
        try
        {
            keyBytes = Base64Codec.Decode(sig.PublicKey);
            sigBytes = Base64Codec.Decode(sig.Value);
        }
        catch (FormatException) { return new PublisherTrustResult("untrusted", "Publisher key or signature is not valid base64."); }
        // Ed25519 public keys are 32 bytes and detached signatures 64; other lengths are refused
        // before libsodium sees them.
        if (keyBytes.Length != 32 || sigBytes.Length != 64)
            return new PublisherTrustResult("untrusted", "Ed25519 key must be 32 bytes and signature 64 bytes.");

        string payload;
        try
        {
            payload = BuildCanonicalPayload(manifest, sig.CanonicalizationVersion);
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or NullReferenceException)
        {
            return new PublisherTrustResult("untrusted", "Publisher signature payload is malformed.");
        }
        var payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);
        if (!PublicKeyAuth.VerifyDetached(sigBytes, payloadBytes, keyBytes))
            return new PublisherTrustResult("bad", "Publisher signature does not match the artifacts.");

        if (!VerifyCertChain(sig, keyBytes))
            return new PublisherTrustResult(
                "untrusted",
                $"Self-signed release — key {sig.KeyId} is not anchored to Dramenex's trust root.");

        return new PublisherTrustResult("verified", $"Verified publisher {sig.Cert?.PublisherId} (Dramenex-anchored).");
    }

    /// <summary>
    /// Verifies bytes the caller has already canonicalized, so no payload is rebuilt here. The
    /// recorded version must equal the expected one exactly, and it is checked before the
    /// algorithm, unlike in Verify.
    /// </summary>
    public static PublisherTrustResult VerifyCanonicalPayload(
        ReadOnlySpan<byte> canonicalPayload,
        ModulePublisherSignature? signature,
        int expectedCanonicalizationVersion)
    {
        if (signature is null || string.IsNullOrWhiteSpace(signature.Value))
            return new PublisherTrustResult("unsigned", "No publisher signature.");
        if (signature.CanonicalizationVersion != expectedCanonicalizationVersion)
            return new PublisherTrustResult(
                "untrusted",
                $"Unsupported publisher signature canonicalizationVersion '{signature.CanonicalizationVersion}'.");
        if (!string.Equals(signature.Alg, "ed25519", StringComparison.Ordinal))
            return new PublisherTrustResult("untrusted", $"Unsupported signature algorithm '{signature.Alg}'.");
        if (string.IsNullOrWhiteSpace(signature.PublicKey))
            return new PublisherTrustResult("untrusted", "No publisher public key to verify against.");

        byte[] key;
        byte[] value;
        try
        {
            key = Base64Codec.Decode(signature.PublicKey);
            value = Base64Codec.Decode(signature.Value);
        }
        catch (FormatException)
        {
            return new PublisherTrustResult("untrusted", "Publisher key or signature is not valid base64.");
        }
        if (key.Length != 32 || value.Length != 64)
            return new PublisherTrustResult("untrusted", "Ed25519 key must be 32 bytes and signature 64 bytes.");
        if (!PublicKeyAuth.VerifyDetached(value, canonicalPayload.ToArray(), key))
            return new PublisherTrustResult("bad", "Publisher signature does not match the canonical payload.");
        if (!VerifyCertChain(signature, key))
            return new PublisherTrustResult(
                "untrusted",
                $"Publisher key {signature.KeyId} is not anchored to Dramenex's trust root.");
        return new PublisherTrustResult(
            "verified",
            $"Verified publisher {signature.Cert?.PublisherId} (Dramenex-anchored).");
    }

    /// <summary>Canonical cert body.</summary>
    public static string BuildCanonicalCert(ModulePublisherCert cert) =>
        $$"""{"publisherId":{{J(cert.PublisherId)}},"publicKey":{{J(cert.PublicKey)}},""" +
        $"\"gitUrl\":{J(cert.GitUrl ?? "")},\"issuedAt\":{J(cert.IssuedAt)},\"expiresAt\":{J(cert.ExpiresAt ?? "")}}}";

    /// <summary>
    /// Dramenex's ed25519 trust-root public key (base64), resolved from assembly metadata or the environment.
    /// </summary>
    internal static string? DramenexRootPublicKeyBase64 { get; set; } =
        PublisherTrustRoot.ResolveConfiguredRootBase64();

    /// <summary>
    /// Returns false when no root is configured, or when the cert or its signature is missing or
    /// fails to decode. It also fails when the root did not sign the cert body, the cert key
    /// differs byte for byte from the key that signed the release, or the cert has expired.
    /// </summary>
    private static bool VerifyCertChain(ModulePublisherSignature signature, byte[] releasePublicKey)
    {
        var root = DramenexRootPublicKeyBase64;
        if (string.IsNullOrEmpty(root) || signature.Cert is null || string.IsNullOrWhiteSpace(signature.CertSignature))
            return false;
        byte[] rootBytes, certSig, certKey;
        try
        {
            rootBytes = Base64Codec.Decode(root);
            certSig = Base64Codec.Decode(signature.CertSignature!);
            certKey = Base64Codec.Decode(signature.Cert.PublicKey);
        }
        catch (FormatException) { return false; }
        if (rootBytes.Length != 32 || certSig.Length != 64) return false;

        var certPayload = System.Text.Encoding.UTF8.GetBytes(BuildCanonicalCert(signature.Cert));
        if (!PublicKeyAuth.VerifyDetached(certSig, certPayload, rootBytes)) return false;
        if (!certKey.AsSpan().SequenceEqual(releasePublicKey)) return false;
        // An absent ExpiresAt means no expiry. A value that fails invariant-culture parsing is
        // treated like an expired one, and the comparison is done in UTC.
        if (!string.IsNullOrWhiteSpace(signature.Cert.ExpiresAt) &&
            (!DateTimeOffset.TryParse(signature.Cert.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var exp) || exp < DateTimeOffset.UtcNow))
            return false;
        return true;
    }
}

/// <summary>
/// Resolves and validates the root public key: builds marked as required by assembly metadata must
/// embed a key whose SHA-256 matches the pinned fingerprint.
/// </summary>
public static class PublisherTrustRoot
{
    public const string ExpectedProductionFingerprintSha256 =
        "b72e0ff934b565440dcabc310451c01b3ebfdb1fac2f13376050a9f40b054732";
    public const string ProductionRootPublicKeyBase64 =
        "EasGrzajkvxgAraiYrRbspTKaUIXiX66gdYC021W+fw=";

    private const string RequiredMetadataKey = "Dramenex.PublisherRoot.Required";
    private const string PublicKeyMetadataKey = "Dramenex.PublisherRoot.PublicKeyBase64";

    /// <summary>
    /// Only the case-insensitive string "true" in assembly metadata turns the requirement on; any
    /// other value or no attribute leaves it off.
    /// </summary>
    public static bool IsRequiredForCurrentBuild =>
        string.Equals(ReadMetadata(RequiredMetadataKey), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces 64 lowercase hex characters, the same form as ExpectedProductionFingerprintSha256,
    /// so the two can be compared ordinally.
    /// </summary>
    public static string GetActiveRootFingerprintSha256()
    {
        var publicKey = Convert.FromBase64String(PublisherSignatureVerifier.DramenexRootPublicKeyBase64!);
        if (publicKey.Length != 32)
            throw new PublisherRootConfigurationException("publisher_root_invalid_key");
        return Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
    }

    /// <summary>
    /// A non-blank environment value is returned as given. Otherwise the production constant is
    /// checked against its own fingerprint before use, so altering one without the other throws.
    /// </summary>
    public static string? ResolveLocalDevelopmentRootPublicKeyBase64(string? environmentPublicKeyBase64)
    {
        if (!string.IsNullOrWhiteSpace(environmentPublicKeyBase64))
            return environmentPublicKeyBase64;
        ValidateRequiredRoot(ProductionRootPublicKeyBase64, ExpectedProductionFingerprintSha256);
        return ProductionRootPublicKeyBase64;
    }

    /// <summary>
    /// On builds that do not require the root, startup proceeds with whatever key resolved,
    /// including none.
    /// </summary>
    public static void EnsureDaemonStartup()
    {
        if (!IsRequiredForCurrentBuild) return;
        ValidateRequiredRoot(
            PublisherSignatureVerifier.DramenexRootPublicKeyBase64,
            ExpectedProductionFingerprintSha256);
    }

    /// <summary>
    /// When required, only the embedded key counts and the environment is ignored; otherwise a
    /// non-blank environment value overrides the embedded key. Example: required false, embedded
    /// null, environment blank gives string.Empty, which VerifyCertChain treats as no root.
    /// </summary>
    internal static string? ResolveConfiguredRootBase64(
        bool required,
        string? embeddedPublicKeyBase64,
        string? environmentPublicKeyBase64) =>
        required
            ? embeddedPublicKeyBase64 ?? string.Empty
            : string.IsNullOrWhiteSpace(environmentPublicKeyBase64)
                ? embeddedPublicKeyBase64 ?? string.Empty
                : environmentPublicKeyBase64;

    internal static string? ResolveConfiguredRootBase64() =>
        ResolveConfiguredRootBase64(
            IsRequiredForCurrentBuild,
            ReadMetadata(PublicKeyMetadataKey),
            Environment.GetEnvironmentVariable("DRAMENEX_PUBLISHER_ROOT_PUBKEY"));

    /// <summary>
    /// Failure codes are "publisher_root_missing", "publisher_root_invalid_base64",
    /// "publisher_root_invalid_key" and "publisher_root_fingerprint_mismatch", checked in that
    /// order.
    /// </summary>
    internal static void ValidateRequiredRoot(
        string? publicKeyBase64, string expectedFingerprintSha256)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
            throw new PublisherRootConfigurationException("publisher_root_missing");
        byte[] publicKey;
        try
        {
            publicKey = Convert.FromBase64String(publicKeyBase64);
        }
        catch (FormatException)
        {
            throw new PublisherRootConfigurationException("publisher_root_invalid_base64");
        }
        // Re-encoding and comparing rejects input that decodes but is not in canonical form, such
        // as embedded whitespace, so one key has exactly one accepted spelling.
        if (publicKey.Length != 32 ||
            !string.Equals(
                Convert.ToBase64String(publicKey),
                publicKeyBase64,
                StringComparison.Ordinal))
        {
            throw new PublisherRootConfigurationException("publisher_root_invalid_key");
        }
        var fingerprint = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
        if (!string.Equals(fingerprint, expectedFingerprintSha256, StringComparison.Ordinal))
            throw new PublisherRootConfigurationException("publisher_root_fingerprint_mismatch");
    }

    /// <summary>
    /// Returns the value of the first AssemblyMetadataAttribute whose key matches ordinally, or
    /// null when the assembly has none.
    /// </summary>
    private static string? ReadMetadata(string key) =>
        typeof(PublisherTrustRoot).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
}

/// <summary>
/// Deriving from InvalidOperationException lets existing handlers for that type catch it; Code
/// repeats the message so callers can branch on the code without parsing text.
/// </summary>
public sealed class PublisherRootConfigurationException : InvalidOperationException
{
    public PublisherRootConfigurationException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
