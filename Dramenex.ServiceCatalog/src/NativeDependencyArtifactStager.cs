/*
 * Stages a native dependency archive fetched over HTTPS into a directory named by the hex of its
 * expected digest, and later re-verifies it. StageAsync checks the digest text, URL and RID, then
 * takes a per-digest lock file. It then either reuses a content directory whose sidecar, payload
 * digest and retained archive digest all check out, or it downloads into a fresh temp directory,
 * checks the file digest and leading bytes, extracts with entry and byte caps, and moves the
 * payload, archive and a JSON sidecar into place. The shared default HttpClient connects only
 * through a callback that resolves the host once and dials the addresses it vetted.
 * VerifyNativeServiceArtifactAsync, run after staging by StageNativeServiceAsync, re-extracts the
 * retained archive, compares that tree's digest with the staged payload, and reads the service
 * descriptor from the fresh extraction.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Downloads an already-admitted native dependency artifact and unpacks it into
/// a content-addressed directory under the staging root, defending in depth at
/// every step: exact-digest download verification, a container shape that must
/// match the RID, and bounded zip-slip / link / size guards on extraction.
/// </summary>
public sealed partial class NativeDependencyArtifactStager
{
    /// <summary>
    /// Default caps are 768 × 1024 × 1024 = 805,306,368 download bytes and 1024 × 1024 × 1024 =
    /// 1,073,741,824 extracted bytes. The extracted-byte and entry caps are passed to every
    /// extraction call, whether staging or verifying.
    /// </summary>
    public const long DefaultMaxDownloadBytes = 768L * 1024L * 1024L;
    public const long DefaultMaxExtractedBytes = 1024L * 1024L * 1024L;
    public const int DefaultMaxExtractedEntries = 20_000;
    public static readonly TimeSpan DefaultDownloadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The layout is &lt;root&gt;/native-dependencies/.content/&lt;hex&gt;/, which holds payload/,
    /// staged.json and artifact.archive. Beside it, .tmp holds per-call scratch directories and
    /// .locks holds the per-digest lock files.
    /// </summary>
    private const string NativeDependenciesDirName = "native-dependencies";
    private const string ContentDirName = ".content";
    private const string TempDirName = ".tmp";
    private const string PayloadDirName = "payload";
    private const string SidecarFileName = "staged.json";
    private const string ArchiveFileName = "artifact.archive";

    /// <summary>
    /// One process-wide client built by CreatePinnedHttpClient is shared by every instance made
    /// through the public constructor.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = CreatePinnedHttpClient();

    private readonly HttpClient _httpClient;
    private readonly long _maxDownloadBytes;
    private readonly TimeSpan _downloadTimeout;
    private readonly long _maxExtractedBytes;
    private readonly int _maxExtractedEntries;

    /// <summary>
    /// Any null limit falls back to the matching Default constant.
    /// </summary>
    public NativeDependencyArtifactStager(
        long? maxDownloadBytes = null,
        TimeSpan? downloadTimeout = null,
        long? maxExtractedBytes = null,
        int? maxExtractedEntries = null)
        : this(DefaultHttpClient, maxDownloadBytes, downloadTimeout, maxExtractedBytes, maxExtractedEntries)
    {
    }

    /// <summary>
    /// Takes the HttpClient used for every download, so its handler settings decide proxy, redirect
    /// and connect behaviour for this instance.
    /// </summary>
    internal NativeDependencyArtifactStager(
        HttpClient httpClient,
        long? maxDownloadBytes = null,
        TimeSpan? downloadTimeout = null,
        long? maxExtractedBytes = null,
        int? maxExtractedEntries = null)
    {
        _httpClient = httpClient;
        _maxDownloadBytes = maxDownloadBytes ?? DefaultMaxDownloadBytes;
        _downloadTimeout = downloadTimeout ?? DefaultDownloadTimeout;
        _maxExtractedBytes = maxExtractedBytes ?? DefaultMaxExtractedBytes;
        _maxExtractedEntries = maxExtractedEntries ?? DefaultMaxExtractedEntries;
    }

    /// <summary>
    /// Parse is used rather than TryParse, so a malformed digest is not turned into a Rejected
    /// result here. The returned path is full and matches the contentDir that StageAsync builds
    /// from the same root and digest.
    /// </summary>
    public static string ContentDirectoryFor(string stagingRoot, string artifactDigest)
    {
        var parsed = PackageDigest.Parse(artifactDigest);
        return Path.GetFullPath(Path.Combine(
            stagingRoot,
            NativeDependenciesDirName,
            ContentDirName,
            parsed.Hex));
    }

    /// <summary>
    /// This is the same payload path that StageAsync moves the extracted tree to.
    /// </summary>
    public static string PayloadDirectoryFor(string stagingRoot, string artifactDigest)
        => Path.Combine(ContentDirectoryFor(stagingRoot, artifactDigest), PayloadDirName);

    /// <summary>
    /// Stages <paramref name="request"/>'s exact artifact into
    /// <paramref name="stagingRoot"/>. Idempotent: an existing, digest-verified
    /// content-addressed directory is reused; a network download is attempted
    /// only when the artifact is not already staged. No native process is ever
    /// executed by this method.
    /// </summary>
    public async Task<NativeDependencyStagingResult> StageAsync(
        NativeDependencyStagingRequest request,
        string stagingRoot,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace root is a caller error and throws rather than being reported
        // as a rejection.
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);

        // Input checks run before any lock is taken or directory created. Each failure returns a
        // Rejected result instead of throwing.
        if (!PackageDigest.TryParse(request.ExpectedDigest, out var artifactDigest))
        {
            return Rejected(
                "invalid_digest_format",
                "Expected artifact digest must be sha256:<64 hex>; admission must already have pinned an exact digest.");
        }

        if (!IsHttpsUrl(request.SourceUrl, out var sourceUri))
        {
            return Rejected(
                "insecure_source_url",
                $"Native dependency artifact source must be an absolute https:// URL with no embedded credentials, got '{request.SourceUrl}'.");
        }

        // Only win-x64 (zip) and linux-x64 (tar.gz) are known. The expected format is fixed here
        // and later compared with the downloaded bytes.
        if (!TryExpectedContainerFormat(request.Rid, out var expectedFormat))
        {
            return Rejected(
                "unsupported_container_format",
                $"RID '{request.Rid}' has no known native-dependency artifact container shape.");
        }

        // All paths derive from the full root, so one digest maps to one directory however the
        // caller spelled the root.
        var root = Path.GetFullPath(stagingRoot);
        var contentRoot = Path.Combine(root, NativeDependenciesDirName, ContentDirName);
        var contentDir = Path.Combine(contentRoot, artifactDigest.Hex);
        var payloadDir = Path.Combine(contentDir, PayloadDirName);
        var sidecarPath = Path.Combine(contentDir, SidecarFileName);
        var archivePath = Path.Combine(contentDir, ArchiveFileName);

        // The lease serializes stagers for one digest through an exclusive lock file. Everything
        // after this, the reuse check included, runs while holding it, and the outer finally
        // releases it on every exit path.
        var stagingLease = await AcquireArtifactStagingLeaseAsync(root, artifactDigest.Hex, ct).ConfigureAwait(false);
        try
        {
            // Reuse needs payload, sidecar and archive present and both digests re-verified.
            // Otherwise the incomplete or mismatched content directory is deleted, so the stage
            // below can recreate it.
            var existing = await TryReuseExistingAsync(
                contentDir,
                payloadDir,
                sidecarPath,
                archivePath,
                artifactDigest,
                ct).ConfigureAwait(false);
            if (existing is not null)
            {
                return existing;
            }

            // A random N-format GUID gives each attempt its own scratch directory, so leftovers
            // from an earlier run cannot collide with this one.
            var tempRoot = Path.Combine(
                root,
                NativeDependenciesDirName,
                TempDirName,
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            try
            {
                var downloadPath = Path.Combine(tempRoot, "artifact.download");
                // Throws NativeDependencyStagingException on HTTP failure, oversize body or
                // timeout. The catch below turns it into a Rejected result carrying its code.
                await DownloadCappedAsync(sourceUri, downloadPath, ct).ConfigureAwait(false);

                // The digest is checked on the downloaded file before its bytes are inspected or
                // extracted, so a mismatching download is never unpacked.
                var downloadedDigest = await PackageDigest.ComputeFileAsync(downloadPath, ct).ConfigureAwait(false);
                if (!downloadedDigest.Equals(artifactDigest))
                {
                    return Rejected(
                        "digest_mismatch",
                        $"Downloaded artifact hashes to {downloadedDigest}, expected {artifactDigest}. Nothing was extracted or staged.");
                }

                // Only the leading bytes are inspected: 'PK' means zip, and 0x1F 0x8B means gzip.
                var detectedFormat = await DetectContainerFormatAsync(downloadPath, ct).ConfigureAwait(false);
                if (detectedFormat is null)
                {
                    return Rejected(
                        "unsupported_container_format",
                        "Downloaded artifact bytes match neither a zip nor a gzip container signature.");
                }

                // A zip served for linux-x64 is rejected here even though its digest matched.
                if (detectedFormat != expectedFormat)
                {
                    return Rejected(
                        "container_format_rid_mismatch",
                        $"RID '{request.Rid}' expects a {expectedFormat} artifact; downloaded bytes look like {detectedFormat}.");
                }

                var extractDir = Path.Combine(tempRoot, "extracted");
                Directory.CreateDirectory(extractDir);
                // Extraction goes into the temp tree, not the content directory. A failed or
                // capped extraction therefore leaves no partial payload, and the finally removes
                // it.
                if (expectedFormat == NativeDependencyArtifactContainerFormat.Zip)
                {
                    NativeDependencyArchiveSafety.ExtractZip(
                        downloadPath,
                        extractDir,
                        _maxExtractedEntries,
                        _maxExtractedBytes);
                }
                else
                {
                    NativeDependencyArchiveSafety.ExtractTarGz(
                        downloadPath,
                        extractDir,
                        _maxExtractedEntries,
                        _maxExtractedBytes);
                }

                // Hash of the extracted tree. It is recorded in the sidecar so that later reuse
                // can detect changes to payload files.
                var contentDigest = await PackageDigest.ComputeDirectoryAsync(extractDir, ct).ConfigureAwait(false);

                Directory.CreateDirectory(contentRoot);
                // A payload here means the directory appeared after the reuse check, since that
                // check deleted any incomplete one. It is re-checked without deleting anything;
                // only a fully verified copy is returned, and anything else becomes
                // staging_conflict.
                if (Directory.Exists(payloadDir))
                {
                    TryDeleteDirectory(extractDir);
                    var afterConflict = await TryReuseExistingAsync(
                        contentDir,
                        payloadDir,
                        sidecarPath,
                        archivePath,
                        artifactDigest,
                        ct,
                        preserveIncomplete: true).ConfigureAwait(false);
                    return afterConflict is not null && afterConflict.Succeeded
                        ? afterConflict
                        : Rejected("staging_conflict", "A concurrent stage committed different content under the same artifact digest.");
                }

                // Commit order is payload, archive, then sidecar. A crash between steps leaves no
                // sidecar, which the next reuse check treats as incomplete and deletes.
                Directory.CreateDirectory(contentDir);
                Directory.Move(extractDir, payloadDir);
                // The verified download becomes the retained archive. Both reuse and
                // VerifyNativeServiceArtifactAsync rehash it against the artifact digest.
                File.Move(downloadPath, archivePath);
                await WriteSidecarAsync(
                    sidecarPath,
                    artifactDigest,
                    contentDigest,
                    request.Rid,
                    ct).ConfigureAwait(false);
                return Success("staged", payloadDir, artifactDigest, contentDigest);
            }
            catch (NativeDependencyStagingException cap)
            {
                // Carries codes such as download_failed, download_too_large or download_timed_out
                // from DownloadCappedAsync.
                return Rejected(cap.Code, cap.Message);
            }
            catch (InvalidDataException rawCorrupt)
            {
                // An InvalidDataException anywhere in this block is reported as unsafe_archive
                // with its own message.
                return Rejected(
                    "unsafe_archive",
                    rawCorrupt.Message);
            }
            finally
            {
                // Runs on success too. By then the payload and archive have been moved out, so
                // only the scratch directory and anything left in it are removed.
                TryDeleteDirectory(tempRoot);
            }
        }
        finally
        {
            // Disposing the lease closes the lock file handle, which lets a stager waiting on the
            // same digest open it.
            if (stagingLease is not null)
            {
                await stagingLease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Takes no lock and uses no archive: it recomputes a directory digest and compares it with a
    /// caller-recorded content digest, such as the ContentDigest of an earlier Success.
    /// ArtifactDigest is null in the result for that reason.
    /// </summary>
    public static async Task<NativeDependencyStagingResult> VerifyStagedAsync(
        string stagedDirectory,
        string expectedDigest,
        CancellationToken ct = default)
    {
        if (!PackageDigest.TryParse(expectedDigest, out var expected))
        {
            return Rejected("invalid_digest_format", "Expected content digest must be sha256:<64 hex>.");
        }

        if (!Directory.Exists(stagedDirectory))
        {
            return Rejected("missing_staged_directory", $"Staged directory '{stagedDirectory}' does not exist.");
        }

        var actual = await PackageDigest.ComputeDirectoryAsync(stagedDirectory, ct).ConfigureAwait(false);
        if (!actual.Equals(expected))
        {
            return Rejected(
                "content_tampered",
                $"Staged content digest mismatch for '{stagedDirectory}': recorded {expected}, found {actual} on disk.");
        }

        return new NativeDependencyStagingResult(
            Succeeded: true,
            Code: "verified",
            Message: $"Staged content at '{stagedDirectory}' matches the recorded digest.",
            StagedDirectory: stagedDirectory,
            ArtifactDigest: null,
            ContentDigest: actual.Value,
            ServiceDescriptor: null,
            ExecutablePath: null);
    }

    /// <summary>
    /// Opening with FileShare.None fails with IOException while another handle holds the file, so
    /// this polls every 50 ms until it gets the file or the token is cancelled. Other exceptions,
    /// such as UnauthorizedAccessException, propagate without retry. The lock file is never
    /// deleted; only its handle is closed.
    /// </summary>
    private static async Task<FileStream> AcquireArtifactStagingLeaseAsync(
        string stagingRoot,
        string artifactDigestHex,
        CancellationToken ct)
    {
        var lockRoot = Path.Combine(stagingRoot, NativeDependenciesDirName, ".locks");
        Directory.CreateDirectory(lockRoot);
        var lockPath = Path.Combine(lockRoot, artifactDigestHex + ".lock");
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Stages the artifact and then re-verifies the retained archive against the
    /// staged payload and the service descriptor before returning the service
    /// descriptor and executable path. No process is started here.
    /// </summary>
    public async Task<NativeDependencyStagingResult> StageNativeServiceAsync(
        NativeDependencyStagingRequest request,
        string expectedServiceAbi,
        string stagingRoot,
        CancellationToken ct = default)
    {
        // Staging failures are returned unchanged. Every success from StageAsync carries an
        // artifact digest, so the null check only guards the type.
        var staged = await StageAsync(request, stagingRoot, ct).ConfigureAwait(false);
        if (!staged.Succeeded || staged.ArtifactDigest is null)
        {
            return staged;
        }
        // Runs for both fresh and reused stages, so a reused payload is also compared with a fresh
        // extraction of its archive.
        var verified = await VerifyNativeServiceArtifactAsync(
                stagingRoot,
                staged.ArtifactDigest,
                request.Rid,
                expectedServiceAbi,
                ct)
            .ConfigureAwait(false);
        if (!verified.Succeeded)
        {
            return verified;
        }
        // Keeps the staging result and its staged or staged_reused code; only the descriptor and
        // executable path come from verification.
        return staged with
        {
            ServiceDescriptor = verified.ServiceDescriptor,
            ExecutablePath = verified.ExecutablePath
        };
    }

    /// <summary>
    /// Needs no lock and no network. It rehashes the retained archive, extracts it again into a
    /// scratch directory under .tmp, and refuses payloads containing symlinks or reparse points. It
    /// then requires the staged tree's digest to equal the fresh extraction's. The descriptor is
    /// read from the fresh extraction, while the executable path is resolved under the staged
    /// payload.
    /// </summary>
    public async Task<NativeDependencyStagingResult> VerifyNativeServiceArtifactAsync(
        string stagingRoot,
        string artifactDigestValue,
        string rid,
        string expectedServiceAbi,
        CancellationToken ct = default)
    {
        if (!PackageDigest.TryParse(artifactDigestValue, out var artifactDigest))
        {
            return Rejected("invalid_digest_format", "Native-service verification requires a canonical artifact digest.");
        }
        if (!TryExpectedContainerFormat(rid, out var expectedFormat))
        {
            return Rejected("unsupported_container_format", $"RID '{rid}' has no supported native-service container.");
        }
        var contentDir = ContentDirectoryFor(stagingRoot, artifactDigest.Value);
        var payloadDir = Path.Combine(contentDir, PayloadDirName);
        var archivePath = Path.Combine(contentDir, ArchiveFileName);
        if (!File.Exists(archivePath) || !Directory.Exists(payloadDir))
        {
            return Rejected("missing_staged_directory", "The admitted archive or staged payload is missing.");
        }

        // The archive digest is checked before extraction, so a replaced archive is never
        // unpacked.
        var retainedDigest = await PackageDigest.ComputeFileAsync(archivePath, ct).ConfigureAwait(false);
        if (!retainedDigest.Equals(artifactDigest))
        {
            return Rejected("content_tampered", "Retained archive no longer matches the admitted artifact digest.");
        }
        var verifyRoot = Path.Combine(Path.GetFullPath(stagingRoot), NativeDependenciesDirName, TempDirName, "verify-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(verifyRoot);
        try
        {
            var extracted = Path.Combine(verifyRoot, "extracted");
            Directory.CreateDirectory(extracted);
            if (expectedFormat == NativeDependencyArtifactContainerFormat.Zip)
            {
                NativeDependencyArchiveSafety.ExtractZip(archivePath, extracted, _maxExtractedEntries, _maxExtractedBytes);
            }
            else
            {
                NativeDependencyArchiveSafety.ExtractTarGz(archivePath, extracted, _maxExtractedEntries, _maxExtractedBytes);
            }
            // The check covers each directory from the payload up to and including the staging
            // root, plus every entry beneath the payload.
            if (ContainsReparsePoint(stagingRoot, payloadDir))
            {
                return Rejected("content_tampered", "Staged native-service path contains a symlink or reparse point.");
            }
            // The fresh extraction is the reference, so a staged tree that hashes differently is
            // rejected.
            var canonicalDigest = await PackageDigest.ComputeDirectoryAsync(extracted, ct).ConfigureAwait(false);
            var stagedDigest = await PackageDigest.ComputeDirectoryAsync(payloadDir, ct).ConfigureAwait(false);
            if (!canonicalDigest.Equals(stagedDigest))
            {
                return Rejected("content_tampered", "Staged tree differs from a fresh extraction of the admitted artifact.");
            }
            var descriptor = await NativeDependencyServiceDescriptorValidator
                .ReadAndValidateAsync(extracted, rid, expectedServiceAbi, requireContentRootRealization: true, ct)
                .ConfigureAwait(false);
            if (!descriptor.Succeeded)
            {
                return Rejected(descriptor.Code, descriptor.Message);
            }
            // Descriptor paths use '/' and are converted to the platform separator. For example,
            // 'bin/server' becomes <payloadDir>\bin\server on Windows, normalized to a full path.
            var executablePath = Path.GetFullPath(Path.Combine(payloadDir, descriptor.ServiceDescriptor!.Executable.Replace('/', Path.DirectorySeparatorChar)));
            return Success("verified", payloadDir, artifactDigest, canonicalDigest) with
            {
                ServiceDescriptor = descriptor.ServiceDescriptor,
                ExecutablePath = executablePath
            };
        }
        catch (InvalidDataException invalid)
        {
            return Rejected("unsafe_archive", invalid.Message);
        }
        finally
        {
            // The scratch extraction is removed on every exit path, including rejections and
            // exceptions.
            TryDeleteDirectory(verifyRoot);
        }
    }

    /// <summary>
    /// Returns a reuse result only when payload, sidecar and archive all exist and the sidecar
    /// parses with the same artifact digest and a valid content digest. The payload must also
    /// rehash to that content digest, and the archive to the artifact digest. Any failure returns
    /// null and, unless preserveIncomplete is set, deletes the whole content directory so
    /// StageAsync rebuilds it.
    /// </summary>
    private static async Task<NativeDependencyStagingResult?> TryReuseExistingAsync(
        string contentDir,
        string payloadDir,
        string sidecarPath,
        string archivePath,
        PackageDigest artifactDigest,
        CancellationToken ct,
        bool preserveIncomplete = false)
    {
        if (!Directory.Exists(payloadDir) || !File.Exists(sidecarPath) || !File.Exists(archivePath))
        {
            if (!preserveIncomplete && Directory.Exists(contentDir))
            {
                TryDeleteDirectory(contentDir);
            }

            return null;
        }

        var sidecar = await TryReadSidecarAsync(sidecarPath, ct).ConfigureAwait(false);
        if (sidecar is null
            || !string.Equals(sidecar.ArtifactDigest, artifactDigest.Value, StringComparison.Ordinal)
            || !PackageDigest.TryParse(sidecar.ContentDigest, out var recordedContentDigest))
        {
            if (!preserveIncomplete)
            {
                TryDeleteDirectory(contentDir);
            }

            return null;
        }

        // Both full rehashes run on every reuse, so reuse time grows with payload and archive
        // size.
        var recomputed = await PackageDigest.ComputeDirectoryAsync(payloadDir, ct).ConfigureAwait(false);
        var retainedArtifactDigest = await PackageDigest.ComputeFileAsync(archivePath, ct).ConfigureAwait(false);
        if (!recomputed.Equals(recordedContentDigest) || !retainedArtifactDigest.Equals(artifactDigest))
        {
            if (!preserveIncomplete)
            {
                TryDeleteDirectory(contentDir);
            }

            return null;
        }

        return Success("staged_reused", payloadDir, artifactDigest, recomputed);
    }

    private async Task DownloadCappedAsync(Uri source, string destinationPath, CancellationToken ct)
    {
        // The timeout is linked to the caller's token, so either can stop the transfer; the catch
        // filter below tells them apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_downloadTimeout);
        var downloadCt = timeoutCts.Token;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the Content-Length check runs
            // before any body bytes are read.
            using var response = await _httpClient
                .GetAsync(source, HttpCompletionOption.ResponseHeadersRead, downloadCt)
                .ConfigureAwait(false);
            // With the default client's AllowAutoRedirect off, a 3xx response also ends here as
            // download_failed.
            if (!response.IsSuccessStatusCode)
            {
                throw new NativeDependencyStagingException(
                    "download_failed",
                    $"Artifact download failed with status {(int)response.StatusCode}.");
            }

            // The declared length only allows an early rejection. A missing or understated length
            // is still caught by the running total below.
            if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > _maxDownloadBytes)
            {
                throw new NativeDependencyStagingException(
                    "download_too_large",
                    $"Artifact download exceeds the {_maxDownloadBytes}-byte limit (declared {declaredLength} bytes).");
            }

            await using var body = await response.Content.ReadAsStreamAsync(downloadCt).ConfigureAwait(false);
            // CreateNew fails if the file already exists; each call writes into its own fresh
            // scratch directory.
            await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[80 * 1024];
            long total = 0;
            while (true)
            {
                var read = await body.ReadAsync(buffer, downloadCt).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // The check runs before writing, so at most the cap reaches disk. For example,
                // with a 100-byte cap, reads of 80 and then 30 bytes write the first 80 and throw
                // at a total of 110.
                if (total > _maxDownloadBytes)
                {
                    throw new NativeDependencyStagingException(
                        "download_too_large",
                        $"Artifact download exceeds the {_maxDownloadBytes}-byte limit.");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), downloadCt).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation while the caller's token is untouched can only come from the linked
            // timeout, so it becomes download_timed_out. Caller cancellation propagates as
            // OperationCanceledException.
            throw new NativeDependencyStagingException(
                "download_timed_out",
                $"Artifact download timed out after {_downloadTimeout.TotalSeconds:0}s.");
        }
        catch (HttpRequestException ex)
        {
            // Resolution and connect refusals from ConnectPublicPinnedAsync surface as
            // HttpRequestException and are reported as download_failed.
            throw new NativeDependencyStagingException("download_failed", $"Artifact download failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Delegates the absolute-https and credential rules to the shared broker validator and
    /// discards its failure reason.
    /// </summary>
    private static bool IsHttpsUrl(string value, out Uri uri)
        => Dramenex.Extensions.Broker.BrokerHttpDestination.TryValidateAbsoluteHttps(
            value,
            out uri,
            out _);

    /// <summary>
    /// Uses no proxy, no redirects and no decompression, so the bytes hashed are the bytes served,
    /// and every connection is opened by ConnectPublicPinnedAsync.
    /// </summary>
    private static HttpClient CreatePinnedHttpClient()
        => new(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectCallback = ConnectPublicPinnedAsync
        }, disposeHandler: true);

    /// <summary>
    /// Resolves the host once and dials the vetted addresses in order, so the address connected to
    /// is one that passed the check, not the result of a second lookup. A SocketException moves on
    /// to the next address, since ConnectSocketAsync has already disposed that socket. Any other
    /// exception, cancellation included, ends the loop.
    /// </summary>
    private static async ValueTask<Stream> ConnectPublicPinnedAsync(
        SocketsHttpConnectionContext context,
        CancellationToken ct)
    {
        var addresses = await ResolvePublicAddressesAsync(
                context.DnsEndPoint.Host,
                Dns.GetHostAddressesAsync,
                ct)
            .ConfigureAwait(false);
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await ConnectSocketAsync(
                        socket,
                        new IPEndPoint(address, context.DnsEndPoint.Port),
                        ct)
                    .ConfigureAwait(false);
                // Ownership moves to the stream only after a successful connect.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException)
            {
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        // If every address refused, a pending cancellation is reported instead of the generic
        // connect failure.
        ct.ThrowIfCancellationRequested();
        throw new HttpRequestException(
            "Could not connect to any approved artifact host address.");
    }

    /// <summary>
    /// Disposes the socket on any connect failure before rethrowing, so callers only ever own a
    /// socket that connected.
    /// </summary>
    internal static async Task ConnectSocketAsync(
        Socket socket,
        EndPoint endpoint,
        CancellationToken ct)
    {
        try
        {
            await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The resolver is a parameter so it can be replaced; ConnectPublicPinnedAsync passes
    /// Dns.GetHostAddressesAsync.
    /// </summary>
    internal static async Task<IPAddress[]> ResolvePublicAddressesAsync(
        string host,
        Func<string, CancellationToken, Task<IPAddress[]>> resolver,
        CancellationToken ct)
    {
        // Shared broker policy: forbidden host names are rejected before any resolver
        // callback, the hostname is resolved exactly once here, and every resolved
        // address must be an allowed public address.
        if (Dramenex.Extensions.Broker.BrokerHttpDestination.IsForbiddenHostName(host))
        {
            throw new HttpRequestException(
                "Artifact host is not an allowed public destination.");
        }
        IPAddress[] addresses;
        try
        {
            addresses = await resolver(host, ct).ConfigureAwait(false);
        }
        catch (SocketException exception)
        {
            throw new HttpRequestException(
                "Artifact host could not be resolved.",
                exception);
        }
        // An empty answer, or any single forbidden address, rejects the whole host. For example,
        // one allowed and one forbidden address fails rather than keeping the allowed one.
        if (addresses.Length == 0
            || addresses.Any(static address => Dramenex.Extensions.Broker.BrokerHttpDestination.IsForbiddenAddress(address)))
        {
            throw new HttpRequestException(
                "Artifact host resolved to a forbidden or mixed public/private address set.");
        }
        return addresses;
    }

    /// <summary>
    /// The RID comparison ignores case, so 'Linux-X64' maps to tar.gz. On false the out value is
    /// Zip, which callers do not use.
    /// </summary>
    private static bool TryExpectedContainerFormat(string rid, out NativeDependencyArtifactContainerFormat format)
    {
        if (string.Equals(rid, "win-x64", StringComparison.OrdinalIgnoreCase))
        {
            format = NativeDependencyArtifactContainerFormat.Zip;
            return true;
        }

        if (string.Equals(rid, "linux-x64", StringComparison.OrdinalIgnoreCase))
        {
            format = NativeDependencyArtifactContainerFormat.TarGz;
            return true;
        }

        format = NativeDependencyArtifactContainerFormat.Zip;
        return false;
    }

    private static async Task<NativeDependencyArtifactContainerFormat?> DetectContainerFormatAsync(
        string path,
        CancellationToken ct)
    {
        // Reads up to four bytes in a loop because one ReadAsync may return fewer; only the first
        // two are compared. A file shorter than two bytes matches nothing and yields null.
        var header = new byte[4];
        await using var stream = File.OpenRead(path);
        var total = 0;
        while (total < header.Length)
        {
            var read = await stream.ReadAsync(header.AsMemory(total, header.Length - total), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        if (total >= 2 && header[0] == (byte)'P' && header[1] == (byte)'K')
        {
            return NativeDependencyArtifactContainerFormat.Zip;
        }

        if (total >= 2 && header[0] == 0x1F && header[1] == 0x8B)
        {
            return NativeDependencyArtifactContainerFormat.TarGz;
        }

        return null;
    }

    /// <summary>
    /// The sidecar is written last in the commit, so its presence marks a complete content
    /// directory. StagedAtUtc is not read by any check here.
    /// </summary>
    private static async Task WriteSidecarAsync(
        string path,
        PackageDigest artifactDigest,
        PackageDigest contentDigest,
        string rid,
        CancellationToken ct)
    {
        var sidecar = new NativeDependencyStagedSidecar
        {
            ArtifactDigest = artifactDigest.Value,
            ContentDigest = contentDigest.Value,
            Rid = rid,
            StagedAtUtc = DateTimeOffset.UtcNow
        };
        // File.Create truncates any existing sidecar at this path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, sidecar, ControlPlaneJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read, permission and JSON errors become null, which the reuse check treats as an invalid
    /// sidecar. A JSON null literal also yields null.
    /// </summary>
    private static async Task<NativeDependencyStagedSidecar?> TryReadSidecarAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer
                .DeserializeAsync<NativeDependencyStagedSidecar>(stream, ControlPlaneJson.Options, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Best effort: IO and permission errors are swallowed, so a locked leftover may remain while
    /// callers carry on.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns true when root lies outside containmentRoot, when the upward walk runs out of
    /// parents, or when any directory from root up to containmentRoot is a reparse point. It also
    /// returns true when any entry beneath root is a reparse point. Such directories are reported,
    /// never descended into.
    /// </summary>
    private static bool ContainsReparsePoint(string containmentRoot, string root)
    {
        var absoluteRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(containmentRoot));
        var scoped = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // For example, root /s and scoped /s/native-dependencies/.content/ab/payload give a path
        // inside root, while scoped /other gives '../other' and fails.
        var relative = Path.GetRelativePath(absoluteRoot, scoped);
        if (Path.IsPathRooted(relative)
            || string.Equals(relative, "..", comparison)
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, comparison))
        {
            return true;
        }
        // Walks upward from scoped. GetDirectoryName yields null past the filesystem root, and
        // that case is treated as escaping.
        for (var current = scoped; ; current = Path.GetDirectoryName(current))
        {
            if (string.IsNullOrEmpty(current))
            {
                return true;
            }
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
            if (string.Equals(current, absoluteRoot, comparison))
            {
                break;
            }
        }
        // Depth-first walk over the subtree using an explicit stack.
        var pending = new Stack<string>();
        pending.Push(scoped);
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(entry);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Descriptor fields start null; VerifyNativeServiceArtifactAsync fills them with a
    /// with-expression.
    /// </summary>
    private static NativeDependencyStagingResult Success(string code, string stagedDirectory, PackageDigest artifactDigest, PackageDigest contentDigest)
        => new(
            Succeeded: true,
            Code: code,
            Message: $"Native dependency artifact staged at '{stagedDirectory}'.",
            StagedDirectory: stagedDirectory,
            ArtifactDigest: artifactDigest.Value,
            ContentDigest: contentDigest.Value,
            ServiceDescriptor: null,
            ExecutablePath: null);

    /// <summary>
    /// Every rejection clears all paths and digests, so callers must check Succeeded before using
    /// them.
    /// </summary>
    private static NativeDependencyStagingResult Rejected(string code, string message)
        => new(
            Succeeded: false,
            Code: code,
            Message: message,
            StagedDirectory: null,
            ArtifactDigest: null,
            ContentDigest: null,
            ServiceDescriptor: null,
            ExecutablePath: null);
}
