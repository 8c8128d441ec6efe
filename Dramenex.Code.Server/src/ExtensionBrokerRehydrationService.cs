using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Re-activates persisted, fully authoritative extension installs at Cell
/// startup, and reconciles consumer state when grants or installs go stale.
///
/// Activation policy (fail-closed at every check):
/// - activatable status, not quarantined, canonical package digest that is
///   also the active digest;
/// - consent recorded for the declared permissions, manifest of record not
///   blocking, component file digests verified;
/// - one authoritative install per module (latest install, ties broken by
///   highest version), so rehydration never keeps two installs of the same
///   module active;
/// - non-authoritative installs are unregistered from the broker, and any
///   enabled consumer row still bound to a package that is not live is
///   disabled with a stable error code.
/// </summary>
internal sealed class ExtensionBrokerRehydrationService : IHostedService
{
    /// <summary>Periodic reconcile cadence; covers installs added while
    /// the Cell is running.</summary>
    public static readonly TimeSpan DefaultTick = TimeSpan.FromSeconds(60);

    private readonly string _homeDir;
    private readonly IExtensionCapabilityBroker _broker;
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExtensionAccountGrantStore _grants;
    private readonly IExtensionSidecarProcessManager? _sidecars;
    private readonly ILogger<ExtensionBrokerRehydrationService>? _logger;
    private readonly TimeSpan _tick;
    private Timer? _timer;

    public ExtensionBrokerRehydrationService(
        string homeDir,
        IExtensionCapabilityBroker broker,
        IDbContextFactory<CellDbContext> contextFactory,
        IExtensionAccountGrantStore grants,
        IExtensionSidecarProcessManager? sidecars = null,
        ILogger<ExtensionBrokerRehydrationService>? logger = null)
    {
        _homeDir = homeDir;
        _broker = broker;
        _contextFactory = contextFactory;
        _grants = grants;
        _sidecars = sidecars;
        _logger = logger;
    }

    /// <summary>
    /// Passing TimeSpan.Zero as tick behaves like the first constructor and uses DefaultTick.
    /// </summary>
    public ExtensionBrokerRehydrationService(
        string homeDir,
        IExtensionCapabilityBroker broker,
        IDbContextFactory<CellDbContext> contextFactory,
        IExtensionAccountGrantStore grants,
        IExtensionSidecarProcessManager? sidecars,
        TimeSpan tick,
        ILogger<ExtensionBrokerRehydrationService>? logger = null)
        : this(homeDir, broker, contextFactory, grants, sidecars, logger) => _tick = tick;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Fire the first reconcile immediately rather than waiting one
        // tick: a restarted Cell should serve extensions at startup.
        _ = ReconcileAsync(cancellationToken);
        // The due time and the period are the same. A zero tick, which the first constructor
        // leaves by default, selects DefaultTick.
        _timer = new Timer(
            static state => _ = ((ExtensionBrokerRehydrationService)state!).TickAsync(),
            this,
            _tick == default ? DefaultTick : _tick,
            _tick == default ? DefaultTick : _tick);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only stops future ticks; a reconcile already running is not awaited.
        _timer?.Dispose();
        _timer = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// One reconcile pass; can also be called directly.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp for the whole pass keeps the consent, activation and grant checks
        // consistent.
        var now = DateTimeOffset.UtcNow;
        var nowMs = now.ToUnixTimeMilliseconds();
        // Expired grants are swept first, with the same clock as the grant checks below, so an
        // expired grant can't pass HasActiveGrant later in this pass.
        await _grants.SweepExpiredAsync(nowMs, cancellationToken).ConfigureAwait(false);

        var live = new HashSet<(string PackageId, string PackageDigest)>();
        var refused = new Dictionary<(string PackageId, string PackageDigest), string>();
        var candidates = new List<(ModuleInstallState State, string Path)>();
        var modulesRoot = Path.Combine(_homeDir, "modules");
        if (Directory.Exists(modulesRoot))
        {
            foreach (var path in Directory.EnumerateFiles(modulesRoot, "module-install-state.json", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unreadable or empty state files are skipped without touching the broker.
                if (!TryReadState(path, out var state) || state is null)
                {
                    continue;
                }
                if (!IsAuthoritativeInstall(state, now))
                {
                    // An install with no digest has no broker key or refusal key, so it is skipped
                    // without unregistering.
                    if (!string.IsNullOrWhiteSpace(state.PackageDigest))
                    {
                        var reason = StaleReason(state);
                        ModulePackageLifecycle.UnregisterFromBroker(_broker, state, reason);
                        // "rehydrate-stale" is not recorded as a refusal, so consumers of such a
                        // package get "binding_revoked" rather than a specific reason.
                        if (!string.Equals(reason, "rehydrate-stale", StringComparison.Ordinal)
                            && PackageDigest.TryParse(state.PackageDigest, out var digest))
                        {
                            // Keys use the parsed digest value, the same form as the live set, so
                            // consumer lookups compare against that value.
                            refused[(state.ModuleId, digest.Value)] = reason;
                        }
                    }
                    continue;
                }
                candidates.Add((state, path));
            }
        }

        // One winner per module, with module ids compared case-insensitively: the latest
        // InstalledAt wins, and ties go to the highest Version compared as text.
        var authoritative = candidates
            .GroupBy(item => item.State.ModuleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(item => item.State.InstalledAt)
                .ThenByDescending(item => item.State.Version, StringComparer.OrdinalIgnoreCase)
                .First())
            .ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);

        foreach (var item in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (authoritative.ContainsKey(item.Path))
            {
                ModulePackageLifecycle.ActivateOnBroker(_broker, item.State, now);
                // Every candidate passed the canonical-digest check in IsAuthoritativeInstall,
                // which Parse relies on here.
                live.Add((item.State.ModuleId, PackageDigest.Parse(item.State.PackageDigest).Value));
            }
            else
            {
                ModulePackageLifecycle.UnregisterFromBroker(_broker, item.State, "rehydrate-superseded");
                // A superseded install is no longer live, so its sidecar process is evicted along
                // with the broker registration.
                _sidecars?.EvictPackage(item.State.ModuleId, item.State.PackageDigest);
            }
        }

        // Runs after activation so the live set reflects every install activated in this pass.
        await DisableStaleConsumersAsync(live, refused, nowMs, cancellationToken).ConfigureAwait(false);
        _sidecars?.ReapIdle();
    }

    private async Task TickAsync()
    {
        try
        {
            await ReconcileAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Periodic reconcile must never take down the host; the next
            // tick retries. Failures are logged when a logger is wired.
            _logger?.LogWarning(ex, "extension broker rehydration tick failed");
        }
    }

    private async Task DisableStaleConsumersAsync(
        HashSet<(string PackageId, string PackageDigest)> live,
        IReadOnlyDictionary<(string PackageId, string PackageDigest), string> refused,
        long now,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var consumers = await context.ExtensionEventConsumers.ToListAsync(cancellationToken);
        foreach (var consumer in consumers)
        {
            // A consumer counts as live only if this pass activated its exact package and digest
            // and the broker also reports it authoritative.
            var packageLive = live.Contains((consumer.PackageId, consumer.PackageDigest))
                && _broker.IsAuthoritative(consumer.PackageId, consumer.PackageDigest);
            var granted = _grants.HasActiveGrant(
                consumer.AccountId, consumer.PackageId, consumer.PackageDigest,
                consumer.EventType, now, consumer.ContributionId);
            if (packageLive && granted)
            {
                continue;
            }
            // Consumers that are already disabled keep their first error code. This pass never
            // re-enables a consumer.
            if (!consumer.Enabled)
            {
                continue;
            }
            consumer.Enabled = false;
            // Precedence: live package without a grant gives "account_grant_missing"; otherwise
            // the manifest block code recorded for that package, else "binding_revoked".
            consumer.LastErrorCode = packageLive
                ? "account_grant_missing"
                : refused.TryGetValue((consumer.PackageId, consumer.PackageDigest), out var reason)
                    ? reason!
                    : "binding_revoked";
            consumer.UpdatedAt = now;
            // A missing grant leaves the package running, so its sidecar is evicted only when the
            // package itself is not live.
            if (!packageLive)
            {
                _sidecars?.EvictPackage(consumer.PackageId, consumer.PackageDigest);
            }
        }
        // All consumer changes are saved together once the loop finishes.
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reason code for an install that failed the authority check: the
    /// manifest of record's block code, or "rehydrate-stale".
    /// </summary>
    private static string StaleReason(ModuleInstallState state)
    {
        var sidecarRoot = Path.GetDirectoryName(state.ManifestPath) ?? "";
        var status = InstalledManifestOfRecord.Inspect(state, sidecarRoot);
        return status.Blocks ? status.Code : "rehydrate-stale";
    }

    private static bool TryReadState(string path, out ModuleInstallState? state)
    {
        state = null;
        try
        {
            state = JsonSerializer.Deserialize<ModuleInstallState>(File.ReadAllText(path));
            // A file containing JSON null deserializes to null and is treated as unreadable.
            return state is not null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The per-install full authority check: activatable status, not
    /// quarantined, canonical package digest that is the active digest,
    /// consent recorded, manifest of record not blocking, and verified
    /// component digests.
    /// </summary>
    private static bool IsAuthoritativeInstall(ModuleInstallState state, DateTimeOffset now)
    {
        if (!ModuleInstallStatuses.CanActivate(state.Status) || state.Quarantine.Quarantined)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(state.PackageDigest) || !PackageDigest.IsCanonical(state.PackageDigest))
        {
            return false;
        }
        // Ordinal comparison, so digests that differ only in case count as not active.
        if (!string.Equals(state.ActiveDigest, state.PackageDigest, StringComparison.Ordinal))
        {
            return false; // staged upgrade not yet active
        }
        if (!ModulePackageLifecycle.HasConsentForActivation(state, state.Permissions, now))
        {
            return false;
        }
        var sidecarRoot = Path.GetDirectoryName(state.ManifestPath) ?? "";
        var status = InstalledManifestOfRecord.Inspect(state, sidecarRoot);
        if (status.Blocks)
        {
            return false;
        }
        return ComponentsMatchDigests(state);
    }

    /// <summary>
    /// Verify the durable file digest of every enabled event-compat or
    /// WebAssembly component; other component kinds are not byte-checked.
    /// </summary>
    private static bool ComponentsMatchDigests(ModuleInstallState state)
    {
        // A missing manifest path leaves the root empty, which fails any byte-checked component
        // below.
        var installRoot = string.IsNullOrWhiteSpace(state.ManifestPath)
            ? ""
            : Path.GetDirectoryName(state.ManifestPath) ?? "";
        foreach (var component in state.Components)
        {
            if (!component.Enabled)
            {
                continue;
            }
            if (!string.Equals(component.World, "event-compat", StringComparison.OrdinalIgnoreCase)
                && !ModuleRuntimeKinds.IsWasmComponent(component.Runtime))
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(component.Digest) || !PackageDigest.IsCanonical(component.Digest))
            {
                return false;
            }
            // ArtifactRelativePath takes precedence over InstallSubdirectory.
            var relative = string.IsNullOrWhiteSpace(component.ArtifactRelativePath)
                ? component.InstallSubdirectory
                : component.ArtifactRelativePath;
            if (string.IsNullOrWhiteSpace(relative) || string.IsNullOrWhiteSpace(installRoot))
            {
                return false;
            }
            var artifact = Path.IsPathRooted(relative) ? relative : Path.Combine(installRoot, relative);
            // When the artifact path is a directory, the file checked is the one named by the
            // command's file name inside it.
            if (Directory.Exists(artifact) && !string.IsNullOrWhiteSpace(component.Command))
            {
                artifact = Path.Combine(artifact, Path.GetFileName(component.Command));
            }
            if (!File.Exists(artifact))
            {
                return false;
            }
            // The whole artifact is read into memory to compute its digest.
            var digest = PackageDigest.Compute(File.ReadAllBytes(artifact));
            if (!string.Equals(digest.Value, component.Digest, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }
}
