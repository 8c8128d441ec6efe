namespace Dramenex.ServiceCatalog;

public sealed partial class ModuleLifecycleManager
{
    /// <summary>
    /// Uninstalls the newest install record of a module under the module operation lease, the
    /// package state lock and the operation lock. The wasm host is stopped first (a failure leaves
    /// everything in place), the operation is journaled, scoped data is exported when asked, the
    /// package is unregistered, its files and (for delete) its scoped data removed, and the
    /// uninstall closes through CompleteUninstallAsync (audit, journal cleared). A failed step
    /// marks the journal failed and is reported in the result.
    /// </summary>
    public async Task<ModuleLifecycleResult> UninstallAsync(
        string moduleId,
        ModuleUninstallRequest request,
        string? version = null,
        string? actorAccountId = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        ArgumentNullException.ThrowIfNull(request);
        // Locks are taken in a fixed order: the module operation lease, then the package state
        // lock, then the operation-store lock.
        await using var moduleOperationLease = await InstalledPackageFileLock.AcquireModuleOperationAsync(
            ModuleInstallOperationStore.ModuleRootForModuleId(_modulesRoot, moduleId), ct).ConfigureAwait(false);
        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        var (state, statePath, installDirectory) = record.Value;
        var disposition = request.NormalizedDisposition;
        // The host is stopped before anything is journaled. A stop failure returns with nothing
        // changed.
        if (_wasmHost is not null && ShouldStopWasmHost(state))
        {
            var stopError = await StopWasmHostAsync(_wasmHost, state, ct).ConfigureAwait(false);
            if (stopError is not null) return FailedUninstall(record.Value, installDirectory, stopError, disposition);
        }

        var moduleRoot = ModuleInstallOperationStore.ModuleRootForInstallDirectory(installDirectory);
        var operationId = Guid.NewGuid().ToString("N");
        // A busy module returns before any journal is written.
        var acquired = await _operationStore.TryAcquireAsync(moduleRoot, state.ModuleId, state.Version, "uninstall", operationId, ct)
            .ConfigureAwait(false);
        if (!acquired.Acquired)
        {
            return FailedUninstall(record.Value, installDirectory, acquired.Error ?? "Module operation lock could not be acquired.", disposition);
        }

        var now = _clock();
        var operation = new ModulePendingOperation
        {
            OperationId = operationId,
            OperationKind = "uninstall",
            ModuleId = state.ModuleId,
            PackageName = state.Name,
            PreviousVersion = state.Version,
            TargetVersion = state.Version,
            ModuleRoot = moduleRoot,
            PreviousInstallDirectory = installDirectory,
            TargetInstallDirectory = installDirectory,
            StatePath = statePath,
            StartedAt = now,
            UpdatedAt = now,
            PackageDigest = state.PackageDigest,
            RemovePackageFiles = request.RemovePackageFiles,
            ScopedDataDisposition = disposition,
            ExportDirectory = request.ExportDirectory ?? "",
            ActorAccountId = actorAccountId ?? ""
        };
        try
        {
            // The journal is written before any destructive step, so an interrupted run leaves a
            // pending record behind.
            await _operationStore.WritePendingOperationAsync(moduleRoot, operation, ct).ConfigureAwait(false);
            if (disposition == ModuleScopedDataDispositions.Export)
            {
                operation = await SetUninstallPhaseAsync(moduleRoot, operation, "exporting", null, ct).ConfigureAwait(false);
                var export = _failExport
                    ? new ModuleScopedDataExportResult(false, null, null, ["fault-injected export failure"])
                    : await ModuleScopedDataUninstall.ExportAsync(
                        _modulesRoot, moduleRoot, state,
                        request.ExportDirectory ?? ModuleScopedDataUninstall.DefaultExportDirectory(_modulesRoot, state.ModuleId),
                        _clock, ct).ConfigureAwait(false);
                if (!export.Succeeded)
                {
                    var error = string.Join("; ", export.Errors);
                    // CancellationToken.None lets the failure be journaled even after
                    // cancellation.
                    await FailUninstallJournalAsync(moduleRoot, operation, error, "export-failed", CancellationToken.None).ConfigureAwait(false);
                    return FailedUninstall(record.Value, installDirectory, error, disposition);
                }
                operation = operation with
                {
                    ExportArchivePath = export.ArchivePath ?? "",
                    ExportChecksum = export.Checksum ?? "",
                    ExportId = export.ExportId ?? ""
                };
                // The export's archive, checksum and id are persisted before the package is
                // unregistered.
                await _operationStore.WritePendingOperationAsync(moduleRoot, operation, ct).ConfigureAwait(false);
            }

            // Unregistration happens for every disposition, before any files are removed.
            ModulePackageLifecycle.UnregisterFromBroker(_broker, state, "uninstalled");
            var mutation = ModuleScopedDataMutationResult.Success();
            if (request.RemovePackageFiles)
            {
                operation = await SetUninstallPhaseAsync(moduleRoot, operation, "removingPackageFiles", null, ct).ConfigureAwait(false);
                mutation = ModuleScopedDataUninstall.RemovePackageFiles(_modulesRoot, installDirectory, moduleRoot, state);
            }
            // Only the Delete disposition removes scoped data. The other dispositions keep it.
            var keepsData = disposition != ModuleScopedDataDispositions.Delete;
            if (!keepsData)
            {
                operation = await SetUninstallPhaseAsync(moduleRoot, operation, "deletingScopedData", null, ct).ConfigureAwait(false);
                // The results are merged so that errors from both file removal and data deletion
                // are reported.
                mutation = MergeMutationResults(mutation,
                    await ModuleScopedDataUninstall.DeleteScopedDataAsync(_modulesRoot, moduleRoot, state, ct).ConfigureAwait(false));
                // The install directory is removed only after data deletion succeeds, and never
                // when it is a reparse point.
                if (mutation.Succeeded && !ModuleOwnedPathGuard.IsReparsePoint(installDirectory)) TryDeleteDirectory(installDirectory);
            }
            if (!mutation.Succeeded)
            {
                var error = string.Join("; ", mutation.Errors);
                await FailUninstallJournalAsync(moduleRoot, operation, error, mutation.Result, CancellationToken.None).ConfigureAwait(false);
                return FailedUninstall(record.Value, installDirectory, error, disposition);
            }

            // ActiveDigest is cleared. The state file is rewritten only if it is still present.
            var uninstalled = state with { Status = "uninstalled", ActiveDigest = null };
            if (File.Exists(statePath))
            {
                await ModuleInstallStateFile.WriteAsync(statePath, uninstalled, ct).ConfigureAwait(false);
            }
            TryDeleteDirectoryIfEmpty(installDirectory);
            return await CompleteUninstallAsync(moduleRoot, operation, uninstalled, statePath, installDirectory,
                "Package was uninstalled.", actorAccountId, keepsData, "succeeded", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException or InvalidOperationException) && !IsFaultInjectedInterrupt(ex))
        {
            // Only IO, access and invalid-operation failures are journaled here. Fault-injected
            // interrupts and other exceptions propagate with the journal left at its last phase.
            await FailUninstallJournalAsync(moduleRoot, operation, ex.Message, "failed", CancellationToken.None).ConfigureAwait(false);
            return FailedUninstall(record.Value, installDirectory, ex.Message, disposition);
        }
        finally
        {
            // This runs on every path. ReleaseAsync deletes the lock only while this operationId
            // holds it.
            await _operationStore.ReleaseAsync(moduleRoot, operationId, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
