/*
 * Installs, updates and recovers module packages under a modules root. Each run stages an
 * artifact, checks its SHA-256 and signatures, extracts it into a temporary directory, verifies
 * its components, compiles a cache, writes config and state, and then renames the temporary tree
 * into place. Install keeps a transaction journal in the staging directory. Update instead keeps a
 * pending-operation record in the operation store plus a snapshot copy of the previous version,
 * and RecoverAsync reads either record after an interruption to complete or undo the work. Install
 * and update take a per-module lease, then an operation-store lock, and take a shared
 * package-state lock only around the commit; recovery takes the lease and the package-state lock,
 * and finally blocks release locks in reverse order. ReadEmbeddedV2PermissionsAsync is a separate
 * read-only path that stages and checks an artifact only to list the permission ids its embedded
 * manifest requests.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.Contracts.Extensions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Fields hold only the injected collaborators, the clock and the interrupt setting. Each call
/// keeps its progress in locals and in on-disk records (journal, pending operation, state file),
/// which is what lets RecoverAsync pick up work that an earlier process left half done.
/// </summary>
public sealed class ModuleInstallRunner
{
    /// <summary>
    /// Written as the last file in the staged tree before the commit rename, so its presence in an
    /// install directory is the test that recovery and rollback use for "the rename happened".
    /// FindLatestInstalledStateAsync also searches the modules root for files of this name.
    /// </summary>
    private const string StateFileName = "module-install-state.json";
    /// <summary>
    /// Kept in the staging directory rather than the install directory, so it outlives the rename
    /// or deletion of the install tree. RecoverAsync finds these files by searching the whole
    /// staging root recursively for this name.
    /// </summary>
    private const string TransactionFileName = "install-transaction.json";
    /// <summary>
    /// Returned by ValidateNativeDependencyConsumerManifest. Install and update check it first
    /// against the caller's manifest and then again against the manifest that will govern the
    /// extracted tree.
    /// </summary>
    private const string NativeDependencyConsumerSignatureRequired =
        "native_dependency_consumer_signature_required: installing a module that declares native dependencies " +
        "requires a Dramenex-root-anchored canonicalizationVersion 2 publisher signature.";
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes. It is enforced on a download's declared
    /// Content-Length, again on the running byte count while streaming, and on the local or staged
    /// file size during permission inspection.
    /// </summary>
    private const long MaxArtifactDownloadBytes = 512L * 1024 * 1024;
    /// <summary>
    /// One mebibyte, 1,048,576 bytes. It applies both to the zip entry's declared length and to the
    /// bytes actually read from it.
    /// </summary>
    private const int MaxEmbeddedManifestBytes = 1024 * 1024;
    /// <summary>
    /// The module manifest looked for at the root of the extracted tree. When the package lacks it,
    /// MaterializeSelfContainedManifest copies the caller's manifest in under this name.
    /// </summary>
    private const string PackagedManifestFileName = "dramenex.module.json";
    /// <summary>
    /// The sum of decompressed bytes across every entry of one archive. SafeExtractZip counts it as
    /// data is written, not from entry headers.
    /// </summary>
    private const long MaxExtractedBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Counts every archive entry, directory entries included. It applies both when the permission
    /// preview opens the zip and during extraction.
    /// </summary>
    private const int MaxExtractedEntries = 20000;
    /// <summary>
    /// Covers the whole download, headers and body, through a token linked to the caller's. Expiry
    /// surfaces as an IOException rather than as a cancellation.
    /// </summary>
    private static readonly TimeSpan ArtifactDownloadTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Shared by every instance built without an HttpClient argument, so those instances reuse one
    /// client and its connection pool instead of each creating their own.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = new();

    private readonly HttpClient _httpClient;
    private readonly IHostedExtensionAuthorityClient _hostedAuthorityClient;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ModuleInstallOperationStore _operationStore;
    private readonly IExtensionCompileCache _compileCache;
    /// <summary>
    /// When non-blank, InterruptIfRequested throws after the phase of this name. This leaves the
    /// on-disk transaction exactly as an abrupt stop at that point would.
    /// </summary>
    private readonly string? _interruptAfterPhase;

    /// <summary>
    /// Every argument is optional. staleLockAge passes to the operation store unchanged, and the
    /// same clock drives both this runner's timestamps and the store's.
    /// </summary>
    public ModuleInstallRunner(
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? staleLockAge = null,
        IExtensionCompileCache? compileCache = null,
        string? interruptAfterPhase = null,
        IHostedExtensionAuthorityClient? hostedAuthorityClient = null)
    {
        _httpClient = httpClient ?? DefaultHttpClient;
        _hostedAuthorityClient = hostedAuthorityClient ?? new HostedExtensionAuthorityClient();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _operationStore = new ModuleInstallOperationStore(_clock, staleLockAge);
        _compileCache = compileCache ?? new ExtensionCompileCache();
        _interruptAfterPhase = interruptAfterPhase;
    }

    /// <summary>
    /// Read-only inspection. It checks the preview against the manifest, checks the signature and
    /// that the chosen artifact is one the manifest lists, stages the artifact into a private temp
    /// directory, re-hashes it, and reads the single root extension manifest from the zip to list
    /// requested permission ids. It returns an empty list when the zip has no root manifest, the
    /// manifest declares no permissions, or permissions has no requested array; other mismatches
    /// throw. Nothing under the modules root is touched.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadEmbeddedV2PermissionsAsync(
        string manifestPath,
        ModuleManifest manifest,
        PackageInstallPreview preview,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(preview);
        // A blocked preview is refused before any file access. This is the same gate that makes
        // InstallAsync and UpdateAsync return early.
        if (!preview.CanPrepare) throw new InvalidOperationException("A blocked install preview cannot be used to inspect package permissions.");
        // Both id and version compare ignoring case, so a preview for "Pkg"/"1.0-RC" matches a
        // manifest for "pkg"/"1.0-rc".
        if (!string.Equals(preview.PackageId, manifest.Id, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(preview.Version, manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The package preview identity does not match the manifest.");
        }

        // A signature is optional at this point. If the embedded manifest later proves to be V2,
        // the check just before the identity comparison requires one, so an unsigned package still
        // returns an empty list when it embeds no V2 manifest.
        var hasSignature = manifest.PublisherSignature is not null;
        if (hasSignature)
        {
            var trust = PublisherSignatureVerifier.Verify(manifest);
            // Accepts status "verified", or "untrusted" only when its message begins with the
            // self-signed prefix. Any other status, including "untrusted" for another reason,
            // stops inspection.
            if (!string.Equals(trust.Status, "verified", StringComparison.Ordinal)
                && !(string.Equals(trust.Status, "untrusted", StringComparison.Ordinal)
                    && trust.Message?.StartsWith("Self-signed release — key ", StringComparison.Ordinal) == true))
            {
                throw new InvalidOperationException("The package publisher signature does not establish artifact integrity.");
            }
        }

        var artifact = preview.Artifact ?? throw new InvalidOperationException("The install preview has no selected artifact.");
        // A local artifact must sit under the directory that holds manifestPath. For a manifest at
        // /pkgs/a/m.json, /pkgs/a/bin/x.zip passes while /pkgs/b/x.zip fails.
        if (artifact.SourceKind is "local" or "file")
        {
            if (string.IsNullOrWhiteSpace(artifact.LocalPath)
                || !IsInsideDirectory(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, artifact.LocalPath))
            {
                throw new InvalidOperationException("The selected local artifact is outside the package source directory.");
            }
            var file = new FileInfo(artifact.LocalPath);
            // The size test runs before copying, so an oversized local file is refused without
            // being staged.
            if (!file.Exists || file.Length > MaxArtifactDownloadBytes)
                throw new InvalidOperationException("The selected local artifact is unavailable or exceeds the inspection size limit.");
        }
        else if (artifact.SourceKind != "download"
                 || !Uri.TryCreate(artifact.Source, UriKind.Absolute, out var inspectionSource)
                 || !string.Equals(inspectionSource.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // Any non-local source must be kind "download" with an absolute https URI. Plain http,
            // relative strings and unknown kinds all end here.
            throw new InvalidOperationException("The selected artifact source is not supported.");
        }

        // Binds the preview to the manifest. The preview's digest must parse, and some manifest
        // artifact must have the same rid (ignoring case), the identical URL string and an equal
        // parsed digest. A preview whose Source differs from every manifest Url by even one
        // character fails, even when its digest matches.
        if (!PackageDigest.TryParse(artifact.Sha256, out var expectedDigest)
            || !manifest.Artifacts.Any(candidate =>
                string.Equals(candidate.Rid, artifact.Rid, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Url, artifact.Source, StringComparison.Ordinal)
                && PackageDigest.TryParse(candidate.Sha256, out var candidateDigest)
                && candidateDigest.Equals(expectedDigest)))
        {
            throw new InvalidOperationException("The selected artifact is not bound to the signed package manifest.");
        }

        // A fresh directory per call under the system temp path, so concurrent inspections never
        // share a staged file. The finally block deletes it.
        var stagingDirectory = Path.Combine(Path.GetTempPath(), "dramenex-package-permission-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDirectory);
        try
        {
            var stagedArtifact = await StageArtifactAsync(artifact, stagingDirectory, ct).ConfigureAwait(false);
            var stagedInfo = new FileInfo(stagedArtifact);
            // Applies the size cap to the staged copy itself, whichever path produced it, before
            // hashing.
            if (stagedInfo.Length > MaxArtifactDownloadBytes)
                throw new InvalidOperationException("The package artifact exceeds the inspection size limit.");
            // Hashes the staged bytes rather than the source, so the zip opened below is exactly
            // the content whose digest the manifest binds.
            var actualDigest = await PackageDigest.ComputeFileAsync(stagedArtifact, ct).ConfigureAwait(false);
            if (!actualDigest.Equals(expectedDigest))
                throw new InvalidOperationException("The staged package artifact does not match its signed SHA-256.");

            using var archive = ZipFile.OpenRead(stagedArtifact);
            // Checked before filtering, so a very large entry table is refused before any entry
            // name is examined.
            if (archive.Entries.Count > MaxExtractedEntries)
                throw new InvalidOperationException("The package artifact contains too many entries to inspect safely.");
            // The canonical root means a normalized relative path equal to
            // dramenex.extension.json, not any entry whose final leaf happens to
            // be that filename.
            var entries = archive.Entries.Where(entry => ResolvesToRootManifest(entry.FullName)).ToArray();
            // No entry resolving to the root manifest means the package carries no V2 permission
            // list. This is reported as empty rather than as an error.
            if (entries.Length == 0) return [];
            // Entries that only reach the root through "." or ".." segments, or differ in case,
            // pass the filter but fail this exact-name check. For example
            // "a/../dramenex.extension.json" is refused as ambiguous.
            if (entries.Length > 1 || !string.Equals(entries[0].FullName, "dramenex.extension.json", StringComparison.Ordinal))
                throw new InvalidOperationException("The package contains an ambiguous root extension manifest.");
            // Read through the capped reader, which refuses more than MaxEmbeddedManifestBytes and
            // any bytes that are not strict UTF-8.
            var text = await ReadZipEntryTextCappedAsync(entries[0], MaxEmbeddedManifestBytes, ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // JsonDocument keeps duplicate property names, and a lookup would see only one of
            // them. Counting exact names therefore makes a second "id" or "version" an error
            // instead of a silent choice.
            if (root.ValueKind != JsonValueKind.Object
                || CountProperties(root, "schemaVersion") != 1
                || CountProperties(root, "id") != 1
                || CountProperties(root, "version") != 1)
            {
                throw new InvalidOperationException("The embedded extension manifest has an invalid root shape.");
            }
            // Two gates apply. The lifecycle validator must return Ok, and schemaVersion must
            // itself be the JSON number 2; a string "2" fails the ValueKind test.
            var diagnostic = ModulePackageLifecycle.TryValidateV2Manifest(text);
            if (diagnostic is not { Ok: true }
                || !root.TryGetProperty("schemaVersion", out var schemaVersion)
                || schemaVersion.ValueKind != JsonValueKind.Number
                || schemaVersion.GetInt32() != 2)
            {
                throw new InvalidOperationException("The embedded extension manifest is not a valid V2 manifest.");
            }
            // Reached only for a confirmed V2 manifest, so the signature requirement applies just
            // to packages whose permissions this method would return.
            if (!hasSignature) throw new InvalidOperationException("V2 package permissions require a valid publisher signature.");
            // The embedded id and version must equal the outer signed manifest's, ignoring case.
            // This ties the permission list to this release.
            if (!string.Equals(root.GetProperty("id").GetString(), manifest.Id, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(root.GetProperty("version").GetString(), manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The embedded extension manifest identity does not match the signed package.");
            }
            // Applies the same duplicate-name rule as the root, first to permissions and then to
            // requested inside it.
            if (CountProperties(root, "permissions") > 1)
                throw new InvalidOperationException("The embedded extension manifest has duplicate permissions declarations.");
            if (!root.TryGetProperty("permissions", out var permissions)) return [];
            if (permissions.ValueKind != JsonValueKind.Object
                || CountProperties(permissions, "requested") > 1)
            {
                throw new InvalidOperationException("The embedded extension permissions declaration is malformed.");
            }
            if (!permissions.TryGetProperty("requested", out var requested)) return [];
            // Each element of requested must be an object with a string id. EnumerateArray,
            // GetProperty and GetString throw their own exceptions for a non-array, a missing id
            // or a non-string, and those propagate. The ordinal Distinct keeps the first of each
            // exact id, so ids "a", "a", "A" yield ["a", "A"].
            return requested.EnumerateArray()
                .Select(item => item.GetProperty("id").GetString()!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            // Deletion failures are swallowed, so a locked temp file neither hides the method's
            // result nor replaces an exception already in flight.
            try { if (Directory.Exists(stagingDirectory)) Directory.Delete(stagingDirectory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Counts every property whose name matches exactly, duplicates included. The element must be
    /// an object, and each caller tests ValueKind before calling.
    /// </summary>
    private static int CountProperties(JsonElement element, string name)
    {
        return element.EnumerateObject().Count(property => string.Equals(property.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Resolves an entry name like a path: backslashes become slashes, empty and "." segments drop
    /// out, ".." removes the previous segment, and a ".." at the top returns false. The result is
    /// true only when exactly one segment remains and it equals the manifest name ignoring case.
    /// For example, "./x/../Dramenex.Extension.json" gives true, "../dramenex.extension.json" gives
    /// false, and "x/dramenex.extension.json" gives false.
    /// </summary>
    private static bool ResolvesToRootManifest(string entryName)
    {
        var components = new List<string>();
        foreach (var component in entryName.Replace('\\', '/').Split('/'))
        {
            if (component.Length == 0 || component == ".") continue;
            if (component == "..")
            {
                if (components.Count == 0) return false;
                components.RemoveAt(components.Count - 1);
            }
            else components.Add(component);
        }

        return components.Count == 1
            && string.Equals(components[0], "dramenex.extension.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the entry's text decoded as strict UTF-8. Oversized entries are refused both by
    /// header and by the bytes actually produced.
    /// </summary>
    private static async Task<string> ReadZipEntryTextCappedAsync(
        ZipArchiveEntry entry,
        int maximumBytes,
        CancellationToken ct)
    {
        // The header's Length is read from the archive and need not describe what the stream
        // yields, so this early test is only a shortcut. The running check in the loop bounds the
        // real output.
        if (entry.Length > maximumBytes)
            throw new InvalidOperationException("The embedded extension manifest exceeds the size limit.");
        await using var source = entry.Open();
        using var destination = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            // Fails before writing the read that would cross the limit, so the buffer never holds
            // more than maximumBytes. Exactly maximumBytes bytes is still accepted.
            if (destination.Length + read > maximumBytes)
                throw new InvalidOperationException("The embedded extension manifest exceeds the size limit.");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }

        // The second constructor argument makes the decoder throw on invalid byte sequences
        // instead of inserting replacement characters. Malformed text therefore reaches the caller
        // as an error rather than as altered JSON.
        try { return new UTF8Encoding(false, true).GetString(destination.ToArray()); }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidOperationException("The embedded extension manifest is not valid UTF-8.", ex);
        }
    }

    /// <summary>
    /// Runs a new install as a journaled transaction. Cheap checks return early with no files
    /// touched; then the lease and operation lock are taken, and the artifact is staged, verified,
    /// extracted into a sibling temp directory, checked again, compiled, given config and state,
    /// and finally renamed into place. Each failure after the journal exists rolls back through
    /// RollBackInstallAsync. The listed exception types become result errors, while others, such as
    /// cancellation, propagate after the finally block releases the locks.
    /// </summary>
    public async Task<ModuleInstallResult> InstallAsync(ModuleInstallRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var preview = request.Preview;
        var steps = new List<ModuleInstallStepResult>();
        var errors = new List<string>();
        var installedFiles = new List<string>();
        var installedAt = _clock();
        // The final state path is fixed up front and reported in every result, even when nothing
        // was installed.
        var statePath = Path.Combine(preview.InstallDirectory, StateFileName);
        var transactionId = Guid.NewGuid().ToString("N");
        // A sibling of the target, for example modules/pkg/1.0.installing-<id> beside
        // modules/pkg/1.0. The commit is then a rename inside one parent directory, and so within
        // one volume.
        var tempInstallDirectory = preview.InstallDirectory + ".installing-" + transactionId;
        // The journal lives in staging, outside both trees the commit moves. It therefore survives
        // whether the transaction commits or is cut off midway.
        var transactionPath = Path.Combine(preview.StagingDirectory, TransactionFileName);
        // Set immediately after the commit rename. The catch block then passes an empty install
        // directory to rollback, which skips deleting the target through that argument.
        var committed = false;
        var lockAcquired = false;
        InstalledPackageFileLock? moduleOperationLease = null;
        InstalledPackageFileLock? packageStateLock = null;
        string? moduleRoot = null;
        ModuleInstallTransactionJournal? journal = null;
        // Records that a prior directory existed at the target. It decides whether the live tree
        // is renamed to a backup before commit, and how rollback and recovery treat a missing
        // target.
        var hadRetainedDataDirectory = false;
        string? retainedDataBackupDirectory = null;
        ModuleConfigState? retainedConfigForInstall = null;
        // Runs before the try, outside the catch. A missing path yields a null manifest with no
        // error; an unreadable file yields a null manifest plus a message that
        // ReadEffectiveManifestAsync reports later.
        var sourceManifest = await ReadOptionalManifestAsync(request.ManifestPath, ct).ConfigureAwait(false);
        var manifest = sourceManifest.Manifest;

        try
        {
            // Checked before any lock or file work, so a native-dependency manifest without a
            // verified version 2 signature is refused at no cost.
            var installNativeDependencyConsumerError = ValidateNativeDependencyConsumerManifest(manifest);
            if (installNativeDependencyConsumerError is not null)
            {
                errors.Add(installNativeDependencyConsumerError);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            if (!preview.CanPrepare)
            {
                errors.AddRange(preview.Errors);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            if (preview.Artifact is null)
            {
                errors.Add("No artifact was selected for install.");
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            // Refuses any value that PackageDigest cannot parse and that is not 64 hex characters,
            // before staging starts.
            if (!IsSha256Hex(preview.Artifact.Sha256))
            {
                errors.Add("Artifact sha256 must be a 64-character hex SHA-256 value before install execution.");
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            // The lease is taken before the operation-store lock, the same order UpdateAsync uses.
            // The finally block releases them in reverse.
            moduleRoot = ModuleInstallOperationStore.ModuleRootForInstallDirectory(preview.InstallDirectory);
            moduleOperationLease = await InstalledPackageFileLock
                .AcquireModuleOperationAsync(moduleRoot, ct).ConfigureAwait(false);
            var lockAcquire = await _operationStore.TryAcquireAsync(moduleRoot, preview.PackageId, preview.Version, "install", transactionId, ct).ConfigureAwait(false);
            // On a refused lock, the finally block still disposes the lease and skips the store
            // release, because lockAcquired is still false.
            if (!lockAcquire.Acquired)
            {
                errors.Add(lockAcquire.Error ?? "Module operation lock could not be acquired.");
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            lockAcquired = true;
            if (lockAcquire.CleanedStaleLock)
            {
                steps.Add(Completed("Clean stale operation lock", lockAcquire.LockPath));
            }

            steps.Add(Completed("Acquire module operation lock", lockAcquire.LockPath));
            // Runs only after both locks are held. The same target check repeats before any
            // rollback deletes, and, for retained data, again just before the commit.
            var installTargetError = ValidateInstallTargetPath(
                ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                preview.InstallDirectory);
            if (installTargetError is not null)
            {
                errors.Add(installTargetError);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            // An existing target is tolerated only when it holds nothing but host-managed data.
            // Its contents are later copied into the staged tree, and the directory itself is
            // renamed aside to a per-transaction backup path that must not yet exist.
            if (Directory.Exists(preview.InstallDirectory))
            {
                var retainedDataError = ValidateRetainedDataDirectory(
                    ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                    preview.InstallDirectory);
                if (retainedDataError is not null)
                {
                    errors.Add(retainedDataError);
                    return Result(preview, statePath, steps, installedFiles, errors, installedAt);
                }
                hadRetainedDataDirectory = true;
                retainedDataBackupDirectory = RetainedDataBackupPath(moduleRoot, transactionId);
                if (Directory.Exists(retainedDataBackupDirectory) || File.Exists(retainedDataBackupDirectory))
                {
                    errors.Add("A retained-data transaction path already exists; refusing to overwrite it.");
                    return Result(preview, statePath, steps, installedFiles, errors, installedAt);
                }
                steps.Add(Completed("Validate retained module data", "Only host-managed scoped data remains from the prior install."));
            }
            // The journal is the first durable record. Only failures after it exists can be rolled
            // back, which is why the early returns above need no undo.
            Directory.CreateDirectory(preview.StagingDirectory);
            journal = new ModuleInstallTransactionJournal
            {
                TransactionId = transactionId,
                PackageId = preview.PackageId,
                PackageName = preview.PackageName,
                Version = preview.Version,
                InstallDirectory = preview.InstallDirectory,
                TempInstallDirectory = tempInstallDirectory,
                StagingDirectory = preview.StagingDirectory,
                StatePath = statePath,
                HadRetainedDataDirectory = hadRetainedDataDirectory,
                RetainedDataBackupDirectory = retainedDataBackupDirectory,
                Phase = "created",
                StartedAt = installedAt,
                UpdatedAt = installedAt
            };
            // Phase "created" is written before the first interrupt point, so recovery finds a
            // journal for any transaction that got this far.
            await WriteJournalAsync(transactionPath, journal, ct).ConfigureAwait(false);
            InterruptIfRequested("created");
            steps.Add(Completed("Create install transaction", transactionPath));
            // Each phase name is written before that phase's work, and InterruptIfRequested fires
            // after the work. The journal's Phase therefore names the step that was in progress or
            // had just finished when a run stopped.
            journal = await UpdateJournalAsync(transactionPath, journal, "stagingArtifact", null, ct).ConfigureAwait(false);
            steps.Add(Completed("Create staging directory", preview.StagingDirectory));

            var stagedArtifact = await StageArtifactAsync(preview.Artifact, preview.StagingDirectory, ct).ConfigureAwait(false);
            InterruptIfRequested("stagingArtifact");
            steps.Add(Completed("Stage artifact", stagedArtifact));
            journal = await UpdateJournalAsync(transactionPath, journal, "verifyingArtifact", null, ct).ConfigureAwait(false);

            // ComputeSha256Async yields lowercase hex and the comparison ignores case, so an
            // uppercase digest in the preview still matches.
            var actualSha = await ComputeSha256Async(stagedArtifact, ct).ConfigureAwait(false);
            if (!string.Equals(actualSha, preview.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Artifact checksum mismatch. Expected {preview.Artifact.Sha256}, got {actualSha}.");
                steps.Add(Failed("Verify SHA-256", errors[^1]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            InterruptIfRequested("verifyingArtifact");
            steps.Add(Completed("Verify SHA-256", actualSha));

            // Only status "bad" stops the install. Packages with any other status proceed, and the
            // status is stored in the state's Artifact.TrustStatus.
            var publisherTrust = PublisherSignatureVerifier.Verify(manifest);
            if (string.Equals(publisherTrust.Status, "bad", StringComparison.Ordinal))
            {
                errors.Add("Publisher signature verification failed: " + publisherTrust.Message);
                steps.Add(Failed("Verify publisher signature", errors[^1]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            steps.Add(Completed("Verify publisher signature", publisherTrust.Status));

            // Normalises the caller's source kind once. The same value feeds the authority check,
            // the hosted-catalog tests below and the recorded state.
            var sourceKind = ResolveInstallSourceKind(request.SourceKind, request.SourceUrl);
            var hostedAuthority = await HostedExtensionAuthorityPolicy.CheckManifestAsync(
                _hostedAuthorityClient,
                sourceKind,
                manifest,
                request.Preview.PackageId,
                request.Preview.Version,
                request.Preview.Artifact.Rid,
                actualSha,
                ct).ConfigureAwait(false);
            // Any refused decision rolls back. A "Completed" step is recorded only for the hosted
            // catalog, so other sources leave no step for this check.
            if (!hostedAuthority.Allowed)
            {
                errors.Add(hostedAuthority.Error ?? "Hosted signing authority could not be verified.");
                steps.Add(Failed("Verify hosted signing authority", errors[^1]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(sourceKind, request.SourceUrl))
            {
                steps.Add(Completed("Verify hosted signing authority", "Current publisher signing key and publication are authorized."));
            }

            // The extension comes from the staged file name, which SafeArtifactFileName derives
            // from Source for every kind, local copies included. A URI's query string is not part
            // of its LocalPath, so it cannot change the extension.
            if (!string.Equals(Path.GetExtension(stagedArtifact), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Unsupported artifact type '" + Path.GetExtension(stagedArtifact) + "'. Only .zip artifacts install in this slice.");
                steps.Add(Failed("Validate archive type", errors[^1]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            journal = await UpdateJournalAsync(transactionPath, journal, "extracting", null, ct).ConfigureAwait(false);
            // Extraction goes into the temp directory only. The live target, if any, is untouched
            // until the commit.
            Directory.CreateDirectory(tempInstallDirectory);
            SafeExtractZip(stagedArtifact, tempInstallDirectory);
            // The retained directory is revalidated after extraction because time has passed since
            // the first check. Its configuration is read before the copy, and
            // CopyRetainedScopedData skips that file, so the merge below decides the values.
            if (hadRetainedDataDirectory)
            {
                var retainedDataError = ValidateRetainedDataDirectory(
                    ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                    preview.InstallDirectory);
                if (retainedDataError is not null) throw new InvalidOperationException(retainedDataError);
                var retainedConfig = await ReadRetainedConfigAsync(preview.InstallDirectory, ct).ConfigureAwait(false);
                CopyRetainedScopedData(preview.InstallDirectory, tempInstallDirectory);
                if (retainedConfig is not null) retainedConfigForInstall = retainedConfig;
                steps.Add(Completed("Carry forward retained module data", "Host-managed scoped data was copied into the staged install."));
            }
            InterruptIfRequested("extracting");
            // The list includes carried-over retained files because it is taken after the copy. It
            // becomes the state's InstalledFiles.
            installedFiles.AddRange(ListRelativeFiles(tempInstallDirectory));
            steps.Add(Completed("Extract artifact", $"{installedFiles.Count} file(s)"));

            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(sourceKind, request.SourceUrl))
            {
                // For the hosted catalog, the caller's manifest must exist and agree with the
                // inner manifest inside the extracted tree. A null manifest is denied with a fixed
                // reason rather than skipped.
                var projection = manifest is null
                    ? HostedExtensionAuthorityDecision.Denied("hosted-outer-manifest-missing")
                    : await HostedExtensionManifestProjection.CheckAsync(manifest, tempInstallDirectory, ct).ConfigureAwait(false);
                if (!projection.Allowed)
                {
                    errors.Add(projection.Error ?? "Hosted package metadata does not match its signed inner manifest.");
                    steps.Add(Failed("Verify hosted manifest projection", errors[^1]));
                    await RollBackInstallAsync(
                        transactionPath,
                        journal,
                        preview.InstallDirectory,
                        tempInstallDirectory,
                        preview.StagingDirectory,
                        steps,
                        ct).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, installedAt);
                }
                steps.Add(Completed("Verify hosted manifest projection", "Runtime, cells, paths, permissions, and capabilities match the signed inner manifest."));
            }

            // Make the staged package self-contained before it becomes the
            // live tree, so the recorded manifest path points at the installed
            // copy rather than at a mutable caller path.
            var installedManifestPath = MaterializeSelfContainedManifest(
                tempInstallDirectory,
                preview.InstallDirectory,
                request.ManifestPath);
            // This resolves the manifest that will govern the installed tree: the packaged or
            // just-copied dramenex.module.json, or an error when the source could not be carried
            // over.
            var effectiveManifest = await ReadEffectiveManifestAsync(
                tempInstallDirectory,
                sourceManifest,
                ct).ConfigureAwait(false);
            // An error here means one of three things: the packaged module manifest could not be
            // read, the source manifest could not be read, or a present source manifest was not
            // copied into the tree.
            if (effectiveManifest.Error is not null)
            {
                errors.Add(effectiveManifest.Error);
                steps.Add(Failed("Verify retained module manifest", effectiveManifest.Error));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(sourceKind, request.SourceUrl))
            {
                // The hosted checks repeat against the manifest that will govern the tree. This
                // stops a packaged module manifest that differs from the signed one checked above
                // from taking over.
                var retainedReleaseError = VerifyHostedRetainedReleaseBinding(
                    manifest,
                    effectiveManifest.Manifest,
                    preview.Artifact.Rid,
                    preview.Artifact.Sha256);
                if (retainedReleaseError is not null)
                {
                    errors.Add(retainedReleaseError);
                    steps.Add(Failed("Verify retained hosted release signature", retainedReleaseError));
                    await RollBackInstallAsync(transactionPath, journal, preview.InstallDirectory,
                        tempInstallDirectory, preview.StagingDirectory, steps, ct).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, installedAt);
                }
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(sourceKind, request.SourceUrl))
            {
                var retainedProjection = effectiveManifest.Manifest is null
                    ? HostedExtensionAuthorityDecision.Denied("hosted-outer-manifest-missing")
                    : await HostedExtensionManifestProjection.CheckAsync(effectiveManifest.Manifest, tempInstallDirectory, ct).ConfigureAwait(false);
                if (!retainedProjection.Allowed)
                {
                    errors.Add(retainedProjection.Error ?? "Retained hosted metadata does not match its signed inner manifest.");
                    steps.Add(Failed("Verify retained hosted manifest projection", errors[^1]));
                    await RollBackInstallAsync(
                        transactionPath,
                        journal,
                        preview.InstallDirectory,
                        tempInstallDirectory,
                        preview.StagingDirectory,
                        steps,
                        ct).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, installedAt);
                }
                steps.Add(Completed("Verify retained hosted manifest projection", "The retained module manifest matches the signed inner manifest."));
            }
            // Applies the same native-dependency rule, now to the effective manifest, which may be
            // the packaged one rather than the caller's.
            var retainedManifestNativeDependencyError = ValidateNativeDependencyConsumerManifest(effectiveManifest.Manifest);
            if (retainedManifestNativeDependencyError is not null)
            {
                errors.Add(retainedManifestNativeDependencyError);
                steps.Add(Failed("Verify retained module manifest", retainedManifestNativeDependencyError));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            journal = await UpdateJournalAsync(transactionPath, journal, "verifyingComponents", null, ct).ConfigureAwait(false);
            // The verified hex is converted once. Its Value keys the compile cache, serves as the
            // component digest fallback, and is recorded in the state.
            var packageDigest = PackageDigest.FromHex(actualSha);
            // Component verification works from the caller's manifest and the extracted tree. The
            // effective manifest only gates the checks above.
            var verified = await VerifyExtractedPackageAsync(tempInstallDirectory, manifest, request.ManifestPath, packageDigest, ct).ConfigureAwait(false);
            if (verified.Errors.Count > 0)
            {
                errors.AddRange(verified.Errors);
                steps.Add(Failed("Verify package/component digests", verified.Errors[0]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            InterruptIfRequested("verifyingComponents");
            steps.Add(Completed("Verify package/component digests", packageDigest.Value));

            journal = await UpdateJournalAsync(transactionPath, journal, "compilingCache", null, ct).ConfigureAwait(false);
            // The cache location depends only on the modules root and the package digest, so two
            // installs of identical bytes share one cache directory.
            var cacheDirectory = ExtensionCompileCache.CacheDirectoryFor(
                ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                packageDigest.Value);
            var compile = await _compileCache.CompileAsync(new ExtensionCompileCacheRequest(
                packageDigest.Value,
                cacheDirectory,
                verified.CompileComponents), ct).ConfigureAwait(false);
            if (!compile.Succeeded)
            {
                errors.AddRange(compile.Errors);
                steps.Add(Failed("Compile cache", compile.Errors[0]));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            InterruptIfRequested("compilingCache");
            steps.Add(Completed("Compile cache", cacheDirectory));

            // Starts from the manifest's default values. Retained values from a prior directory
            // then overwrite matching keys.
            var config = CreateInitialConfig(manifest?.Config, installedAt);
            if (retainedConfigForInstall is not null)
                config = MergeConfig(config, retainedConfigForInstall, installedAt);
            var configPath = Path.Combine(tempInstallDirectory, "module-config.json");
            // BuildComponentStates supplies cells, commands and working directories.
            // ApplyComponentDigests then overlays digests, worlds and artifact paths from
            // verification, and cache paths from compilation.
            var components = ApplyComponentDigests(BuildComponentStates(manifest, preview.InstallDirectory), verified.Components, compile.Refs);
            PersistedManifest persistedManifest;
            // Written into the temp tree, so the manifest of record moves with the commit and is
            // deleted with the temp tree on rollback.
            persistedManifest = await InstalledManifestOfRecord
                .PersistAsync(tempInstallDirectory, preview.PackageId, preview.Version, manifest, components, ct)
                .ConfigureAwait(false);
            // Fails the transaction rather than record state that points at a manifest of record
            // that was not written.
            if (persistedManifest.Error is not null)
            {
                errors.Add(persistedManifest.Error);
                steps.Add(Failed("Persist manifest of record", persistedManifest.Error));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }
            NoteManifestOfRecord(persistedManifest.Digest, installedFiles, steps);

            var state = new ModuleInstallState
            {
                ModuleId = preview.PackageId,
                Name = preview.PackageName,
                Version = preview.Version,
                Description = manifest?.Description ?? "",
                Runtime = preview.Runtime,
                Status = "installed-not-active",
                ManifestPath = installedManifestPath,
                SourceName = request.SourceName,
                SourceUrl = request.SourceUrl,
                SourceKind = sourceKind,
                PackageDigest = packageDigest.Value,
                ManifestDigest = persistedManifest.Digest ?? "",
                ManifestOrigin = persistedManifest.Origin,
                CompiledCacheDirectory = cacheDirectory,
                CompiledCache = compile.Refs,
                ContractWorld = verified.World,
                ContractProfile = verified.Profile,
                Artifact = new ModuleInstallStateArtifact
                {
                    Rid = preview.Artifact.Rid,
                    Source = preview.Artifact.Source,
                    Sha256 = preview.Artifact.Sha256,
                    Digest = packageDigest.Value,
                    TrustStatus = publisherTrust.Status
                },
                Capabilities = manifest?.Capabilities ?? [],
                Permissions = manifest?.Permissions ?? preview.Permissions,
                ConfigSchema = manifest?.Config ?? new ModuleConfigDeclaration(),
                Config = config,
                InstalledFiles = installedFiles,
                InstalledAt = installedAt,
                Components = components
            };

            // Binding is verified against the temp tree before anything is renamed. A failure
            // rolls back with the live target still as it was.
            if (VerifyBinding(state, tempInstallDirectory) is { } unboundReason)
            {
                errors.Add(unboundReason);
                steps.Add(Failed("Verify package binding", unboundReason));
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, installedAt);
            }

            // The step is recorded only when a manifest of record is required; otherwise
            // VerifyBinding returned null without checking.
            if (InstalledManifestOfRecord.IsRequired(state))
                steps.Add(Completed("Verify package binding", state.ManifestOrigin ?? "unknown"));

            if (components.Count > 0)
            {
                steps.Add(Completed(
                    "Map components to cells",
                    string.Join(", ", components.Select(component => component.ComponentId + "->" + component.Cell))));
            }

            // Config and then state are written inside the temp tree. State comes last because its
            // presence at the target is what later marks the install as committed.
            await WriteConfigAsync(configPath, config, ct).ConfigureAwait(false);
            steps.Add(Completed("Write module configuration", configPath));

            var tempStatePath = Path.Combine(tempInstallDirectory, StateFileName);
            journal = await UpdateJournalAsync(transactionPath, journal, "writingState", null, ct).ConfigureAwait(false);
            await WriteStateAsync(tempStatePath, state, ct).ConfigureAwait(false);
            InterruptIfRequested("writingState");
            steps.Add(Completed("Write module install state", tempStatePath));

            // With retained data, the extra phase "preservingRetainedData" covers the rename of
            // the live directory to its backup. Recovery then knows the backup may exist.
            journal = await UpdateJournalAsync(transactionPath, journal, hadRetainedDataDirectory ? "preservingRetainedData" : "committing", null, ct).ConfigureAwait(false);
            // The shared package-state lock is held only around the commit. The section under it
            // is limited to the directory renames, journal writes and deletions.
            packageStateLock = await AcquirePackageStateLockAsync(
                ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                ct)
                .ConfigureAwait(false);
            // Revalidated a third time, now under the package-state lock. The live directory is
            // then renamed to the backup path, which must still be absent. A throw here reaches
            // the catch, and rollback renames the backup back only if it exists.
            if (hadRetainedDataDirectory)
            {
                var retainedDataError = ValidateRetainedDataDirectory(
                    ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory),
                    preview.InstallDirectory);
                if (retainedDataError is not null) throw new InvalidOperationException(retainedDataError);
                if (Directory.Exists(retainedDataBackupDirectory) || File.Exists(retainedDataBackupDirectory))
                    throw new InvalidOperationException("The retained-data transaction path appeared before commit.");
                Directory.Move(preview.InstallDirectory, retainedDataBackupDirectory!);
                InterruptIfRequested("preservingRetainedData");
            }
            else if (Directory.Exists(preview.InstallDirectory) || File.Exists(preview.InstallDirectory))
            {
                // Without retained data, the target must still be absent. Anything created there
                // since the start is left alone and the install fails.
                throw new InvalidOperationException("The install target appeared during the transaction.");
            }
            if (hadRetainedDataDirectory)
                journal = await UpdateJournalAsync(transactionPath, journal, "committing", null, ct).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(preview.InstallDirectory) ?? ".");
            // The commit point: the fully prepared temp tree becomes the install directory in a
            // single rename.
            Directory.Move(tempInstallDirectory, preview.InstallDirectory);
            committed = true;
            InterruptIfRequested("committing");
            steps.Add(Completed("Commit install directory", preview.InstallDirectory));
            // "committed" and then "completed" are written before deletion begins. The staging
            // directory deleted below holds the journal, so a finished transaction leaves no
            // journal behind.
            journal = await UpdateJournalAsync(transactionPath, journal, "committed", null, ct).ConfigureAwait(false);
            journal = await UpdateJournalAsync(transactionPath, journal, "completed", null, ct).ConfigureAwait(false);
            // The backup is deleted only after the commit, and a failed delete is ignored.
            // Recovery treats a leftover backup beside a committed target as stale.
            if (!string.IsNullOrWhiteSpace(retainedDataBackupDirectory)) TryDeleteDirectory(retainedDataBackupDirectory);
            TryDeleteDirectory(preview.StagingDirectory);
            steps.Add(Completed("Clean staging directory", preview.StagingDirectory));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
        {
            // Only the filtered exception types get here. The fault-injected IOException also
            // lands here but skips rollback, which leaves the journal for RecoverAsync.
            errors.Add(ex.Message);
            steps.Add(Failed("Install module files", ex.Message));
            // With no journal, nothing was written under the install paths, so there is nothing to
            // roll back.
            if (journal is not null && !IsFaultInjectedInterrupt(ex))
            {
                await RollBackInstallAsync(
                    transactionPath,
                    journal,
                    committed ? "" : preview.InstallDirectory,
                    tempInstallDirectory,
                    preview.StagingDirectory,
                    steps,
                    ct,
                    ex.Message,
                    errors
                ).ConfigureAwait(false);
                // After rollback no files from this run remain, so the result reports none.
                installedFiles.Clear();
            }
        }
        finally
        {
            // Nested try/finally blocks make each release run even if the one before it throws.
            // The package-state lock goes first, then the operation-store lock and an empty module
            // root, and the lease last.
            try
            {
                if (packageStateLock is not null)
                    await packageStateLock.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    if (lockAcquired && moduleRoot is not null)
                    {
                        // CancellationToken.None lets the release complete even when the caller's
                        // token is already cancelled.
                        await _operationStore.ReleaseAsync(moduleRoot, transactionId, CancellationToken.None).ConfigureAwait(false);
                        // Removes the module root only when the run left it empty, so a first
                        // install that never committed leaves no empty folder.
                        TryDeleteDirectoryIfEmpty(moduleRoot);
                    }
                }
                finally
                {
                    if (moduleOperationLease is not null)
                        await moduleOperationLease.DisposeAsync().ConfigureAwait(false);
                }
            }
        }

        return Result(preview, statePath, steps, installedFiles, errors, installedAt);
    }

    /// <summary>
    /// Replaces the latest installed version of a package with the previewed one, keeping a
    /// pending-operation record in the operation store instead of a journal. Before any new bytes
    /// are staged, the previous version directory is copied to a snapshot under
    /// staging/.operations/&lt;id&gt;/previous; the new tree is built in .../next and renamed to
    /// the target at commit. Rollback deletes the new tree and the target, restores the snapshot
    /// where needed, then clears the record and lock. The target may be the previous directory
    /// itself or a new version directory.
    /// </summary>
    public async Task<ModuleInstallResult> UpdateAsync(ModuleInstallRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var preview = request.Preview;
        var steps = new List<ModuleInstallStepResult>();
        var errors = new List<string>();
        var installedFiles = new List<string>();
        var updatedAt = _clock();
        var statePath = Path.Combine(preview.InstallDirectory, StateFileName);
        var operationId = Guid.NewGuid().ToString("N");
        var lockAcquired = false;
        InstalledPackageFileLock? moduleOperationLease = null;
        InstalledPackageFileLock? packageStateLock = null;
        string? moduleRoot = null;
        ModulePendingOperation? operation = null;
        var sourceManifest = await ReadOptionalManifestAsync(request.ManifestPath, ct).ConfigureAwait(false);
        var manifest = sourceManifest.Manifest;

        try
        {
            var updateNativeDependencyConsumerError = ValidateNativeDependencyConsumerManifest(manifest);
            if (updateNativeDependencyConsumerError is not null)
            {
                errors.Add(updateNativeDependencyConsumerError);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (!preview.CanPrepare)
            {
                errors.AddRange(preview.Errors);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (preview.Artifact is null)
            {
                errors.Add("No artifact was selected for update.");
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (!IsSha256Hex(preview.Artifact.Sha256))
            {
                errors.Add("Artifact sha256 must be a 64-character hex SHA-256 value before update execution.");
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            moduleRoot = ModuleInstallOperationStore.ModuleRootForInstallDirectory(preview.InstallDirectory);
            var modulesRoot = ModuleInstallOperationStore.ModulesRootForInstallDirectory(preview.InstallDirectory);
            moduleOperationLease = await InstalledPackageFileLock
                .AcquireModuleOperationAsync(moduleRoot, ct).ConfigureAwait(false);
            var lockAcquire = await _operationStore.TryAcquireAsync(
                moduleRoot,
                preview.PackageId,
                preview.Version,
                "update",
                operationId,
                ct).ConfigureAwait(false);
            if (!lockAcquire.Acquired)
            {
                errors.Add(lockAcquire.Error ?? "Module operation lock could not be acquired.");
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            lockAcquired = true;
            if (lockAcquire.CleanedStaleLock)
                steps.Add(Completed("Clean stale operation lock", lockAcquire.LockPath));
            steps.Add(Completed("Acquire module operation lock", lockAcquire.LockPath));

            // The newest state for this id found anywhere under the modules root. Without one
            // there is nothing to update, and the call returns an error.
            var previous = await FindLatestInstalledStateAsync(modulesRoot, preview.PackageId, ct).ConfigureAwait(false);
            if (previous is null)
            {
                errors.Add("No installed version was found for update: " + preview.PackageId);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            // A different directory already at the target means that version is installed
            // separately, and the update refuses. Reusing the previous directory itself is
            // allowed.
            if (Directory.Exists(preview.InstallDirectory) && !PathsEqual(preview.InstallDirectory, previous.Value.Directory))
            {
                errors.Add("Target update version is already installed: " + preview.InstallDirectory);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            // Every working path for this update lives under one per-operation directory.
            // CompleteUpdateOperationAsync and rollback can then delete it all at once.
            var operationDirectory = Path.Combine(preview.StagingDirectory, ".operations", operationId);
            var artifactStagingDirectory = Path.Combine(operationDirectory, "artifact");
            var snapshotDirectory = Path.Combine(operationDirectory, "previous");
            var tempInstallDirectory = Path.Combine(operationDirectory, "next");
            // The record carries every path recovery needs. RecoverPendingOperationAsync re-checks
            // each one against the modules and staging roots before using it.
            operation = new ModulePendingOperation
            {
                OperationId = operationId,
                OperationKind = "update",
                ModuleId = preview.PackageId,
                PackageName = preview.PackageName,
                PreviousVersion = previous.Value.State.Version,
                TargetVersion = preview.Version,
                ModuleRoot = moduleRoot,
                PreviousInstallDirectory = previous.Value.Directory,
                TargetInstallDirectory = preview.InstallDirectory,
                TempInstallDirectory = tempInstallDirectory,
                SnapshotDirectory = snapshotDirectory,
                OperationDirectory = operationDirectory,
                StagingDirectory = preview.StagingDirectory,
                StatePath = statePath,
                Phase = "created",
                StartedAt = updatedAt,
                UpdatedAt = updatedAt,
                PreviousPackageDigest = previous.Value.State.PackageDigest
            };
            // Written before the snapshot, so a stop at any later point leaves a record that
            // points at the snapshot location.
            await _operationStore.WritePendingOperationAsync(moduleRoot, operation, ct).ConfigureAwait(false);
            steps.Add(Completed("Create pending update operation", ModuleInstallOperationStore.PendingOperationPath(moduleRoot)));

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "snapshotPrevious", null, ct).ConfigureAwait(false);
            // The whole previous directory is copied, not renamed, so the installed version stays
            // live until the commit.
            CopyDirectory(previous.Value.Directory, snapshotDirectory);
            steps.Add(Completed("Snapshot previous version", snapshotDirectory));

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "stagingArtifact", null, ct).ConfigureAwait(false);
            Directory.CreateDirectory(artifactStagingDirectory);
            var stagedArtifact = await StageArtifactAsync(preview.Artifact, artifactStagingDirectory, ct).ConfigureAwait(false);
            steps.Add(Completed("Stage update artifact", stagedArtifact));

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "verifyingArtifact", null, ct).ConfigureAwait(false);
            var actualSha = await ComputeSha256Async(stagedArtifact, ct).ConfigureAwait(false);
            if (!string.Equals(actualSha, preview.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Artifact checksum mismatch. Expected {preview.Artifact.Sha256}, got {actualSha}.");
                steps.Add(Failed("Verify SHA-256", errors[^1]));
                // Each early failure after the record exists rolls back through
                // RollBackUpdateAsync. That call takes the package-state lock itself, because none
                // is held yet.
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            steps.Add(Completed("Verify SHA-256", actualSha));

            var publisherTrust = PublisherSignatureVerifier.Verify(manifest);
            if (string.Equals(publisherTrust.Status, "bad", StringComparison.Ordinal))
            {
                errors.Add("Publisher signature verification failed: " + publisherTrust.Message);
                steps.Add(Failed("Verify publisher signature", errors[^1]));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            steps.Add(Completed("Verify publisher signature", publisherTrust.Status));

            // Update providence is a property of the installed component, not of the newly
            // downloaded artifact. Preserve it so a catalog refresh cannot make a managed
            // release eligible as direct, or the reverse.
            var effectiveSourceKind = string.IsNullOrWhiteSpace(request.SourceKind)
                ? ResolveInstallSourceKind(previous.Value.State.SourceKind, request.SourceUrl)
                : ResolveInstallSourceKind(request.SourceKind, request.SourceUrl);
            var hostedAuthority = await HostedExtensionAuthorityPolicy.CheckManifestAsync(
                _hostedAuthorityClient,
                effectiveSourceKind,
                manifest,
                request.Preview.PackageId,
                request.Preview.Version,
                request.Preview.Artifact.Rid,
                actualSha,
                ct).ConfigureAwait(false);
            if (!hostedAuthority.Allowed)
            {
                errors.Add(hostedAuthority.Error ?? "Hosted signing authority could not be verified.");
                steps.Add(Failed("Verify hosted signing authority", errors[^1]));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(effectiveSourceKind, request.SourceUrl))
            {
                steps.Add(Completed("Verify hosted signing authority", "Current publisher signing key and publication are authorized."));
            }

            // Applies the same extension rule as install: only a staged name ending in .zip
            // proceeds.
            if (!string.Equals(Path.GetExtension(stagedArtifact), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Unsupported artifact type '" + Path.GetExtension(stagedArtifact) + "'. Only .zip artifacts update in this slice.");
                steps.Add(Failed("Validate archive type", errors[^1]));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "extracting", null, ct).ConfigureAwait(false);
            Directory.CreateDirectory(tempInstallDirectory);
            SafeExtractZip(stagedArtifact, tempInstallDirectory);
            // Unlike install, no retained-data copy happens here. Scoped data from the previous
            // directory is carried over at commit, and only when target and previous are the same
            // directory.
            InterruptIfRequested("extracting");
            installedFiles.AddRange(ListRelativeFiles(tempInstallDirectory));
            steps.Add(Completed("Extract update artifact", $"{installedFiles.Count} file(s)"));

            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(effectiveSourceKind, request.SourceUrl))
            {
                var projection = manifest is null
                    ? HostedExtensionAuthorityDecision.Denied("hosted-outer-manifest-missing")
                    : await HostedExtensionManifestProjection.CheckAsync(manifest, tempInstallDirectory, ct).ConfigureAwait(false);
                if (!projection.Allowed)
                {
                    errors.Add(projection.Error ?? "Hosted package metadata does not match its signed inner manifest.");
                    steps.Add(Failed("Verify hosted manifest projection", errors[^1]));
                    await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
                }
                steps.Add(Completed("Verify hosted manifest projection", "Runtime, cells, paths, permissions, and capabilities match the signed inner manifest."));
            }

            // A self-contained install must not update only the requested path.
            // Otherwise a removed/reused original (especially with
            // external-manifest packaging) leaves the active manifest and the
            // recorded package digest covering different bytes.
            var installedManifestPath = MaterializeSelfContainedManifest(
                tempInstallDirectory,
                preview.InstallDirectory,
                request.ManifestPath);
            var effectiveManifest = await ReadEffectiveManifestAsync(
                tempInstallDirectory,
                sourceManifest,
                ct).ConfigureAwait(false);
            if (effectiveManifest.Error is not null)
            {
                errors.Add(effectiveManifest.Error);
                steps.Add(Failed("Verify retained module manifest", effectiveManifest.Error));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, effectiveManifest.Error).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(effectiveSourceKind, request.SourceUrl))
            {
                var retainedReleaseError = VerifyHostedRetainedReleaseBinding(
                    manifest,
                    effectiveManifest.Manifest,
                    preview.Artifact.Rid,
                    preview.Artifact.Sha256);
                if (retainedReleaseError is not null)
                {
                    errors.Add(retainedReleaseError);
                    steps.Add(Failed("Verify retained hosted release signature", retainedReleaseError));
                    await RollBackUpdateAsync(moduleRoot, operation, steps, ct, retainedReleaseError).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
                }
            }
            if (HostedExtensionAuthorityPolicy.IsHostedCatalog(effectiveSourceKind, request.SourceUrl))
            {
                var retainedProjection = effectiveManifest.Manifest is null
                    ? HostedExtensionAuthorityDecision.Denied("hosted-outer-manifest-missing")
                    : await HostedExtensionManifestProjection.CheckAsync(effectiveManifest.Manifest, tempInstallDirectory, ct).ConfigureAwait(false);
                if (!retainedProjection.Allowed)
                {
                    errors.Add(retainedProjection.Error ?? "Retained hosted metadata does not match its signed inner manifest.");
                    steps.Add(Failed("Verify retained hosted manifest projection", errors[^1]));
                    await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                    return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
                }
                steps.Add(Completed("Verify retained hosted manifest projection", "The retained module manifest matches the signed inner manifest."));
            }
            var retainedUpdateNativeDependencyError = ValidateNativeDependencyConsumerManifest(
                effectiveManifest.Manifest);
            if (retainedUpdateNativeDependencyError is not null)
            {
                errors.Add(retainedUpdateNativeDependencyError);
                steps.Add(Failed("Verify retained module manifest", retainedUpdateNativeDependencyError));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, retainedUpdateNativeDependencyError)
                    .ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "verifyingComponents", null, ct).ConfigureAwait(false);
            var packageDigest = PackageDigest.FromHex(actualSha);
            var verified = await VerifyExtractedPackageAsync(tempInstallDirectory, manifest, request.ManifestPath, packageDigest, ct).ConfigureAwait(false);
            if (verified.Errors.Count > 0)
            {
                errors.AddRange(verified.Errors);
                steps.Add(Failed("Verify package/component digests", verified.Errors[0]));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            InterruptIfRequested("verifyingComponents");
            steps.Add(Completed("Verify package/component digests", packageDigest.Value));

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "compilingCache", null, ct).ConfigureAwait(false);
            var cacheDirectory = ExtensionCompileCache.CacheDirectoryFor(modulesRoot, packageDigest.Value);
            var compile = await _compileCache.CompileAsync(new ExtensionCompileCacheRequest(
                packageDigest.Value,
                cacheDirectory,
                verified.CompileComponents), ct).ConfigureAwait(false);
            if (!compile.Succeeded)
            {
                errors.AddRange(compile.Errors);
                steps.Add(Failed("Compile cache", compile.Errors[0]));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, errors[^1]).ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            InterruptIfRequested("compilingCache");
            steps.Add(Completed("Compile cache", cacheDirectory));

            // Previous values come from the previous directory's module-config.json. When that
            // file is missing, unreadable, invalid or null, the config stored in its state is
            // used.
            var previousConfig = await ReadConfigAsync(previous.Value.State, previous.Value.Directory, ct).ConfigureAwait(false);
            // New defaults are overlaid by the previous values, so existing settings survive while
            // newly declared keys get their defaults.
            var config = MergeConfig(CreateInitialConfig(manifest?.Config, updatedAt), previousConfig, updatedAt);
            var configPath = Path.Combine(tempInstallDirectory, "module-config.json");
            // After digests are applied, components in the "target" cell keep their per-machine
            // selections from the previous state.
            var components = PreserveTargetDeploymentSelections(
                ApplyComponentDigests(BuildComponentStates(manifest, preview.InstallDirectory), verified.Components, compile.Refs),
                previous.Value.State.Components);
            var updatePersistedManifest = await InstalledManifestOfRecord.PersistAsync(
                    tempInstallDirectory, preview.PackageId, preview.Version, manifest, components, ct)
                .ConfigureAwait(false);
            if (updatePersistedManifest.Error is not null)
            {
                errors.Add(updatePersistedManifest.Error);
                steps.Add(Failed("Persist manifest of record", updatePersistedManifest.Error));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, updatePersistedManifest.Error)
                    .ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            NoteManifestOfRecord(updatePersistedManifest.Digest, installedFiles, steps);
            // CreateInstallState also carries the previous runtime policy, the desired-running
            // flag and the previous package digest into the new state.
            var state = CreateInstallState(
                preview,
                request,
                manifest,
                config,
                components,
                installedFiles,
                updatedAt,
                installedManifestPath,
                previous.Value.State,
                publisherTrust.Status,
                packageDigest.Value,
                cacheDirectory,
                compile.Refs,
                verified.World,
                verified.Profile,
                updatePersistedManifest.Digest,
                updatePersistedManifest.Origin);
            if (VerifyBinding(state, tempInstallDirectory) is { } updateBindReason)
            {
                errors.Add(updateBindReason);
                steps.Add(Failed("Verify package binding", updateBindReason));
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, updateBindReason)
                    .ConfigureAwait(false);
                return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
            }
            if (InstalledManifestOfRecord.IsRequired(state))
                steps.Add(Completed("Verify package binding", state.ManifestOrigin ?? "unknown"));

            if (components.Count > 0)
            {
                steps.Add(Completed(
                    "Map components to cells",
                    string.Join(", ", components.Select(component => component.ComponentId + "->" + component.Cell))));
            }

            await WriteConfigAsync(configPath, config, ct).ConfigureAwait(false);
            steps.Add(Completed("Write module configuration", configPath));

            var tempStatePath = Path.Combine(tempInstallDirectory, StateFileName);
            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "writingState", null, ct).ConfigureAwait(false);
            await WriteStateAsync(tempStatePath, state, ct).ConfigureAwait(false);
            InterruptIfRequested("writingState");
            steps.Add(Completed("Write module install state", tempStatePath));

            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "committing", null, ct).ConfigureAwait(false);
            // Acquired before the live directory is deleted and replaced. The catch passes it to
            // rollback.
            packageStateLock = await AcquirePackageStateLockAsync(modulesRoot, ct).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(preview.InstallDirectory) ?? ".");
            if (Directory.Exists(preview.InstallDirectory))
            {
                // Only an in-place update carries scoped data, copied from the live previous
                // directory into the new tree before that directory is deleted. The snapshot still
                // holds a copy for rollback.
                if (PathsEqual(preview.InstallDirectory, previous.Value.Directory))
                {
                    var carried = CarryForwardScopedData(previous.Value.Directory, tempInstallDirectory);
                    if (carried.Count > 0) steps.Add(Completed("Carry forward scoped data", string.Join(", ", carried)));
                }
                // A best-effort delete. If anything remains, the rename below fails with an
                // IOException, and the catch rolls back from the snapshot.
                TryDeleteDirectory(preview.InstallDirectory);
            }
            Directory.Move(tempInstallDirectory, preview.InstallDirectory);
            InterruptIfRequested("committing");
            steps.Add(Completed("Commit update directory", preview.InstallDirectory));
            // The new digest is recorded on the operation only after the commit rename has
            // succeeded.
            operation = operation with { PackageDigest = packageDigest.Value };
            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "committed", null, ct).ConfigureAwait(false);
            operation = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "cleaningUp", null, ct).ConfigureAwait(false);
            // Deletes the operation directory, snapshot included, and clears the pending record.
            // The operation lock is released in the finally block.
            await CompleteUpdateOperationAsync(moduleRoot, operation, steps, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
        {
            errors.Add(ex.Message);
            steps.Add(Failed("Update module files", ex.Message));
            if (operation is not null && moduleRoot is not null && !IsFaultInjectedInterrupt(ex))
            {
                // Passing the held package-state lock lets rollback run under it instead of
                // acquiring it a second time.
                await RollBackUpdateAsync(moduleRoot, operation, steps, ct, ex.Message, packageStateLock).ConfigureAwait(false);
                installedFiles.Clear();
            }
        }
        finally
        {
            try
            {
                if (packageStateLock is not null)
                    await packageStateLock.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    if (lockAcquired && moduleRoot is not null)
                        await _operationStore.ReleaseAsync(moduleRoot, operationId, CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    if (moduleOperationLease is not null)
                        await moduleOperationLease.DisposeAsync().ConfigureAwait(false);
                }
            }
        }

        return Result(preview, statePath, steps, installedFiles, errors, updatedAt);
    }

    /// <summary>
    /// Startup recovery in three passes: install journals found under stagingRoot, then pending
    /// update or uninstall records under modulesRoot, then stale operation locks. A result is added
    /// for each journal that is handled, refused or fails; journals that cannot be read produce
    /// none.
    /// </summary>
    public async Task<IReadOnlyList<ModuleInstallRecoveryResult>> RecoverAsync(
        string modulesRoot,
        string stagingRoot,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);

        var moduleRootFull = Path.GetFullPath(modulesRoot);
        var results = new List<ModuleInstallRecoveryResult>();
        if (Directory.Exists(stagingRoot))
        {
            // ToArray takes the list first, because recovery deletes staging directories,
            // including the journals' own, while the loop runs.
            foreach (var journalPath in Directory.EnumerateFiles(stagingRoot, TransactionFileName, SearchOption.AllDirectories).ToArray())
            {
                ct.ThrowIfCancellationRequested();

                var journal = await TryReadJournalAsync(journalPath, ct).ConfigureAwait(false);
                if (journal is null)
                {
                    continue;
                }

                // A journal that names a target outside modulesRoot gets a failed result and is
                // never acted on.
                if (!IsInsideDirectory(moduleRootFull, journal.InstallDirectory))
                {
                    results.Add(new ModuleInstallRecoveryResult(
                        journal.TransactionId,
                        journal.PackageId,
                        journal.Version,
                        journal.Phase,
                        "failed",
                        "Install recovery refused a transaction outside the configured modules root.",
                        journal.InstallDirectory,
                        journal.StagingDirectory,
                        ["Refusing to recover an install outside the configured modules root: " + journal.InstallDirectory]
                    ));
                    continue;
                }

                var journalModuleRoot = ModuleInstallOperationStore.ModuleRootForInstallDirectory(journal.InstallDirectory);
                try
                {
                    // Path checks run before any lock is taken. They repeat on the re-read journal
                    // once the locks are held.
                    var preTargetError = ValidateInstallTargetPath(moduleRootFull, journal.InstallDirectory);
                    if (preTargetError is not null) throw new InvalidOperationException(preTargetError);
                    ValidateRetainedDataBackupPath(journalModuleRoot, journal);
                }
                catch (InvalidOperationException ex)
                {
                    results.Add(new ModuleInstallRecoveryResult(
                        journal.TransactionId,
                        journal.PackageId,
                        journal.Version,
                        journal.Phase,
                        "failed",
                        "Install recovery refused an unsafe target path.",
                        journal.InstallDirectory,
                        journal.StagingDirectory,
                        [ex.Message]
                    ));
                    continue;
                }

                var errors = new List<string>();
                var action = "none";
                var message = "No recovery action was required.";
                try
                {
                    var moduleOperationLease = await InstalledPackageFileLock
                        .AcquireModuleOperationAsync(journalModuleRoot, ct).ConfigureAwait(false);
                    try
                    {
                        // The pre-open journal snapshot is advisory. After both
                        // locks are held, reparse and act on the durable
                        // transaction state rather than a potentially replaced
                        // pre-lock copy of it.
                        var recoveryJournal = await TryReadJournalAsync(journalPath, ct).ConfigureAwait(false);
                        // If the journal vanished or became unreadable while waiting for the
                        // lease, there is nothing to recover. The continue still runs the finally
                        // blocks, which dispose the lease, and adds no result.
                        if (recoveryJournal is null) continue;
                        // The re-read journal must still name a target inside modulesRoot, in the
                        // same module root whose lease is held.
                        if (!IsInsideDirectory(moduleRootFull, recoveryJournal.InstallDirectory)
                            || !PathsEqual(ModuleInstallOperationStore.ModuleRootForInstallDirectory(recoveryJournal.InstallDirectory), journalModuleRoot))
                        {
                            throw new InvalidOperationException(
                                "Install transaction changed while recovery acquired its module lease: " + journalPath);
                        }
                        var targetError = ValidateInstallTargetPath(moduleRootFull, recoveryJournal.InstallDirectory);
                        if (targetError is not null) throw new InvalidOperationException(targetError);
                        EnsureInsideDirectory(stagingRoot, recoveryJournal.StagingDirectory, "staging directory");

                        // The full modules root yields the same lock path that install and update
                        // compute from their modules root.
                        var packageStateLock = await AcquirePackageStateLockAsync(moduleRootFull, ct)
                            .ConfigureAwait(false);
                        try
                        {
                            targetError = ValidateInstallTargetPath(moduleRootFull, recoveryJournal.InstallDirectory);
                            if (targetError is not null) throw new InvalidOperationException(targetError);
                            // Three observations decide the outcome: whether the target exists,
                            // whether its state file exists, and whether the retained-data backup
                            // exists.
                            var installExists = Directory.Exists(recoveryJournal.InstallDirectory);
                            var stateExists = File.Exists(recoveryJournal.StatePath);
                                var retainedBackupPath = ValidateRetainedDataBackupPath(
                                    journalModuleRoot,
                                    recoveryJournal);
                            var retainedBackupExists = retainedBackupPath is not null
                                && Directory.Exists(retainedBackupPath);

                            // A target with a state file means the commit rename happened. Only
                            // the leftover backup and the staging directory are deleted.
                            if (installExists && stateExists)
                            {
                                if (retainedBackupExists) TryDeleteDirectory(retainedBackupPath!);
                                TryDeleteDirectory(recoveryJournal.StagingDirectory);
                                action = "completed";
                                message = "Committed install was preserved and stale transaction files were cleaned.";
                            }
                            else
                            {
                                // The temp tree is deleted only when it lies inside modulesRoot.
                                if (!string.IsNullOrWhiteSpace(recoveryJournal.TempInstallDirectory)
                                    && Directory.Exists(recoveryJournal.TempInstallDirectory))
                                {
                                    if (!IsInsideDirectory(moduleRootFull, recoveryJournal.TempInstallDirectory))
                                    {
                                        throw new InvalidOperationException(
                                            "Refusing to delete temp install directory outside modules root: "
                                            + recoveryJournal.TempInstallDirectory);
                                    }

                                    TryDeleteDirectory(recoveryJournal.TempInstallDirectory);
                                }

                                // A backup means the live directory had been renamed aside. Any
                                // partial target is deleted and the backup renamed back; the
                                // rename is not attempted if the target could not be removed.
                                if (retainedBackupExists)
                                {
                                    if (installExists) TryDeleteDirectory(recoveryJournal.InstallDirectory);
                                    if (Directory.Exists(recoveryJournal.InstallDirectory))
                                        throw new IOException("Incomplete install directory could not be removed before retained data restoration.");
                                    Directory.Move(retainedBackupPath!, recoveryJournal.InstallDirectory);
                                }
                                else if (installExists && !stateExists && !recoveryJournal.HadRetainedDataDirectory)
                                {
                                    // Reached with no backup, a target without a state file, and
                                    // no retained data recorded. That target is partial output of
                                    // this transaction and is deleted.
                                    if (!IsInsideDirectory(moduleRootFull, recoveryJournal.InstallDirectory))
                                    {
                                        throw new InvalidOperationException(
                                            "Refusing to delete partial install directory outside modules root: "
                                            + recoveryJournal.InstallDirectory);
                                    }

                                    TryDeleteDirectory(recoveryJournal.InstallDirectory);
                                }
                                else if (recoveryJournal.HadRetainedDataDirectory && !installExists)
                                {
                                    // Retained data was expected, but neither the target nor a
                                    // backup exists. This is reported as a failure rather than
                                    // passed as a rollback.
                                    throw new IOException("Retained module data is missing from both the install target and its transaction backup.");
                                }

                                TryDeleteDirectory(recoveryJournal.StagingDirectory);
                                action = "rolledBack";
                                message = "Incomplete install transaction was rolled back.";
                            }

                            // The release uses the transaction id recorded in the journal. The
                            // module root is removed only when empty.
                            await _operationStore.ReleaseAsync(journalModuleRoot, recoveryJournal.TransactionId, ct).ConfigureAwait(false);
                            TryDeleteDirectoryIfEmpty(journalModuleRoot);
                        }
                        finally
                        {
                            if (packageStateLock is not null)
                                await packageStateLock.DisposeAsync().ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        if (moduleOperationLease is not null)
                            await moduleOperationLease.DisposeAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // Failures for one journal are recorded in its result, and the loop continues
                    // with the next.
                    action = "failed";
                    message = "Install recovery failed.";
                    errors.Add(ex.Message);
                }

                results.Add(new ModuleInstallRecoveryResult(
                    journal.TransactionId,
                    journal.PackageId,
                    journal.Version,
                    journal.Phase,
                    action,
                    message,
                    journal.InstallDirectory,
                    journal.StagingDirectory,
                    errors
                ));
            }
        }

        // Each pending record is recovered under its own module's locks through the public
        // overload, which re-reads the record after locking.
        var pendingOperations = await _operationStore.ReadPendingOperationsAsync(modulesRoot, ct).ConfigureAwait(false);
        foreach (var (_, pendingOperation) in pendingOperations)
            results.Add(await RecoverPendingOperationAsync(modulesRoot, stagingRoot, pendingOperation.ModuleId, ct).ConfigureAwait(false));

        // Stale-lock results come last, after journals and pending operations have had the chance
        // to release their own locks.
        results.AddRange(await _operationStore.CleanStaleLocksAsync(modulesRoot, ct).ConfigureAwait(false));
        return results;
    }

    /// <summary>
    /// Recovers one module's pending operation. It takes the module lease and then the
    /// package-state lock, the same order install and update use, and re-reads the record under
    /// them. An unreadable record file yields a failed result and stays in place; a missing one
    /// leads to orphan-lock recovery, or to a "none" result when there is no orphan lock either.
    /// </summary>
    public async Task<ModuleInstallRecoveryResult> RecoverPendingOperationAsync(
        string modulesRoot,
        string stagingRoot,
        string moduleId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);

        var moduleRoot = ModuleInstallOperationStore.ModuleRootForModuleId(modulesRoot, moduleId);
        var moduleOperationLease = await InstalledPackageFileLock
            .AcquireModuleOperationAsync(moduleRoot, ct).ConfigureAwait(false);
        try
        {
            var packageStateLock = await AcquirePackageStateLockAsync(modulesRoot, ct).ConfigureAwait(false);
            try
            {
                var operation = await _operationStore.ReadPendingOperationAsync(moduleRoot, ct).ConfigureAwait(false);
                if (operation is null)
                {
                    // An unreadable pending operation is evidence, not
                    // permission to release its module lock by path-only
                    // inference. Leave a fail-closed marker for an operator.
                    var pendingOperationPath = ModuleInstallOperationStore.PendingOperationPath(moduleRoot);
                    if (File.Exists(pendingOperationPath))
                    {
                        return new ModuleInstallRecoveryResult(
                            "", moduleId, "", "unreadable", "failed",
                            "Pending module operation could not be read; recovery left it in place.",
                            null, null,
                            ["Pending module operation is unreadable: " + pendingOperationPath]);
                    }

                    var orphanLockRecovery = await _operationStore.RecoverOrphanLockAsync(moduleRoot, moduleId, ct)
                        .ConfigureAwait(false);
                    if (orphanLockRecovery is not null)
                        return orphanLockRecovery;

                    return new ModuleInstallRecoveryResult(
                        "",
                        moduleId,
                        "",
                        "",
                        "none",
                        "No pending module operation was found.",
                        null,
                        null,
                        []);
                }

                // Full paths are passed so the containment checks in the private overload compare
                // normalised roots.
                return await RecoverPendingOperationAsync(
                    Path.GetFullPath(modulesRoot),
                    Path.GetFullPath(stagingRoot),
                    moduleRoot,
                    operation,
                    ct).ConfigureAwait(false);
            }
            finally
            {
                if (packageStateLock is not null)
                    await packageStateLock.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (moduleOperationLease is not null)
                await moduleOperationLease.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides between completing and undoing an update from what is on disk: a state file at the
    /// target with the same module id and target version means the commit rename happened.
    /// Uninstall records are handed to ModuleLifecycleManager before the path checks below, and any
    /// kind other than update fails.
    /// </summary>
    private async Task<ModuleInstallRecoveryResult> RecoverPendingOperationAsync(
        string modulesRoot,
        string stagingRoot,
        string moduleRoot,
        ModulePendingOperation operation,
        CancellationToken ct)
    {
        var errors = new List<string>();
        var action = "none";
        var message = "No recovery action was required.";

        try
        {
            if (string.Equals(
                operation.OperationKind,
                "uninstall",
                StringComparison.OrdinalIgnoreCase))
            {
                return await ModuleLifecycleManager.RecoverPendingUninstallUnderLocksAsync(
                        modulesRoot,
                        operation,
                        ct)
                    .ConfigureAwait(false);
            }

            ValidatePendingOperationPaths(modulesRoot, stagingRoot, moduleRoot, operation);
            if (!string.Equals(operation.OperationKind, "update", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Unsupported pending module operation kind: " + operation.OperationKind);
            }

            // TryReadStateAsync returns null for a missing or unreadable file, so a half-written
            // target falls to the restore branch.
            var state = await TryReadStateAsync(Path.Combine(operation.TargetInstallDirectory, StateFileName), ct).ConfigureAwait(false);
            if (state is not null
                && string.Equals(state.ModuleId, operation.ModuleId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(state.Version, operation.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                await CompleteRecoveredUpdateOperationAsync(moduleRoot, operation, ct).ConfigureAwait(false);
                action = "completed";
                message = "Committed update was preserved and stale pending operation files were cleaned.";
            }
            else
            {
                await RestorePreviousVersionAsync(moduleRoot, operation, ct).ConfigureAwait(false);
                action = "restored";
                message = "Interrupted update was rolled back and the previous version was restored.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            action = "failed";
            message = "Pending module operation recovery failed.";
            errors.Add(ex.Message);
        }

        // The result reports the phase the record held when it was read, not the phase after
        // recovery.
        return new ModuleInstallRecoveryResult(
            operation.OperationId,
            operation.ModuleId,
            operation.TargetVersion,
            operation.Phase,
            action,
            message,
            operation.TargetInstallDirectory,
            operation.StagingDirectory,
            errors);
    }

    /// <summary>
    /// Used after a successful commit. It deletes the per-operation directory, which holds the
    /// snapshot, then the .operations and staging folders if empty, and finally the pending record.
    /// The operation lock stays held for the caller to release.
    /// </summary>
    private async Task CompleteUpdateOperationAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        ICollection<ModuleInstallStepResult> steps,
        CancellationToken ct)
    {
        TryDeleteDirectory(operation.OperationDirectory);
        TryDeleteDirectoryIfEmpty(Path.Combine(operation.StagingDirectory, ".operations"));
        TryDeleteDirectoryIfEmpty(operation.StagingDirectory);
        await _operationStore.ClearPendingOperationAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
        steps.Add(Completed("Clean pending update operation", operation.OperationDirectory));
    }

    /// <summary>
    /// Recovery's counterpart of CompleteUpdateOperationAsync. It also deletes the temp tree and
    /// releases the operation lock itself, since its caller has no finally block that does so.
    /// </summary>
    private async Task CompleteRecoveredUpdateOperationAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        CancellationToken ct)
    {
        // Deleting the pending record before forgetting its lock closes the
        // startup gap: an asynchronous directory cleaner cannot first observe
        // an unlocked, apparently completed operation still present to recover.
        TryDeleteDirectory(operation.TempInstallDirectory);
        TryDeleteDirectory(operation.OperationDirectory);
        TryDeleteDirectoryIfEmpty(Path.Combine(operation.StagingDirectory, ".operations"));
        TryDeleteDirectoryIfEmpty(operation.StagingDirectory);
        await _operationStore.ClearPendingOperationAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
        await _operationStore.ReleaseAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps RestorePreviousVersionAsync in the package-state lock, acquiring it for the previous
    /// directory's modules root unless the caller already holds it. It then records a RolledBack
    /// step.
    /// </summary>
    private async Task RollBackUpdateAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        ICollection<ModuleInstallStepResult> steps,
        CancellationToken ct,
        string? error = null,
        InstalledPackageFileLock? packageStateLock = null)
    {
        if (packageStateLock is null)
        {
            var rollbackLock = await AcquirePackageStateLockAsync(
                ModuleInstallOperationStore.ModulesRootForInstallDirectory(operation.PreviousInstallDirectory),
                ct).ConfigureAwait(false);
            try
            {
                await RestorePreviousVersionAsync(moduleRoot, operation, ct, error).ConfigureAwait(false);
            }
            finally
            {
                if (rollbackLock is not null)
                    await rollbackLock.DisposeAsync().ConfigureAwait(false);
            }
        }
        else
        {
            await RestorePreviousVersionAsync(moduleRoot, operation, ct, error).ConfigureAwait(false);
        }

        steps.Add(new ModuleInstallStepResult(
            "Rollback update transaction",
            operation.PreviousInstallDirectory,
            ModuleInstallStepStatus.RolledBack));
    }

    /// <summary>
    /// The lock file sits in a "locks" folder beside the modules root: for /app/modules it is
    /// /app/locks/module-install-state.lock. A modules root with no parent uses itself as the base.
    /// </summary>
    private static ValueTask<InstalledPackageFileLock> AcquirePackageStateLockAsync(string modulesRoot, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        var fullModulesRoot = Path.GetFullPath(modulesRoot);
        var appRoot = Directory.GetParent(fullModulesRoot)?.FullName ?? fullModulesRoot;
        var lockPath = Path.Combine(appRoot, "locks", "module-install-state.lock");
        return InstalledPackageFileLock.AcquireAsync(lockPath, ct);
    }

    /// <summary>
    /// Undoes an update in this order: record "restoringPrevious" with the error, delete the temp
    /// tree and the target, restore the previous directory from the snapshot when needed, record
    /// "rolledBack", delete the operation directory, then clear the record and release the lock.
    /// </summary>
    private async Task RestorePreviousVersionAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        CancellationToken ct,
        string? error = null)
    {
        var restoring = await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "restoringPrevious", error, ct).ConfigureAwait(false);
        TryDeleteDirectory(operation.TempInstallDirectory);
        // Computed before the target is deleted, because when target and previous are the same
        // directory that delete removes the previous version too.
        var targetIsPrevious = PathsEqual(operation.TargetInstallDirectory, operation.PreviousInstallDirectory);
        if (Directory.Exists(operation.TargetInstallDirectory))
            TryDeleteDirectory(operation.TargetInstallDirectory);
        var previousStatePath = Path.Combine(operation.PreviousInstallDirectory, StateFileName);
        // The snapshot is copied back when the target was the previous directory or the previous
        // state file is gone. When the update used a different directory and the previous one is
        // intact, nothing is copied. A missing snapshot throws, which leaves the record and lock
        // in place.
        if (targetIsPrevious || !File.Exists(previousStatePath))
        {
            if (!Directory.Exists(operation.SnapshotDirectory))
                throw new InvalidOperationException("Previous version snapshot was not found: " + operation.SnapshotDirectory);

            TryDeleteDirectory(operation.PreviousInstallDirectory);
            CopyDirectory(operation.SnapshotDirectory, operation.PreviousInstallDirectory);
        }
        await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, restoring, "rolledBack", error, ct).ConfigureAwait(false);
        TryDeleteDirectory(operation.OperationDirectory);
        TryDeleteDirectoryIfEmpty(Path.Combine(operation.StagingDirectory, ".operations"));
        TryDeleteDirectoryIfEmpty(operation.StagingDirectory);
        // The marker must not be removable until the snapshot round-trip and
        // cleanup observations are complete. Never release a module lock
        // while its pending-operation record remains on disk.
        await _operationStore.ClearPendingOperationAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
        await _operationStore.ReleaseAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects a record whose paths leave the expected roots. The module root must be inside
    /// modulesRoot and equal both the caller's and the one derived from the module id; previous and
    /// target directories must be inside that module root; and every working directory must be
    /// inside stagingRoot.
    /// </summary>
    private static void ValidatePendingOperationPaths(
        string modulesRoot,
        string stagingRoot,
        string expectedModuleRoot,
        ModulePendingOperation operation)
    {
        EnsureInsideDirectory(modulesRoot, operation.ModuleRoot, "module root");
        if (!PathsEqual(expectedModuleRoot, operation.ModuleRoot))
        {
            throw new InvalidOperationException(
                "Refusing to recover a pending operation for a different module root: "
                + operation.ModuleRoot);
        }

        var expectedMarkerModuleRoot =
            ModuleInstallOperationStore.ModuleRootForModuleId(modulesRoot, operation.ModuleId);
        if (!PathsEqual(expectedModuleRoot, expectedMarkerModuleRoot))
        {
            throw new InvalidOperationException(
                "Refusing to recover a pending operation whose module id does not match its module root: "
                + operation.ModuleId);
        }

        EnsureInsideDirectory(expectedModuleRoot, operation.PreviousInstallDirectory, "previous install directory");
        EnsureInsideDirectory(expectedModuleRoot, operation.TargetInstallDirectory, "target install directory");
        EnsureInsideDirectory(stagingRoot, operation.OperationDirectory, "operation directory");
        EnsureInsideDirectory(stagingRoot, operation.TempInstallDirectory, "temp install directory");
        EnsureInsideDirectory(stagingRoot, operation.SnapshotDirectory, "snapshot directory");
        EnsureInsideDirectory(stagingRoot, operation.StagingDirectory, "staging directory");
    }

    /// <summary>
    /// Throws for a blank path as well as an outside one, so a record with an empty field cannot
    /// pass.
    /// </summary>
    private static void EnsureInsideDirectory(string root, string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path) || !IsInsideDirectory(root, path))
        {
            throw new InvalidOperationException("Refusing to recover " + label + " outside expected root: " + path);
        }
    }

    /// <summary>
    /// Has three outcomes and throws only on cancellation. No path or no file gives (null, false,
    /// null), a readable file gives (manifest, true, null), and a read failure gives (null, true,
    /// message).
    /// </summary>
    private static async Task<OptionalManifestRead> ReadOptionalManifestAsync(string? manifestPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return new OptionalManifestRead(null, false, null);
        }

        try
        {
            return new OptionalManifestRead(await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false), true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new OptionalManifestRead(null, true, "Could not read source module manifest: " + ex.Message);
        }
    }

    /// <summary>
    /// Prefers the module manifest inside the temp tree, which is either the packaged one or the
    /// copy MaterializeSelfContainedManifest made. Without that file, a source read error passes
    /// through, a present source manifest is reported as not copied, and an absent source returns
    /// the empty read.
    /// </summary>
    private static async Task<OptionalManifestRead> ReadEffectiveManifestAsync(
        string tempInstallDirectory,
        OptionalManifestRead sourceManifest,
        CancellationToken ct)
    {
        var retainedManifestPath = Path.Combine(tempInstallDirectory, PackagedManifestFileName);
        if (File.Exists(retainedManifestPath))
        {
            try
            {
                return new OptionalManifestRead(
                    await ModuleManifestReader.ReadFileAsync(retainedManifestPath, ct).ConfigureAwait(false),
                    true,
                    null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new OptionalManifestRead(null, true, "Could not read retained module manifest: " + ex.Message);
            }
        }
        if (sourceManifest.Error is not null) return sourceManifest;
        if (sourceManifest.WasPresent)
        {
            return new OptionalManifestRead(
                null,
                true,
                "Could not materialize the source module manifest inside the install package.");
        }
        // A self-contained extension cannot be its own envelope. This is
        // the only legitimate null case for the hosted projection.
        return sourceManifest;
    }

    /// <summary>
    /// For module root modules/pkg and transaction &lt;id&gt;, the backup is
    /// modules/pkg/.install-retained-data-&lt;id&gt;. It sits beside the install directories, so
    /// the rename stays inside one parent.
    /// </summary>
    private static string RetainedDataBackupPath(string moduleRoot, string transactionId)
        => Path.Combine(moduleRoot, ".install-retained-data-" + transactionId);

    /// <summary>
    /// Returns null when no retained data was recorded and the journal names no backup. Otherwise
    /// the transaction id must be an N-format GUID, and the recorded backup must equal the path
    /// recomputed from module root and id. It must also resolve inside the module root, have no
    /// reparse point on the way, and be a directory or absent. The resolved full path is returned.
    /// </summary>
    private static string? ValidateRetainedDataBackupPath(string moduleRoot, ModuleInstallTransactionJournal journal)
    {
        if (!journal.HadRetainedDataDirectory)
        {
            return string.IsNullOrWhiteSpace(journal.RetainedDataBackupDirectory)
                ? null
                : throw new InvalidOperationException("Install transaction has an unexpected retained-data backup path.");
        }

        if (!Guid.TryParseExact(journal.TransactionId, "N", out _)
            || string.IsNullOrWhiteSpace(journal.RetainedDataBackupDirectory))
        {
            throw new InvalidOperationException("Install transaction has an invalid retained-data backup identity.");
        }
        if (!PathsEqual(RetainedDataBackupPath(moduleRoot, journal.TransactionId), journal.RetainedDataBackupDirectory)
            || !ModuleOwnedPathGuard.TryResolveInside(
                moduleRoot,
                journal.RetainedDataBackupDirectory,
                out var fullBackupPath,
                out var pathError))
        {
            throw new InvalidOperationException("Install transaction retained-data backup path is outside its module root.");
        }
        if (HasReparsePathComponent(ModuleInstallOperationStore.ModulesRootForInstallDirectory(journal.InstallDirectory), fullBackupPath))
            throw new InvalidOperationException("Install transaction retained-data backup path contains a reparse point; refusing to follow it.");
        if (File.Exists(fullBackupPath) && !Directory.Exists(fullBackupPath))
            throw new InvalidOperationException("Install transaction retained-data backup is not a directory.");
        return fullBackupPath;
    }

    /// <summary>
    /// Returns an error message, or null on success. The target must resolve inside modulesRoot,
    /// map back to that same modules root, have no reparse point from the root down, and not be an
    /// existing file.
    /// </summary>
    private static string? ValidateInstallTargetPath(string modulesRoot, string installDirectory)
    {
        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot,
                installDirectory,
                out var fullInstallDirectory,
                out var error))
        {
            return error ?? "Install target is outside the configured modules root.";
        }

        // Managed installs are direct children of modules/<package-id>. A
        // replaceable override must retain that exact validated boundary.
        var actualModulesRoot = ModuleInstallOperationStore.ModulesRootForInstallDirectory(fullInstallDirectory);
        if (!PathsEqual(actualModulesRoot, modulesRoot))
            return "Install target is not inside its expected module root.";
        if (HasReparsePathComponent(modulesRoot, fullInstallDirectory))
            return "Install target path contains a reparse point; refusing to follow or replace it.";
        if (File.Exists(fullInstallDirectory) && !Directory.Exists(fullInstallDirectory))
            return "Install target is a file; refusing to replace it.";
        return null;
    }

    /// <summary>
    /// Walks from path up through each parent to root and returns true at the first reparse point.
    /// A path that cannot be resolved, starts outside root, or runs out of parents before reaching
    /// root also returns true, so any doubt counts as a reparse point.
    /// </summary>
    private static bool HasReparsePathComponent(string root, string path)
    {
        if (!ModuleOwnedPathGuard.TryGetFullPath(root, out var fullRoot)
            || !ModuleOwnedPathGuard.TryGetFullPath(path, out var current)
            || !ModuleOwnedPathGuard.IsInside(fullRoot, current))
        {
            return true;
        }
        while (true)
        {
            if (ModuleOwnedPathGuard.IsReparsePoint(current)) return true;
            if (PathsEqual(current, fullRoot)) return false;
            var parent = Directory.GetParent(current)?.FullName;
            if (string.IsNullOrWhiteSpace(parent) || !ModuleOwnedPathGuard.IsInside(fullRoot, parent))
                return true;
            current = parent;
        }
    }

    /// <summary>
    /// A leftover install directory is acceptable only if every entry is host-managed data. The
    /// listed managed files may appear only at its root, while anything may appear below a managed
    /// directory. For example "cache/x/y.bin" passes, while "bin/tool.dll" or a root
    /// "dramenex.module.json" fails.
    /// </summary>
    private static string? ValidateRetainedDataDirectory(string modulesRoot, string installDirectory)
    {
        var targetError = ValidateInstallTargetPath(modulesRoot, installDirectory);
        if (targetError is not null) return targetError;
        // A target that does not exist has nothing to retain and passes.
        if (!Directory.Exists(installDirectory)) return null;
        if (!ModuleOwnedPathGuard.TryResolveInside(
                modulesRoot,
                installDirectory,
                out var fullInstallDirectory,
                out var resolutionError))
        {
            return resolutionError ?? "Retained install directory is outside the configured modules root.";
        }

        // A managed retained target is also a direct child of its module root.
        // Neither the read/replace operation nor recovery may delete a
        // deployment/overridden root as a whole.
        var moduleRoot = ModuleInstallOperationStore.ModuleRootForInstallDirectory(fullInstallDirectory);
        // The target's parent must be the module root itself, so a directory deeper inside a
        // module root is never treated as a retained install.
        if (!PathsEqual(Path.GetDirectoryName(fullInstallDirectory) ?? "", moduleRoot))
            return "Retained install directory is not a direct child of its module root.";
        if (ModuleOwnedPathGuard.IsReparsePoint(fullInstallDirectory))
            return "Retained install directory is a reparse point; refusing to replace it.";

        var managedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "state", ".state", "extension-state", "cache", ".cache", "consumer-cache",
            ".uninstall-exports", ".uninstall-audit"
        };
        var managedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "module-config.json", "extension-state.json", "module-state-store.json",
            "state-store.json", "uninstall-audit.json"
        };
        // A depth-first walk with an explicit stack. Every entry is resolved inside the install
        // directory and refused if it is a reparse point, so the walk never follows a link.
        var pending = new Stack<string>();
        pending.Push(fullInstallDirectory);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "Retained install data could not be inspected safely: " + ex.Message;
            }

            foreach (var entryPath in entries)
            {
                if (!ModuleOwnedPathGuard.TryResolveInside(
                        fullInstallDirectory,
                        entryPath,
                        out var fullEntry,
                        out resolutionError))
                {
                    return resolutionError ?? "Retained install entry escapes its directory.";
                }
                if (ModuleOwnedPathGuard.IsReparsePoint(fullEntry))
                    return "Retained install data contains a reparse point; refusing to follow or replace it.";
                var relativeParts = Path.GetRelativePath(fullInstallDirectory, fullEntry).Split(
                    [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                    StringSplitOptions.RemoveEmptyEntries);
                if (relativeParts.Length == 0)
                    return "Retained install data contains an invalid path.";
                // The first path segment decides. A directory is accepted only under a managed
                // directory name, and the walk then descends into it.
                var rootName = relativeParts[0];
                if (Directory.Exists(fullEntry))
                {
                    if (!managedDirectories.Contains(rootName))
                        return "Install directory contains unrecognized retained content: " + rootName + ".";
                    pending.Push(fullEntry);
                }
                else if (File.Exists(fullEntry))
                {
                    // A file passes at the root only when it has a managed file name, and below
                    // the root only under a managed directory. "state/x.json" and a root
                    // "module-config.json" pass; a root "readme.txt" or "bin/a.dll" fails.
                    var managedFile = relativeParts.Length == 1 && managedFiles.Contains(rootName);
                    if (!managedFile && !managedDirectories.Contains(rootName))
                        return "Install directory contains unrecognized retained content: " + rootName + ".";
                    // Extension and module manifests remain active package
                    // metadata. Operational state/cache files are retained.
                    if (relativeParts.Length == 1 && !managedFile)
                    {
                        return "Install directory contains an active or unsupported file: " + rootName + ".";
                    }
                }
                else
                {
                    // An entry that is neither file nor directory, for example one removed during
                    // the walk, fails the check.
                    return "Retained install data contains an unsupported filesystem entry.";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the install directory has no config. A file that cannot be read, fails to
    /// parse, or holds JSON null throws, so a reinstall is refused rather than reset to defaults.
    /// </summary>
    private static async Task<ModuleConfigState?> ReadRetainedConfigAsync(string installDirectory, CancellationToken ct)
    {
        var path = Path.Combine(installDirectory, "module-config.json");
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<ModuleConfigState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Retained module configuration is empty; refusing to discard it.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidOperationException("Retained module configuration could not be read; reinstall was refused.", ex);
        }
    }

    /// <summary>
    /// Copies the retained tree into the staged one without overwriting; a package file or
    /// directory at the same path is a conflict and throws. Each directory and entry is re-checked
    /// for reparse points during the copy, since the tree may have changed after validation.
    /// </summary>
    private static void CopyRetainedScopedData(string fromDirectory, string toDirectory)
    {
        var pending = new Stack<string>();
        pending.Push(fromDirectory);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            if (ModuleOwnedPathGuard.IsReparsePoint(directory))
                throw new InvalidOperationException("Retained module data changed to include a reparse point during staging.");
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException("Retained module data could not be copied safely.", ex);
            }

            foreach (var entryPath in entries)
            {
                if (!ModuleOwnedPathGuard.TryResolveInside(fromDirectory, entryPath, out var fullEntry, out _)
                    || ModuleOwnedPathGuard.IsReparsePoint(fullEntry))
                {
                    throw new InvalidOperationException("Retained module data changed to include an unsafe filesystem entry during staging.");
                }
                var relative = Path.GetRelativePath(fromDirectory, fullEntry);
                if (Directory.Exists(fullEntry))
                {
                    var targetDirectory = Path.Combine(toDirectory, relative);
                    if (File.Exists(targetDirectory))
                        throw new InvalidOperationException("Package files conflict with retained module data at '" + relative + "'.");
                    Directory.CreateDirectory(targetDirectory);
                    pending.Push(fullEntry);
                }
                else if (File.Exists(fullEntry))
                {
                    // The retained configuration is merged separately; other
                    // retained files never overwrite a freshly packaged file.
                    if (string.Equals(relative, "module-config.json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var targetFile = Path.Combine(toDirectory, relative);
                    if (File.Exists(targetFile) || Directory.Exists(targetFile))
                        throw new InvalidOperationException("Package files conflict with retained module data at '" + relative + "'.");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                    File.Copy(fullEntry, targetFile, false);
                }
                else
                {
                    throw new InvalidOperationException("Retained module data changed during staging.");
                }
            }
        }
    }

    /// <summary>
    /// Copies only the top-level names in PreservedEntryNames, as directories or files, and only
    /// where the new tree has nothing of that name, so package content always wins. Returns the
    /// names copied, for the step log.
    /// </summary>
    private static IReadOnlyList<string> CarryForwardScopedData(string fromDirectory, string toDirectory)
    {
        var carried = new List<string>();
        foreach (var name in ModuleScopedDataUninstall.PreservedEntryNames)
        {
            var source = Path.Combine(fromDirectory, name);
            var target = Path.Combine(toDirectory, name);
            if (Directory.Exists(source) && !Directory.Exists(target) && !File.Exists(target))
            {
                CopyDirectory(source, target);
                carried.Add(name);
            }
            else if (File.Exists(source) && !File.Exists(target) && !Directory.Exists(target))
            {
                File.Copy(source, target);
                carried.Add(name);
            }
        }
        return carried;
    }

    /// <summary>
    /// Re-verifies the installed package authority for packages that require
    /// a manifest of record and returns the failure reason, if any. Packages
    /// that require none pass unchanged.
    /// </summary>
    private static string? VerifyBinding(ModuleInstallState state, string installRoot)
    {
        if (!InstalledManifestOfRecord.IsRequired(state)) return null;
        try
        {
            InstalledPackageAuthority.Verify(state, installRoot);
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException)
        {
            // Only these two exception types become a reason. Anything else propagates to the
            // caller's catch filter.
            return ex.Message;
        }
    }

    /// <summary>
    /// A null digest means no manifest of record was written, so nothing is noted. Otherwise the
    /// extension manifest name is added to the file list once, ignoring case, because the list was
    /// taken before PersistAsync ran.
    /// </summary>
    private static void NoteManifestOfRecord(
        string? digest,
        List<string> installedFiles,
        List<ModuleInstallStepResult> steps)
    {
        if (digest is null) return;
        if (!installedFiles.Contains("dramenex.extension.json", StringComparer.OrdinalIgnoreCase))
            installedFiles.Add("dramenex.extension.json");
        steps.Add(Completed("Persist manifest of record", digest));
    }

    /// <summary>
    /// Resolves the manifest path an install records. A package that ships
    /// <see cref="PackagedManifestFileName"/> keeps its own copy; otherwise the
    /// source manifest is copied into the staged install directory. When that
    /// copy is not possible, the caller's original path is kept.
    /// </summary>
    private static string MaterializeSelfContainedManifest(
        string tempInstallDirectory,
        string finalInstallDirectory,
        string? sourceManifestPath)
    {
        // The recorded path names the final directory because the commit renames the temp tree
        // into it. The copy itself goes into the temp tree.
        var installedManifestPath = Path.GetFullPath(Path.Combine(finalInstallDirectory, PackagedManifestFileName));
        var tempManifestPath = Path.Combine(tempInstallDirectory, PackagedManifestFileName);
        // A packaged manifest wins, and the caller's file is neither copied nor recorded.
        if (File.Exists(tempManifestPath)) return installedManifestPath;
        if (!string.IsNullOrWhiteSpace(sourceManifestPath) && File.Exists(sourceManifestPath))
        {
            try
            {
                File.Copy(sourceManifestPath, tempManifestPath, false);
                return installedManifestPath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: fall back to the caller's path below.
            }
        }
        return sourceManifestPath;
    }

    /// <summary>
    /// Places the artifact in stagingDirectory under a name derived from Source. A local file is
    /// copied over any earlier copy, a download is streamed with caps, and any other kind throws.
    /// </summary>
    private async Task<string> StageArtifactAsync(
        PackageInstallArtifactPreview artifact,
        string stagingDirectory,
        CancellationToken ct)
    {
        Directory.CreateDirectory(stagingDirectory);

        var fileName = SafeArtifactFileName(artifact.Source);
        var stagedPath = Path.Combine(stagingDirectory, fileName);
        switch (artifact.SourceKind)
        {
            case "local":
            case "file":
                if (string.IsNullOrWhiteSpace(artifact.LocalPath) || !File.Exists(artifact.LocalPath))
                    throw new FileNotFoundException("Artifact file was not found.", artifact.LocalPath);

                File.Copy(artifact.LocalPath, stagedPath, true);
                return stagedPath;
            case "download":
                await DownloadCappedAsync(artifact.Source, stagedPath, ct).ConfigureAwait(false);
                return stagedPath;
            default:
                throw new InvalidOperationException("Unsupported artifact source kind '" + artifact.SourceKind + "'.");
        }
    }

    /// <summary>
    /// Reads headers first, so the Content-Length check happens before any body bytes arrive. It
    /// then counts bytes as they arrive, because the header may be absent or wrong.
    /// </summary>
    private async Task DownloadCappedAsync(string source, string stagedPath, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ArtifactDownloadTimeout);
        var downloadCt = timeoutCts.Token;
        try
        {
            using var response = await _httpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, downloadCt).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var declaredLength = response.Content.Headers.ContentLength;
            if (declaredLength is { } length && length > MaxArtifactDownloadBytes)
                throw new InvalidOperationException(
                    $"Artifact download exceeds the {MaxArtifactDownloadBytes}-byte limit (declared {length} bytes).");
            await using var body = await response.Content.ReadAsStreamAsync(downloadCt).ConfigureAwait(false);
            await using var destination = File.Create(stagedPath);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, downloadCt).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > MaxArtifactDownloadBytes)
                    throw new InvalidOperationException(
                        $"Artifact download exceeds the {MaxArtifactDownloadBytes}-byte limit.");
                await destination.WriteAsync(buffer.AsMemory(0, read), downloadCt).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter tells the two cancellation sources apart. If the caller's token fired,
            // the OperationCanceledException propagates; otherwise the five-minute timer fired,
            // and it becomes an IOException that install and update turn into a result error.
            throw new IOException($"Artifact download timed out after {ArtifactDownloadTimeout.TotalSeconds:0}s.");
        }
    }

    /// <summary>
    /// Scans every state file under modulesRoot and keeps those for moduleId, ignoring case. It
    /// returns the newest by InstalledAt, with ties broken by version; unreadable state files are
    /// skipped rather than failing the search.
    /// </summary>
    private static async Task<(ModuleInstallState State, string StatePath, string Directory)?> FindLatestInstalledStateAsync(
        string modulesRoot,
        string moduleId,
        CancellationToken ct)
    {
        if (!Directory.Exists(modulesRoot))
            return null;

        var records = new List<(ModuleInstallState State, string StatePath, string Directory)>();
        foreach (var statePath in Directory.EnumerateFiles(modulesRoot, StateFileName, SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var state = await TryReadStateAsync(statePath, ct).ConfigureAwait(false);
            if (state is not null && string.Equals(state.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
                records.Add((state, statePath, Path.GetDirectoryName(statePath) ?? modulesRoot));
        }

        if (records.Count == 0)
            return null;

        return records
            .OrderByDescending(record => record.State.InstalledAt)
            .ThenByDescending(record => record.State.Version, Comparer<string>.Create(CompareVersionsForTiebreak))
            .First();
    }

    /// <summary>
    /// Uses System.Version ordering when both sides parse, so "1.10" sorts above "1.9", which a
    /// plain string compare would reverse. If either side fails to parse, such as "1.0-beta", it
    /// falls back to an ordinal comparison ignoring case.
    /// </summary>
    private static int CompareVersionsForTiebreak(string left, string right)
    {
        if (Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion))
            return leftVersion.CompareTo(rightVersion);

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for a missing file, an I/O or access error, or invalid JSON. The deserializer
    /// may also return null for a JSON null.
    /// </summary>
    private static async Task<ModuleInstallState?> TryReadStateAsync(string statePath, CancellationToken ct)
    {
        if (!File.Exists(statePath))
            return null;

        try
        {
            await using var stream = ModuleInstallStateFile.OpenRead(statePath);
            return await JsonSerializer.DeserializeAsync<ModuleInstallState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the directory's own module-config.json. It falls back to the config in the state
    /// record when the file is missing, unreadable, invalid or null.
    /// </summary>
    private static async Task<ModuleConfigState> ReadConfigAsync(
        ModuleInstallState state,
        string installDirectory,
        CancellationToken ct)
    {
        var configPath = Path.Combine(installDirectory, "module-config.json");
        if (!File.Exists(configPath))
            return state.Config;

        try
        {
            await using var stream = File.OpenRead(configPath);
            return await JsonSerializer.DeserializeAsync<ModuleConfigState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false)
                ?? state.Config;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return state.Config;
        }
    }

    /// <summary>
    /// Previous values override defaults key by key, ignoring case. Defaults {a:1, b:2} and
    /// previous {B:9, c:3} give {a:1, b:9, c:3}; the key keeps the spelling "b" because the indexer
    /// replaces only the value. An empty previous set returns the defaults unchanged. UpdatedAt
    /// takes the previous time, else the defaults' time, else updatedAt when any value exists.
    /// </summary>
    private static ModuleConfigState MergeConfig(
        ModuleConfigState defaults,
        ModuleConfigState previous,
        DateTimeOffset updatedAt)
    {
        if (previous.Values.Count == 0)
            return defaults;

        var values = new Dictionary<string, string>(defaults.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in previous.Values)
            values[pair.Key] = pair.Value;

        return new ModuleConfigState
        {
            Values = values,
            UpdatedAt = previous.UpdatedAt ?? defaults.UpdatedAt ?? (values.Count == 0 ? null : updatedAt)
        };
    }

    private static async Task WriteStateAsync(string statePath, ModuleInstallState state, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(statePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        await WriteJsonAtomicAsync(statePath, state, ct).ConfigureAwait(false);
    }

    private static async Task WriteConfigAsync(string configPath, ModuleConfigState config, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        await WriteJsonAtomicAsync(configPath, config, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a new record with the phase, the error and the current time. Callers reassign their
    /// variable so that later writes build on the latest record.
    /// </summary>
    private async Task<ModuleInstallTransactionJournal> UpdateJournalAsync(
        string transactionPath,
        ModuleInstallTransactionJournal journal,
        string phase,
        string? error,
        CancellationToken ct)
    {
        var updatedJournal = journal with
        {
            Phase = phase,
            Error = error,
            UpdatedAt = _clock()
        };
        await WriteJournalAsync(transactionPath, updatedJournal, ct).ConfigureAwait(false);
        return updatedJournal;
    }

    private static async Task WriteJournalAsync(string transactionPath, ModuleInstallTransactionJournal journal, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(transactionPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        await WriteJsonAtomicAsync(transactionPath, journal, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a missing file, a read failure or invalid JSON. RecoverAsync skips journals
    /// that come back null.
    /// </summary>
    private static async Task<ModuleInstallTransactionJournal?> TryReadJournalAsync(string transactionPath, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(transactionPath);
            return await JsonSerializer.DeserializeAsync<ModuleInstallTransactionJournal>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Undoes an install that has a journal. It first re-validates the target and gives up without
    /// deleting anything if that check fails. It then records "rollingBack", deletes the temp tree,
    /// restores or discards the retained-data backup, deletes a partial target, records
    /// "rolledBack", and deletes staging unless retained data could not be put back.
    /// </summary>
    private async Task RollBackInstallAsync(
        string transactionPath,
        ModuleInstallTransactionJournal journal,
        string installDirectory,
        string tempInstallDirectory,
        string stagingDirectory,
        ICollection<ModuleInstallStepResult> steps,
        CancellationToken ct,
        string? error = null,
        ICollection<string>? resultErrors = null)
    {
        var targetError = ValidateInstallTargetPath(
            ModuleInstallOperationStore.ModulesRootForInstallDirectory(journal.InstallDirectory),
            journal.InstallDirectory);
        if (targetError is not null)
        {
            resultErrors?.Add(targetError);
            steps.Add(Failed("Validate install target rollback", targetError));
            return;
        }
        // The target check repeats after the journal write, because it is the last check before
        // directories are deleted.
        journal = await UpdateJournalAsync(transactionPath, journal, "rollingBack", error, ct).ConfigureAwait(false);
        targetError = ValidateInstallTargetPath(
            ModuleInstallOperationStore.ModulesRootForInstallDirectory(journal.InstallDirectory),
            journal.InstallDirectory);
        if (targetError is not null)
        {
            resultErrors?.Add(targetError);
            steps.Add(Failed("Validate install target rollback", targetError));
            return;
        }
        if (!string.IsNullOrWhiteSpace(tempInstallDirectory))
            TryDeleteDirectory(tempInstallDirectory);
        var retainedRestoreFailed = false;
        string? retainedBackupPath = null;
        try
        {
            retainedBackupPath = ValidateRetainedDataBackupPath(
                ModuleInstallOperationStore.ModuleRootForInstallDirectory(journal.InstallDirectory),
                journal);
        }
        catch (InvalidOperationException ex)
        {
            retainedRestoreFailed = true;
            resultErrors?.Add(ex.Message);
            steps.Add(Failed("Validate retained data rollback", ex.Message));
        }
        // With a backup present, a state file at the target means the commit happened and the
        // backup is stale. Otherwise the partial target is deleted and the backup renamed back
        // into place.
        if (!retainedRestoreFailed && retainedBackupPath is not null && Directory.Exists(retainedBackupPath))
        {
            if (File.Exists(Path.Combine(journal.InstallDirectory, StateFileName)))
                TryDeleteDirectory(retainedBackupPath);
            else
            {
                if (Directory.Exists(journal.InstallDirectory)) TryDeleteDirectory(journal.InstallDirectory);
                // TryDeleteDirectory hides its own failures, so existence is checked again before
                // the rename is attempted.
                if (Directory.Exists(journal.InstallDirectory))
                {
                    retainedRestoreFailed = true;
                    resultErrors?.Add("Incomplete install files could not be removed before restoring retained module data.");
                    steps.Add(Failed("Restore retained module data",
                        "Incomplete install files could not be removed before restoring retained module data."));
                }
                else
                {
                    try
                    {
                        Directory.Move(retainedBackupPath, journal.InstallDirectory);
                        steps.Add(Completed("Restore retained module data", journal.InstallDirectory));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        retainedRestoreFailed = true;
                        var restoreWarning =
                            "Retained module data remains at its transaction backup because restoration failed: "
                            + ex.Message;
                        resultErrors?.Add(restoreWarning);
                        steps.Add(Failed("Restore retained module data", restoreWarning));
                    }
                }
            }
        }
        else if (!retainedRestoreFailed
            && !journal.HadRetainedDataDirectory
            && !string.IsNullOrWhiteSpace(installDirectory)
            && !File.Exists(Path.Combine(installDirectory, StateFileName)))
        {
            // Without retained data, the target is deleted only when it has no state file. After a
            // commit the caller passes an empty installDirectory, which skips this branch.
            TryDeleteDirectory(installDirectory);
        }
        await UpdateJournalAsync(transactionPath, journal, "rolledBack", error, ct).ConfigureAwait(false);
        // While retained data is still in its backup, staging and the journal inside it are kept,
        // so RecoverAsync can finish the restore later.
        if (!retainedRestoreFailed)
            TryDeleteDirectory(stagingDirectory);
        steps.Add(new ModuleInstallStepResult(
            "Rollback install transaction",
            string.IsNullOrWhiteSpace(installDirectory) ? stagingDirectory : installDirectory,
            ModuleInstallStepStatus.RolledBack));
    }

    /// <summary>
    /// Serialises to a uniquely named sibling file and renames it over the target. A reader
    /// therefore sees either the old or the new complete file, never a partial one.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }

        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Builds config from declared fields that have a key and a non-null default. For keys that
    /// differ only in case, the first declared field wins: fields {Port:80, port:81, Host:null}
    /// give {Port:80}. UpdatedAt stays null when no value was set.
    /// </summary>
    private static ModuleConfigState CreateInitialConfig(ModuleConfigDeclaration? config, DateTimeOffset installedAt)
    {
        if (config is null || config.Fields.Count == 0)
            return new ModuleConfigState();

        var values = config.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Key) && field.DefaultValue is not null)
            .GroupBy(field => field.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().DefaultValue ?? "", StringComparer.OrdinalIgnoreCase);

        return new ModuleConfigState
        {
            Values = values,
            UpdatedAt = values.Count == 0 ? null : installedAt
        };
    }

    /// <summary>
    /// Returns paths relative to directory, with forward slashes and sorted ignoring case, so the
    /// recorded list does not depend on the platform or on enumeration order.
    /// </summary>
    private static IReadOnlyList<string> ListRelativeFiles(string directory)
    {
        return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/'))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Takes the last path segment of Source: the LocalPath of an absolute URI, otherwise the
    /// string itself. A blank result becomes "artifact.zip", and every character invalid in a file
    /// name becomes "-".
    /// </summary>
    private static string SafeArtifactFileName(string source)
    {
        string fileName;
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
            fileName = Path.GetFileName(uri.LocalPath);
        else
            fileName = Path.GetFileName(source);

        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "artifact.zip";

        foreach (var invalid in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(invalid, '-');

        return fileName;
    }

    /// <summary>
    /// Lowercase hex of the file's SHA-256, the form compared against previews and passed to
    /// PackageDigest.FromHex.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// After trimming, and ignoring case, "mcp-registry" and "apm" are normalised directly. Any
    /// other value, blank included, goes through CatalogSourceKinds.Normalize with the URL first.
    /// </summary>
    private static string ResolveInstallSourceKind(string? sourceKind, string? sourceUrl)
    {
        var normalizedSourceKind = string.IsNullOrWhiteSpace(sourceKind) ? null : sourceKind.Trim();
        return string.Equals(normalizedSourceKind, "mcp-registry", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedSourceKind, "apm", StringComparison.OrdinalIgnoreCase)
                ? ModulePackageLifecycle.NormalizeInstallSourceKind(normalizedSourceKind)
                : ModulePackageLifecycle.NormalizeInstallSourceKind(
                    CatalogSourceKinds.Normalize(normalizedSourceKind, sourceUrl ?? ""));
    }

    /// <summary>
    /// Checks that the manifest packaged in the tree is the same signed release as the caller's
    /// manifest. It returns a reason code, or null when they agree. The checks run in order: both
    /// manifests present, packaged one verified, identical id and version, identical signing key
    /// and certificate identity, both listing the selected rid with the selected digest, and equal
    /// canonical payloads under the same canonicalization version.
    /// </summary>
    private static string? VerifyHostedRetainedReleaseBinding(
        ModuleManifest? sourceManifest,
        ModuleManifest? retainedManifest,
        string artifactRid,
        string artifactSha256)
    {
        static bool HasSelectedArtifact(ModuleManifest manifest, string rid, PackageDigest digest)
            => manifest.Artifacts.Any(artifact =>
                string.Equals(artifact.Rid, rid, StringComparison.OrdinalIgnoreCase)
                && PackageDigest.TryParse(artifact.Sha256, out var artifactDigest)
                && artifactDigest.Equals(digest));

        if (sourceManifest is null || retainedManifest is null)
            return "hosted-retained-module-manifest-missing";
        if (!string.Equals(PublisherSignatureVerifier.Verify(retainedManifest).Status, "verified", StringComparison.Ordinal))
            return "hosted-retained-release-signature-unverified";
        if (!string.Equals(sourceManifest.Id, retainedManifest.Id, StringComparison.Ordinal) ||
            !string.Equals(sourceManifest.Version, retainedManifest.Version, StringComparison.Ordinal))
            return "hosted-retained-release-identity-mismatch";

        var sourceSignature = sourceManifest.PublisherSignature;
        var retainedSignature = retainedManifest.PublisherSignature;
        if (sourceSignature is null || retainedSignature is null ||
            !string.Equals(sourceSignature.KeyId, retainedSignature.KeyId, StringComparison.Ordinal) ||
            !string.Equals(sourceSignature.Cert?.PublisherId, retainedSignature.Cert?.PublisherId, StringComparison.Ordinal) ||
            !string.Equals(sourceSignature.PublicKey, retainedSignature.PublicKey, StringComparison.Ordinal) ||
            !string.Equals(sourceSignature.Cert?.PublicKey, retainedSignature.Cert?.PublicKey, StringComparison.Ordinal) ||
            !string.Equals(
                PublisherSignatureVerifier.BuildCanonicalCert(sourceSignature.Cert),
                PublisherSignatureVerifier.BuildCanonicalCert(retainedSignature.Cert),
                StringComparison.Ordinal))
            return "hosted-retained-release-key-identity-mismatch";

        if (!PackageDigest.TryParse(artifactSha256, out var selectedDigest)
            || !HasSelectedArtifact(sourceManifest, artifactRid, selectedDigest)
            || !HasSelectedArtifact(retainedManifest, artifactRid, selectedDigest))
            return "hosted-retained-release-artifact-mismatch";

        try
        {
            var sourcePayload = PublisherSignatureVerifier.BuildCanonicalPayload(
                sourceManifest,
                sourceSignature.CanonicalizationVersion);
            var retainedPayload = PublisherSignatureVerifier.BuildCanonicalPayload(
                retainedManifest,
                retainedSignature.CanonicalizationVersion);
            if (sourceSignature.CanonicalizationVersion != retainedSignature.CanonicalizationVersion ||
                !string.Equals(sourcePayload, retainedPayload, StringComparison.Ordinal))
                return "hosted-retained-release-binding-mismatch";
        }
        catch (ArgumentException)
        {
            // An ArgumentException while building a canonical payload becomes the binding-invalid
            // code instead of escaping.
            return "hosted-retained-release-binding-invalid";
        }

        return null;
    }

    /// <summary>
    /// Returns null when the manifest is absent or declares no native dependencies. Otherwise its
    /// signature must verify and use canonicalization version 2.
    /// </summary>
    private static string? ValidateNativeDependencyConsumerManifest(ModuleManifest? manifest)
    {
        if (manifest is null || manifest.NativeDependencies.Count == 0)
            return null;

        var verification = PublisherSignatureVerifier.Verify(manifest);
        return string.Equals(verification.Status, "verified", StringComparison.Ordinal)
               && manifest.PublisherSignature?.CanonicalizationVersion == 2
            ? null
            : NativeDependencyConsumerSignatureRequired;
    }

    /// <summary>
    /// Accepts any value PackageDigest can parse, plus bare 64-character hex strings in either
    /// case.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (!PackageDigest.TryParse(value, out _))
            return value.Length == 64 && value.All(Uri.IsHexDigit);
        return true;
    }

    /// <summary>
    /// When the configured phase matches, ignoring case, this throws an IOException whose message
    /// the catch blocks recognise. With no configured phase it does nothing.
    /// </summary>
    private void InterruptIfRequested(string phase)
    {
        if (!string.IsNullOrWhiteSpace(_interruptAfterPhase)
            && string.Equals(_interruptAfterPhase, phase, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("fault-injected interrupt after " + phase);
        }
    }

    /// <summary>
    /// Recognised by message prefix. Install and update skip rollback for it, which leaves the
    /// journal or pending record for recovery.
    /// </summary>
    private static bool IsFaultInjectedInterrupt(Exception ex)
        => ex.Message.StartsWith("fault-injected interrupt after ", StringComparison.Ordinal);

    /// <summary>
    /// The outcome of a manifest read. WasPresent says a file existed, even when it failed to read
    /// and Manifest is null.
    /// </summary>
    private sealed record OptionalManifestRead(ModuleManifest? Manifest, bool WasPresent, string? Error);

    private sealed record ExtractedPackageVerification(
        IReadOnlyList<string> Errors,
        IReadOnlyList<ModuleComponentInstallState> Components,
        IReadOnlyList<ExtensionCompileCacheComponent> CompileComponents,
        string? World,
        string? Profile);

    /// <summary>
    /// Validates the extracted tree and builds per-component records. The V2 manifest is checked
    /// from the tree's extension manifest, or from the source manifest file when the tree has none.
    /// For each component of the caller's manifest it picks a world and a digest and queues a
    /// compile entry; afterwards every native binary in the tree must match a declared artifact
    /// path or command file name. Errors are collected rather than thrown.
    /// </summary>
    private static async Task<ExtractedPackageVerification> VerifyExtractedPackageAsync(
        string installDirectory,
        ModuleManifest? manifest,
        string? sourceManifestPath,
        PackageDigest packageDigest,
        CancellationToken ct)
    {
        var errors = new List<string>();
        string? world = null;
        string? profile = null;
        var extractedManifest = Path.Combine(installDirectory, "dramenex.extension.json");
        IReadOnlyDictionary<string, string> recordedWorlds = new Dictionary<string, string>();
        if (File.Exists(extractedManifest))
        {
            var manifestText = await File.ReadAllTextAsync(extractedManifest, ct).ConfigureAwait(false);
            // Per-component world values recorded in the shipped manifest. Components without one
            // fall back to the manifest's runtime version.
            recordedWorlds = InstalledManifestOfRecord.ShippedComponentWorlds(manifestText);
            var diagnostic = ModulePackageLifecycle.TryValidateV2Manifest(manifestText);
            if (diagnostic is { Ok: false })
            {
                errors.Add(diagnostic.Value.Message ?? "v2 manifest is invalid.");
                if (string.Equals(diagnostic.Value.Code, "wrong_world", StringComparison.Ordinal))
                    errors.Add("Incompatible world.");
            }
        }
        else if (!string.IsNullOrWhiteSpace(sourceManifestPath) && File.Exists(sourceManifestPath))
        {
            var manifestText = await File.ReadAllTextAsync(sourceManifestPath, ct).ConfigureAwait(false);
            var diagnostic = ModulePackageLifecycle.TryValidateV2Manifest(manifestText);
            if (diagnostic is { Ok: false })
                errors.Add(diagnostic.Value.Message ?? "v2 manifest is invalid.");
        }
        if (manifest is not null && ModuleRuntimeKinds.IsWasmComponent(manifest.Runtime.Kind)
            && !ModuleRuntimeKinds.IsSupported(manifest.Runtime.Kind))
            errors.Add("Runtime '" + manifest.Runtime.Kind + "' is not supported.");
        var declaredExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var components = new List<ModuleComponentInstallState>();
        var compile = new List<ExtensionCompileCacheComponent>();
        if (manifest is not null)
        {
            foreach (var component in ModuleComponentResolver.Resolve(manifest))
            {
                // Only WebAssembly components get a world, so every other component has none and
                // skips the world checks.
                var componentWorld = component.RuntimeKind is { } kind && ModuleRuntimeKinds.IsWasmComponent(kind)
                    ? recordedWorlds.TryGetValue(component.ComponentId, out var recordedWorld) ? recordedWorld : manifest.Runtime.Version
                    : null;
                if (!string.IsNullOrWhiteSpace(componentWorld) && !ModuleRuntimeKinds.IsSupportedWorld(componentWorld))
                    errors.Add($"Incompatible world '{componentWorld}' for component '{component.ComponentId}'.");
                if (!string.IsNullOrWhiteSpace(componentWorld))
                {
                    // The package's contract world is the first component world found, and the
                    // profile is then always "compat".
                    world ??= componentWorld;
                    profile ??= "compat";
                }
                var componentRoot = string.IsNullOrWhiteSpace(component.InstallSubdirectory)
                    ? installDirectory
                    : Path.Combine(installDirectory, component.InstallSubdirectory);
                // Digest choice, first match wins: a wasm component's existing command file; else
                // the component's own existing subdirectory, when that is not the install root;
                // else any existing command file; else the whole package digest. A component with
                // no files of its own therefore shares the package digest and records no artifact
                // path.
                string artifactDigest;
                string? artifactPath = null;
                var commandPath = string.IsNullOrWhiteSpace(component.Entry.Command)
                    ? null
                    : Path.IsPathFullyQualified(component.Entry.Command)
                        ? component.Entry.Command
                        : Path.Combine(componentRoot, component.Entry.Command);
                if (commandPath is not null && File.Exists(commandPath)
                    && ModuleRuntimeKinds.IsWasmComponent(component.RuntimeKind))
                {
                    artifactDigest = (await PackageDigest.ComputeFileAsync(commandPath, ct).ConfigureAwait(false)).Value;
                    artifactPath = Path.GetRelativePath(installDirectory, commandPath).Replace('\\', '/');
                }
                else if (Directory.Exists(componentRoot) && !PathsEqual(componentRoot, installDirectory))
                {
                    artifactDigest = (await PackageDigest.ComputeDirectoryAsync(componentRoot, ct).ConfigureAwait(false)).Value;
                    artifactPath = component.InstallSubdirectory.Replace('\\', '/');
                }
                else if (commandPath is not null && File.Exists(commandPath))
                {
                    artifactDigest = (await PackageDigest.ComputeFileAsync(commandPath, ct).ConfigureAwait(false)).Value;
                    artifactPath = Path.GetRelativePath(installDirectory, commandPath).Replace('\\', '/');
                }
                else
                {
                    artifactDigest = packageDigest.Value;
                }
                // Both the relative artifact path and the bare command file name are declared, so
                // a native file passes the scan below when either matches. With command "run.exe",
                // a file named run.exe anywhere in the tree passes.
                if (!string.IsNullOrWhiteSpace(artifactPath))
                    declaredExecutables.Add(artifactPath);
                if (!string.IsNullOrWhiteSpace(component.Entry.Command))
                    declaredExecutables.Add(Path.GetFileName(component.Entry.Command));
                // The compile input is the artifact file or subdirectory when there is one, and
                // otherwise the component root.
                var cachePath = string.IsNullOrWhiteSpace(artifactPath)
                    ? componentRoot
                    : Path.Combine(installDirectory, artifactPath.Replace('/', Path.DirectorySeparatorChar));
                compile.Add(new ExtensionCompileCacheComponent(
                    component.ComponentId,
                    cachePath,
                    artifactDigest,
                    componentWorld));
                components.Add(new ModuleComponentInstallState
                {
                    ComponentId = component.ComponentId,
                    Cell = component.Cell,
                    Runtime = string.IsNullOrWhiteSpace(component.RuntimeVersion)
                        ? component.RuntimeKind
                        : component.RuntimeKind + " " + component.RuntimeVersion,
                    Digest = artifactDigest,
                    World = componentWorld,
                    ArtifactRelativePath = artifactPath
                });
            }
        }

        // Every native binary in the tree, found by extension, must have been declared by some
        // component above.
        foreach (var path in Directory.EnumerateFiles(installDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(installDirectory, path).Replace('\\', '/');
            if (IsNativeExecutable(path) && !declaredExecutables.Contains(relative) && !declaredExecutables.Contains(Path.GetFileName(path)))
                errors.Add("Archive contains undeclared executable artifact '" + relative + "'.");
        }
        return new ExtractedPackageVerification(errors, components, compile, world, profile);
    }

    /// <summary>
    /// Classifies by extension only, ignoring case; file contents are not read.
    /// </summary>
    private static bool IsNativeExecutable(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".wasm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".so", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dylib", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overlays verification results onto the manifest-built component list by component id,
    /// ignoring case. Where no result exists, the earlier values stay. The cache path is always
    /// taken from the refs and is null when there is none. When the manifest gave no components,
    /// the verified list is returned as is.
    /// </summary>
    private static IReadOnlyList<ModuleComponentInstallState> ApplyComponentDigests(
        IReadOnlyList<ModuleComponentInstallState> components,
        IReadOnlyList<ModuleComponentInstallState> verified,
        IReadOnlyList<ExtensionCompiledCacheRef> cacheRefs)
    {
        if (components.Count == 0) return verified;
        return components
            .Select(component =>
            {
                var state = verified.FirstOrDefault(candidate =>
                    string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase));
                var cacheRef = cacheRefs.FirstOrDefault(candidate =>
                    string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase));
                return component with
                {
                    Digest = state?.Digest ?? component.Digest,
                    World = state?.World ?? component.World,
                    ArtifactRelativePath = state?.ArtifactRelativePath ?? component.ArtifactRelativePath,
                    CompiledCachePath = cacheRef?.CachePath
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Ignores every failure. Callers that depend on the deletion check existence afterwards, as
    /// the retained-data restore paths do.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }
        catch
        {
            // Cleanup is best-effort and should not hide the install result.
        }
    }

    /// <summary>
    /// Deletes only an empty directory. A non-empty or missing one is left, and failures are
    /// ignored.
    /// </summary>
    private static void TryDeleteDirectoryIfEmpty(string directory)
    {
        try
        {
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch
        {
            // Cleanup is best-effort and should not hide the install result.
        }
    }

    /// <summary>
    /// Recreates the whole tree, empty directories included, and overwrites files that already
    /// exist at the target. Files at the target that the source lacks are left in place.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        foreach (var source in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, source);
            Directory.CreateDirectory(Path.Combine(targetDirectory, relative));
        }

        foreach (var source in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, source);
            var destination = Path.Combine(targetDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? targetDirectory);
            File.Copy(source, destination, true);
        }
    }

    /// <summary>
    /// Extracts with checks on each entry: the entry-count cap, path containment, no two entries
    /// mapping to one path ignoring case, no POSIX symlink entries, and a running cap on total
    /// decompressed bytes. A failure throws InvalidDataException and can leave partial files, which
    /// callers remove along with the temp tree.
    /// </summary>
    private static void SafeExtractZip(string archivePath, string destinationDirectory)
    {
        var fullDestination = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(fullDestination);

        using var archive = ZipFile.OpenRead(archivePath);

        // Zip-bomb guard: a tiny archive can expand to many gigabytes and fill the disk, so cap the
        // aggregate expanded bytes AND the entry count at the actual extraction boundary.
        long totalExtracted = 0;
        var entryCount = 0;
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            entryCount++;
            if (entryCount > MaxExtractedEntries)
                throw new InvalidDataException($"Archive has too many entries (> {MaxExtractedEntries}).");

            // Directory entries are skipped. Directories are created only as parents of files, so
            // an empty directory in the archive is not reproduced.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                continue;

            var normalized = entry.FullName.Replace('\\', '/');
            // Backslashes count as separators and GetFullPath resolves "..", so "a/../../x" lands
            // outside the destination and is refused.
            var destinationPath = Path.GetFullPath(Path.Combine(fullDestination, normalized));
            if (!IsInsideDirectory(fullDestination, destinationPath))
                throw new InvalidDataException("Archive entry '" + entry.FullName + "' escapes the extraction directory.");

            // Duplicate detection ignores case on every platform, so "A.txt" and "a.txt" conflict
            // even where the file system would keep both.
            if (!destinations.Add(destinationPath))
                throw new InvalidDataException("Archive contains duplicate destination paths.");

            // ZIP external attributes store the POSIX mode in the upper 16 bits. A symlink entry can
            // redirect a later normal entry outside the canonical destination even when the entry
            // name itself is contained, so reject it.
            const int PosixFileTypeMask = 0xF000;
            const int PosixSymlink = 0xA000;
            // For example, attributes whose upper 16 bits are 0xA1FF have type bits 0xA000 and are
            // refused. Archives made without POSIX modes carry zeros there and pass.
            if (((entry.ExternalAttributes >> 16) & PosixFileTypeMask) == PosixSymlink)
                throw new InvalidDataException("Archive entry '" + entry.FullName + "' is a symlink, which is not allowed.");

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var source = entry.Open();
            using var destination = File.Create(destinationPath);
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The count includes bytes from all entries so far, so the cap limits the archive
                // as a whole rather than each file.
                totalExtracted += read;
                if (totalExtracted > MaxExtractedBytes)
                    throw new InvalidDataException($"Archive expands beyond the {MaxExtractedBytes}-byte cap (zip-bomb guard).");
                destination.Write(buffer, 0, read);
            }
        }
    }

    /// <summary>
    /// A separator is appended to both paths before the prefix test, so "/m/a" is not inside
    /// "/m/ab". A path equal to the root counts as inside. The comparison ignores case only on
    /// Windows and macOS, whose file systems do.
    /// </summary>
    private static bool IsInsideDirectory(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar)) fullRoot += Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!fullPath.EndsWith(Path.DirectorySeparatorChar)) fullPath += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullRoot, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Always ignores case, unlike IsInsideDirectory, and ignores a trailing separator, so "/m/A/"
    /// equals "/m/a".
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    private static ModuleInstallStepResult Completed(string name, string detail)
        => new(name, detail, ModuleInstallStepStatus.Completed);

    private static ModuleInstallStepResult Failed(string name, string detail)
        => new(name, detail, ModuleInstallStepStatus.Failed);

    /// <summary>
    /// Builds the result from the preview's identity and the lists as they stand. Every exit of
    /// install and update goes through it.
    /// </summary>
    private static ModuleInstallResult Result(
        PackageInstallPreview preview,
        string statePath,
        IReadOnlyList<ModuleInstallStepResult> steps,
        IReadOnlyList<string> installedFiles,
        IReadOnlyList<string> errors,
        DateTimeOffset installedAt)
    {
        return new ModuleInstallResult(
            preview.PackageId,
            preview.PackageName,
            preview.Version,
            preview.InstallDirectory,
            statePath,
            steps,
            installedFiles,
            errors,
            installedAt);
    }

    /// <summary>
    /// Builds the update state. Values come from the preview, request and new manifest, falling
    /// back to the previous state for description, source kind, capabilities and config schema.
    /// Runtime policy and the desired-running flag come only from the previous state. ActiveDigest
    /// is reset to null, and the status is always "installed-not-active".
    /// </summary>
    private static ModuleInstallState CreateInstallState(
        PackageInstallPreview preview,
        ModuleInstallRequest request,
        ModuleManifest? manifest,
        ModuleConfigState config,
        IReadOnlyList<ModuleComponentInstallState> components,
        IReadOnlyList<string> installedFiles,
        DateTimeOffset installedAt,
        string? manifestPath,
        ModuleInstallState? previous = null,
        string trustStatus = "unsigned",
        string packageDigest = "",
        string compiledCacheDirectory = "",
        IReadOnlyList<ExtensionCompiledCacheRef>? compiledCache = null,
        string? contractWorld = null,
        string? contractProfile = null,
        string? manifestDigest = null,
        string? manifestOrigin = null)
    {
        return new ModuleInstallState
        {
            ModuleId = preview.PackageId,
            Name = preview.PackageName,
            Version = preview.Version,
            Description = manifest?.Description ?? previous?.Description ?? "",
            Runtime = preview.Runtime,
            Status = "installed-not-active",
            ManifestPath = manifestPath,
            SourceName = request.SourceName,
            SourceUrl = request.SourceUrl,
            SourceKind = string.IsNullOrWhiteSpace(request.SourceKind)
                ? (string.IsNullOrWhiteSpace(previous?.SourceKind)
                    ? ResolveInstallSourceKind(request.SourceKind, request.SourceUrl)
                    : ResolveInstallSourceKind(previous.SourceKind, request.SourceUrl))
                : ResolveInstallSourceKind(request.SourceKind, request.SourceUrl),
            PackageDigest = packageDigest,
            ManifestDigest = manifestDigest ?? "",
            ManifestOrigin = manifestOrigin,
            PreviousPackageDigest = string.IsNullOrWhiteSpace(previous?.PackageDigest) ? null : previous.PackageDigest,
            ActiveDigest = null,
            CompiledCacheDirectory = compiledCacheDirectory,
            CompiledCache = compiledCache ?? [],
            ContractWorld = contractWorld,
            ContractProfile = contractProfile,
            Artifact = new ModuleInstallStateArtifact
            {
                Rid = preview.Artifact?.Rid ?? "",
                Source = preview.Artifact?.Source ?? "",
                Sha256 = preview.Artifact?.Sha256 ?? "",
                Digest = packageDigest,
                TrustStatus = trustStatus
            },
            Capabilities = manifest?.Capabilities ?? previous?.Capabilities ?? [],
            Permissions = manifest?.Permissions ?? preview.Permissions,
            RuntimePolicy = previous?.RuntimePolicy ?? new ModuleRuntimePolicy(),
            UpdateLocalRuntimeDesiredRunning = previous?.UpdateLocalRuntimeDesiredRunning ?? false,
            ConfigSchema = manifest?.Config ?? previous?.ConfigSchema ?? new ModuleConfigDeclaration(),
            Config = config,
            InstalledFiles = installedFiles,
            InstalledAt = installedAt,
            Components = components
        };
    }

    /// <summary>
    /// Produces one record per resolved component, enabled by its default, with the working
    /// directory resolved to a full path under the final install directory. A null manifest gives
    /// no components.
    /// </summary>
    private static IReadOnlyList<ModuleComponentInstallState> BuildComponentStates(ModuleManifest? manifest, string installDirectory)
    {
        if (manifest is null)
            return [];

        return ModuleComponentResolver.Resolve(manifest)
            .Select(component =>
            {
                var runtime = string.IsNullOrWhiteSpace(component.RuntimeVersion)
                    ? component.RuntimeKind
                    : component.RuntimeKind + " " + component.RuntimeVersion;
                return new ModuleComponentInstallState
                {
                    ComponentId = component.ComponentId,
                    Cell = component.Cell,
                    Scope = component.Scope,
                    Runtime = runtime,
                    LaunchMode = component.LaunchMode,
                    InstallSubdirectory = component.InstallSubdirectory,
                    Command = component.Entry.Command,
                    Args = component.Entry.Args,
                    WorkingDirectory = ResolveComponentWorkingDirectory(
                        installDirectory,
                        component.Entry.WorkingDirectory,
                        component.InstallSubdirectory),
                    HealthPath = manifest.Health.Path,
                    Requires = component.Requires,
                    Capabilities = component.Capabilities,
                    Placement = component.Placement,
                    DefaultEnabled = component.DefaultEnabled,
                    Enabled = component.DefaultEnabled
                };
            })
            .ToArray();
    }

    /// <summary>
    /// For components in the "target" cell, reuses the previous record's TargetMachines when it has
    /// any, matching by component id. Other components keep the new defaults.
    /// </summary>
    private static IReadOnlyList<ModuleComponentInstallState> PreserveTargetDeploymentSelections(
        IReadOnlyList<ModuleComponentInstallState> next,
        IReadOnlyList<ModuleComponentInstallState> previous)
    {
        if (next.Count == 0 || previous.Count == 0) return next;
        return next.Select(component =>
        {
            if (!string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase)) return component;
            var old = previous.FirstOrDefault(candidate =>
                string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Cell, "target", StringComparison.OrdinalIgnoreCase));
            if (old is null || old.TargetMachines.Count == 0) return component;
            // Keep the explicit per-target records intact; the component is
            // enabled when any of those targets is enabled.
            return component with
            {
                   Enabled = old.TargetMachines.Any(target => target.Enabled),
                   TargetMachines = old.TargetMachines
            };
        }).ToArray();
    }

    /// <summary>
    /// Relative working directories resolve under the component's subdirectory. With install
    /// /m/p/1.0, subdirectory "svc" and working directory "data", the result is /m/p/1.0/svc/data;
    /// a blank value gives /m/p/1.0/svc; a fully qualified value is used as given.
    /// </summary>
    private static string ResolveComponentWorkingDirectory(
        string installDirectory,
        string? configuredWorkingDirectory,
        string installSubdirectory)
    {
        var baseDirectory = string.IsNullOrWhiteSpace(installSubdirectory)
            ? installDirectory
            : Path.Combine(installDirectory, installSubdirectory);
        if (string.IsNullOrWhiteSpace(configuredWorkingDirectory))
            return Path.GetFullPath(baseDirectory);
        if (!Path.IsPathFullyQualified(configuredWorkingDirectory))
            return Path.GetFullPath(Path.Combine(baseDirectory, configuredWorkingDirectory));
        return Path.GetFullPath(configuredWorkingDirectory);
    }
}
