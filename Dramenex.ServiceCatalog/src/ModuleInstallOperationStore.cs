using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The per-module operation lock (module-operation-lock.json) and pending update/uninstall record
/// (pending-operation.json) kept in each module root, modulesRoot/&lt;id&gt;.
/// </summary>
internal sealed class ModuleInstallOperationStore(Func<DateTimeOffset> clock, TimeSpan? staleLockAge = null)
{
    private const string LockFileName = "module-operation-lock.json";
    private const string PendingOperationFileName = "pending-operation.json";
    /// <summary>
    /// Locks not updated within this age (30 minutes by default) count as stale.
    /// </summary>
    private readonly TimeSpan _staleLockAge = staleLockAge ?? TimeSpan.FromMinutes(30);

    /// <summary>An install directory is modulesRoot/&lt;id&gt;/&lt;version&gt;; its module root is the &lt;id&gt; folder.</summary>
    public static string ModuleRootForInstallDirectory(string installDirectory) =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)))
        ?? throw new InvalidOperationException("Install directory has no module root: " + installDirectory);

    /// <summary>
    /// This goes two levels up from the install directory, so /m/foo/1.0 gives /m.
    /// </summary>
    public static string ModulesRootForInstallDirectory(string installDirectory) =>
        Path.GetDirectoryName(ModuleRootForInstallDirectory(installDirectory))
        ?? throw new InvalidOperationException("Install directory has no modules root: " + installDirectory);

    /// <summary>
    /// Characters invalid in file names become '-', the result is trimmed, and a blank result
    /// becomes "unknown". Distinct ids can therefore share a root, for example "a/b" and "a-b".
    /// </summary>
    public static string ModuleRootForModuleId(string modulesRoot, string moduleId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(moduleId.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim();
        return Path.Combine(Path.GetFullPath(modulesRoot), string.IsNullOrWhiteSpace(safe) ? "unknown" : safe);
    }

    public static string PendingOperationPath(string moduleRoot) => Path.Combine(moduleRoot, PendingOperationFileName);

    private static string LockPath(string moduleRoot) => Path.Combine(moduleRoot, LockFileName);

    public async Task<ModuleInstallOperationLockAcquireResult> TryAcquireAsync(
        string moduleRoot, string moduleId, string version, string operationKind, string operationId, CancellationToken ct)
    {
        Directory.CreateDirectory(moduleRoot);
        var lockPath = LockPath(moduleRoot);
        var cleaned = false;
        // The lock is read before the existence check. A lock file that exists but can't be read
        // gives null here, and is then treated as stale and deleted.
        var existing = await ReadJsonAsync<ModuleInstallOperationLock>(lockPath, ct).ConfigureAwait(false);
        if (File.Exists(lockPath))
        {
            // An unreadable lock or one whose holder stopped updating it is stale.
            if (existing is not null && clock() - existing.UpdatedAt < _staleLockAge)
                return new(false, lockPath, $"Module '{moduleId}' is busy with operation {existing.OperationId} ({existing.OperationKind}).");
            // A live lock is never deleted here. Only a stale or unreadable one reaches this line.
            File.Delete(lockPath);
            cleaned = true;
        }

        var now = clock();
        var record = new ModuleInstallOperationLock
        {
            OperationId = operationId, ModuleId = moduleId, Version = version,
            OperationKind = operationKind, StartedAt = now, UpdatedAt = now
        };
        try
        {
            // CreateNew makes the lock file the arbiter between two racing acquirers.
            await using var stream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await JsonSerializer.SerializeAsync(stream, record, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }
        catch (IOException) when (File.Exists(lockPath))
        {
            // Only a lost race, where the file now exists, is reported as busy. Other IO failures
            // propagate.
            return new(false, lockPath, $"Module '{moduleId}' is busy with another operation.", cleaned);
        }
        return new(true, lockPath, null, cleaned);
    }

    /// <summary>Removes the lock only when the named operation holds it.</summary>
    public async Task ReleaseAsync(string moduleRoot, string operationId, CancellationToken ct)
    {
        var lockPath = LockPath(moduleRoot);
        var existing = await ReadJsonAsync<ModuleInstallOperationLock>(lockPath, ct).ConfigureAwait(false);
        if (existing is not null && string.Equals(existing.OperationId, operationId, StringComparison.Ordinal))
            File.Delete(lockPath);
    }

    public Task WritePendingOperationAsync(string moduleRoot, ModulePendingOperation operation, CancellationToken ct) =>
        WriteJsonAtomicAsync(PendingOperationPath(moduleRoot), operation, ct);

    public async Task<ModulePendingOperation> UpdatePendingOperationPhaseAsync(
        string moduleRoot, ModulePendingOperation operation, string phase, string? error, CancellationToken ct)
    {
        // A null error keeps the previous error.
        var updated = operation with { Phase = phase, Error = error ?? operation.Error, UpdatedAt = clock() };
        await WriteJsonAtomicAsync(PendingOperationPath(moduleRoot), updated, ct).ConfigureAwait(false);
        // Each phase update refreshes the lock's UpdatedAt. An operation that keeps advancing
        // phases is therefore never judged stale, however long it runs.
        await TouchLockAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
        return updated;
    }

    public Task<ModulePendingOperation?> ReadPendingOperationAsync(string moduleRoot, CancellationToken ct) =>
        ReadJsonAsync<ModulePendingOperation>(PendingOperationPath(moduleRoot), ct);

    public async Task<IReadOnlyList<(string Path, ModulePendingOperation Operation)>> ReadPendingOperationsAsync(
        string modulesRoot, CancellationToken ct)
    {
        var result = new List<(string, ModulePendingOperation)>();
        if (!Directory.Exists(modulesRoot)) return result;
        // Module roots are visited in ordinal order so results are deterministic. Missing or
        // unreadable records are skipped.
        foreach (var moduleRoot in Directory.EnumerateDirectories(modulesRoot).Order(StringComparer.Ordinal))
        {
            var path = PendingOperationPath(moduleRoot);
            if (await ReadJsonAsync<ModulePendingOperation>(path, ct).ConfigureAwait(false) is { } operation)
                result.Add((path, operation));
        }
        return result;
    }

    /// <summary>Clears the record only when it still belongs to the named operation.</summary>
    public async Task ClearPendingOperationAsync(string moduleRoot, string operationId, CancellationToken ct)
    {
        var path = PendingOperationPath(moduleRoot);
        var existing = await ReadJsonAsync<ModulePendingOperation>(path, ct).ConfigureAwait(false);
        if (existing is not null && string.Equals(existing.OperationId, operationId, StringComparison.Ordinal))
            File.Delete(path);
    }

    /// <summary>A lock with no pending record left beside it is released.</summary>
    public async Task<ModuleInstallRecoveryResult?> RecoverOrphanLockAsync(string moduleRoot, string moduleId, CancellationToken ct)
    {
        var lockPath = LockPath(moduleRoot);
        // This returns null when there is no lock or when a pending record still exists. An orphan
        // lock is deleted regardless of its age.
        if (!File.Exists(lockPath) || File.Exists(PendingOperationPath(moduleRoot))) return null;
        var existing = await ReadJsonAsync<ModuleInstallOperationLock>(lockPath, ct).ConfigureAwait(false);
        File.Delete(lockPath);
        return new ModuleInstallRecoveryResult(
            existing?.OperationId ?? "", moduleId, existing?.Version ?? "", "lock", "released-orphan-lock",
            "Released a module operation lock that had no pending operation.", null, null, []);
    }

    public async Task<IReadOnlyList<ModuleInstallRecoveryResult>> CleanStaleLocksAsync(string modulesRoot, CancellationToken ct)
    {
        var results = new List<ModuleInstallRecoveryResult>();
        if (!Directory.Exists(modulesRoot)) return results;
        foreach (var moduleRoot in Directory.EnumerateDirectories(modulesRoot).Order(StringComparer.Ordinal))
        {
            var lockPath = LockPath(moduleRoot);
            // Locks beside a pending record are left for recovery to deal with.
            if (!File.Exists(lockPath) || File.Exists(PendingOperationPath(moduleRoot))) continue;
            var existing = await ReadJsonAsync<ModuleInstallOperationLock>(lockPath, ct).ConfigureAwait(false);
            // This uses the same staleness rule as TryAcquireAsync.
            if (existing is not null && clock() - existing.UpdatedAt < _staleLockAge) continue;
            File.Delete(lockPath);
            results.Add(new ModuleInstallRecoveryResult(
                existing?.OperationId ?? "", existing?.ModuleId ?? Path.GetFileName(moduleRoot), existing?.Version ?? "",
                "lock", "cleaned-stale-lock", "Removed a stale module operation lock.", null, null, []));
        }
        return results;
    }

    private async Task TouchLockAsync(string moduleRoot, string operationId, CancellationToken ct)
    {
        var lockPath = LockPath(moduleRoot);
        var existing = await ReadJsonAsync<ModuleInstallOperationLock>(lockPath, ct).ConfigureAwait(false);
        if (existing is not null && string.Equals(existing.OperationId, operationId, StringComparison.Ordinal))
            await WriteJsonAtomicAsync(lockPath, existing with { UpdatedAt = clock() }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing, unreadable or malformed file all read as null, and callers cannot tell these
    /// cases apart.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static async Task WriteJsonAtomicAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each write gets a unique temp name so concurrent writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, value, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        // The complete file is swapped in by rename, so readers never see a partly written record.
        File.Move(temp, path, overwrite: true);
    }
}
