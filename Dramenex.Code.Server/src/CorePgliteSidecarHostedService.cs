/*
 * Runs one PGlite child process for the host, but only in bundled local mode. It launches the
 * child, waits until the child publishes a capability file bound to its pid, launch nonce, data
 * root and host identity, and stops it first through an authenticated owner request, then by
 * killing its process tree. An owner lease file, written before launch and updated with the
 * child's pid and start time, records who owns the data root. Before each launch, any existing
 * lease or unleased capability is reconciled: a dead owner's records are retired, a live owner
 * blocks startup, and a matching orphan of a crashed host is adopted and stopped. Start, stop and
 * repair are serialized by one semaphore, and the tracked-process fields are changed only by the
 * core methods that run under it. Lease and capability files are removed only after exit is
 * confirmed and only while their content is exactly what was expected.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.PlatformServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

public sealed class CorePgliteSidecarHostedService : IHostedService
{
  /// <summary>
  /// Owner name written into the host lease receipt; a capability counts as this host's only when
  /// its Owner equals this value.
  /// </summary>
  private const string SidecarOwner = "dramenex-core";
  private const string HostLeaseOwner = "dramenex-core";
  /// <summary>
  /// Second owner name that OwnerLeaseMatchesRoot accepts, so a lease written by a directly started
  /// sidecar can still be reconciled.
  /// </summary>
  private const string DirectLeaseOwner = "lanvedor-pglite-sidecar";
  /// <summary>
  /// A lease whose Owner and Mode equal these two values skips the host and sidecar checks and goes
  /// to ReconcileRecoveryExporterAsync.
  /// </summary>
  private const string RecoveryExporterOwner = "dramenex-pglite-exporter";
  private const string RecoveryExporterMode = "recovery-export";
  private readonly string _homeDir;
  private readonly bool _bundledLocalMode;
  private readonly ILogger<CorePgliteSidecarHostedService> _logger;
  private readonly ICorePgliteProcessFactory _processFactory;
  private readonly ICorePgliteOwnerClient _ownerClient;
  private readonly CorePgliteShutdownTimeouts _shutdownTimeouts;
  private readonly string? _packageDirectory;
  private readonly int? _port;
  private readonly string? _nodeCommand;
  /// <summary>
  /// Handle of the tracked child, whether launched or adopted. It is cleared only by
  /// CompleteConfirmedExitAsync once exit is confirmed, so a failed stop keeps it tracked.
  /// </summary>
  private ICorePgliteProcessHandle? _process;
  /// <summary>
  /// Spec, launch nonce, host pid and host start time that the child's capability must echo before
  /// it is trusted or sent a stop request.
  /// </summary>
  private LanvedorPgliteSidecarSpec? _ownedSpec;
  private string? _launchNonce;
  private int? _ownerHostPid;
  private DateTimeOffset? _ownerHostStartedAt;
  /// <summary>
  /// Set only for an orphan adopted from a dead host. While set, StopCoreAsync refuses the kill
  /// fallback unless the authenticated stop was acknowledged.
  /// </summary>
  private bool _adoptedProcessRequiresAuthenticatedStop;
  /// <summary>
  /// Lease handle returned by PgliteOwnerLeaseFiles.Create. It stays open until ReleaseOwnerLease
  /// disposes it, and that happens only for the nonce it was created with.
  /// </summary>
  private FileStream? _ownerLease;
  private string? _ownerLeaseNonce;
  private string? _ownerLeasePath;
  /// <summary>
  /// Readiness budget. With the 250 ms poll delay this allows roughly 40 checks before launch is
  /// abandoned.
  /// </summary>
  private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);
  /// <summary>
  /// Allowed drift, in either direction, between a recorded start time and the live process's start
  /// time, for telling pid reuse apart from the same process.
  /// </summary>
  private static readonly TimeSpan ProcessIdentityTolerance = TimeSpan.FromSeconds(5);
  /// <summary>
  /// Web defaults give camelCase, case-insensitive property matching when the quarantined
  /// capability file is read back.
  /// </summary>
  private static readonly JsonSerializerOptions CapabilityFileJsonOptions = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Single-slot gate that keeps start, stop and repair from interleaving on the shared fields.
  /// </summary>
  private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

  /// <summary>
  /// Production entry point: real process factory, HTTP owner client, default timeouts, and no
  /// package directory, port or node command overrides.
  /// </summary>
  public CorePgliteSidecarHostedService(
    string homeDir,
    bool bundledLocalMode,
    ILogger<CorePgliteSidecarHostedService> logger)
    : this(
        homeDir,
        bundledLocalMode,
        logger,
        new SystemCorePgliteProcessFactory(),
        new HttpCorePgliteOwnerClient(),
        CorePgliteShutdownTimeouts.Default,
        packageDirectory: null)
  {
  }

  /// <summary>
  /// Accepts injected process, owner-client and timeout collaborators. homeDir is made absolute
  /// once here, because every capability and lease path is built from it.
  /// </summary>
  internal CorePgliteSidecarHostedService(
    string homeDir,
    bool bundledLocalMode,
    ILogger<CorePgliteSidecarHostedService> logger,
    ICorePgliteProcessFactory processFactory,
    ICorePgliteOwnerClient ownerClient,
    CorePgliteShutdownTimeouts shutdownTimeouts,
    string? packageDirectory,
    int? port = null,
    string? nodeCommand = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
    _homeDir = Path.GetFullPath(homeDir);
    _bundledLocalMode = bundledLocalMode;
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
    _ownerClient = ownerClient ?? throw new ArgumentNullException(nameof(ownerClient));
    _shutdownTimeouts = shutdownTimeouts ?? throw new ArgumentNullException(nameof(shutdownTimeouts));
    _packageDirectory = packageDirectory;
    _port = port;
    _nodeCommand = nodeCommand;
  }

  /// <summary>
  /// Holds the lifecycle gate for the whole start, including the readiness wait, so a concurrent
  /// stop waits behind it.
  /// </summary>
  public async Task StartAsync(CancellationToken cancellationToken)
  {
    await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await StartCoreAsync(cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      _lifecycleLock.Release();
    }
  }

  public async Task StopAsync(CancellationToken cancellationToken)
  {
    await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await StopCoreAsync(cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      _lifecycleLock.Release();
    }
  }

  /// <summary>
  /// Outside bundled mode this does nothing. Stop and start share one hold of the gate, and if the
  /// stop throws because ownership is retained, no restart is attempted.
  /// </summary>
  public async Task RepairAsync(CancellationToken cancellationToken)
  {
    if (!_bundledLocalMode) return;
    await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await StopCoreAsync(cancellationToken).ConfigureAwait(false);
      await StartCoreAsync(cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      _lifecycleLock.Release();
    }
  }

  /// <summary>
  /// Launches and verifies the child. Unavailable packaging and most launch failures are logged and
  /// return without throwing; ownership conflicts and cancellation propagate.
  /// </summary>
  private async Task StartCoreAsync(CancellationToken cancellationToken)
  {
    if (!ShouldStart()) return;
    // A child from an earlier start makes this call idempotent while its capability still proves
    // ownership. A live but unproven child blocks restart, and an exited one has its ownership
    // released before a fresh launch.
    if (_process is not null)
    {
      if (!TryHasExited(_process))
      {
        var existingCapability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);
        if (_ownedSpec is not null && CapabilityMatchesSpec(
              existingCapability,
              _ownedSpec,
              _process.Id,
              _launchNonce!,
              _ownerHostPid,
              _ownerHostStartedAt))
        {
          return;
        }
        throw new InvalidOperationException(
          "A PGlite process is still tracked but its capability no longer proves ownership; restart is blocked.");
      }
      await CompleteConfirmedExitAsync(_process).ConfigureAwait(false);
    }

    LanvedorPgliteSidecarSpec spec;
    try
    {
      // Missing package files or configuration surface as IO or invalid-operation errors. They
      // leave shared memory offline rather than failing host startup.
      spec = LanvedorPgliteSidecar.CreateSpec(_homeDir, _packageDirectory, _nodeCommand, port: _port);
    }
    catch (Exception ex) when (
      ex is IOException or InvalidOperationException)
    {
      _logger.LogWarning(
        ex,
        "Core PGlite sidecar is unavailable; shared pgvector memory will stay offline.");
      return;
    }

    // Must run before the lease is acquired. It retires stale records or stops an adopted orphan,
    // and it throws whenever another owner may still hold the data root.
    await ReconcileExistingOwnerAsync(spec, cancellationToken).ConfigureAwait(false);
    // Also stores the spec, nonce and host identity in fields, which later supplies the host pid
    // and start time to the readiness wait.
    var ownerReceipt = AcquireOwnerLease(spec);
    var nonce = ownerReceipt.LaunchNonce;
    try
    {
      Directory.CreateDirectory(spec.PgliteDir);
      Directory.CreateDirectory(Path.GetDirectoryName(spec.CapabilityPath)!);
      var startInfo = LanvedorPgliteSidecar.CreateStartInfo(spec);
      // The lease lock path is also handed to the child through its environment.
      PgliteOwnerLeaseFiles.ConfigureLaunchIdentity(startInfo, ownerReceipt);
      startInfo.Environment["PGLITE_OWNER_LOCK_PATH"] = spec.OwnerLockPath;
      // A freshly launched child is not adopted, so the kill fallback stays available if graceful
      // stop fails.
      _adoptedProcessRequiresAuthenticatedStop = false;
      _process = _processFactory.Start(startInfo);
      // When the factory returns nothing, only the lease is released. No process is tracked, so a
      // later start goes straight to a new launch.
      if (_process is null)
      {
        ReleaseOwnerLease(nonce);
        _logger.LogWarning("Core PGlite sidecar did not start; process factory returned null.");
        return;
      }

      _ownedSpec = spec;
      _launchNonce = nonce;
      // Writes the child's pid and start time into the lease. A later host needs these to find and
      // adopt this child if this host dies.
      UpdateOwnerLeaseProcess(_process, ownerReceipt);
      // Both streams are drained without awaiting: stdout is logged at Information and stderr at
      // Warning. This keeps the child from blocking on full pipes.
      DrainAsync(_process.StandardOutput, LogLevel.Information, cancellationToken);
      DrainAsync(_process.StandardError, LogLevel.Warning, cancellationToken);
      var ready = await WaitForCapabilityAsync(
        spec,
        _process.Id,
        nonce,
        _ownerHostPid!.Value,
        _ownerHostStartedAt!.Value,
        cancellationToken).ConfigureAwait(false);
      // Not ready means an early exit, a timeout, or a capability that never matched. Either way
      // the child is stopped under a fresh token so the caller's token cannot cut the stop short.
      if (!ready)
      {
        await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
        _logger.LogWarning(
          "Core PGlite sidecar did not become ready; shared pgvector memory will stay offline.");
        return;
      }

      _logger.LogInformation(
        "Core PGlite sidecar ready: {ApiUrl} (pid={Pid}).",
        spec.ApiUrl,
        _process.Id);
    }
    catch (OperationCanceledException)
    {
      // On cancellation, a launched child is stopped with an uncancellable token before
      // rethrowing, so no child is left running; with no child, only the lease is released.
      if (_process is not null)
        await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
      else
        ReleaseOwnerLease(nonce);
      throw;
    }
    catch (Exception ex) when (
      ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
    {
      // Cleanup follows what is known about the child: none launched releases the lease, confirmed
      // exit releases ownership, and otherwise a full stop runs. A stop that throws here escapes
      // instead of this warning.
      if (_process is null)
      {
        ReleaseOwnerLease(nonce);
      }
      else if (TryHasExited(_process))
      {
        await CompleteConfirmedExitAsync(_process).ConfigureAwait(false);
      }
      else
      {
        await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
      }
      _logger.LogWarning(ex, "Core PGlite sidecar could not be started.");
    }
  }

  /// <summary>
  /// Escalates in this order: authenticated stop request, graceful wait, tree kill, forced wait.
  /// Any path that cannot confirm exit throws and leaves every ownership field in place for a later
  /// retry.
  /// </summary>
  private async Task StopCoreAsync(CancellationToken cancellationToken)
  {
    var process = _process;
    if (process is null) return;

    if (TryHasExited(process))
    {
      await CompleteConfirmedExitAsync(process).ConfigureAwait(false);
      return;
    }

    // Snapshots the ownership fields first, because CompleteConfirmedExitAsync clears them.
    var expectedSpec = _ownedSpec;
    var expectedNonce = _launchNonce;
    var requireAuthenticatedStop = _adoptedProcessRequiresAuthenticatedStop;
    var authenticatedStopAcknowledged = false;

    var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);

    // The stop request goes to the endpoint named inside the capability. It is sent only when that
    // capability matches the tracked pid, nonce, root and host identity and names a plain loopback
    // HTTP endpoint.
    if (expectedSpec is not null &&
        CapabilityMatchesProcessAndRoot(capability, expectedSpec, process.Id, expectedNonce!) &&
        capability!.HostPid == _ownerHostPid &&
        capability.HostStartedAt == _ownerHostStartedAt &&
        CapabilityEndpointIsSelfConsistent(capability))
    {
      try
      {
        // Bounds the stop request by the graceful timeout while still honouring the caller's
        // token.
        using var stopTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stopTimeout.CancelAfter(_shutdownTimeouts.Graceful);
        authenticatedStopAcknowledged = await _ownerClient
          .RequestStopAsync(capability, stopTimeout.Token)
          .ConfigureAwait(false);
        // This exception is caught just below and rewrapped as the ownership-retained error.
        if (requireAuthenticatedStop && !authenticatedStopAcknowledged)
        {
          throw new InvalidOperationException(
            "The adopted PGlite owner did not acknowledge the authenticated stop request.");
        }
      }
      catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
      {
        // Request failures are fatal only for an adopted orphan; for a launched child, the process
        // wait and kill below still apply.
        if (requireAuthenticatedStop)
        {
          throw new InvalidOperationException(
            "The adopted PGlite process could not be positively stopped by its authenticated owner; ownership is retained.",
            ex);
        }
        _logger.LogDebug(ex, "Authenticated PGlite owner stop was unavailable; bounded process-stop fallback will be used.");
      }
    }
    else
    {
      _logger.LogWarning(
        "PGlite capability did not match the tracked process and configured data root; graceful stop was skipped.");

      if (requireAuthenticatedStop)
      {
        throw new InvalidOperationException(
          "The adopted PGlite process has no matching authenticated stop capability; ownership is retained.");
      }
    }

    // Waits whether or not a request was sent. In the worst case the stop spends the graceful
    // timeout twice plus the forced timeout.
    if (await WaitForExitAsync(process, _shutdownTimeouts.Graceful).ConfigureAwait(false))
    {
      await CompleteConfirmedExitAsync(process).ConfigureAwait(false);
      return;
    }

    // An adopted orphan that did not acknowledge the stop is never killed; it stays tracked and
    // the stop throws.
    if (requireAuthenticatedStop && !authenticatedStopAcknowledged)
    {
      throw new InvalidOperationException(
        "The adopted PGlite process did not acknowledge authenticated stop; force-stop is denied and ownership is retained.");
    }

    try
    {
      process.Kill(entireProcessTree: true);
    }
    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                or NotSupportedException)
    {
      _logger.LogWarning(ex, "Could not force-stop core PGlite sidecar pid {Pid}.", process.Id);
    }

    if (await WaitForExitAsync(process, _shutdownTimeouts.Forced).ConfigureAwait(false))
    {
      await CompleteConfirmedExitAsync(process).ConfigureAwait(false);
      return;
    }

    // _process and the lease are deliberately left as they are, so a later stop retries against
    // the same identity.
    throw new InvalidOperationException(
      $"PGlite sidecar pid {process.Id} did not exit after graceful stop and force-stop; ownership remains retained.");
  }

  private bool ShouldStart()
  {
    // Only bundled local mode owns a sidecar.
    return _bundledLocalMode;
  }

  /// <summary>
  /// Polls every 250 ms until ReadyTimeout. Each round fails fast on child exit, then requires a
  /// capability bound to this launch and a healthy response from its endpoint.
  /// </summary>
  private async Task<bool> WaitForCapabilityAsync(
    LanvedorPgliteSidecarSpec spec,
    int processId,
    string launchNonce,
    int hostPid,
    DateTimeOffset hostStartedAt,
    CancellationToken cancellationToken)
  {
    var deadline = DateTimeOffset.UtcNow + ReadyTimeout;
    while (DateTimeOffset.UtcNow < deadline)
    {
      cancellationToken.ThrowIfCancellationRequested();
      // Reads the tracked field each round so an early exit of the launched child is noticed.
      var process = _process;
      if (process is not null && TryHasExited(process))
      {
        _logger.LogWarning(
          "Core PGlite sidecar exited early with code {ExitCode}.",
          process.ExitCode);
        return false;
      }

      var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);
      if (CapabilityMatchesSpec(capability, spec, processId, launchNonce, hostPid, hostStartedAt))
      {
        try
        {
          // A false health answer simply keeps the loop polling.
          if (await _ownerClient.IsHealthyAsync(capability!, cancellationToken).ConfigureAwait(false))
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
          // Cancellation, including any raised from inside the health call, ends the wait by
          // propagating instead of being retried.
          if (ex is OperationCanceledException) throw;
          // The process may still be booting, or an exact-looking endpoint may belong
          // to another host. Keep polling until the deadline; the caller performs an
          // authenticated, process-bound shutdown before abandoning any child.
        }
      }

      await Task.Delay(250, cancellationToken).ConfigureAwait(false);
    }

    _logger.LogWarning(
      "Core PGlite sidecar did not write a capability bound to {CapabilityPath} within {Seconds}s.",
      spec.CapabilityPath,
      ReadyTimeout.TotalSeconds);
    return false;
  }

  /// <summary>
  /// Decides, before a new lease exists, whether the data root is free. Every unprovable state
  /// throws, and only positively dead owners are cleaned up.
  /// </summary>
  private async Task ReconcileExistingOwnerAsync(
    LanvedorPgliteSidecarSpec spec,
    CancellationToken cancellationToken)
  {
    var owner = PgliteOwnerLeaseFiles.Read(spec.OwnerLockPath);
    if (owner is not null)
    {
      // A recovery-export lease is judged only by its own receipt rules and liveness and never
      // reaches the host or sidecar branches.
      if (string.Equals(owner.Owner, RecoveryExporterOwner, StringComparison.Ordinal) &&
          string.Equals(owner.Mode, RecoveryExporterMode, StringComparison.Ordinal))
      {
        await ReconcileRecoveryExporterAsync(spec, owner, cancellationToken).ConfigureAwait(false);
        return;
      }

      // A lease for another root, a non-loopback or non-HTTP endpoint, or a lease without a nonce
      // cannot be reasoned about, so startup stops.
      if (!OwnerLeaseMatchesRoot(owner, spec) || string.IsNullOrWhiteSpace(owner.LaunchNonce))
      {
        throw new InvalidOperationException(
          "Existing PGlite owner lease does not match the configured data root.");
      }

      // Host mode: the lease was written by a Code.Server process, possibly this same pid after
      // pid reuse, which IsRecordedProcessAlive handles through start time.
      if (string.Equals(owner.Mode, "host", StringComparison.Ordinal))
      {
        if (IsRecordedProcessAlive(owner.HostPid, owner.HostStartedAt))
        {
          throw new InvalidOperationException(
            "Another live Code.Server process owns this PGlite data root.");
        }
        // The host can crash after spawning a child but before recording it. The
        // child is the only process that still knows which Node file it owns, so a
        // stale matching capability must be bound to that child before the lease is
        // retired. Do not rely on the transient owner-lock handle, whose lifetime is
        // external to the host process.
        if (owner.ProcessPid is not > 0 || owner.ProcessStartedAt is null ||
            owner.ProcessStartedAt.Value == default)
        {
          throw new InvalidOperationException(
            "A stale PGlite host lease has no child identity; ownership cannot be proven safe to reclaim.");
        }
        // No process under the recorded child pid means the child is gone, so the lease and its
        // matching capability are retired.
        var leaseProcess = _processFactory.GetById(owner.ProcessPid.Value);
        if (leaseProcess is null)
        {
          RetireStaleOwnerLease(spec, owner);
          return;
        }
        // Identity needs the start time within tolerance and a process name equal to the bundled
        // Node file name without its extension.
        var identity = ClassifyRecordedProcessIdentity(
          leaseProcess,
          owner.ProcessStartedAt.Value,
          Path.GetFileNameWithoutExtension(LanvedorPgliteSidecar.BundledNodeFileName));
        if (identity is RecordedProcessIdentity.Gone)
        {
          leaseProcess.Dispose();
          RetireStaleOwnerLease(spec, owner);
          return;
        }
        if (identity is not RecordedProcessIdentity.Matches)
        {
          leaseProcess.Dispose();
          throw new InvalidOperationException(
            "A stale PGlite lease points at an unverifiable live process; startup is blocked.");
        }
        // Adoption also needs the child's capability to match the lease nonce, root, endpoint and
        // host identity, because the stop request is sent through that capability.
        var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);
        if (!CapabilityMatchesLease(capability, spec, owner, leaseProcess.Id))
        {
          leaseProcess.Dispose();
          throw new InvalidOperationException(
            "A live orphaned PGlite child has no matching authenticated capability; startup is blocked.");
        }

        // Adopt the orphan so this host can stop it before readiness polling. Do
        // not release the dead host's lease receipt until a confirmed child exit
        // path has run; otherwise a second host could start while the first child
        // still owns the data cluster.
        _process = leaseProcess;
        _ownedSpec = spec;
        _launchNonce = owner.LaunchNonce;
        _ownerHostPid = owner.HostPid;
        _ownerHostStartedAt = owner.HostStartedAt;
        // A successful stop ends in CompleteConfirmedExitAsync, which deletes the dead host's
        // lease file under its nonce and clears the tracked fields before this host acquires its
        // own lease.
        _adoptedProcessRequiresAuthenticatedStop = true;
        await StopCoreAsync(cancellationToken).ConfigureAwait(false);
        return;
      }

      // Sidecar mode: the child started itself. Only a child that is Gone or missing lets the
      // lease be retired; a matching or unverifiable child blocks startup.
      if (string.Equals(owner.Mode, "sidecar", StringComparison.Ordinal))
      {
        if (owner.ProcessPid is not > 0 || owner.ProcessStartedAt is null ||
            owner.ProcessStartedAt.Value == default)
        {
          throw new InvalidOperationException(
            "A direct PGlite sidecar lease has no process identity; startup is blocked.");
        }

        // Disposed when the branch ends, because this handle is never adopted.
        using var leaseProcess = _processFactory.GetById(owner.ProcessPid.Value);
        if (leaseProcess is not null)
        {
          var identity = ClassifyRecordedProcessIdentity(
            leaseProcess,
            owner.ProcessStartedAt.Value,
            Path.GetFileNameWithoutExtension(LanvedorPgliteSidecar.BundledNodeFileName));
          if (identity is RecordedProcessIdentity.Matches)
            throw new InvalidOperationException("Another live PGlite sidecar owns this data root.");
          if (identity is RecordedProcessIdentity.Unverifiable)
            throw new InvalidOperationException("The direct PGlite sidecar identity cannot be verified; startup is blocked.");
        }

        RetireStaleOwnerLease(spec, owner);
        return;
      }

      throw new InvalidOperationException(
        "Existing PGlite owner lease has an unknown owner mode; startup is blocked.");
    }

    // With no lease, a leftover capability file must be explained before launch. No file means
    // nothing to do.
    var capabilityPath = Path.Combine(_homeDir, ".pglite-capability");
    if (!File.Exists(capabilityPath)) return;
    // A capability file that exists but reads back as null is treated as malformed.
    var unleasedCapability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir)
      ?? throw new InvalidOperationException(
        "PGlite capability is malformed and has no owner lease; startup is blocked.");
    // The leftover capability must name this root, this owner and a self-consistent loopback
    // endpoint, and must carry a pid and a start time, before its process can be judged.
    if (!CapabilityMatchesRootAndEndpoint(unleasedCapability, spec) ||
        unleasedCapability.Pid is not > 0 || unleasedCapability.StartedAt is null ||
        unleasedCapability.StartedAt.Value == default)
    {
      throw new InvalidOperationException(
        "PGlite capability does not prove the configured owner data root; startup is blocked.");
    }
    using var capabilityProcess = _processFactory.GetById(unleasedCapability.Pid!.Value);
    if (capabilityProcess is not null)
    {
      var identity = ClassifyRecordedProcessIdentity(
        capabilityProcess,
        unleasedCapability.StartedAt!.Value,
        Path.GetFileNameWithoutExtension(LanvedorPgliteSidecar.BundledNodeFileName));
      if (identity is RecordedProcessIdentity.Matches)
        throw new InvalidOperationException("A live PGlite process has no owner lease; startup is blocked.");
      if (identity is RecordedProcessIdentity.Unverifiable)
        throw new InvalidOperationException("The unleased PGlite process identity cannot be verified; startup is blocked.");
    }
    // Deleted only if the file still holds exactly what was read; a concurrent replacement blocks
    // startup.
    if (!DeleteCapabilityIfSame(unleasedCapability))
      throw new InvalidOperationException("The unleased PGlite capability changed during cleanup; startup is blocked.");
  }

  /// <summary>
  /// Runs synchronously and returns a completed task. It only ever removes the exporter's lease
  /// file, never a capability.
  /// </summary>
  private Task ReconcileRecoveryExporterAsync(
    LanvedorPgliteSidecarSpec spec,
    PgliteOwnerLeaseReceipt receipt,
    CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsValidRecoveryExporterReceipt(receipt, spec))
    {
      throw new InvalidOperationException(
        "Existing PGlite recovery-export lease is incomplete or does not match the configured data root; startup is blocked.");
    }

    // ProcessPid and ProcessStartedAt are guaranteed present by the receipt check above.
    using var process = _processFactory.GetById(receipt.ProcessPid!.Value);
    if (process is not null)
    {
      bool live;
      try
      {
        // Exporter is short-lived and must never be mistaken for a primary owner or
        // bound by the steward stop protocol. A still-live orphan prevents takeover.
        live = !TryHasExited(process) &&
          (process.StartTimeUtc - receipt.ProcessStartedAt!.Value.UtcDateTime).Duration() <= ProcessIdentityTolerance;
      }
      catch (Exception ex) when (ex is InvalidOperationException
                                 or System.ComponentModel.Win32Exception
                                 or UnauthorizedAccessException)
      {
        throw new InvalidOperationException(
          "The PGlite recovery-export process identity cannot be verified; startup is blocked.",
          ex);
      }

      if (live)
      {
        throw new InvalidOperationException(
          "A live PGlite recovery exporter still owns this data root; startup is blocked.");
      }
    }

    // Deletion needs the lease to still equal the inspected receipt exactly; any change blocks
    // startup.
    if (!PgliteOwnerLeaseFiles.DeleteIfExact(spec.OwnerLockPath, receipt))
    {
      throw new InvalidOperationException(
        "The PGlite recovery-export lease changed during stale-owner reconciliation; startup is blocked.");
    }

    return Task.CompletedTask;
  }

  /// <summary>
  /// Structural check. The nonce must be 32–128 ASCII letters, digits, '-' or '_' (a 64-char
  /// lowercase hex nonce passes), the pid positive, the start time set, and both operation and
  /// maintenance ids exactly 32 hex digits.
  /// </summary>
  private static bool IsValidRecoveryExporterReceipt(
    PgliteOwnerLeaseReceipt receipt,
    LanvedorPgliteSidecarSpec spec)
  {
    return string.Equals(receipt.Owner, RecoveryExporterOwner, StringComparison.Ordinal) &&
           string.Equals(receipt.Mode, RecoveryExporterMode, StringComparison.Ordinal) &&
           RootMatches(receipt.PgliteDir, spec.PgliteDir) &&
           receipt.LaunchNonce is { Length: >= 32 and <= 128 } launchNonce &&
           launchNonce.All(character =>
             char.IsAsciiLetterOrDigit(character) || character is '-' or '_') &&
           receipt.ProcessPid is > 0 &&
           receipt.ProcessStartedAt is not null &&
           receipt.ProcessStartedAt.Value != default &&
           receipt.OperationId is { Length: 32 } operationId &&
           operationId.All(Uri.IsHexDigit) &&
           receipt.MaintenanceLeaseId is { Length: 32 } maintenanceLeaseId &&
           maintenanceLeaseId.All(char.IsAsciiHexDigit);
  }

  /// <summary>
  /// Builds a host-mode receipt from this process's pid and start time and a 64-char lowercase hex
  /// nonce from 32 random bytes. The child pid and start time stay null until
  /// UpdateOwnerLeaseProcess fills them.
  /// </summary>
  private PgliteOwnerLeaseReceipt AcquireOwnerLease(LanvedorPgliteSidecarSpec spec)
  {
    Directory.CreateDirectory(_homeDir);
    using var current = Process.GetCurrentProcess();
    var receipt = new PgliteOwnerLeaseReceipt(
      SidecarOwner,
      "host",
      Path.GetFullPath(spec.PgliteDir),
      spec.ApiUrl,
      Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
      current.Id,
      new DateTimeOffset(current.StartTime.ToUniversalTime(), TimeSpan.Zero),
      null,
      null);
    // Mirrors the receipt into the ownership fields that capability matching and
    // CompleteConfirmedExitAsync read.
    _ownerLease = PgliteOwnerLeaseFiles.Create(spec.OwnerLockPath, receipt);
    _ownerLeaseNonce = receipt.LaunchNonce;
    _ownerLeasePath = spec.OwnerLockPath;
    _ownedSpec = spec;
    _launchNonce = receipt.LaunchNonce;
    _ownerHostPid = receipt.HostPid;
    _ownerHostStartedAt = receipt.HostStartedAt;
    return receipt;
  }

  /// <summary>
  /// Rewrites the held lease with the child's identity, but only if the handle still belongs to
  /// this launch's nonce.
  /// </summary>
  private void UpdateOwnerLeaseProcess(
    ICorePgliteProcessHandle process,
    PgliteOwnerLeaseReceipt hostReceipt)
  {
    if (_ownerLease is null || !string.Equals(_ownerLeaseNonce, hostReceipt.LaunchNonce, StringComparison.Ordinal))
      throw new InvalidOperationException("PGlite owner lease was lost before the child started.");
    PgliteOwnerLeaseFiles.Write(_ownerLease, hostReceipt with
    {
      ProcessPid = process.Id,
      ProcessStartedAt = new DateTimeOffset(process.StartTimeUtc, TimeSpan.Zero),
    });
  }

  /// <summary>
  /// True only for a pid that is still running and started within ±5 s of the recorded time. For
  /// this host's own pid, the current process start time is compared directly.
  /// </summary>
  private bool IsRecordedProcessAlive(int processId, DateTimeOffset startedAt)
  {
    if (processId == Environment.ProcessId)
    {
      using var current = Process.GetCurrentProcess();
      return (new DateTimeOffset(current.StartTime.ToUniversalTime()) - startedAt.ToUniversalTime()).Duration() <=
             ProcessIdentityTolerance;
    }

    var process = _processFactory.GetById(processId);
    if (process is null) return false;
    try
    {
      return !TryHasExited(process) && (process.StartTimeUtc - startedAt.UtcDateTime).Duration() <= ProcessIdentityTolerance;
    }
    finally
    {
      process.Dispose();
    }
  }

  /// <summary>
  /// Maps a recorded pid and start time to a verdict. With recorded start T, an actual start of T+3
  /// s checks the name, T+10 s is a reused pid (Gone), and T−10 s cannot be explained
  /// (Unverifiable).
  /// </summary>
  private static RecordedProcessIdentity ClassifyRecordedProcessIdentity(
    ICorePgliteProcessHandle process,
    DateTimeOffset recordedStartTime,
    string? expectedProcessName)
  {
    // HasExited failures read as false here, so an unreadable process falls through to the
    // start-time checks.
    if (TryHasExited(process))
      return RecordedProcessIdentity.Gone;

    DateTime actualStartTimeUtc;
    try
    {
      actualStartTimeUtc = process.StartTimeUtc;
    }
    catch (Exception ex) when (ex is InvalidOperationException
                               or System.ComponentModel.Win32Exception
                               or UnauthorizedAccessException
                               or NotSupportedException)
    {
      return RecordedProcessIdentity.Unverifiable;
    }

    // A default start time proves nothing about identity.
    if (actualStartTimeUtc == default)
      return RecordedProcessIdentity.Unverifiable;

    var difference = actualStartTimeUtc - recordedStartTime.UtcDateTime;
    if (difference > ProcessIdentityTolerance)
      return RecordedProcessIdentity.Gone;
    if (difference < -ProcessIdentityTolerance)
      return RecordedProcessIdentity.Unverifiable;
    // Within tolerance and with no expected name, the start time alone counts as a match.
    if (expectedProcessName is null)
      return RecordedProcessIdentity.Matches;

    try
    {
      // A name mismatch is Unverifiable rather than Gone, because the process started at the
      // recorded time.
      return string.Equals(
        process.ProcessName,
        expectedProcessName,
        StringComparison.OrdinalIgnoreCase)
        ? RecordedProcessIdentity.Matches
        : RecordedProcessIdentity.Unverifiable;
    }
    catch (Exception ex) when (ex is InvalidOperationException
                               or System.ComponentModel.Win32Exception
                               or UnauthorizedAccessException
                               or NotSupportedException)
    {
      return RecordedProcessIdentity.Unverifiable;
    }
  }

  /// <summary>
  /// Passes the capability cleanup as a callback to the exact-match lease delete. A false result,
  /// meaning the lease changed, blocks startup.
  /// </summary>
  private void RetireStaleOwnerLease(LanvedorPgliteSidecarSpec spec, PgliteOwnerLeaseReceipt receipt)
  {
    // The lease lock can be released by OS cleanup while the capability still names
    // the stopped process. Revoke that same authenticated local endpoint record,
    // but do not delete either file if they changed under a concurrent actor.
    if (!PgliteOwnerLeaseFiles.DeleteIfExact(
          spec.OwnerLockPath,
          receipt,
          () => DeleteCapabilityMatchingLease(spec, receipt)))
    {
      throw new InvalidOperationException(
        "The PGlite owner lease changed during stale-owner reconciliation; startup is blocked.");
    }
  }

  /// <summary>
  /// The result is always the final HasExited check. A timeout or wait error yields false unless
  /// exit is actually observed.
  /// </summary>
  private async Task<bool> WaitForExitAsync(ICorePgliteProcessHandle process, TimeSpan timeout)
  {
    if (TryHasExited(process)) return true;
    using var waitTimeout = new CancellationTokenSource(timeout);
    try
    {
      await process.WaitForExitAsync(waitTimeout.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (waitTimeout.IsCancellationRequested)
    {
      // Callers prove term, force, and child-death in order. A timeout is not a
      // receipt that the child stopped, so never mint a successful stop result.
    }
    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
    {
      _logger.LogDebug(ex, "Could not confirm PGlite process exit for pid {Pid}.", process.Id);
    }

    return TryHasExited(process);
  }

  /// <summary>
  /// Releases ownership of a child only after exit is confirmed, and throws if the child still
  /// runs. The process id is read before the handle is disposed.
  /// </summary>
  private async Task CompleteConfirmedExitAsync(ICorePgliteProcessHandle process)
  {
    if (!TryHasExited(process))
    {
      throw new InvalidOperationException(
        $"PGlite sidecar pid {process.Id} is still live; ownership cannot be released.");
    }

    var nonce = _launchNonce;
    var spec = _ownedSpec;
    var stoppedProcessId = process.Id;
    process.Dispose();
    // Clears the field only when it still points at this handle.
    if (ReferenceEquals(_process, process)) _process = null;

    if (spec is not null && !string.IsNullOrWhiteSpace(nonce))
    {
      var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);
      // The capability is removed only while it is still bound to this pid, nonce, root, endpoint
      // and host identity, so a newer child's capability survives.
      if (CapabilityMatchesSpec(
            capability,
            spec,
            stoppedProcessId,
            nonce,
            _ownerHostPid,
            _ownerHostStartedAt))
      {
        DeleteCapabilityIfSame(capability);
      }
      // Releases this host's open lease when the nonce matches, then deletes the lease file by
      // nonce. The second step covers an adopted orphan, whose lease belongs to the dead host and
      // has no open handle here.
      ReleaseOwnerLease(nonce);
      DeleteOwnerLeaseFile(spec.OwnerLockPath, nonce);
    }

    // Identity fields are reset only when no process is tracked any more.
    if (_process is null)
    {
      _ownedSpec = null;
      _launchNonce = null;
      _ownerHostPid = null;
      _ownerHostStartedAt = null;
      _adoptedProcessRequiresAuthenticatedStop = false;
    }
  }

  /// <summary>
  /// A different nonce means the held lease belongs to another launch, so it is left alone. The
  /// handle is disposed before its file is deleted.
  /// </summary>
  private void ReleaseOwnerLease(string nonce)
  {
    if (_ownerLease is null || !string.Equals(_ownerLeaseNonce, nonce, StringComparison.Ordinal))
      return;
    _ownerLease.Dispose();
    _ownerLease = null;
    _ownerLeaseNonce = null;
    if (_ownerLeasePath is not null)
      DeleteOwnerLeaseFile(_ownerLeasePath, nonce);
    _ownerLeasePath = null;
  }

  /// <summary>
  /// Deletion failures are only logged, because the child has already been confirmed stopped.
  /// </summary>
  private void DeleteOwnerLeaseFile(string path, string nonce)
  {
    try
    {
      PgliteOwnerLeaseFiles.DeleteIfOwned(path, nonce);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
    {
      _logger.LogWarning(ex, "Could not remove confirmed-stopped PGlite owner lease {OwnerLeasePath}.", path);
    }
  }

  /// <summary>
  /// Removes the capability only if it matches the lease. A matching capability that cannot be
  /// removed exactly blocks startup, and a non-matching one is left in place.
  /// </summary>
  private void DeleteCapabilityMatchingLease(LanvedorPgliteSidecarSpec spec, PgliteOwnerLeaseReceipt receipt)
  {
    var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir);
    if (CapabilityMatchesLease(capability, spec, receipt, receipt.ProcessPid.GetValueOrDefault()) &&
        !DeleteCapabilityIfSame(capability!))
    {
      throw new InvalidOperationException(
        "The matching PGlite capability changed during stale-owner cleanup; startup is blocked.");
    }
  }

  /// <summary>
  /// Returns false, with a log entry, when the file changed or could not be handled, so callers
  /// decide whether that blocks startup.
  /// </summary>
  private bool DeleteCapabilityIfSame(LanvedorCellCapabilities.PgliteCapability capability)
  {
    var path = Path.Combine(_homeDir, ".pglite-capability");
    try
    {
      var deleted = DeleteCapabilityFileIfExact(path, capability);
      if (!deleted)
      {
        _logger.LogDebug(
          "PGlite capability changed during cleanup; the current capability was preserved.");
      }
      return deleted;
    }
    catch (Exception ex) when (
      ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
    {
      _logger.LogWarning(ex, "Could not safely remove PGlite capability {CapabilityPath}.", path);
      return false;
    }
  }

  /// <summary>
  /// Deletes the capability only if the bytes on disk equal expected. It renames the file to a
  /// unique quarantine name, reads and compares that moved file, then deletes it or restores it.
  /// The two optional callbacks run just before and just after the rename.
  /// </summary>
  internal static bool DeleteCapabilityFileIfExact(
    string path,
    LanvedorCellCapabilities.PgliteCapability expected,
    Action? beforeMoveForTest = null,
    Action? afterMoveForTest = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    ArgumentNullException.ThrowIfNull(expected);
    // A missing file yields false; a link or directory at the path throws.
    if (!TryGetRegularFileAttributes(path))
      return false;

    beforeMoveForTest?.Invoke();
    var fullPath = Path.GetFullPath(path);
    var directory = Path.GetDirectoryName(fullPath)
      ?? throw new InvalidDataException("PGlite capability has no parent directory.");
    var quarantinePath = Path.Combine(
      directory,
      $"{Path.GetFileName(fullPath)}.quarantine-{Guid.NewGuid():N}");

    // A rename moves the directory entry exactly once. Inspect and delete the
    // moved copy so a path substitution after the capability read cannot lose.
    File.Move(fullPath, quarantinePath);

    LanvedorCellCapabilities.PgliteCapability? moved;
    try
    {
      afterMoveForTest?.Invoke();
      ValidateRegularFile(quarantinePath);
      using var stream = new FileStream(
        quarantinePath,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read);
      moved = JsonSerializer.Deserialize<LanvedorCellCapabilities.PgliteCapability>(
        stream,
        CapabilityFileJsonOptions);
    }
    catch
    {
      if (File.Exists(quarantinePath))
        RestoreCapabilityQuarantineIfPathIsFree(fullPath, quarantinePath);
      throw;
    }

    if (moved is null)
    {
      RestoreCapabilityQuarantineIfPathIsFree(fullPath, quarantinePath);
      throw new InvalidDataException("PGlite capability is empty.");
    }

    if (moved != expected)
    {
      // Another writer published a replacement while the original inode was being
      // inspected. Put that replacement back if the original path is still absent;
      // otherwise retain it for human recovery rather than overwriting the newly
      // published capability.
      RestoreCapabilityQuarantineIfPathIsFree(fullPath, quarantinePath);
      return false;
    }

    // If deletion fails and the quarantine file remains, the error names its path. A failure that
    // leaves no file rethrows the original exception.
    try
    {
      File.Delete(quarantinePath);
    }
    catch (IOException ex) when (File.Exists(quarantinePath))
    {
      throw new IOException(
        $"The exact PGlite capability could not be retired and remains at '{quarantinePath}'.",
        ex);
    }
    catch (UnauthorizedAccessException ex) when (File.Exists(quarantinePath))
    {
      throw new IOException(
        $"The exact PGlite capability could not be retired and remains at '{quarantinePath}'.",
        ex);
    }
    return true;
  }

  /// <summary>
  /// Missing file or directory returns false. A reparse point or directory throws, so links are
  /// never followed or deleted.
  /// </summary>
  private static bool TryGetRegularFileAttributes(string path)
  {
    FileAttributes attributes;
    try
    {
      attributes = File.GetAttributes(path);
    }
    catch (FileNotFoundException)
    {
      return false;
    }
    catch (DirectoryNotFoundException)
    {
      return false;
    }

    if ((attributes & FileAttributes.ReparsePoint) != 0 ||
        (attributes & FileAttributes.Directory) != 0)
      throw new InvalidDataException("PGlite capability metadata must be a regular file.");
    return true;
  }

  private static void ValidateRegularFile(string path)
  {
    if (!TryGetRegularFileAttributes(path))
      throw new FileNotFoundException(
        "PGlite capability quarantine disappeared before verification.",
        path);
  }

  /// <summary>
  /// Moves the quarantined file back without overwriting. An occupied original path throws an
  /// IOException naming the retained file; other move errors propagate as they are.
  /// </summary>
  private static void RestoreCapabilityQuarantineIfPathIsFree(
    string originalPath,
    string quarantinePath)
  {
    try
    {
      File.Move(quarantinePath, originalPath);
    }
    catch (IOException ex) when (File.Exists(originalPath))
    {
      // Never overwrite a capability published while cleanup raced. Preserve the
      // moved inode with a self-describing path for manual recovery.
      throw new IOException(
        $"PGlite capability changed during cleanup; the inspected file was retained as '{quarantinePath}'.",
        ex);
    }
  }

  /// <summary>
  /// An unreadable exit state is reported as not exited, so every caller treats uncertainty as a
  /// still-live process.
  /// </summary>
  private static bool TryHasExited(ICorePgliteProcessHandle process)
  {
    try
    {
      return process.HasExited;
    }
    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
    {
      return false;
    }
  }

  internal static bool CapabilityBelongsToProcess(
    LanvedorCellCapabilities.PgliteCapability? capability,
    int processId) => capability is not null &&
    string.Equals(capability.Owner, SidecarOwner, StringComparison.Ordinal) &&
    capability.Pid == processId;

  /// <summary>
  /// Full binding check: pid, owner, nonce, root, configured host and port, and the same host pid
  /// and host start time as this host.
  /// </summary>
  private static bool CapabilityMatchesSpec(
    LanvedorCellCapabilities.PgliteCapability? capability,
    LanvedorPgliteSidecarSpec spec,
    int processId,
    string launchNonce,
    int? hostPid,
    DateTimeOffset? hostStartedAt)
  {
    return CapabilityMatchesProcessAndRoot(capability, spec, processId, launchNonce) &&
           EndpointMatchesSpec(capability!, spec) &&
           capability!.HostPid == hostPid &&
           (capability.HostStartedAt is null && hostStartedAt is null ||
            capability.HostStartedAt == hostStartedAt);
  }

  /// <summary>
  /// Used for stop requests. It checks pid, nonce and root; callers add the host identity and
  /// endpoint checks themselves.
  /// </summary>
  private static bool CapabilityMatchesProcessAndRoot(
    LanvedorCellCapabilities.PgliteCapability? capability,
    LanvedorPgliteSidecarSpec spec,
    int processId,
    string launchNonce) => CapabilityBelongsToProcess(capability, processId) &&
    !string.IsNullOrWhiteSpace(launchNonce) &&
    string.Equals(capability!.LaunchNonce, launchNonce, StringComparison.Ordinal) &&
    RootMatches(capability.PgliteDir, spec.PgliteDir);

  /// <summary>
  /// Binds a capability to a lease receipt: the same nonce, root, API URL (ignoring case) and host
  /// identity, plus a self-consistent endpoint.
  /// </summary>
  private static bool CapabilityMatchesLease(
    LanvedorCellCapabilities.PgliteCapability? capability,
    LanvedorPgliteSidecarSpec spec,
    PgliteOwnerLeaseReceipt receipt,
    int processId) => CapabilityBelongsToProcess(capability, processId) &&
    string.Equals(capability!.LaunchNonce, receipt.LaunchNonce, StringComparison.Ordinal) &&
    RootMatches(capability.PgliteDir, spec.PgliteDir) &&
    string.Equals(capability.ApiUrl, receipt.ApiUrl, StringComparison.OrdinalIgnoreCase) &&
    capability.HostPid == receipt.HostPid &&
    capability.HostStartedAt == receipt.HostStartedAt &&
    CapabilityEndpointIsSelfConsistent(capability);

  /// <summary>
  /// Used only for unleased capabilities, where no nonce is available to compare.
  /// </summary>
  private static bool CapabilityMatchesRootAndEndpoint(
    LanvedorCellCapabilities.PgliteCapability? capability,
    LanvedorPgliteSidecarSpec spec) => capability is not null &&
    string.Equals(capability.Owner, SidecarOwner, StringComparison.Ordinal) &&
    RootMatches(capability.PgliteDir, spec.PgliteDir) &&
    CapabilityEndpointIsSelfConsistent(capability);

  /// <summary>
  /// Accepts only the sidecar or direct owner names, this data root, and an absolute loopback http
  /// API URL.
  /// </summary>
  private static bool OwnerLeaseMatchesRoot(PgliteOwnerLeaseReceipt receipt, LanvedorPgliteSidecarSpec spec)
    => (string.Equals(receipt.Owner, SidecarOwner, StringComparison.Ordinal) ||
        string.Equals(receipt.Owner, DirectLeaseOwner, StringComparison.Ordinal)) &&
       RootMatches(receipt.PgliteDir, spec.PgliteDir) &&
       Uri.TryCreate(receipt.ApiUrl, UriKind.Absolute, out var uri) &&
       uri.IsLoopback &&
       uri.Scheme == Uri.UriSchemeHttp;

  private static bool EndpointMatchesSpec(
    LanvedorCellCapabilities.PgliteCapability capability,
    LanvedorPgliteSidecarSpec spec) => CapabilityEndpointIsSelfConsistent(capability) &&
    Uri.TryCreate(spec.ApiUrl, UriKind.Absolute, out var expected) &&
    Uri.TryCreate(capability.ApiUrl, UriKind.Absolute, out var actual) &&
    capability.Host is not null &&
    spec.Environment.TryGetValue("LANVEDOR_PGLITE_API_HOST", out var configuredHost) &&
    string.Equals(capability.Host, configuredHost, StringComparison.OrdinalIgnoreCase) &&
    spec.Environment.TryGetValue("LANVEDOR_PGLITE_API_PORT", out var configuredPortText) &&
    int.TryParse(configuredPortText, out var configuredPort) &&
    capability.Port == configuredPort &&
    Uri.Compare(
      expected,
      actual,
      UriComponents.SchemeAndServer,
      UriFormat.Unescaped,
      StringComparison.OrdinalIgnoreCase) == 0;

  private static bool CapabilityEndpointIsSelfConsistent(LanvedorCellCapabilities.PgliteCapability capability) =>
    !string.IsNullOrWhiteSpace(capability.Host) &&
    capability.Port is > 0 &&
    Uri.TryCreate(capability.ApiUrl, UriKind.Absolute, out var uri) &&
    uri.Scheme == Uri.UriSchemeHttp &&
    uri.IsLoopback &&
    string.IsNullOrEmpty(uri.UserInfo) &&
    string.IsNullOrEmpty(uri.Query) &&
    string.IsNullOrEmpty(uri.Fragment) &&
    uri.AbsolutePath is "" or "/" &&
    uri.Port == capability.Port!.Value &&
    string.Equals(
      uri.Host.Trim('[', ']'),
      capability.Host.Trim('[', ']'),
      StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Compares two roots after normalization, using ordinal comparison that ignores case on Windows.
  /// Any path error yields false, which callers treat as not matching.
  /// </summary>
  private static bool RootMatches(string actual, string expected)
  {
    try
    {
      // A lease/capability may only ever prove ownership of a complete,
      // self-resolving absolute root. Relative roots name whichever directory the
      // current process happens to have, so they cannot authenticate the original
      // owner; oversized, Win32-symlinked, no-access, or otherwise unverifiable
      // roots must likewise remain closed.
      return Path.IsPathFullyQualified(actual) && Path.IsPathFullyQualified(expected) &&
             !HasReparsePointInPath(actual) && !HasReparsePointInPath(expected) &&
             string.Equals(
        NormalizeRoot(actual),
        NormalizeRoot(expected),
        PathComparison);
    }
    catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
    {
      return false;
    }
  }

  private static bool HasReparsePointInPath(string path) =>
    ServiceCatalog.ExtensionStatePathGuard.HasExistingReparseAncestor(path);

  /// <summary>
  /// Makes the path absolute and trims trailing separators without eating the root: "/data/pg/"
  /// becomes "/data/pg", while "/" stays "/".
  /// </summary>
  private static string NormalizeRoot(string path)
  {
    var normalized = Path.GetFullPath(path);
    var root = Path.GetPathRoot(normalized);
    while (normalized.Length > (root?.Length ?? 0) && Path.EndsInDirectorySeparator(normalized))
      normalized = normalized[..^1];
    return normalized;
  }

  private static StringComparison PathComparison =>
    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

  /// <summary>
  /// Logs each output line at the given level until end of stream or cancellation. Cancellation and
  /// a disposed reader end it quietly.
  /// </summary>
  private async Task DrainAsync(
    TextReader reader,
    LogLevel level,
    CancellationToken cancellationToken)
  {
    try
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (line is null) break;
        _logger.Log(level, "{Line}", line);
      }
    }
    catch (OperationCanceledException)
    {
    }
    catch (ObjectDisposedException)
    {
    }
  }

  /// <summary>
  /// Matches means the same process, Gone means the recorded one is dead or its pid was reused, and
  /// Unverifiable means the process cannot be proven either way, so callers block startup.
  /// </summary>
  private enum RecordedProcessIdentity
  {
    Matches,
    Gone,
    Unverifiable,
  }
}
