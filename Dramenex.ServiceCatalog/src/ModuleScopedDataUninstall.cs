using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Owns ADR-042/043 module-scoped data handling for the installed-module
/// uninstall path: classification, export, deletion of scoped data,
/// package-file removal, and uninstall audit records.
///
/// <para>Must be idempotent: state is removed by the first sweep, so a retry
/// removes nothing and still reports success.</para>
///
/// <para>Three classifications live here and must not blur:</para>
/// <list type="bullet">
///   <item><description><see cref="IsScopedDataFile"/> — the module config,
///   the state store files, and entries under known state-store/cache
///   directories.</description></item>
///   <item><description><see cref="IsPackageFile"/> — package-owned files and
///   extracted directories. Removed only when
///   <c>--remove-package-files</c> is requested.</description></item>
///   <item><description><see cref="IsProtectedFile"/> — host manifests and
///   operation locks. Always preserved.</description></item>
/// </list>
///
/// <para>Secret boundary (ADR-041): <see cref="ModuleConfigState"/> is
/// host-declared non-secret config only. Exports redact any field a
/// secret-like name or value placeholder reveals, and exports containing
/// secret-looking data do not complete successfully.</para>
/// </summary>
public static class ModuleScopedDataUninstall
{
    public const string ConfigFileName = "module-config.json";
    /// <summary>
    /// Also used as a name prefix. Any file whose name starts with this counts as protected, which
    /// covers the per-audit copies written into a retained module root.
    /// </summary>
    public const string AuditFileName = "uninstall-audit.json";
    public const string AuditDirectoryName = ".uninstall-audit";
    public const string ExportDirectoryName = ".uninstall-exports";
    public const string ExportClassification = "host-managed-redacted";

    // State store naming follows ADR-042 readable examples: the current
    // recognizable state stores are the host state file plus generic
    // state-store/cache exemplars.
    private static readonly string[] StateStoreFileNames =
    [
        "extension-state.json",
        "module-state-store.json",
        "state-store.json"
    ];

    /// <summary>
    /// Matched against every path segment below the module root, not just the top level.
    /// </summary>
    private static readonly string[] StateStoreDirectoryNames =
    [
        "state",
        ".state",
        "extension-state"
    ];

    private static readonly string[] ConsumerCacheDirectoryNames =
    [
        "cache",
        ".cache",
        "consumer-cache"
    ];

    private static readonly string[] PackageManifestNames =
    [
        "dramenex.module.json",
        "dramenex.extension.json",
        "module-install-state.json"
    ];

    private static readonly string[] ProtectedFileNames =
    [
        "pending-operation.json",
        "module-operation-lock.json",
        AuditFileName
    ];

    /// <summary>Entries under the module root the uninstall keeps.</summary>
    public static IReadOnlyList<string> PreservedEntryNames { get; } =
    [
        .. StateStoreFileNames,
        ..StateStoreDirectoryNames,
        ExportDirectoryName,
        AuditDirectoryName
    ];

    /// <summary>
    /// These are compared as ordinal substrings against a name that has been compacted and
    /// lowercased, so entries must stay lowercase. The _ and - variants compact to the same text as
    /// their plain forms.
    /// </summary>
    private static readonly string[] SecretLikeKeyFragments =
    [
        "secret",
        "token",
        "password",
        "passwd",
        "credential",
        "apikey",
        "api-key",
        "api_key",
        "bearer",
        "authorization",
        "privatekey",
        "private_key",
        "clientsecret",
        "client_secret",
        "secrethandle",
        "secret_handle",
        "lease",
        "rawtoken",
        "raw_token"
    ];

    /// <summary>
    /// Values that are the controlled placeholder shape or that look like
    /// credential material. Matched on the trimmed value.
    /// </summary>
    private static readonly string[] SecretLikeValuePrefixes =
    [
        "ghp_",
        "gho_",
        "glpat_",
        "sk-",
        "sk_",
        "xox",
        "pcl_",
        "bearer ",
        "eyj"
    ];

    /// <summary>
    /// Inspect discovered and recorded paths for traversal, rooted values,
    /// and root escape (including through reparse points). The inspection
    /// is produced before any deletion so a malicious record cannot trigger
    /// recursive deletes outside the module root.
    /// </summary>
    public static ModuleOwnedPathInspection InspectOwnedPaths(
        string modulesRoot,
        string moduleRoot,
        string installDirectory,
        ModuleInstallState state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        ArgumentNullException.ThrowIfNull(state);

        // Errors are collected instead of returning on the first failure, so one inspection
        // reports every bad path.
        var errors = new List<string>();
        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot, moduleRoot, out var resolvedModuleRoot, out var outsideRoot))
        {
            errors.Add(outsideRoot ?? "Module root is outside the modules root.");
        }

        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot, installDirectory, out var resolvedInstallDirectory, out var outsideInstall))
        {
            errors.Add(outsideInstall ?? "Install directory is outside the modules root.");
        }

        var cacheRoot = TryOwnedCompileCacheDirectory(modulesRoot, state.PackageDigest, false);
        if (!string.IsNullOrWhiteSpace(state.CompiledCacheDirectory))
        {
            // A recorded cache path is accepted only when the package digest parses to an owned
            // cache root. With an unparseable digest, every non-blank recorded cache path is an
            // error.
            if (cacheRoot == null
                || !ModuleOwnedPathGuard.TryResolveInside(
                    cacheRoot, state.CompiledCacheDirectory, out _, out var outside))
            {
                errors.Add("Compiled cache directory is outside the owned compile-cache root.");
            }
        }

        foreach (var entry in state.CompiledCache ?? [])
        {
            if (!string.IsNullOrWhiteSpace(entry.CacheDirectory))
            {
                if (cacheRoot == null
                    || !ModuleOwnedPathGuard.TryResolveInside(
                        cacheRoot, entry.CacheDirectory, out _, out var outside))
                {
                    errors.Add("Compiled cache ref directory is outside the owned compile-cache root.");
                }
            }

            if (!string.IsNullOrWhiteSpace(entry.CachePath))
            {
                if (cacheRoot == null
                    || !ModuleOwnedPathGuard.TryResolveInside(
                        cacheRoot, entry.CachePath, out _, out var outside))
                {
                    errors.Add("Compiled cache ref path is outside the owned compile-cache root.");
                }
            }
        }

        foreach (var installedFile in state.InstalledFiles ?? [])
        {
            if (string.IsNullOrWhiteSpace(installedFile))
            {
                continue;
            }

            // When a root fails to resolve, its resolved value is empty. The raw install directory
            // then serves as the base and the module-root containment test is skipped. The entry
            // is still checked for rooting and traversal.
            if (!ModuleOwnedPathGuard.TryResolveRelative(
                    resolvedInstallDirectory.Length > 0 ? resolvedInstallDirectory : installDirectory,
                    installedFile,
                    out var resolved,
                    out var problem)
                || (resolvedModuleRoot.Length > 0
                    && !ModuleOwnedPathGuard.IsInside(resolvedModuleRoot, resolved)))
            {
                errors.Add(problem
                           ?? "Installed file path is rooted, traverses, or escapes the module root.");
            }
        }

        // Valid only with zero errors. Blank installed-file entries and blank cache paths are
        // ignored and never make it invalid.
        return new ModuleOwnedPathInspection(errors.Count == 0, errors);
    }

    /// <summary>
    /// All files on disk that still count as package-scoped module data at
    /// uninstall time. Derived from the recorded install state and the
    /// installed module-root layout: the ADR-042 state store filenames and
    /// directories, plus files under a consumer cache directory or the
    /// daemon's owned compile cache. Package manifests, protected host
    /// files, and the host-managed uninstall audit are never returned.
    /// </summary>
    public static IReadOnlyList<string> CollectScopedDataPaths(
        string modulesRoot,
        string moduleRoot,
        ModuleInstallState state,
        ICollection<string>? errors = null)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The set is case-insensitive, so a file reached through both roots is returned only once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var collectErrors = errors ?? new List<string>();

        if (ModuleOwnedPathGuard.TryResolveInside(modulesRoot, moduleRoot, out var ownedModuleRoot, out var moduleRootProblem))
        {
            var moduleFiles = new List<string>();
            ModuleOwnedPathGuard.TryEnumerateFilesWithoutEscaping(
                ownedModuleRoot, ownedModuleRoot, moduleFiles, collectErrors);
            foreach (var file in moduleFiles)
            {
                if (IsScopedDataFile(ownedModuleRoot, file))
                {
                    found.Add(file);
                }
            }
        }
        else if (moduleRootProblem is not null)
        {
            collectErrors.Add(moduleRootProblem);
        }

        // Every file in the owned compile cache counts as scoped data, whatever its name. The
        // cache is enumerated only if it already exists.
        var cacheRoot = TryOwnedCompileCacheDirectory(modulesRoot, state.PackageDigest, requireExists: true);
        if (cacheRoot is not null)
        {
            var cacheFiles = new List<string>();
            ModuleOwnedPathGuard.TryEnumerateFilesWithoutEscaping(
                cacheRoot, cacheRoot, cacheFiles, collectErrors);
            foreach (var file in cacheFiles)
            {
                found.Add(file);
            }
        }

        // Sorted so deletion order and reported results are the same on every run. Enumeration
        // errors do not stop collection, so the list may be partial while errors holds the
        // reasons. When errors is null, those reasons are discarded.
        return found.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Host-managed module config/state files eligible for export. Opaque
    /// extension databases (e.g. service-state.db) are installed files the
    /// host cannot safely interpret and are never exported.
    /// </summary>
    public static IReadOnlyList<string> CollectHostManagedExportFiles(
        string modulesRoot,
        string moduleRoot,
        ICollection<string>? errors = null)
    {
        var collectErrors = errors ?? new List<string>();
        var found = new List<string>();
        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot, moduleRoot, out var ownedModuleRoot, out var problem))
        {
            // A failed resolution that gives no problem text yields an empty list and no error.
            if (problem is not null)
            {
                collectErrors.Add(problem);
            }

            return [];
        }

        var candidates = new List<string>();
        ModuleOwnedPathGuard.TryEnumerateFilesWithoutEscaping(
            ownedModuleRoot, ownedModuleRoot, candidates, collectErrors);
        foreach (var file in candidates)
        {
            if (IsHostManagedExportFile(ownedModuleRoot, file))
            {
                found.Add(file);
            }
        }

        return found.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// True when the path is strictly module-owned scoped data: the
    /// host-declared module config, a state-store file, or an entry under a
    /// known state-store/cache directory. Package manifests and protected
    /// host files always return false.
    /// </summary>
    public static bool IsScopedDataFile(string moduleRoot, string path)
    {
        var full = Path.GetFullPath(path);
        var fileName = Path.GetFileName(full);

        // Exclusions run first, so a manifest or protected name never counts as scoped data, even
        // under a state or cache directory. The prefix test also catches audit copies such as
        // uninstall-audit.json.<audit id>.json.
        if (ProtectedFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase) ||
            PackageManifestNames.Contains(fileName, StringComparer.OrdinalIgnoreCase) ||
            fileName.StartsWith(AuditFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(fileName, ConfigFileName, StringComparison.OrdinalIgnoreCase) ||
            StateStoreFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!ModuleOwnedPathGuard.IsInside(moduleRoot, full))
        {
            return false;
        }

        var relative = Path.GetRelativePath(moduleRoot, full);
        // Every segment is tested, including the file name and at any depth. So state/a.json and
        // lib/cache/x.bin both count, and so does a file named cache at the root.
        return relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Any(segment =>
                StateStoreDirectoryNames.Contains(segment, StringComparer.OrdinalIgnoreCase)
                || ConsumerCacheDirectoryNames.Contains(segment, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the path is a host-managed config/state file eligible for
    /// export and redaction (never an opaque extension database).
    /// </summary>
    public static bool IsHostManagedExportFile(string moduleRoot, string path)
    {
        // Only .json files that are not reparse points and sit inside the module root qualify. An
        // opaque database such as service-state.db is therefore never a candidate.
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || ModuleOwnedPathGuard.IsReparsePoint(path)
            || !ModuleOwnedPathGuard.IsInside(moduleRoot, path))
        {
            return false;
        }

        var fileName = Path.GetFileName(path);
        if (!string.Equals(fileName, ConfigFileName, StringComparison.OrdinalIgnoreCase)
            && !StateStoreFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var relative = Path.GetRelativePath(moduleRoot, path);
        // A state-store name under a cache directory, such as cache/state-store.json, is deleted
        // as scoped data but not exported. State directories do not block export.
        return !relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Any(segment => ConsumerCacheDirectoryNames.Contains(segment, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the path is protected installation/audit state the module
    /// uninstall must always preserve.
    /// </summary>
    public static bool IsProtectedFile(string path)
    {
        // Decided by file name alone, so a protected name is kept wherever it sits.
        var fileName = Path.GetFileName(path);
        return ProtectedFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase)
               || fileName.StartsWith(AuditFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Redact secret-looking scoped data. Manifest config fields declared
    /// <c>secret</c> are already excluded from <see cref="ModuleConfigState"/>
    /// by ADR-041; this defends exports against any drifted or
    /// extension-written state that still carries secret-like member names
    /// or values.
    /// </summary>
    public static ModuleConfigState RedactConfig(
        ModuleConfigState config,
        ModuleConfigDeclaration? schema)
    {
        var secretNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in schema?.Fields ?? [])
        {
            if (string.Equals(field.Type, "secret", StringComparison.OrdinalIgnoreCase)
                || IsSecretLikeName(field.Key))
            {
                secretNames.Add(field.Key);
            }
        }

        // Keys are case-insensitive. Config keys that differ only by case collapse to one entry,
        // and the later value wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in config.Values)
        {
            // Dropped keys leave no placeholder in the result.
            if (secretNames.Contains(pair.Key)
                || IsSecretLikeName(pair.Key)
                || IsSecretLikeValue(pair.Value))
            {
                continue;
            }

            values[pair.Key] = pair.Value;
        }

        return config with { Values = values };
    }

    public static bool ContainsSecretLikeJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return ContainsSecretLikeElement(document.RootElement);
        }
        catch (JsonException)
        {
            // Text that is not JSON is checked as a single value. It counts only when the whole
            // trimmed text starts with a secret-like prefix or contains the marker.
            return IsSecretLikeValue(json);
        }
    }

    /// <summary>
    /// Resolve an export directory that must be strictly inside the
    /// host-owned export area. A null/blank request selects the default
    /// opaque area; anything else is validated against it. Rejects paths
    /// that escape the export root or pass through reparse points.
    /// </summary>
    public static bool TryResolveOwnedExportDirectory(
        string modulesRoot,
        string moduleId,
        string? requested,
        out string exportDirectory,
        out string? error)
    {
        exportDirectory = "";
        var exportRoot = Path.GetFullPath(DefaultExportDirectory(modulesRoot, moduleId));

        // A blank request selects the per-module default. Reparse points are not checked here;
        // ExportAsync checks them after creating the directory.
        if (string.IsNullOrWhiteSpace(requested))
        {
            exportDirectory = exportRoot;
            error = null;
            return true;
        }

        // An explicit request only has to fall inside the shared export root, not inside this
        // module's default subfolder.
        if (!ModuleOwnedPathGuard.TryResolveInside(
                ModuleOwnedPathGuard.ExportRoot(modulesRoot),
                requested,
                out var candidate,
                out var problem))
        {
            error = problem is null
                ? "Export directory is outside the host-owned export root."
                : "Export directory is outside the host-owned export root. " + problem;
            return false;
        }

        exportDirectory = candidate;
        error = null;
        return true;
    }

    /// <summary>
    /// Export package-scoped module state to a module-owned archive before
    /// deletion. Secret-like names are omitted, secret-like values are
    /// redacted, and an export that still carries secret-looking data does
    /// not complete successfully. Export paths must be host-owned and cannot
    /// target package or consumer-controlled data.
    /// </summary>
    public static async Task<ModuleScopedDataExportResult> ExportAsync(
        string modulesRoot,
        string moduleRoot,
        ModuleInstallState state,
        string exportDirectory,
        Func<DateTimeOffset> clock,
        CancellationToken ct)
    {
        // Non-blank is required here, so the explicit-request branch of
        // TryResolveOwnedExportDirectory always applies.
        ArgumentException.ThrowIfNullOrWhiteSpace(exportDirectory);

        if (!TryResolveOwnedExportDirectory(
                modulesRoot, state.ModuleId, exportDirectory,
                out var ownedExport, out var exportProblem))
        {
            return new ModuleScopedDataExportResult(
                false, null, null, [exportProblem ?? "Export directory is not host-owned."],
                null, ExportClassification);
        }

        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot, moduleRoot, out var ownedModuleRoot, out var moduleRootProblem))
        {
            return new ModuleScopedDataExportResult(
                false, null, null, [moduleRootProblem ?? "Module root is outside the modules root."],
                null, ExportClassification);
        }

        // The directory is created before the reparse check because the check needs an existing
        // directory to inspect. On a later failure this directory stays behind; only the staging
        // folder is removed.
        Directory.CreateDirectory(ownedExport);
        if (ModuleOwnedPathGuard.EscapesViaReparse(
                ModuleOwnedPathGuard.ExportRoot(modulesRoot), ownedExport))
        {
            return new ModuleScopedDataExportResult(
                false, null, null, ["Export directory escapes the host-owned export root."],
                null, ExportClassification);
        }

        // The same 32-character hex id names both the staging folder and the archive, and it is
        // the form IsOpaqueExportId accepts.
        var exportId = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(ownedExport, ".export-staging-" + exportId);
        Directory.CreateDirectory(staging);

        try
        {
            var scannedErrors = new List<string>();
            var candidates = CollectHostManagedExportFiles(modulesRoot, ownedModuleRoot, scannedErrors);
            // Any scan error fails the export before anything is staged, instead of exporting a
            // partial set.
            if (scannedErrors.Count > 0)
            {
                return new ModuleScopedDataExportResult(
                    false, null, null, scannedErrors, exportId, ExportClassification);
            }

            var exportedFiles = new List<string>();
            foreach (var source in candidates)
            {
                ct.ThrowIfCancellationRequested();
                var logical = LogicalExportPath(ownedModuleRoot, source);
                var destination = Path.Combine(staging, logical);
                // The logical path is relative and derived from the module root. This check still
                // confirms it lands inside staging before anything is written.
                if (!ModuleOwnedPathGuard.TryResolveInside(
                        staging, destination, out var ownedDestination, out var stagingProblem))
                {
                    return new ModuleScopedDataExportResult(
                        false, null, null,
                        [stagingProblem ?? "Export staging path escaped the staging directory."],
                        exportId, ExportClassification);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ownedDestination)!);

                if (string.Equals(
                        Path.GetFileName(source), ConfigFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // A config file that deserializes to JSON null falls back to the recorded
                    // config. Malformed JSON raises JsonException, which the catch below turns
                    // into a failed export.
                    var config = await ReadConfigOrThrowAsync(source, ct).ConfigureAwait(false);
                    var redacted = RedactConfig(config ?? state.Config, state.ConfigSchema);
                    await WriteJsonAsync(ownedDestination, redacted, ct).ConfigureAwait(false);
                }
                else
                {
                    string text;
                    try
                    {
                        text = await File.ReadAllTextAsync(source, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return new ModuleScopedDataExportResult(
                            false, null, null, [ex.Message], exportId, ExportClassification);
                    }

                    // RedactJsonText throws JsonException on a file that is not valid JSON, which
                    // fails the whole export rather than skipping that file.
                    var sanitized = RedactJsonText(text);
                    if (ContainsSecretLikeJson(sanitized))
                    {
                        // Omit the file rather than carrying opaque
                        // secret-looking extension data into an export.
                        continue;
                    }

                    await File.WriteAllTextAsync(ownedDestination, sanitized, ct).ConfigureAwait(false);
                }

                // Only files actually written are listed. Backslashes are normalized so entries
                // read alike on every platform, for example scoped/state/state-store.json.
                exportedFiles.Add(logical.Replace('\\', '/'));
            }

            var manifest = new
            {
                moduleId = state.ModuleId,
                version = state.Version,
                packageDigest = state.PackageDigest,
                exportId,
                classification = ExportClassification,
                exportedAt = clock(),
                files = exportedFiles,
                note = "Export contains only host-managed, redactable records. Secrets are excluded. "
                       + "Opaque extension-owned files are not exported."
            };
            // The manifest is written into staging so the scan below covers it too. A secret-like
            // manifest value discards the whole export.
            await WriteJsonAsync(
                Path.Combine(staging, "export-manifest.json"), manifest, ct).ConfigureAwait(false);

            // Final belt-and-braces scan of everything we staged, including
            // the manifest, before archiving.
            if (ContainsSecretLikeFiles(staging))
            {
                return new ModuleScopedDataExportResult(
                    false, null, null,
                    ["Export contained secret-like values and was discarded."],
                    exportId, ExportClassification);
            }

            // Checked before creating the archive, so an existing archive is reported as a
            // collision and never overwritten.
            var archivePath = Path.Combine(ownedExport, exportId + ".zip");
            if (File.Exists(archivePath))
            {
                return new ModuleScopedDataExportResult(
                    false, null, null, ["Export id collided with an existing archive."],
                    exportId, ExportClassification);
            }

            // With includeBaseDirectory false, scoped/... entries and export-manifest.json sit at
            // the archive root.
            ZipFile.CreateFromDirectory(staging, archivePath, CompressionLevel.Fastest, includeBaseDirectory: false);
            if (!File.Exists(archivePath))
            {
                return new ModuleScopedDataExportResult(
                    false, null, null, ["Export archive was not created."],
                    exportId, ExportClassification);
            }

            // The checksum is lowercase hex of the archive bytes. It is written with a trailing
            // newline to <id>.zip.sha256 beside the archive.
            var checksum = await ComputeSha256Async(archivePath, ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(archivePath + ".sha256", checksum + Environment.NewLine, ct)
                .ConfigureAwait(false);

            // Defense in depth: scan text entries inside the finished zip.
            var zipSecrets = ReadZipJsonSecrets(archivePath);
            if (zipSecrets.Count > 0)
            {
                // Both the archive and its checksum are removed, so a discarded export leaves
                // nothing that looks complete.
                File.Delete(archivePath);
                File.Delete(archivePath + ".sha256");
                return new ModuleScopedDataExportResult(
                    false, null, null,
                    ["Export archive contained secret-like values and was discarded."],
                    exportId, ExportClassification);
            }

            return new ModuleScopedDataExportResult(
                true, archivePath, checksum, [], exportId, ExportClassification);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a failed result. The finally
            // block still removes staging.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or JsonException)
        {
            return new ModuleScopedDataExportResult(
                false, null, null, [ex.Message], exportId, ExportClassification);
        }
        finally
        {
            // Runs on every exit path, including early failure returns and cancellation.
            TryDeleteStagingDirectory(staging);
        }
    }

    /// <summary>
    /// Delete scoped data inside the module root and the owned compile
    /// cache, then prune directories left empty. Manifests and protected
    /// files are never touched, and paths that escape the owned roots
    /// (including through reparse points) are reported instead of deleted.
    /// </summary>
    public static Task<ModuleScopedDataMutationResult> DeleteScopedDataAsync(
        string modulesRoot,
        string moduleRoot,
        ModuleInstallState state,
        CancellationToken ct)
    {
        var errors = new List<string>();
        var deleted = 0;

        // Collection errors land in the same list, so a partial scan is reported alongside delete
        // failures.
        foreach (var path in CollectScopedDataPaths(modulesRoot, moduleRoot, state, errors))
        {
            // Cancellation throws out of the loop. Files already deleted stay deleted and no
            // result is returned.
            ct.ThrowIfCancellationRequested();

            try
            {
                ModuleOwnedPathGuard.DeleteFileOrThrow(path);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"Failed to delete scoped data '{Path.GetFileName(path)}': {ex.Message}");
            }
        }

        // Pruning may remove the module root itself when nothing remains in it.
        PruneEmptyDirectories(moduleRoot, moduleRoot, errors);

        var cacheRoot = TryOwnedCompileCacheDirectory(modulesRoot, state.PackageDigest, requireExists: true);
        if (cacheRoot is not null)
        {
            PruneEmptyDirectories(cacheRoot, cacheRoot, errors);
        }

        // All work is synchronous and finishes before the Task is returned. A second run finds
        // nothing and reports zero deletions.
        return Task.FromResult(ModuleScopedDataMutationResult.From(deleted, errors));
    }

    /// <summary>
    /// Remove package-owned files and extracted directories only. Scoped
    /// state, config, protected files, and paths that escape the module root
    /// (including through reparse points) are preserved. Idempotent: a
    /// second pass removes nothing and still reports success.
    /// </summary>
    public static ModuleScopedDataMutationResult RemovePackageFiles(
        string modulesRoot,
        string targetDirectory,
        string moduleRoot,
        ModuleInstallState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var errors = new List<string>();

        if (!ModuleOwnedPathGuard.TryResolveInside(modulesRoot, targetDirectory, out var ownedTarget, out var targetProblem))
        {
            return new ModuleScopedDataMutationResult(
                false, "failed",
                [targetProblem ?? "Package path is outside the modules root."]);
        }

        if (!ModuleOwnedPathGuard.TryResolveInside(modulesRoot, moduleRoot, out var ownedModuleRoot, out var moduleRootProblem))
        {
            return new ModuleScopedDataMutationResult(
                false, "failed",
                [moduleRootProblem ?? "Module root is outside the modules root."]);
        }

        // A missing target counts as success, so a repeated removal succeeds without touching
        // anything.
        if (!Directory.Exists(ownedTarget))
        {
            return ModuleScopedDataMutationResult.Success(); // already gone (idempotent)
        }

        var files = new List<string>();
        // If enumeration cannot finish without escaping, nothing is deleted and the errors are
        // returned.
        if (!ModuleOwnedPathGuard.TryEnumerateFilesWithoutEscaping(ownedTarget, ownedTarget, files, errors))
        {
            return ModuleScopedDataMutationResult.From(0, errors);
        }

        var removed = 0;
        foreach (var file in files)
        {
            // Protected files, scoped data and owned compile-cache files are skipped even inside
            // the package directory. Package removal therefore never deletes what the scoped-data
            // path owns.
            if (IsProtectedFile(file)
                || IsScopedDataFile(ownedModuleRoot, file)
                || IsOwnedCompileCacheFile(modulesRoot, state, file))
            {
                continue;
            }

            try
            {
                ModuleOwnedPathGuard.DeleteFileOrThrow(file);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"Failed to delete package file '{Path.GetFileName(file)}': {ex.Message}");
            }
        }

        // Recorded installed files are removed explicitly as well, resolved
        // relative to the package directory.
        foreach (var installedFile in state.InstalledFiles ?? [])
        {
            if (string.IsNullOrWhiteSpace(installedFile))
            {
                continue;
            }

            // Entries that do not resolve inside the package directory are skipped here without an
            // error.
            if (!ModuleOwnedPathGuard.TryResolveRelative(
                    ownedTarget, installedFile, out var candidate, out _))
            {
                continue;
            }

            // Files already removed by the sweep above fail File.Exists, so they are not counted
            // twice.
            if (!File.Exists(candidate)
                || IsScopedDataFile(ownedModuleRoot, candidate)
                || IsProtectedFile(candidate)
                || IsOwnedCompileCacheFile(modulesRoot, state, candidate))
            {
                continue;
            }

            try
            {
                ModuleOwnedPathGuard.DeleteFileOrThrow(candidate);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"Failed to delete installed file '{Path.GetFileName(candidate)}': {ex.Message}");
            }
        }

        PruneEmptyDirectories(ownedTarget, ownedTarget, errors);

        return ModuleScopedDataMutationResult.From(removed, errors);
    }

    /// <summary>
    /// Write the host-owned uninstall audit record OUTSIDE the removable
    /// package tree: under the modules root's reserved audit directory and,
    /// only when the module root will remain, beside the retained data in
    /// the module root. Host audit records never live inside package or
    /// extension-owned paths.
    /// </summary>
    public static async Task WriteAuditAsync(
        string modulesRoot,
        string moduleRoot,
        ModuleUninstallAuditRecord audit,
        bool moduleRootWillRemain,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(audit);
        // Both ids go into the audit file name, so neither may be blank.
        if (string.IsNullOrWhiteSpace(audit.AuditId) || string.IsNullOrWhiteSpace(audit.OperationId))
        {
            throw new InvalidOperationException("Uninstall audit records require unique audit and operation ids.");
        }

        var auditRoot = ModuleOwnedPathGuard.AuditRoot(modulesRoot);
        // Created before the reparse check so the check inspects the real directory rather than a
        // missing path.
        Directory.CreateDirectory(auditRoot);
        if (!ModuleOwnedPathGuard.TryResolveInside(modulesRoot, auditRoot, out _, out var auditProblem)
            || ModuleOwnedPathGuard.EscapesViaReparse(modulesRoot, auditRoot))
        {
            throw new IOException(auditProblem ?? "Audit directory is outside the modules root.");
        }

        // Each part goes through SafeSegment, so separators and other invalid file-name characters
        // become '-' and a blank part becomes "unknown". A null PackageId throws there.
        var auditFileName = $"{SafeSegment(audit.PackageId)}-{SafeSegment(audit.OperationId)}-{SafeSegment(audit.AuditId)}.json";
        var auditPath = Path.Combine(auditRoot, auditFileName);
        if (!ModuleOwnedPathGuard.TryResolveInside(auditRoot, auditPath, out var ownedAuditPath, out var pathProblem))
        {
            throw new IOException(pathProblem ?? "Audit path is outside the audit root.");
        }

        // CreateNew makes an existing file an IOException. A repeated id combination fails here
        // instead of replacing an earlier record.
        await WriteJsonCreateNewAsync(ownedAuditPath, audit, ct).ConfigureAwait(false);

        if (moduleRootWillRemain
            && Directory.Exists(moduleRoot)
            && ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot, moduleRoot, out var ownedModuleRoot, out _))
        {
            // This name starts with AuditFileName, so IsProtectedFile and IsScopedDataFile both
            // treat the copy as protected. Neither package removal nor scoped deletion removes it
            // on a later run.
            var auditBeside = Path.Combine(ownedModuleRoot,
                "uninstall-audit.json." + SafeSegment(audit.AuditId) + ".json");
            if (ModuleOwnedPathGuard.TryResolveInside(
                    ownedModuleRoot, auditBeside, out var ownedAuditBeside, out _))
            {
                await WriteJsonCreateNewAsync(ownedAuditBeside, audit, ct).ConfigureAwait(false);
            }
        }
    }

    public static string DefaultExportDirectory(string modulesRoot, string moduleId) =>
        Path.Combine(ModuleOwnedPathGuard.ExportRoot(modulesRoot), SafeSegment(moduleId));

    /// <summary>
    /// Resolve an export archive to the host-owned export root by opaque
    /// export id. The id must be a 32-char hex token matching how
    /// <see cref="ExportAsync"/> names archives; the resolved path must sit
    /// strictly inside <see cref="DefaultExportDirectory"/>. Rejects
    /// traversal, rooted values, and reparse-point escapes.
    /// </summary>
    public static bool TryResolveOwnedExportArchive(
        string modulesRoot,
        string moduleId,
        string exportId,
        out string archivePath,
        out string? error)
    {
        archivePath = "";
        error = null;
        // Only 32 hex digits pass, so the id cannot add separators or ".." to the archive path.
        if (!IsOpaqueExportId(exportId))
        {
            error = "Export id is not a valid opaque identifier.";
            return false;
        }

        var exportRoot = Path.GetFullPath(DefaultExportDirectory(modulesRoot, moduleId));
        var candidate = Path.Combine(exportRoot, exportId + ".zip");
        if (!ModuleOwnedPathGuard.TryResolveInside(exportRoot, candidate, out var resolved, out error))
        {
            return false;
        }

        archivePath = resolved;
        return true;
    }

    public static bool IsOpaqueExportId(string? exportId)
    {
        // Matches Guid "N" formatting. Uri.IsHexDigit accepts either case.
        return !string.IsNullOrWhiteSpace(exportId)
               && exportId.Length == 32
               && exportId.All(Uri.IsHexDigit);
    }

    public static bool IsSecretLikeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Underscores, hyphens and dots are removed and the name is lowercased, so api_key,
        // API-Key and Api.Key all become apikey. Matching is by substring: refreshToken becomes
        // refreshtoken and matches token.
        var compact = name.Replace("_", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal)
            .Replace(".", "", StringComparison.Ordinal)
            .ToLowerInvariant();
        return SecretLikeKeyFragments.Any(fragment =>
            compact.Contains(
                fragment.Replace("_", "", StringComparison.Ordinal)
                    .Replace("-", "", StringComparison.Ordinal),
                StringComparison.Ordinal));
    }

    public static bool IsSecretLikeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The marker is matched anywhere in the value. Prefixes match only at the start,
        // case-insensitively after trimming, so "  Bearer abc" matches.
        var trimmed = value.Trim();
        if (trimmed.Contains("DRAMENEX_MODULE_SECRET", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return SecretLikeValuePrefixes.Any(prefix =>
            trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public static ModuleUninstallAuditRecord CreateAudit(
        string operationId,
        string? actorAccountId,
        string packageId,
        string packageDigest,
        string version,
        string disposition,
        bool removePackageFiles,
        string result,
        string? exportId,
        string? exportArchivePath,
        string? exportChecksum,
        DateTimeOffset completedAt)
    {
        // A fresh GUID per call gives every record a distinct audit id, even within one operation.
        return new ModuleUninstallAuditRecord(
            AuditId: Guid.NewGuid().ToString("N"),
            OperationId: operationId,
            ActorAccountId: actorAccountId,
            PackageId: packageId,
            PackageDigest: packageDigest,
            Version: version,
            Disposition: disposition,
            RemovePackageFiles: removePackageFiles,
            Result: result,
            ExportId: exportId,
            ExportArchivePath: exportArchivePath,
            ExportChecksum: exportChecksum,
            CompletedAt: completedAt);
    }

    private static bool ContainsSecretLikeElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if (IsSecretLikeName(property.Name)
                        || (property.Value.ValueKind == JsonValueKind.String
                            && IsSecretLikeValue(property.Value.GetString()))
                        || ContainsSecretLikeElement(property.Value))
                    {
                        return true;
                    }
                }

                return false;
            case JsonValueKind.Array:
                return element.EnumerateArray().Any(ContainsSecretLikeElement);
            case JsonValueKind.String:
                return IsSecretLikeValue(element.GetString());
            default:
                return false;
        }
    }

    private static bool ContainsSecretLikeFiles(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories))
        {
            if (ContainsSecretLikeJson(File.ReadAllText(file)))
            {
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<string> ReadZipJsonSecrets(string archivePath)
    {
        var problems = new List<string>();
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            if (!entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            if (ContainsSecretLikeJson(reader.ReadToEnd()))
            {
                problems.Add(entry.FullName);
            }
        }

        return problems;
    }

    private static string RedactJsonText(string json)
    {
        using var document = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(RedactElement(document.RootElement), Dramenex.ControlPlane.ControlPlaneJson.Options);
    }

    /// <summary>
    /// Element-level redaction walker: members with secret-like names or
    /// secret-like string values are omitted, other secret-like strings are
    /// replaced with null, while benign records stay exportable.
    /// </summary>
    private static object? RedactElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Secret-like members are dropped before recursion, so their nested content is
                // never walked. Members whose names differ only by case collide in this
                // case-insensitive dictionary, and ToDictionary then throws ArgumentException.
                return element.EnumerateObject()
                    .Where(property => !IsSecretLikeName(property.Name)
                                       && (property.Value.ValueKind != JsonValueKind.String
                                           || !IsSecretLikeValue(property.Value.GetString())))
                    .ToDictionary(property => property.Name, property => RedactElement(property.Value), StringComparer.OrdinalIgnoreCase);
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(RedactElement).ToArray();
            case JsonValueKind.String:
                return IsSecretLikeValue(element.GetString()) ? null : element.GetString();
            case JsonValueKind.Number:
                // Integers that fit in a long keep exact values. Anything else, such as 1.5, is
                // written back as a double.
                return element.TryGetInt64(out var number) ? number : element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    private static string LogicalExportPath(string moduleRoot, string path)
    {
        var full = Path.GetFullPath(path);
        // Files inside the module root keep their module-relative path under
        // "scoped"; anything else keeps only its file name.
        if (ModuleOwnedPathGuard.IsInside(moduleRoot, full))
        {
            // For example, <module root>/state/state-store.json becomes
            // scoped/state/state-store.json.
            return Path.Combine("scoped", Path.GetRelativePath(moduleRoot, full));
        }

        return Path.Combine("scoped", Path.GetFileName(full));
    }

    private static bool IsOwnedCompileCacheFile(string modulesRoot, ModuleInstallState state, string path)
    {
        var cacheRoot = TryOwnedCompileCacheDirectory(modulesRoot, state.PackageDigest, requireExists: false);
        return cacheRoot is not null && ModuleOwnedPathGuard.IsInside(cacheRoot, path);
    }

    /// <summary>
    /// The daemon-owned compile cache directory for a recorded package
    /// digest, strictly inside the compile-cache root and reparse-free.
    /// </summary>
    private static string? TryOwnedCompileCacheDirectory(
        string modulesRoot,
        string packageDigest,
        bool requireExists)
    {
        // Returns null when the digest does not parse, when the derived directory resolves outside
        // the compile-cache root, when requireExists is set and the directory is missing, or when
        // it exists as a reparse point.
        if (!PackageDigest.TryParse(packageDigest, out var parsed))
        {
            return null;
        }

        var candidate = ExtensionCompileCache.CacheDirectoryFor(modulesRoot, parsed.Value);
        if (!ModuleOwnedPathGuard.TryResolveInside(
                ModuleOwnedPathGuard.CompileCacheRoot(modulesRoot),
                candidate,
                out var resolved,
                out _))
        {
            return null;
        }

        // Without requireExists, a missing directory is still returned, so containment checks keep
        // working after the cache is gone.
        if (requireExists && !Directory.Exists(resolved))
        {
            return null;
        }

        return Directory.Exists(resolved) && ModuleOwnedPathGuard.IsReparsePoint(resolved)
            ? null
            : resolved;
    }

    private static async Task<ModuleConfigState?> ReadConfigOrThrowAsync(
        string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ModuleConfigState>(
            stream, Dramenex.ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);
    }

    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(
            stream, value, Dramenex.ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Create-new write used by audit records so two concurrent uninstalls
    /// of the same module never share an audit path: the second fails
    /// instead of silently overwriting the first.
    /// </summary>
    private static async Task WriteJsonCreateNewAsync<T>(string path, T value, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileShare.None keeps other readers out until the record is fully written.
        await using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await JsonSerializer.SerializeAsync(
            stream, value, Dramenex.ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Remove directories left empty after scoped-data cleanup, deepest
    /// first, never escaping the owned root and never following reparse
    /// points.
    /// </summary>
    private static void PruneEmptyDirectories(
        string root,
        string ownedRoot,
        ICollection<string> errors)
    {
        if (!Directory.Exists(root) || !ModuleOwnedPathGuard.IsInside(ownedRoot, root))
        {
            return;
        }

        string[] directories;
        try
        {
            // Sorting by descending length removes children before parents, since a child path is
            // always longer than its parent. A chain of nested empty directories therefore
            // collapses in one pass. Reparse points themselves are filtered out and never deleted
            // here.
            directories = Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                .Where(directory =>
                    !ModuleOwnedPathGuard.IsReparsePoint(directory)
                    && ModuleOwnedPathGuard.IsInside(ownedRoot, directory))
                .OrderByDescending(path => path.Length)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add($"Failed to enumerate directories for cleanup: {ex.Message}");
            return;
        }

        foreach (var directory in directories)
        {
            try
            {
                ModuleOwnedPathGuard.DeleteEmptyDirectoryOrThrow(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"Failed to remove empty directory '{Path.GetFileName(directory)}': {ex.Message}");
            }
        }

        // The root itself only if now empty.
        try
        {
            ModuleOwnedPathGuard.DeleteEmptyDirectoryOrThrow(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add($"Failed to remove empty directory '{Path.GetFileName(root)}': {ex.Message}");
        }
    }

    private static void TryDeleteStagingDirectory(string path)
    {
        try
        {
            // A staging folder that is a reparse point is left in place rather than deleted
            // recursively. Errors are swallowed so cleanup never replaces the export result.
            if (Directory.Exists(path) && !ModuleOwnedPathGuard.IsReparsePoint(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best effort
        }
    }

    internal static string SafeSegment(string value)
    {
        // Invalid file-name characters become '-', so "a/b" becomes "a-b". An all-blank result
        // becomes "unknown". The value must not be null.
        var safe = new string(value.Select(ch =>
                Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray())
            .Trim();
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
