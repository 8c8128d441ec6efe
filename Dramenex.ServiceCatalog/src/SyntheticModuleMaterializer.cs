/*
 * Installs a module by building its whole directory in a uniquely named staging folder beside the
 * final location, then swapping it in with one directory move. The manifest is validated and its
 * protocol checked first. Then the manifest, caller-supplied content and extra files are written,
 * the manifest is written again, and the grants are validated. After that the package digest is
 * computed and an install state with enriched grants is written before the swap. Problems found by
 * the checks, and exceptions inside the staging block other than cancellation, come back as a
 * failed result instead of being thrown. The static helpers turn raw names into directory
 * segments, module ids and contribution ids.
 */
using System.Buffers;
using Dramenex.ControlPlane;
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

public sealed class SyntheticModuleMaterializer
{
    /// <summary>
    /// Built once from the platform's invalid file-name characters so that SafeSegment can test
    /// each character quickly; on every platform this set includes '/'.
    /// </summary>
    private static readonly SearchValues<char> InvalidFileNameChars = SearchValues.Create(Path.GetInvalidFileNameChars());
    private readonly ModuleManifestValidator _validator;
    /// <summary>
    /// Read once per install, so DecidedAt, ExpiresAt, AcceptedAt and InstalledAt all share one
    /// instant; tests can inject a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public SyntheticModuleMaterializer(ModuleManifestValidator? validator = null, Func<DateTimeOffset>? clock = null)
    {
        _validator = validator ?? new ModuleManifestValidator();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<SyntheticModuleInstallResult> InstallAsync(SyntheticModuleInstallRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ModulesRoot);

        var manifest = request.Manifest;

        var validation = _validator.Validate(manifest);
        if (validation.Errors.Count > 0)
        {
            return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, 
                validation.Errors.Select(e => $"{e.Path}: {e.Message}").ToArray());
        }

        // Only protocol "0" is accepted, compared case-insensitively, and the check runs after
        // schema validation has passed.
        if (!string.Equals(manifest.ProtocolVersion, "0", StringComparison.OrdinalIgnoreCase))
        {
            return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, 
                [$"Manifest protocol {manifest.ProtocolVersion} is not supported."]);
        }

        // Each value becomes exactly one directory name, so an id such as "a/b" cannot create
        // extra nesting and becomes "a-b".
        var idSegment = SafeSegment(manifest.Id);
        var versionSegment = SafeSegment(manifest.Version);
        
        var finalInstallDir = Path.Combine(request.ModulesRoot, idSegment, versionSegment);
        // The staging folder sits in the same parent as the final folder, and the random suffix
        // keeps concurrent installs of the same version apart.
        var stagingDir = finalInstallDir + $".installing-{Guid.NewGuid():N}";
        // Both paths point into the final directory, not staging, because they are reported in the
        // result after the move.
        var stateFilePath = Path.Combine(finalInstallDir, "module-install-state.json");
        var manifestPath = Path.Combine(finalInstallDir, "dramenex.module.json");

        try
        {
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, recursive: true);
            
            Directory.CreateDirectory(stagingDir);

            var stagedManifestPath = Path.Combine(stagingDir, "dramenex.module.json");
            // The manifest is written before the callback runs, so PopulateStagingAsync already
            // finds it in staging.
            await WriteJsonAtomicAsync(stagedManifestPath, manifest, ct).ConfigureAwait(false);

            if (request.PopulateStagingAsync is not null)
            {
                await request.PopulateStagingAsync(stagingDir, ct).ConfigureAwait(false);
            }

            foreach (var file in request.ExtraFiles ?? [])
            {
                ct.ThrowIfCancellationRequested();
                // This is the first filter. It rejects blank, rooted and any path containing "..",
                // so even a name like "a..b" is refused.
                if (string.IsNullOrWhiteSpace(file.RelativePath) || file.RelativePath.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(file.RelativePath))
                {
                    return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, 
                        [$"Invalid relative path '{file.RelativePath}'."]);
                }

                // Forward slashes become the platform separator, and GetFullPath resolves the
                // combined path so the containment check below compares real locations.
                var fullPath = Path.GetFullPath(Path.Combine(stagingDir, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                // The separator is appended so that a sibling such as "<staging>x" cannot pass the
                // prefix test; the equality branch allows the staging root itself.
                if (!fullPath.StartsWith(Path.GetFullPath(stagingDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && 
                    !string.Equals(fullPath, Path.GetFullPath(stagingDir), StringComparison.OrdinalIgnoreCase))
                {
                    return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, 
                        [$"Path escapes install root: {file.RelativePath}"]);
                }

                // Creates any missing parent folders for nested relative paths such as
                // "bin/tool.dll".
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                await File.WriteAllBytesAsync(fullPath, file.Content, ct).ConfigureAwait(false);
            }

            // The manifest is written again after PopulateStagingAsync and ExtraFiles, so the
            // staged dramenex.module.json is always the validated manifest even if either of them
            // wrote that file.
            await WriteJsonAtomicAsync(stagedManifestPath, manifest, ct).ConfigureAwait(false);

            var installedAt = _clock();
            // The listing is taken before the state and config files are written, so
            // InstalledFiles never includes those two files.
            var filesList = ListRelativeFiles(stagingDir);

            var providedGrants = request.CapabilityGrants ?? [];
            // ValidateGrant can report several errors per grant. The errors are flattened, and any
            // single one fails the whole install.
            var grantValidationErrors = providedGrants
                .SelectMany(ExtensionCapabilities.ValidateGrant)
                .ToArray();
            if (grantValidationErrors.Length > 0)
            {
                return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, grantValidationErrors);
            }

            // For example, Kind "node" with Version "20" gives "node 20", and a blank Version
            // gives just "node".
            var codeRevision = string.IsNullOrWhiteSpace(manifest.Runtime.Version) 
                ? manifest.Runtime.Kind 
                : $"{manifest.Runtime.Kind} {manifest.Runtime.Version}";

            // A blank source kind defaults to "local-development" before normalization. That
            // normalized value decides whether grants become temporary below.
            var installSourceKind = string.IsNullOrWhiteSpace(request.SourceKind) ? "local-development" : request.SourceKind!;
            var normalizedInstallSourceKind = ModulePackageLifecycle.NormalizeInstallSourceKind(installSourceKind);
            // The digest covers the staging contents at this point: the manifest, populated
            // content and extra files, but not the state or config written later.
            var packageDigest = await PackageDigest.ComputeDirectoryAsync(stagingDir, ct).ConfigureAwait(false);
            var isLocalDevelopment = ModulePackageLifecycle.IsLocalDevelopment(normalizedInstallSourceKind);

            // Enrich grants: attribute to this install, mark temporary with expiry for local dev modules.
            var synthesized = providedGrants.Select(g => g with
            {
                DecidedAt = g.DecidedAt ?? installedAt,
                Temporary = g.Temporary || isLocalDevelopment,
                ExpiresAt = g.ExpiresAt ?? (isLocalDevelopment ? installedAt.Add(ModulePackageLifecycle.LocalDevelopmentGrantLifetime) : null),
                Digest = string.IsNullOrWhiteSpace(g.Digest) ? packageDigest.Value : g.Digest,
            }).ToArray();
            // When any grant is present, the status is "configured" and the runtime policy is
            // accepted with every manifest permission allowed; otherwise the policy is left at its
            // defaults.
            var installState = new ModuleInstallState
            {
                ModuleId = manifest.Id,
                Name = manifest.Name,
                Version = manifest.Version,
                Description = manifest.Description ?? "",
                Runtime = codeRevision,
                Status = synthesized.Length > 0 ? "configured" : "installed-not-active",
                ManifestPath = manifestPath,
                SourceName = request.SourceName,
                SourceUrl = request.SourceUrl,
                SourceKind = normalizedInstallSourceKind,
                PackageDigest = packageDigest.Value,
                ActiveDigest = null!,
                ManifestDigest = "",
                ManifestOrigin = ManifestOrigins.Unknown,
                Artifact = new ModuleInstallStateArtifact
                {
                    Rid = "any",
                    Source = "synthetic",
                    Sha256 = packageDigest.Hex,
                    Digest = packageDigest.Value,
                    TrustStatus = "unsigned",
                },
                Capabilities = manifest.Capabilities,
                Permissions = manifest.Permissions,
                RuntimePolicy = synthesized.Length == 0
                    ? new ModuleRuntimePolicy()
                    : new ModuleRuntimePolicy
                    {
                        Accepted = true,
                        AcceptedAt = installedAt,
                        AllowedPermissions = manifest.Permissions,
                        DeniedPermissions = [],
                        CapabilityGrants = synthesized,
                    },
                ConfigSchema = manifest.Config,
                Config = new ModuleConfigState(),
                InstalledFiles = filesList,
                InstalledAt = installedAt,
                Components = [],
            };

            var stagedStatePath = Path.Combine(stagingDir, "module-install-state.json");
            var stagedConfigPath = Path.Combine(stagingDir, "module-config.json");

            // State and config are written into staging so that they arrive in the final directory
            // together with everything else in the single move.
            await WriteJsonAtomicAsync(stagedStatePath, installState, ct).ConfigureAwait(false);
            await WriteJsonAtomicAsync(stagedConfigPath, installState.Config, ct).ConfigureAwait(false);

            // Replace the active directory with the staged one
            if (Directory.Exists(finalInstallDir))
                Directory.Delete(finalInstallDir, recursive: true);
            
            // On the first install of an id the id-level parent does not exist yet, and
            // Directory.Move needs it.
            Directory.CreateDirectory(Path.GetDirectoryName(finalInstallDir)!);

            // Directory.Move fails if the destination exists, which is why any previous install of
            // this version is deleted just before.
            Directory.Move(stagingDir, finalInstallDir);

            return new SyntheticModuleInstallResult(
                Succeeded: true,
                ModuleId: manifest.Id,
                Version: manifest.Version,
                InstallDirectory: finalInstallDir,
                StatePath: stateFilePath,
                ManifestPath: manifestPath,
                InstalledFiles: filesList,
                Errors: Array.Empty<string>());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // TryDeleteDirectory swallows its own errors, so the original exception message is
            // what the caller receives.
            TryDeleteDirectory(stagingDir);
            
            return SyntheticModuleInstallResult.Fail(manifest.Id, manifest.Version, 
                [$"Synthetic install failed: {ex.Message}"]);
        }
    }

    /// <summary>
    /// Returns a grant with only capability, scope and initiator set. If it is passed in
    /// CapabilityGrants, InstallAsync fills DecidedAt and Digest, and for local development also
    /// Temporary and ExpiresAt.
    /// </summary>
    public static CapabilityGrant GrantAgentCapability(string taxonomyCapabilityId, string scopeKind = "workspace")
        => new()
        {
            Capability = taxonomyCapabilityId,
            Scope = new() { Kind = scopeKind },
            InitiatedBy = "any"
        };

    /// <summary>
    /// Replaces each invalid character with '-' and trims whitespace; an empty or blank result
    /// becomes "unknown", so the segment is never empty.
    /// </summary>
    public static string SafeSegment(string value)
    {
        var safe = new string(value.Select(ch => InvalidFileNameChars.Contains(ch) ? '-' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    /// <summary>
    /// For example, prefix "acme" with raw " My Tool!! " maps to "my.tool..", collapses to
    /// "my.tool.", trims to "my.tool" and returns "acme.my.tool". The prefix itself is not
    /// sanitized.
    /// </summary>
    public static string SanitizeModuleId(string prefix, string rawName)
    {
        var sanitized = new string(rawName
            .Trim()
            .ToLowerInvariant()
            .Select(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '.' ? ch : '.')
            .ToArray());
        // A single Replace pass turns "..." into "..", so it repeats until no double dot remains.
        while (sanitized.Contains("..", StringComparison.Ordinal))
            sanitized = sanitized.Replace("..", ".", StringComparison.Ordinal);
        sanitized = sanitized.Trim('.');
        if (string.IsNullOrWhiteSpace(sanitized))
            sanitized = "package";

        var id = prefix + "." + sanitized;
        // Cutting at 128 can leave a trailing dot, so dots are trimmed after the cut.
        if (id.Length > 128)
            id = id[..128].TrimEnd('.');
        // The first character is replaced rather than prefixed, so the length stays within the
        // cap.
        if (!char.IsAsciiLetterOrDigit(id[0]))
            id = "x" + id[1..];
        return id;
    }

    /// <summary>
    /// For example, " my server! " maps to "my_server_" and trims to "my_server"; an empty result
    /// becomes "server". The 128 cut is not followed by another trim.
    /// </summary>
    public static string SanitizeContributionId(string rawName)
    {
        var sanitized = new string(rawName
            .Trim()
            .Select(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_')
            .ToArray());
        while (sanitized.Contains("__", StringComparison.Ordinal))
            sanitized = sanitized.Replace("__", "_", StringComparison.Ordinal);
        sanitized = sanitized.Trim('_');
        if (string.IsNullOrWhiteSpace(sanitized))
            sanitized = "server";
        if (sanitized.Length > 128)
            sanitized = sanitized[..128];
        return sanitized;
    }

    /// <summary>
    /// Paths use '/' on every platform and are sorted case-insensitively, so the recorded list does
    /// not depend on the OS or enumeration order.
    /// </summary>
    private static IReadOnlyList<string> ListRelativeFiles(string directory) =>
        Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Serializes to a randomly named temp file in the same folder and then renames it over the
    /// target, so a reader sees either the old complete file or the new one.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        var temp = path + $".tmp-{Guid.NewGuid():N}";
        // The stream is closed by this block before the move, since an open handle could block the
        // rename.
        await using (var stream = File.Create(temp))
        {
            await System.Text.Json.JsonSerializer.SerializeAsync(stream, value, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }

        // overwrite: true lets the second manifest write replace the first.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Swallows every exception, because it is only used for cleanup after an install has already
    /// failed.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch
        {
            // Best effort
        }
    }
}
