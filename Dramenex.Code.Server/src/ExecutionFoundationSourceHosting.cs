/*
 * Hosts execution source workspaces under a runtime root that the constructor first checks,
 * creating any missing directory from the filesystem root down, and then places in an
 * execution-workspaces subfolder. Materialize, mark-inactive and cleanup calls pass through to the
 * materializer, while this class records, by object identity, which materializations it created
 * and which were marked inactive. Every public operation is counted under one lock so disposal can
 * wait for in-flight calls to finish. Disposal then cleans up the materializations marked inactive
 * and reports any failures through the returned task.
 */
using Dramenex.Contracts;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

public sealed class ExecutionFoundationSourceHosting : IAsyncDisposable
{
    /// <summary>
    /// Readiness and error code used when no usable repository access resolver was supplied;
    /// MaterializeAsync throws with this code.
    /// </summary>
    public const string TransportAuthorityUnavailable = "source_transport_authority_unavailable";
    public const string TransportAuthorityConfigured = "source_transport_authority_configured";
    private readonly ExecutionSourceWorkspaceMaterializer _materializer;
    /// <summary>
    /// False both when no resolver is given and when the given one is the deny-all type, so passing
    /// that type explicitly still reads as unavailable.
    /// </summary>
    private readonly bool _hasResolver;
    private readonly object _sync = new();
    /// <summary>
    /// Materializations created by this instance, compared by reference, so only the exact objects
    /// returned from MaterializeAsync are accepted later.
    /// </summary>
    private readonly HashSet<ExecutionSourceWorkspaceMaterialization> _owned = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Owned materializations that were marked inactive; disposal cleans up only these.
    /// </summary>
    private readonly HashSet<ExecutionSourceWorkspaceMaterialization> _inactive = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Completed once disposal has begun and no operation is in flight. Continuations run
    /// asynchronously, so setting it while holding _sync does not run the disposal loop inside the
    /// lock.
    /// </summary>
    private readonly TaskCompletionSource _activeOperationsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Number of public calls between EnterOperation and ExitOperation, always read and written
    /// under _sync.
    /// </summary>
    private int _activeOperations;
    private bool _disposing;
    /// <summary>
    /// Set by the first DisposeAsync call and handed back to every later call.
    /// </summary>
    private Task? _disposeTask;

    public ExecutionFoundationSourceHosting(
        string runtimeTaskRoot,
        IExecutionSourceRepositoryAccessResolver? repositoryAccessResolver = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeTaskRoot);
        // Validation may create missing directories; on Linux the returned path comes from the
        // final directory anchor.
        var configuredRuntimeRoot = EnsureTrustedRuntimeTaskRoot(runtimeTaskRoot);
        WorkspaceRoot = Path.Combine(
            configuredRuntimeRoot,
            "execution-workspaces");
        _hasResolver = repositoryAccessResolver is not null and not DenyUnresolvedExecutionSourceAccess;
        _materializer = new ExecutionSourceWorkspaceMaterializer(
            WorkspaceRoot,
            repositoryAccessResolver ?? new DenyUnresolvedExecutionSourceAccess());
    }

    public string WorkspaceRoot { get; }
    public string ReadinessCode => _hasResolver
        ? TransportAuthorityConfigured
        : TransportAuthorityUnavailable;

    public async Task<ExecutionSourceWorkspaceMaterialization> MaterializeAsync(
        ExecutionSourceWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Entering first makes calls after disposal starts throw ObjectDisposedException, and the
        // finally below balances the count even when materialization fails.
        EnterOperation();
        try
        {
            if (!_hasResolver)
                throw new ExecutionSourceWorkspaceException(
                    TransportAuthorityUnavailable,
                    "Repository source transport authority is not configured.");
            var materialization = await _materializer.MaterializeAsync(request, cancellationToken)
                .ConfigureAwait(false);
            // Recorded only after success, so a failed or cancelled materialization is never
            // tracked as owned.
            lock (_sync) _owned.Add(materialization);
            return materialization;
        }
        finally
        {
            ExitOperation();
        }
    }

    public void MarkInactive(ExecutionSourceWorkspaceMaterialization materialization)
    {
        EnterOperation();
        try
        {
            // Only objects returned by this instance's MaterializeAsync pass; any other gets
            // workspace_not_owned.
            RequireOwned(materialization);
            _materializer.MarkInactive(materialization);
            // Added only after the materializer accepts the mark, so a throwing MarkInactive
            // leaves the object out of the disposal cleanup set.
            lock (_sync) _inactive.Add(materialization);
        }
        finally
        {
            ExitOperation();
        }
    }

    public async Task CleanupAsync(
        ExecutionSourceWorkspaceMaterialization materialization,
        CancellationToken cancellationToken = default)
    {
        EnterOperation();
        try
        {
            RequireOwned(materialization);
            // If cleanup throws, the object stays in both sets, and if it was inactive disposal
            // will try it again.
            await _materializer.CleanupAsync(materialization, cancellationToken).ConfigureAwait(false);
            lock (_sync)
            {
                // Removed from both sets so disposal does not clean it a second time.
                _owned.Remove(materialization);
                _inactive.Remove(materialization);
            }
        }
        finally
        {
            ExitOperation();
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_sync)
        {
            // Repeated calls share the first call's task instead of starting another cleanup pass.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _disposing = true;
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
            // With nothing in flight the drain is signalled here, since no ExitOperation call will
            // come to do it.
            if (_activeOperations is 0) _activeOperationsDrained.TrySetResult();
        }
        // Not awaited; DisposeCoreAsync reports its outcome, including failures, only through
        // completion.
        _ = DisposeCoreAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            await _activeOperationsDrained.Task.ConfigureAwait(false);
            ExecutionSourceWorkspaceMaterialization[] inactive;
            // Snapshot taken after draining; _disposing blocks new operations, so the set can no
            // longer grow.
            lock (_sync) inactive = _inactive.ToArray();
            List<Exception>? errors = null;
            // Materializations owned but never marked inactive are not cleaned up here; one
            // failure does not stop the rest.
            foreach (var materialization in inactive)
            {
                try
                {
                    await _materializer.CleanupAsync(materialization).ConfigureAwait(false);
                    lock (_sync)
                    {
                        _owned.Remove(materialization);
                        _inactive.Remove(materialization);
                    }
                }
                catch (Exception ex)
                {
                    (errors ??= []).Add(ex);
                }
            }
            // Failed items remain in both sets, and the aggregate carries every cleanup exception.
            if (errors is not null)
                throw new AggregateException(
                    "One or more inactive execution source workspaces could not be cleaned up.",
                    errors);
            completion.TrySetResult();
        }
        catch (Exception ex) { completion.TrySetException(ex); }
    }

    private void RequireOwned(ExecutionSourceWorkspaceMaterialization materialization)
    {
        ArgumentNullException.ThrowIfNull(materialization);
        lock (_sync)
        {
            if (!_owned.Contains(materialization))
                throw new ExecutionSourceWorkspaceException(
                    "workspace_not_owned",
                    "The source workspace was not created by this execution host.");
        }
    }

    private void EnterOperation()
    {
        lock (_sync)
        {
            // The start of disposal, not its completion, closes entry: calls made while disposal
            // drains or cleans up also throw.
            if (_disposing)
                throw new ObjectDisposedException(nameof(ExecutionFoundationSourceHosting));
            _activeOperations++;
        }
    }

    private void ExitOperation()
    {
        lock (_sync)
        {
            _activeOperations--;
            // EnterOperation refuses new calls once _disposing is set, so reaching zero here means
            // every in-flight call has finished.
            if (_disposing && _activeOperations is 0)
                _activeOperationsDrained.TrySetResult();
        }
    }

    private static string EnsureTrustedRuntimeTaskRoot(string configuredRoot)
    {
        // Relative paths are refused before GetFullPath could resolve them against the current
        // directory.
        if (!Path.IsPathFullyQualified(configuredRoot))
            throw new ArgumentException(
                "The runtime task root must be an absolute path.",
                nameof(configuredRoot));

        var fullPath = Path.GetFullPath(configuredRoot);
        var volumeRoot = Path.GetPathRoot(fullPath);
        // Rejects the volume root itself, e.g. "/" or "C:\"; the comparison ignores case on
        // Windows only.
        if (string.IsNullOrEmpty(volumeRoot) ||
            string.Equals(
                Path.TrimEndingDirectorySeparator(fullPath),
                Path.TrimEndingDirectorySeparator(volumeRoot),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The runtime task root must be a descendant of a filesystem root.",
                nameof(configuredRoot));
        }

        if (OperatingSystem.IsLinux())
            return EnsureTrustedLinuxRuntimeTaskRoot(fullPath, volumeRoot);

        var currentPath = volumeRoot;
        ValidateDirectory(currentPath);
        // Example: "C:\data\tasks" gives volume root "C:\" and segments data and tasks, walked one
        // level at a time.
        var segments = fullPath[volumeRoot.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            currentPath = Path.Combine(currentPath, segment);
            if (!TryGetAttributes(currentPath, out var attributes))
            {
                // Missing ancestors are created, and the re-read confirms the path now exists
                // before its type is checked.
                Directory.CreateDirectory(currentPath);
                if (!TryGetAttributes(currentPath, out attributes))
                    throw new IOException(
                        "The configured runtime task root could not be created safely.");
            }

            // Any file or reparse point, such as a symbolic link or junction, on the chain aborts
            // validation.
            if ((attributes & FileAttributes.Directory) == 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "The configured runtime task root contains a non-directory or reparse ancestor.");
            }
        }

        // Second pass re-checks the whole chain from the volume root after all creation has
        // finished.
        currentPath = volumeRoot;
        ValidateDirectory(currentPath);
        foreach (var segment in segments)
        {
            currentPath = Path.Combine(currentPath, segment);
            ValidateDirectory(currentPath);
        }

        return fullPath;
    }

    private static string EnsureTrustedLinuxRuntimeTaskRoot(string fullPath, string volumeRoot)
    {
        var currentPath = volumeRoot;
        // The volume root is only opened and asserted unchanged, without the private-owner
        // requirement.
        using (var volumeAnchor = Dramenex.NativeProcessIsolation.NativeLinuxDirectoryAnchor.Open(
            volumeRoot,
            requirePrivateOwner: false))
        {
            volumeAnchor.AssertUnchanged();
        }

        var segments = fullPath[volumeRoot.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            // Segments that are dot entries or contain a separator are refused before any
            // directory is opened.
            if (segment is "." or ".." ||
                segment.Contains(Path.DirectorySeparatorChar) ||
                segment.Contains(Path.AltDirectorySeparatorChar))
            {
                throw new IOException(
                    "The configured runtime task root contains an invalid path segment.");
            }

            using var parentAnchor = Dramenex.NativeProcessIsolation.NativeLinuxDirectoryAnchor.Open(
                currentPath,
                requirePrivateOwner: false);
            var candidatePath = Path.Combine(currentPath, segment);
            var createdByApplication = false;
            if (!TryGetAttributes(candidatePath, out var attributes))
            {
                // Created through the opened parent's descriptor path rather than the textual
                // parent path, so the new directory lands inside the anchored parent.
                var createdPath = Path.Combine(
                    parentAnchor.FileDescriptorPath,
                    segment);
                if (!Dramenex.Daemon.Sessions.Isolation.ExecutionSourceWorkspaceMaterializer
                    .TryCreatePrivateLinuxDirectory(createdPath))
                {
                    // If private creation fails, the path must still exist afterwards; otherwise
                    // the walk stops.
                    if (!TryGetAttributes(candidatePath, out attributes))
                        throw new IOException(
                            "The configured runtime task root could not be created safely.");
                }
                else
                {
                    createdByApplication = true;
                    attributes = FileAttributes.Directory;
                }
            }

            if ((attributes & FileAttributes.Directory) == 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "The configured runtime task root contains a non-directory or reparse ancestor.");
            }

            var finalSegment = index == segments.Length - 1;
            // The private-owner requirement applies only to directories this code created and to
            // the final root; existing ancestors such as /srv are opened without it.
            using var childAnchor = Dramenex.NativeProcessIsolation.NativeLinuxDirectoryAnchor.Open(
                candidatePath,
                createdByApplication || finalSegment);
            parentAnchor.AssertUnchanged();
            childAnchor.AssertUnchanged();
            // The anchor's resolved path must match the textual candidate, otherwise validation
            // ends.
            if (!string.Equals(
                    childAnchor.FullPath,
                    Path.GetFullPath(candidatePath),
                    StringComparison.Ordinal))
            {
                throw new IOException(
                    "The configured runtime task root changed during validation.");
            }
            // The next parent is taken from the anchor's path.
            currentPath = childAnchor.FullPath;
        }

        // Example: for "/srv/tasks" the walk must end at exactly "/srv/tasks" or validation fails.
        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(currentPath),
                Path.TrimEndingDirectorySeparator(fullPath),
                StringComparison.Ordinal))
        {
            throw new IOException(
                "The configured runtime task root changed during validation.");
        }

        // The final root is opened again requiring a private owner, and its anchored path is what
        // the constructor uses.
        using var finalAnchor = Dramenex.NativeProcessIsolation.NativeLinuxDirectoryAnchor.Open(
            fullPath,
            requirePrivateOwner: true);
        finalAnchor.AssertUnchanged();
        return finalAnchor.FullPath;
    }

    private static void ValidateDirectory(string path)
    {
        // Used by the non-Linux second pass; unlike the first pass it never creates anything.
        if (!TryGetAttributes(path, out var attributes) ||
            (attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "The configured runtime task root contains a missing, non-directory, or reparse ancestor.");
        }
    }

    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            // A not-found error may come from a link whose target is missing; TryGetDanglingLink
            // tells that apart from a truly absent path.
            return TryGetDanglingLink(path, out attributes);
        }
        catch (DirectoryNotFoundException)
        {
            return TryGetDanglingLink(path, out attributes);
        }
    }

    private static bool TryGetDanglingLink(string path, out FileAttributes attributes)
    {
        var link = new DirectoryInfo(path);
        if (link.LinkTarget is not null)
        {
            // Reported as a reparse directory so every caller's reparse check rejects it instead
            // of creating through it.
            attributes = FileAttributes.Directory | FileAttributes.ReparsePoint;
            return true;
        }

        attributes = FileAttributes.None;
        return false;
    }
}
