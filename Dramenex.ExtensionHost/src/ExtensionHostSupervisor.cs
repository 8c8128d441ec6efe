/*
 * Runs and supervises out-of-process extension host sidecars, one process slot per package id and
 * version, and hands out sessions bound to those slots. GetSessionAsync creates or finds a slot,
 * starts its process on first use behind the slot's StartGate, verifies the runner manifest and
 * handshake, and then attaches a session. Account and grant evictions are kept centrally and
 * replayed into every new slot. A process that cannot be confirmed ended moves its slot into
 * _unresolved, which blocks new slots until RecoverUnresolved ends it; Shutdown marks the
 * supervisor ended for good.
 */
using Dramenex.Extensions.Broker;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Dramenex.ExtensionHost;

public sealed class ExtensionHostSupervisor : IAsyncDisposable
{
    internal static readonly TimeSpan DefaultTerminationTimeout = TimeSpan.FromSeconds(10);
    internal ISidecarProcessTerminator Terminator { get; set; } = OsSidecarProcessTerminator.Instance;
    internal TimeSpan TerminationTimeout { get; set; } = DefaultTerminationTimeout;
    private readonly ExtensionHostOptions _options;
    /// <summary>
    /// Live slots keyed by package id plus version, so two versions of one package get separate
    /// processes and both count toward MaxProcessesPerPackage.
    /// </summary>
    private readonly Dictionary<PackageKey, ProcessSlot> _slots = new();
    /// <summary>
    /// Slots whose process could not be confirmed gone; while this is non-empty GetOrCreateSlot
    /// throws, so no new sessions or processes start.
    /// </summary>
    private readonly List<ProcessSlot> _unresolved = [];
    private readonly List<string> _diagnostics = [];
    private readonly HashSet<string> _evictedAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Tuple set equality means AdmitPackageGrant only removes an entry when account, package and
    /// digest, null included, all match the evicted entry.
    /// </summary>
    private readonly HashSet<(string Account, string Package, string? Digest)> _evictedGrants = new();
    /// <summary>
    /// _gate guards slot and eviction state; _shutdownGate only serializes Shutdown against
    /// RecoverUnresolved, which both run termination outside _gate.
    /// </summary>
    private readonly object _gate = new(), _shutdownGate = new();
    private bool _ended;
    public ExtensionHostSupervisor(ExtensionHostOptions options) => _options = options;
    internal Func<Task>? BeforeStartGate { get; set; }
    internal Func<Task>? AfterProcessStarted { get; set; }
    /// <summary>
    /// OfType drops slots whose Identity is null, so a slot never identified is blocked on but not
    /// listed here.
    /// </summary>
    public IReadOnlyList<SidecarProcessIdentity> UnresolvedProcesses { get { lock (_gate) { return [.. _unresolved.Select(slot => slot.Identity).OfType<SidecarProcessIdentity>()]; } } }
    internal string? UnresolvedDetail { get { lock (_gate) { return _unresolved.Count == 0 ? null : string.Join("; ", _unresolved.Select(slot => $"{slot.Identity}: {slot.EndFailure}")); } } }
    public bool IsEnded { get { lock (_gate) { return _ended; } } }
    internal void AdoptProcess(Process process) { ProcessSlot slot; lock (_gate) { slot = GetOrCreateSlot(); } slot.Process = process; slot.Identity = SidecarProcesses.TryIdentify(process); }
    internal IReadOnlyList<SidecarProcessIdentity> KnownProcesses() { lock (_gate) { return [.. _slots.Values.Concat(_unresolved).Select(slot => slot.Identity).OfType<SidecarProcessIdentity>()]; } }
    public Task<ExtensionHostSession> GetSessionAsync(string account, string session, CancellationToken ct) => GetSessionAsync(account, session, _options.PackageId, _options.PackageVersion, ct);
    public int ProcessCount { get { lock (_gate) { return _slots.Count; } } }
    public int AttachedSessionCount { get { lock (_gate) { return _slots.Values.Sum(slot => slot.AttachedSessions); } } }
    public int RegisteredInvocationCount { get { lock (_gate) { return _slots.Values.Sum(slot => slot.RegisteredInvocations); } } }
    public string? ActiveEndpoint { get; private set; }
    public string? ActiveToken { get; private set; }
    public Process? ActiveProcess { get; private set; }
    public IExtensionCapabilityBroker? Broker => _options.Broker;
    public CapabilityBundle? DefaultBundle => _options.DefaultBundle;
    public SandboxBudgets? DefaultBudgets => _options.DefaultInvokeContext?.Budgets;
    public IReadOnlyList<string> Diagnostics => _diagnostics;
    public IReadOnlyList<string> DispatcherAudits { get { lock (_gate) { return _slots.Values.SelectMany(slot => slot.Audits).ToArray(); } } }
    public int ConnectionGeneration { get { lock (_gate) { return _slots.Values.FirstOrDefault()?.Generation ?? 0; } } }

    /// <summary>
    /// The first two parameters pick the account and session; packageId and packageVersion pick the
    /// slot. Null bundle or identity arguments fall back to the option defaults.
    /// </summary>
    public async Task<ExtensionHostSession> GetSessionAsync(string account, string session, string packageId, string packageVersion, CancellationToken ct, CapabilityBundle? eventHostedGrantBundle = null, InvokeContextMessage? invocationIdentity = null, int? inboxBound = null)
    {
        var slot = GetOrCreateSlot(packageId, packageVersion);
        await EnsureStartedAsync(slot, ct).ConfigureAwait(false);
        // Digest precedence for grant checks: the configured package digest, then the caller's
        // invocation identity, then the default invoke context.
        var grantDigest = _options.PackageDigest ?? invocationIdentity?.PackageDigest ?? _options.DefaultInvokeContext?.PackageDigest;
        slot.LastUsedUtc = DateTimeOffset.UtcNow;
        // Checked after the process is started, so an evicted account can still cause a first
        // launch but never gets a session.
        if (slot.IsEvicted(account)) throw InvokeContextIdentity.Evicted(account);
        if (slot.IsGrantEvicted(account, packageId, grantDigest)) throw InvokeContextIdentity.GrantRevoked(account, packageId, grantDigest);
        var value = new ExtensionHostSession(slot, account, session, _options.Broker, eventHostedGrantBundle ?? _options.DefaultBundle, invocationIdentity ?? _options.DefaultInvokeContext, _options.AllowRawProtocolReads, inboxBound, _options.ProcessStartAuthorization);
        slot.Attach(value);
        return value;
    }
    public void EvictAccount(string accountId) { ArgumentException.ThrowIfNullOrWhiteSpace(accountId); lock (_gate) { _evictedAccounts.Add(accountId); foreach (var slot in _slots.Values) slot.EvictAccount(accountId); } }
    public void AdmitAccount(string accountId) { ArgumentException.ThrowIfNullOrWhiteSpace(accountId); lock (_gate) { _evictedAccounts.Remove(accountId); foreach (var slot in _slots.Values) slot.AdmitAccount(accountId); } }
    /// <summary>
    /// Only slots of the named package receive the eviction; the central set also holds it so slots
    /// created later start evicted.
    /// </summary>
    public void EvictPackageGrant(string accountId, string packageId, string? digest = null) { ArgumentException.ThrowIfNullOrWhiteSpace(accountId); ArgumentException.ThrowIfNullOrWhiteSpace(packageId); lock (_gate) { _evictedGrants.Add((accountId, packageId, digest)); foreach (var slot in _slots.Values) if (string.Equals(slot.Package.Id, packageId, StringComparison.Ordinal)) slot.EvictPackageGrant(accountId, packageId, digest); } }
    /// <summary>
    /// Unlike eviction, admission is forwarded to every live slot regardless of package.
    /// </summary>
    public void AdmitPackageGrant(string accountId, string packageId, string? digest = null) { ArgumentException.ThrowIfNullOrWhiteSpace(accountId); ArgumentException.ThrowIfNullOrWhiteSpace(packageId); lock (_gate) { _evictedGrants.Remove((accountId, packageId, digest)); foreach (var slot in _slots.Values) slot.AdmitPackageGrant(accountId, packageId, digest); } }
    public Task InjectInboundAsync(HostMessage message, CancellationToken ct) { ProcessSlot slot; lock (_gate) slot = GetOrCreateSlot(); return slot.InjectInboundAsync(message, ct); }
    internal void BumpGenerationKeepInvocations() { lock (_gate) GetOrCreateSlot().BumpGeneration(); }
    internal void MarkTerminalKeepRegistered(string id) { lock (_gate) GetOrCreateSlot().MarkTerminalKeepRegistered(id, "test-terminal"); }
    internal void SetBeforeOutboundWrite(Func<ConnectionInvocation, Task> hook) { lock (_gate) foreach (var slot in _slots.Values) slot.BeforeOutboundWrite = hook; }

    public void EnforceIdleShutdown()
    {
        ProcessSlot[] candidates;
        lock (_gate)
        {
            // Example: with IdleTimeout of 5 minutes, a slot last used 6 minutes ago is picked,
            // one used 4 minutes ago is kept.
            candidates = _slots.Values.Where(slot => DateTimeOffset.UtcNow - slot.LastUsedUtc >= _options.IdleTimeout).ToArray();
            // Slots leave _slots under the lock but are terminated after it is released, so a slow
            // termination never holds _gate.
            foreach (var slot in candidates) _slots.Remove(slot.Package);
        }
        var unresolved = new List<SidecarUnresolvedProcess>();
        // Every candidate is tried before throwing; failures are parked in _unresolved and
        // reported together in one exception.
        foreach (var slot in candidates) if (!slot.TryEnd(Terminator, TerminationTimeout)) { Keep(slot); unresolved.Add(Unresolved(slot)); }
        if (unresolved.Count > 0) throw Poisoned(unresolved);
    }

    public async Task CrashAndRestartAsync(CancellationToken ct)
    {
        ProcessSlot slot;
        lock (_gate) slot = GetOrCreateSlot();
        slot.ThrowIfEnding();
        // Linking to EndingToken lets a slot that starts ending cancel a restart still waiting on
        // the gate.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, slot.EndingToken);
        await slot.StartGate.WaitAsync(linked.Token).ConfigureAwait(false);
        // Holding StartGate for end, backoff and start keeps EnsureStartedAsync from launching a
        // second process in between.
        try { slot.ThrowIfEnding(); EndForRestart(slot); await Task.Delay(_options.RestartBackoff, linked.Token).ConfigureAwait(false); await StartSlotAsync(slot, linked.Token).ConfigureAwait(false); }
        finally { slot.StartGate.Release(); }
    }

    private void EndForRestart(ProcessSlot slot)
    {
        // On success the slot stays registered for reuse; on failure it is removed from _slots and
        // parked, so the supervisor refuses new work until recovery.
        if (slot.TryEndProcess(Terminator, TerminationTimeout))
            return;
        lock (_gate) _slots.Remove(slot.Package);
        Keep(slot);
        throw Poisoned([Unresolved(slot)]);
    }
    private void Keep(ProcessSlot slot) { lock (_gate) if (!_unresolved.Contains(slot)) _unresolved.Add(slot); }
    /// <summary>
    /// A slot with no identity is reported with the default identity value.
    /// </summary>
    private static SidecarUnresolvedProcess Unresolved(ProcessSlot slot) => new(slot.Identity.GetValueOrDefault(), slot.EndFailure ?? "process not confirmed gone");
    /// <summary>
    /// The exception is keyed by package digest when configured, otherwise by package id.
    /// </summary>
    private SidecarRetirementFailedException Poisoned(IReadOnlyList<SidecarUnresolvedProcess> unresolved) => new(_options.PackageDigest ?? _options.PackageId, [.. unresolved.Select(process => process.Identity)], string.Join("; ", unresolved.Select(process => $"{process.Identity}: {process.Detail}")));

    internal SidecarEndReport Shutdown()
    {
        lock (_shutdownGate)
        {
            ProcessSlot[] slots;
            // Setting _ended under _gate makes later GetOrCreateSlot calls and the launch check in
            // StartSlotAsync fail, so nothing new starts after this snapshot.
            lock (_gate) { _ended = true; slots = [.. _slots.Values, .. _unresolved]; _slots.Clear(); _unresolved.Clear(); }
            // EndAll puts any slot that fails to end back into _unresolved through Keep, so
            // RecoverUnresolved can retry it later.
            return EndAll(slots);
        }
    }
    internal SidecarEndReport RecoverUnresolved()
    {
        lock (_shutdownGate)
        {
            ProcessSlot[] slots;
            lock (_gate) { slots = _unresolved.ToArray(); _unresolved.Clear(); }
            return EndAll(slots);
        }
    }
    private SidecarEndReport EndAll(IReadOnlyList<ProcessSlot> slots)
    {
        var ended = new List<SidecarProcessIdentity>();
        var unresolved = new List<SidecarUnresolvedProcess>();
        foreach (var slot in slots)
        {
            var identity = slot.Identity;
            // Only identified processes appear in the ended list; a slot with no identity that
            // ends cleanly is counted nowhere.
            if (slot.TryEnd(Terminator, TerminationTimeout)) { if (identity is not null) ended.Add(identity.Value); }
            else { Keep(slot); unresolved.Add(Unresolved(slot)); }
        }
        return new SidecarEndReport(ended, unresolved);
    }

    private async Task EnsureStartedAsync(ProcessSlot slot, CancellationToken ct)
    {
        // Fast path with no gate; IsReady is checked again after the gate is acquired because
        // another caller may have finished the start meanwhile.
        if (slot.IsReady)
            return;
        var gate = BeforeStartGate;
        if (gate is not null)
            await gate().ConfigureAwait(false);
        slot.ThrowIfEnding();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, slot.EndingToken);
        try
        {
            await slot.StartGate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && slot.IsEnding)
        {
            slot.ThrowIfEnding();
            throw;
        }
        try
        {
            slot.ThrowIfEnding();
            if (!slot.IsReady)
                await StartSlotAsync(slot, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && slot.IsEnding) { slot.ThrowIfEnding(); throw; }
        catch
        {
            // A failed first start leaves no half-open connection or process behind; if the
            // process cannot be ended, the slot is removed and parked and the poisoned exception
            // replaces the original error.
            if (!slot.IsReady) { slot.DisposeConnection(); if (!slot.TryEndProcess(Terminator, TerminationTimeout)) { lock (_gate) _slots.Remove(slot.Package); Keep(slot); throw Poisoned([Unresolved(slot)]); } }
            throw;
        }
        finally
        {
            // Released on every path, including after the poisoned exception.
            slot.StartGate.Release();
        }
    }

    private ProcessSlot GetOrCreateSlot() => GetOrCreateSlot(_options.PackageId, _options.PackageVersion);

    private ProcessSlot GetOrCreateSlot(string packageId, string packageVersion)
    {
        lock (_gate)
        {
            // Throws once Shutdown has run; GetSessionAsync, InjectInboundAsync and the test hooks
            // all pass through here.
            ObjectDisposedException.ThrowIf(_ended, this);
            if (_unresolved.Count > 0) throw Poisoned(_unresolved.Select(Unresolved).ToArray());
            var key = new PackageKey(packageId, packageVersion);
            if (_slots.TryGetValue(key, out var existing)) return existing;
            // Example: MaxGlobalProcesses 4 and MaxProcessesPerPackage 2 with two versions of
            // package P live makes a third P version fail even while only two slots exist in
            // total.
            if (_slots.Count >= _options.MaxGlobalProcesses || _slots.Keys.Count(k => k.Id == packageId) >= _options.MaxProcessesPerPackage) throw new InvalidOperationException("extension-host process limit reached");
            ProcessSlot slot = new(key) { Broker = _options.Broker, NativeServiceDispatcher = _options.NativeServiceDispatcher, Audit = _options.DispatcherAudit ?? (_options.Broker as ExtensionCapabilityBroker)?.Audit, InboxBound = _options.InvocationInboxBound, MaxFrame = _options.MaxFrame };
            // Replays evictions made before this slot existed, so a new slot never admits an
            // evicted account or grant.
            foreach (var account in _evictedAccounts) slot.EvictAccount(account);
            foreach (var grant in _evictedGrants) if (string.Equals(grant.Package, packageId, StringComparison.Ordinal)) slot.EvictPackageGrant(grant.Account, grant.Package, grant.Digest);
            _slots[key] = slot;
            return slot;
        }
    }

    private async Task StartSlotAsync(ProcessSlot slot, CancellationToken ct)
    {
        // Manifest and component digest are checked before anything is ended or launched, so a bad
        // configuration leaves the current process running.
        var manifest = RequireVerifiedManifest();
        if (!IsCanonicalComponentDigest(_options.ComponentDigest)) throw new InvalidOperationException("launch-component-digest-required");
        // Ends whatever process the slot still holds before launching its replacement.
        EndForRestart(slot);
        slot.DisposeConnection();
        // 32 random bytes give a 64-character lowercase hex token passed on the command line and
        // sent back in the handshake.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        slot.Endpoint = SidecarTransportEndpoint.Create("");
        var endpoint = slot.Endpoint.Name;

        var info = new ProcessStartInfo
        {
            FileName = _options.HostExecutable,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        info.ArgumentList.Add("--name"); info.ArgumentList.Add(endpoint);
        info.ArgumentList.Add("--token"); info.ArgumentList.Add(token);
        info.ArgumentList.Add("--component"); info.ArgumentList.Add(_options.ComponentPath);
        info.ArgumentList.Add("--component-digest"); info.ArgumentList.Add(_options.ComponentDigest);
        info.ArgumentList.Add("--parent-pid"); info.ArgumentList.Add(Environment.ProcessId.ToString());
        info.ArgumentList.Add("--max-frame"); info.ArgumentList.Add(_options.MaxFrame.ToString());
        if (!string.IsNullOrWhiteSpace(_options.CacheDirectory)) { info.ArgumentList.Add("--cache-dir"); info.ArgumentList.Add(_options.CacheDirectory); }
        var processAuthorization = _options.ProcessStartAuthorization;
        // Runs before the launch lock; an exception or cancellation here prevents the process from
        // starting.
        if (processAuthorization is not null) await processAuthorization(ct).ConfigureAwait(false);
        Process process;
        // Checking ended, cancellation and slot ending in the same lock as Process.Start keeps a
        // process from starting after Shutdown has marked the supervisor ended.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ended, this);
            ct.ThrowIfCancellationRequested();
            slot.ThrowIfEnding();
            process = Process.Start(info) ?? throw new InvalidOperationException("failed to start dramenex-extension-host");
        }
        slot.Process = process;
        slot.Identity = SidecarProcesses.TryIdentify(process);
        // Both output streams go into the shared diagnostics list, which is quoted when the
        // sidecar exits during connect.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (_diagnostics) _diagnostics.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (_diagnostics) _diagnostics.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        slot.Token = token;
        slot.LastUsedUtc = DateTimeOffset.UtcNow;
        if (AfterProcessStarted is not null) await AfterProcessStarted().ConfigureAwait(false);

        var start = DateTime.UtcNow;
        Stream? stream = null;
        Exception? lastError = null;
        // Each failed round costs up to 200 ms of connect timeout plus a 50 ms delay; the loop
        // stops at ConnectTimeout, when the process exits, or when the caller cancels.
        while (DateTime.UtcNow - start < _options.ConnectTimeout)
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                string diagnosticText;
                lock (_diagnostics) diagnosticText = string.Join('\n', _diagnostics);
                throw new InvalidOperationException($"sidecar exited {process.ExitCode}: {diagnosticText}");
            }
            try { stream = HostPipe.Connect(endpoint, TimeSpan.FromMilliseconds(200)); break; }
            catch (Exception ex) { lastError = ex; await Task.Delay(50, ct).ConfigureAwait(false); }
        }
        if (stream is null) throw new InvalidOperationException($"sidecar connect failed: {lastError?.Message}");
        // These reflect the most recently started slot of any package.
        ActiveEndpoint = endpoint;
        ActiveToken = token;
        ActiveProcess = process;
        slot.Stream = stream;

        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The handshake has its own ConnectTimeout budget, counted fresh after the connect loop.
        handshakeCts.CancelAfter(_options.ConnectTimeout);
        await HostProtocol.WriteAsync(stream, HostMessage.Handshake(token), _options.MaxFrame, handshakeCts.Token).ConfigureAwait(false);
        var response = await HostProtocol.ReadAsync(stream, _options.MaxFrame, handshakeCts.Token).ConfigureAwait(false);
        // The runner's reply must match the verified manifest before the receive loop starts; a
        // mismatch throws and EnsureStartedAsync tears the process down.
        RunnerArtifactResolver.VerifyHandshake(response, manifest);
        lock (_diagnostics) _diagnostics.Add($"handshake runner={response.RunnerVersion} wasmtime={response.Wasmtime}");
        // Dispatch settings are set again from the options, so a restarted slot picks up the
        // current ones.
        slot.Broker = _options.Broker;
        slot.NativeServiceDispatcher = _options.NativeServiceDispatcher;
        slot.Audit = _options.DispatcherAudit ?? (_options.Broker as ExtensionCapabilityBroker)?.Audit;
        slot.InboxBound = _options.InvocationInboxBound;
        slot.MaxFrame = _options.MaxFrame;
        slot.StartReceiveLoop();
    }

    private RunnerManifest RequireVerifiedManifest()
    {
        // An explicit ManifestPath wins; otherwise the manifest is looked up from the host
        // executable.
        var manifest = _options.ManifestPath ?? RunnerArtifactResolver.FindManifestPath(_options.HostExecutable) ?? throw new FileNotFoundException("runner-manifest-missing", _options.HostExecutable);
        var verified = RunnerArtifactResolver.Resolve(Path.GetDirectoryName(manifest) ?? throw new FileNotFoundException("runner-manifest-missing", manifest), manifest);
        // The verified executable path and the configured one are compared as full paths, ignoring
        // case.
        if (!string.Equals(Path.GetFullPath(verified.ExecutablePath), Path.GetFullPath(_options.HostExecutable), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("runner-path-mismatch");
        (_options.RunnerTrust ?? RunnerTrustAnchor.Ambient()).Verify(verified);
        return verified.Manifest;
    }

    /// <summary>
    /// Accepts only "sha256:" followed by 64 lowercase hex characters, 7 plus 64 giving 71; an
    /// uppercase hex digit or a missing prefix is rejected.
    /// </summary>
    private static bool IsCanonicalComponentDigest(string? digest) => digest?.Length == 71 && digest.StartsWith("sha256:", StringComparison.Ordinal) && digest[7..].ToCharArray().All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');

    public void CancelMatchingInvocations(string accountId, string packageId, string digest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId); ArgumentException.ThrowIfNullOrWhiteSpace(packageId); ArgumentException.ThrowIfNullOrWhiteSpace(digest);
        // Parked slots are included, so their pending invocations are cancelled too.
        lock (_gate) foreach (var slot in _slots.Values.Concat(_unresolved)) slot.CancelMatching(accountId, packageId, digest);
    }

    public ValueTask DisposeAsync()
    {
        var report = Shutdown();
        // Shutdown has already parked the slots that failed to end, so after this throws
        // RecoverUnresolved can still retry them.
        if (!report.Clean) throw Poisoned(report.Unresolved);
        return ValueTask.CompletedTask;
    }
}
