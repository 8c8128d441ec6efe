/*
 * Captures a working directory into a snapshot folder and rebuilds it elsewhere. CaptureAsync asks
 * Git for HEAD. Without one, it copies the whole tree into tree/ with a SHA-256 per file. With
 * one, it picks thin or thick mode, bundles the repository when thick, saves staged and unstaged
 * diffs as patches, and copies untracked files with hashes. Both paths finish by writing
 * snapshot.json, which ReadMetadataAsync reads back. RestoreAsync takes that metadata and the same
 * folder and replays it, checking copied files against their recorded hashes through one streaming
 * copy-and-hash helper and one path guard.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Roaming;

/// <summary>
/// Thin snapshots restore by cloning from the recorded remote URL. Thick ones carry the repository
/// as a bundle file or, outside Git, as a full copy of the tree.
/// </summary>
public enum WorkspaceSnapshotMode
{
    Thin,
    Thick
}

public static class WorkspaceSnapshotter
{
    /// <summary>
    /// These are names inside the snapshot directory. snapshot.json stores only these relative
    /// names, and restore combines them with the folder it is given, so the folder can move as a
    /// whole.
    /// </summary>
    private const string BundleFileName = "repo.bundle";
    private const string IndexPatchName = "index.patch";
    private const string WorktreePatchName = "worktree.patch";
    private const string UntrackedDirName = "untracked";
    private const string FullTreeDirName = "tree";
    private const string MetadataName = "snapshot.json";
    /// <summary>
    /// Web defaults give camelCase property names, and enums are written as their names (Thin,
    /// Thick) rather than numbers. Writing and reading share this one instance, so the two stay in
    /// step.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Names are matched case-insensitively against single names: a directory's own name in the
    /// full-tree walk, and every path segment of an untracked file.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".dramenex", "node_modules", ".next", "dist", "build", "bin", "obj",
        "target", ".venv", "venv", "__pycache__", "coverage", ".cache"
    };

    /// <summary>
    /// snapshotDirectory is created first because every later step writes into it. A failing
    /// rev-parse HEAD, as in a folder outside Git or a repository with no commit yet, sends capture
    /// down the full-tree path. Otherwise the Git path runs in order: mode, bundle, index diff,
    /// worktree diff, then untracked copy. snapshot.json is written only after all the files it
    /// names exist.
    /// </summary>
    public static async Task<WorkspaceSnapshot> CaptureAsync(string workingDirectory, string snapshotDirectory, CancellationToken ct)
    {
        Directory.CreateDirectory(snapshotDirectory);
        var headResult = await GitCli.RunAsync(workingDirectory, ["rev-parse", "HEAD"], ct).ConfigureAwait(false);
        if (!headResult.Success)
        {
            var (skippedFiles, hashes) = await CaptureFullTreeAsync(
                workingDirectory,
                Path.Combine(snapshotDirectory, FullTreeDirName),
                ct).ConfigureAwait(false);
            // In this branch skippedFiles holds the copied paths, and HasWorkingSet is true
            // whenever at least one file was copied.
            var nonGitSnapshot = new WorkspaceSnapshot
            {
                Mode = WorkspaceSnapshotMode.Thick,
                IsGitRepo = false,
                HasWorkingSet = skippedFiles.Count > 0,
                FullTreeFiles = skippedFiles,
                FileSha256 = hashes
            };
            await WriteMetadataAsync(snapshotDirectory, nonGitSnapshot, ct).ConfigureAwait(false);
            return nonGitSnapshot;
        }

        var headSha = headResult.Stdout.Trim();
        var branchResult = await GitCli.RunAsync(workingDirectory, ["branch", "--show-current"], ct).ConfigureAwait(false);
        // A detached HEAD makes branch --show-current print nothing, and that case is stored as
        // null rather than an empty string.
        var branch = branchResult.Success && !string.IsNullOrWhiteSpace(branchResult.Stdout)
            ? branchResult.Stdout.Trim()
            : null;

        var (mode, remoteUrl) = await ResolveModeAsync(workingDirectory, headSha, ct).ConfigureAwait(false);
        string? bundleFile = null;
        if (mode == WorkspaceSnapshotMode.Thick)
        {
            var bundlePath = Path.Combine(snapshotDirectory, BundleFileName);
            // --all packs every ref along with HEAD, so commits that exist only locally travel
            // with the bundle and the checkout on restore can find HEAD.
            var bundleResult = await GitCli.RunAsync(workingDirectory, ["bundle", "create", bundlePath, "--all"], ct).ConfigureAwait(false);
            if (!bundleResult.Success)
            {
                throw new InvalidOperationException("git bundle failed: " + bundleResult.Stderr.Trim());
            }
            bundleFile = BundleFileName;
        }

        // The first diff compares HEAD with the index, which gives the staged changes. The second,
        // with no extra arguments, compares the index with the working tree, so it holds only
        // unstaged edits. A name is kept only when its diff was non-empty.
        var indexPatchFile = await CaptureDiffAsync(workingDirectory, snapshotDirectory, IndexPatchName, ["--cached", "HEAD"], ct).ConfigureAwait(false)
            ? IndexPatchName : null;
        var worktreePatchFile = await CaptureDiffAsync(workingDirectory, snapshotDirectory, WorktreePatchName, [], ct).ConfigureAwait(false)
            ? WorktreePatchName : null;

        // Untracked files are captured in both modes, since neither the bundle nor a remote clone
        // contains them.
        var (untrackedFiles, untrackedHashes) = await CaptureUntrackedAsync(workingDirectory, snapshotDirectory, ct).ConfigureAwait(false);

        // HasWorkingSet records whether anything beyond HEAD must be replayed: either patch, or at
        // least one untracked file. FileSha256 covers only untracked files here; patches and the
        // bundle carry no hash.
        var snapshot = new WorkspaceSnapshot
        {
            Mode = mode,
            IsGitRepo = true,
            Head = headSha,
            Branch = branch,
            RemoteUrl = remoteUrl,
            BundleFile = bundleFile,
            HasWorkingSet = indexPatchFile != null || worktreePatchFile != null || untrackedFiles.Count > 0,
            IndexPatchFile = indexPatchFile,
            WorktreePatchFile = worktreePatchFile,
            UntrackedFiles = untrackedFiles,
            FileSha256 = untrackedHashes
        };

        await WriteMetadataAsync(snapshotDirectory, snapshot, ct).ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// The non-Git branch creates the target and copies into it, replacing files with the same
    /// path. The Git branch leaves creating the target to git clone. Any missing file, hash
    /// mismatch or failed Git step throws and stops the restore at that point.
    /// </summary>
    public static async Task RestoreAsync(string targetDirectory, string snapshotDirectory, WorkspaceSnapshot snapshot, CancellationToken ct)
    {
        if (!snapshot.IsGitRepo)
        {
            Directory.CreateDirectory(targetDirectory);
            var treeRoot = Path.Combine(snapshotDirectory, FullTreeDirName);
            foreach (var relative in snapshot.FullTreeFiles)
            {
                // SafeCombine is applied on both sides, so a listed path such as ../x can neither
                // read from outside tree/ nor write outside the target.
                var source = SafeCombine(treeRoot, relative);
                var destination = SafeCombine(targetDirectory, relative);
                if (!File.Exists(source))
                {
                    throw new InvalidOperationException($"snapshot file missing: {relative}");
                }

                // A path with no recorded hash leaves expectedSha256 null, and that copy is then
                // made without a comparison.
                snapshot.FileSha256.TryGetValue(relative, out var expectedSha256);
                await CopyAuthenticatedFileAsync(source, destination, expectedSha256, relative, ct).ConfigureAwait(false);
            }

            return;
        }

        // Only the parent is created here, because git clone creates the target itself. Trimming
        // the separator keeps /work/repo/ from being treated as its own parent, so the parent
        // comes out as /work.
        var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(targetDirectory))?.FullName;
        if (parent != null)
        {
            Directory.CreateDirectory(parent);
        }

        // Thin restores clone from the recorded remote URL and throw if none was stored. Thick
        // restores clone the bundle, falling back to repo.bundle when BundleFile is null.
        var cloneSource = snapshot.Mode != WorkspaceSnapshotMode.Thick
            ? snapshot.RemoteUrl ?? throw new InvalidOperationException("thin snapshot missing remote url")
            : Path.Combine(snapshotDirectory, snapshot.BundleFile ?? BundleFileName);

        // The -- ends option parsing, so a clone source beginning with a dash is read as a
        // repository and not as a flag. The command runs from the parent because the target does
        // not exist yet.
        var cloneResult = await GitCli.RunAsync(parent ?? targetDirectory, ["clone", "--", cloneSource, targetDirectory], ct).ConfigureAwait(false);
        if (!cloneResult.Success)
        {
            throw new InvalidOperationException("git clone failed: " + cloneResult.Stderr.Trim());
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Head))
        {
            // Checking out the exact SHA puts the clone on a detached HEAD at the captured commit,
            // even if the remote branch has moved on since. The recorded Branch is not used here.
            var checkout = await GitCli.RunAsync(targetDirectory, ["checkout", "--quiet", snapshot.Head!], ct).ConfigureAwait(false);
            if (!checkout.Success)
            {
                throw new InvalidOperationException("git checkout failed: " + checkout.Stderr.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(snapshot.IndexPatchFile))
        {
            var patchPath = Path.Combine(snapshotDirectory, snapshot.IndexPatchFile!);
            // --index applies the staged patch to both the index and the working tree, recreating
            // what was staged. This step must come before the worktree patch, which was taken
            // against that index.
            var apply = await GitCli.RunAsync(targetDirectory, ["apply", "--index", "--whitespace=nowarn", patchPath], ct).ConfigureAwait(false);
            if (!apply.Success)
            {
                throw new InvalidOperationException("git apply staged changes failed: " + apply.Stderr.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(snapshot.WorktreePatchFile))
        {
            var patchPath = Path.Combine(snapshotDirectory, snapshot.WorktreePatchFile!);
            var apply = await GitCli.RunAsync(targetDirectory, ["apply", "--whitespace=nowarn", patchPath], ct).ConfigureAwait(false);
            if (!apply.Success)
            {
                throw new InvalidOperationException("git apply unstaged changes failed: " + apply.Stderr.Trim());
            }
        }
        else if (string.IsNullOrWhiteSpace(snapshot.IndexPatchFile) && !string.IsNullOrWhiteSpace(snapshot.WorkingSetPatchFile))
        {
            // This WorkingSetPatchFile path runs only when neither an index nor a worktree patch
            // is recorded. Unlike the two patches above, it is skipped without error if the file
            // is absent.
            var legacyPatch = Path.Combine(snapshotDirectory, snapshot.WorkingSetPatchFile!);
            if (File.Exists(legacyPatch))
            {
                var apply = await GitCli.RunAsync(targetDirectory, ["apply", "--whitespace=nowarn", legacyPatch], ct).ConfigureAwait(false);
                if (!apply.Success)
                {
                    throw new InvalidOperationException("git apply failed: " + apply.Stderr.Trim());
                }
            }
        }

        // Untracked files come last so they land on top of the checked-out and patched tree. Each
        // one goes through the same hash check as full-tree files.
        if (snapshot.UntrackedFiles.Count > 0)
        {
            var untrackedRoot = Path.Combine(snapshotDirectory, UntrackedDirName);
            foreach (var rel in snapshot.UntrackedFiles)
            {
                var src = SafeCombine(untrackedRoot, rel);
                if (!File.Exists(src))
                {
                    throw new InvalidOperationException($"snapshot file missing: {rel}");
                }

                snapshot.FileSha256.TryGetValue(rel, out var expectedSha256);

                var dst = SafeCombine(targetDirectory, rel);
                await CopyAuthenticatedFileAsync(src, dst, expectedSha256, rel, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns null when snapshot.json is absent, which is how a folder whose capture never
    /// finished shows up. Malformed JSON throws from the serializer.
    /// </summary>
    public static async Task<WorkspaceSnapshot?> ReadMetadataAsync(string snapshotDirectory, CancellationToken ct)
    {
        var path = Path.Combine(snapshotDirectory, MetadataName);
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<WorkspaceSnapshot>(stream, Json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A snapshot is thin only when the revision is already on a tracking branch of the first remote;
    /// otherwise any locally committed revision must travel as a bundle in thick mode.
    /// </summary>
    private static async Task<(WorkspaceSnapshotMode Mode, string? RemoteUrl)> ResolveModeAsync(
        string workingDirectory,
        string headSha,
        CancellationToken ct)
    {
        var remotesResult = await GitCli.RunAsync(workingDirectory, ["remote"], ct).ConfigureAwait(false);
        if (!remotesResult.Success || string.IsNullOrWhiteSpace(remotesResult.Stdout))
        {
            return (WorkspaceSnapshotMode.Thick, null);
        }

        var firstRemote = remotesResult.Stdout
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        if (firstRemote == null)
        {
            return (WorkspaceSnapshotMode.Thick, null);
        }

        var urlResult = await GitCli.RunAsync(workingDirectory, ["remote", "get-url", firstRemote], ct).ConfigureAwait(false);
        var remoteUrl = urlResult.Success && !string.IsNullOrWhiteSpace(urlResult.Stdout)
            ? urlResult.Stdout.Trim()
            : null;

        // Only the first remote's tracking branches are checked, as last fetched, since the URL
        // comes from that remote. A thick result still carries that URL.
        var branchMatch = await GitCli.RunAsync(workingDirectory, ["branch", "-r", "--contains", headSha, "--list", firstRemote + "/*"], ct).ConfigureAwait(false);
        // Thin needs all three conditions: the command succeeded, it printed at least one branch,
        // and the URL resolved. A commit present on the remote but with an unresolvable URL still
        // yields thick.
        return branchMatch.Success
               && !string.IsNullOrWhiteSpace(branchMatch.Stdout)
               && remoteUrl != null
            ? (WorkspaceSnapshotMode.Thin, remoteUrl)
            : (WorkspaceSnapshotMode.Thick, remoteUrl);
    }

    /// <summary>
    /// `ls-files --others --exclude-standard` lists untracked-yet-not-ignored files.
    /// Filter with the same noise directories as the full-tree pass and copy into snapshotDirectory/untracked/.
    /// </summary>
    private static async Task<(IReadOnlyList<string> Files, IReadOnlyDictionary<string, string> Hashes)> CaptureUntrackedAsync(string workingDirectory, string snapshotDirectory, CancellationToken ct)
    {
        // -z separates paths with NUL and leaves them unquoted, so names with spaces, newlines or
        // non-ASCII characters arrive verbatim.
        var result = await GitCli.RunAsync(workingDirectory, ["ls-files", "--others", "--exclude-standard", "-z"], ct).ConfigureAwait(false);
        if (!result.Success || string.IsNullOrEmpty(result.Stdout))
        {
            return ([], new Dictionary<string, string>(StringComparer.Ordinal));
        }

        var untrackedRoot = Path.Combine(snapshotDirectory, UntrackedDirName);
        var captured = new List<string>();
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);

        var splits = result.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        foreach (var rel in splits)
        {
            var src = Path.Combine(workingDirectory, rel);
            var info = new FileInfo(src);
            // Files that vanished after listing, and symlinks or other reparse points, are
            // skipped, so only regular file content is copied.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            // Example: config/.env.local is dropped because of its last segment, and
            // a/bin/tool.exe because of its bin segment.
            if (ShouldExcludeRelativePath(rel))
            {
                continue;
            }

            // SafeCombine stops any listed path from writing outside untracked/.
            var dst = SafeCombine(untrackedRoot, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Forward slashes make the list entries and hash keys match on every platform. The
            // ordinal sort below gives snapshot.json a stable order.
            var normalizedRelativePath = rel.Replace('\\', '/');
            captured.Add(normalizedRelativePath);
            hashes[normalizedRelativePath] = await CopyAndSha256Async(src, dst, ct).ConfigureAwait(false);
            CopyFileMetadata(src, dst);
        }

        captured.Sort(StringComparer.Ordinal);
        return (captured, hashes);
    }

    /// <summary>
    /// This overwrites any existing snapshot.json. Both capture paths call it last.
    /// </summary>
    private static async Task WriteMetadataAsync(string snapshotDirectory, WorkspaceSnapshot snapshot, CancellationToken ct)
    {
        var path = Path.Combine(snapshotDirectory, MetadataName);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(snapshot, Json), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Write one exact snapshot patch through a private temporary file and an atomic replace.
    /// A zero-byte patch means the selected tree is already represented by Git history or its index,
    /// so callers do not retain an empty compatibility artifact as false working-set metadata.
    /// </summary>
    private static async Task<bool> CaptureDiffAsync(
        string workingDirectory,
        string snapshotDirectory,
        string patchFileName,
        IReadOnlyList<string> additionalArguments,
        CancellationToken ct)
    {
        var patchPath = Path.Combine(snapshotDirectory, patchFileName);
        // Git writes straight into a unique temp file beside the target, so a failing diff never
        // truncates an existing patch of the same name.
        var temporaryPath = patchPath + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            var arguments = new List<string>(capacity: 4 + additionalArguments.Count)
            {
                "diff",
                "--binary",
                "--output=" + temporaryPath
            };
            arguments.AddRange(additionalArguments);
            var diffResult = await GitCli.RunAsync(workingDirectory, arguments, ct).ConfigureAwait(false);
            if (!diffResult.Success)
            {
                throw new InvalidOperationException("git diff failed: " + diffResult.Stderr.Trim());
            }

            // An empty diff returns false without a move, so no patch file is created and the
            // caller records null. The finally block removes the temp file in every case; after a
            // successful move there is nothing left to delete.
            if (new FileInfo(temporaryPath).Length == 0)
            {
                return false;
            }

            File.Move(temporaryPath, patchPath, overwrite: true);
            return true;
        }
        finally
        {
            try
            {
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Copy every regular file in the source tree into <paramref name="destinationRoot"/>,
    /// preserving relative structure. Symlinks and well-known noise directories are skipped to keep
    /// the snapshot portable and small. This is the snapshot's only path when the source isn't a git repo.
    /// </summary>
    private static async Task<(IReadOnlyList<string> Paths, IReadOnlyDictionary<string, string> Hashes)> CaptureFullTreeAsync(string root, string destinationRoot, CancellationToken ct)
    {
        // An explicit stack replaces recursion, so deep trees do not grow the call stack. The
        // visiting order does not matter because the paths are sorted at the end.
        var paths = new List<string>();
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();

            var current = pending.Pop();
            foreach (var directory in Directory.EnumerateDirectories(current))
            {
                var info = new DirectoryInfo(directory);
                // Reparse points such as symlinks and junctions are not followed, which also keeps
                // the walk out of link loops.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || ExcludedDirectoryNames.Contains(info.Name))
                {
                    continue;
                }

                pending.Push(directory);
            }

            foreach (var source in Directory.EnumerateFiles(current))
            {
                var info = new FileInfo(source);
                // Secret-looking files are left out of both the copy and the path list.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || IsLocalSecretFile(info.Name))
                {
                    continue;
                }

                // Example: root /w and file /w/src/a.cs give src/a.cs, with forward slashes on
                // every platform.
                var relative = Path.GetRelativePath(root, source).Replace('\\', '/');
                var destination = SafeCombine(destinationRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                paths.Add(relative);
                hashes[relative] = await CopyAndSha256Async(source, destination, ct).ConfigureAwait(false);
                CopyFileMetadata(source, destination);
            }
        }

        paths.Sort(StringComparer.Ordinal);
        return (paths, hashes);
    }

    /// <summary>
    /// Matching is case-insensitive and looks only at the file name. Example: .env and
    /// .ENV.production match but .envrc does not. server.PEM matches by its extension, while
    /// id_rsa.pub does not, because only the exact name id_rsa is listed and .pub is not an
    /// excluded extension.
    /// </summary>
    private static bool IsLocalSecretFile(string fileName)
    {
        if (fileName.Equals(".env", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith(".env.", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("id_rsa", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("id_ed25519", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var extension = Path.GetExtension(fileName);
        return extension.Equals(".pem", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".key", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".pfx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".p12", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldExcludeRelativePath(string relativePath)
    {
        // Either separator is accepted before splitting, so one path splits the same way whichever
        // separator it uses.
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => ExcludedDirectoryNames.Contains(segment))
               || (segments.Length > 0 && IsLocalSecretFile(segments[^1]));
    }

    /// <summary>
    /// Both paths are fully resolved before the prefix test, which collapses any .. segments.
    /// Example: root /s/tree with ../x resolves to /s/x, which lacks the /s/tree/ prefix and
    /// throws. An absolute relativePath replaces the root inside Path.Combine and fails the same
    /// test. The root itself also fails, because the prefix ends with a separator.
    /// </summary>
    private static string SafeCombine(string root, string relativePath)
    {
        var rootFull = Path.GetFullPath(root);
        var combined = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        var rootWithSep = Path.TrimEndingDirectorySeparator(rootFull) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("snapshot path escapes target");
        }
        return combined;
    }

    /// <summary>
    /// The copy goes to a temp file beside the destination. That file's hash is checked and its
    /// metadata set, then it is moved over the destination, so a mismatch or failure never leaves a
    /// wrong or half-written file at the final path.
    /// </summary>
    private static async Task CopyAuthenticatedFileAsync(
        string source,
        string destination,
        string? expectedSha256,
        string displayPath,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporaryPath = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var actualSha256 = await CopyAndSha256Async(source, temporaryPath, ct).ConfigureAwait(false);
            // The hash comes from the bytes actually written to the temp file. Both hex strings
            // are decoded before the fixed-time compare, and arrays of different lengths compare
            // as unequal.
            if (expectedSha256 is not null && !CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(expectedSha256),
                    Convert.FromHexString(actualSha256)))
            {
                throw new InvalidOperationException($"snapshot hash mismatch: {displayPath}");
            }

            CopyFileMetadata(source, temporaryPath);
            File.Move(temporaryPath, destination, overwrite: true);
        }
        finally
        {
            try
            {
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Compute and write in one bounded pass. The destination receives exactly the bytes represented
    /// by the returned hexadecimal SHA-256, so callers never distribute a hash over a different content
    /// snapshot and memory remains constant for very large workspace files.
    /// </summary>
    private static async Task<string> CopyAndSha256Async(string source, string destination, CancellationToken ct)
    {
        // A rented array can be larger than requested, so each read is capped at bufferSize, and
        // both the hash and the write use only the count actually read.
        const int bufferSize = 128 * 1024;

        var completed = false;
        var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        try
        {
            await using var input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // FileMode.Create truncates any existing destination before writing.
            await using var output = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, bufferSize), ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }

            await output.FlushAsync(ct).ConfigureAwait(false);
            var digest = Convert.ToHexString(hash.GetHashAndReset());
            // completed is set only after the flush, so any failure or cancellation before that
            // point deletes the partial destination in the finally block. The streams live in the
            // try block and are disposed before finally runs, so the open output handle does not
            // block that delete.
            completed = true;
            return digest;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            if (!completed)
            {
                try
                {
                    File.Delete(destination);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// The last write time is copied on every platform. On Windows only six attribute bits are
    /// carried over, with Normal used when none are set; elsewhere the Unix permission bits are
    /// copied.
    /// </summary>
    private static void CopyFileMetadata(string source, string destination)
    {
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        if (OperatingSystem.IsWindows())
        {
            var attributes = File.GetAttributes(source)
                             & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System
                                | FileAttributes.Archive | FileAttributes.Temporary | FileAttributes.NotContentIndexed);
            File.SetAttributes(destination, attributes == 0 ? FileAttributes.Normal : attributes);
        }
        else
        {
            File.SetUnixFileMode(destination, File.GetUnixFileMode(source));
        }
    }
}
