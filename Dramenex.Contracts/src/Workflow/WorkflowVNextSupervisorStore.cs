/*
 * Keeps one in-memory record per registered service activation, covering its desired and observed
 * lifecycle state, health, checkpoint, cursor, lease and process binding, and moves it through
 * supervisor commands. Leases and fencing tokens live in a separate concurrency store. The record
 * mirrors the lease id, token, generation and owner, and most commands that touch a running
 * activation check the caller's owner and token against both the record and that store. A typical
 * path is Register, then Start to claim a lease, then Connect to bind a process, then Emit, Health
 * and Checkpoint while the session is live. Backoff and RecordCrash release the process and set
 * the retry time that Reconnect and Tick wait for. Every command runs under one lock and returns
 * an action, an optional rejection reason and a snapshot of the record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

// Supervision state machine for Workflow Services. This module owns desired
// versus observed lifecycle state, singleton occupancy, fenced stream leases,
// idempotent event handoff and crash isolation.

public sealed class WorkflowVNextSupervisorStore
{
    /// <summary>
    /// One monitor guards every dictionary, list and the id counter. Monitor locks are reentrant,
    /// so Reconnect, Resume and Tick can call Start or Connect while already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The lease and fencing authority. Activation records only cache the lease id, token,
    /// generation and owner it hands out, and every liveness question is asked of this store.
    /// </summary>
    private readonly WorkflowVNextConcurrencyStore _leases = WorkflowVNextConcurrency.CreateStore();
    /// <summary>
    /// Activation records keyed by activation id. Records are never removed; Revoke only marks
    /// them.
    /// </summary>
    private readonly Dictionary<string, Activation> _activations = new(StringComparer.Ordinal);
    /// <summary>
    /// Instance id to activation id. This is what lets Register return the existing record for an
    /// instance that is already registered.
    /// </summary>
    private readonly Dictionary<string, string> _byInstance = new(StringComparer.Ordinal);
    /// <summary>
    /// Delivery key mapped to the fencing token, handler run id and event id of the first Emit with
    /// that key. Later emits with the same key replay those ids.
    /// </summary>
    private readonly Dictionary<string, (string Token, string HandlerRunId, string EventId)> _deliveries = new(StringComparer.Ordinal);
    private readonly List<SupervisorSourceEvent> _events = new();
    private readonly List<SupervisorHandlerRun> _handlers = new();
    /// <summary>
    /// A single counter is shared by all generated ids. An Emit takes two numbers, so with _seq at
    /// 3 it creates event wsevt_4 and run wrun_5.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Exposes the same store the supervisor fences against. Callers reading or acting on leases
    /// through it do so outside _gate.
    /// </summary>
    public WorkflowVNextConcurrencyStore Leases => _leases;

    /// <summary>
    /// Copies the list under the lock, so callers can enumerate it while other commands keep
    /// appending.
    /// </summary>
    public IReadOnlyList<SupervisorSourceEvent> Events { get { lock (_gate) return _events.ToArray(); } }
    public IReadOnlyList<SupervisorHandlerRun> Handlers { get { lock (_gate) return _handlers.ToArray(); } }

    /// <summary>
    /// Creates an activation record or returns the one already registered for the instance id.
    /// Blank instance ids and invalid concurrency policies are rejected before anything is stored.
    /// </summary>
    public SupervisorCommandResult Register(SupervisorRegistration registration, long now)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(registration.InstanceId)) return Fail("rejected", "missing_instanceId");
            // A repeat registration returns the existing record with reused set and ignores every
            // field of the new request, including its activation id, policy and checkpoint.
            if (_byInstance.TryGetValue(registration.InstanceId, out var existingId) && _activations.TryGetValue(existingId, out var existing))
                return Ok("registered", existing, now, true);

            var diagnostics = new List<WorkflowDiagnostic>();
            // Policy validation only runs for new registrations. Only the first diagnostic's code
            // is reported as the rejection reason.
            WorkflowVNextConcurrency.ValidatePolicy(registration.Concurrency, "/concurrency", diagnostics);
            if (diagnostics.Count > 0) return Fail("rejected", diagnostics[0].Code);
            // When no activation id is supplied, one is generated from the shared counter, for
            // example wsact_1 on a fresh store.
            var id = string.IsNullOrWhiteSpace(registration.ActivationId) ? "wsact_" + ++_seq : registration.ActivationId!;
            // The normalized policy is used only to pick the singleton key. The stored Policy is a
            // clone of the raw registration element, and Start passes that clone to lease
            // admission.
            var policy = WorkflowVNextConcurrency.NormalizePolicy(registration.Concurrency);
            // The registration checkpoint goes through the same persist step as later Checkpoint
            // calls. Its non-null cursor property, if any, seeds Cursor.
            var checkpoint = Persist(registration.Checkpoint);
            // Non-positive limits fall back to defaults: one session, 32 processes per host, five
            // crashes in 60,000 ms, a 30,000 ms backoff, a 30,000 ms lease TTL and a 300,000 ms
            // maximum backoff. Both states start as configured with unknown health and no lease or
            // process.
            var activation = new Activation
            {
                Id = id,
                InstanceId = registration.InstanceId,
                AccountId = registration.AccountId,
                ProjectId = registration.ProjectId,
                WorkspaceId = registration.WorkspaceId,
                VersionId = registration.VersionId,
                Policy = registration.Concurrency.Clone(),
                SingletonKey = policy.SingletonKey,
                MaxSessions = registration.MaxSessions > 0 ? registration.MaxSessions : 1,
                MaxProcessesPerHost = registration.MaxProcessesPerHost > 0 ? registration.MaxProcessesPerHost : 32,
                CrashLoopThreshold = registration.CrashLoopThreshold > 0 ? registration.CrashLoopThreshold : 5,
                CrashLoopWindowMs = registration.CrashLoopWindowMs > 0 ? registration.CrashLoopWindowMs : 60_000,
                BackoffMs = registration.BackoffMs > 0 ? registration.BackoffMs : 30_000,
                MaxBackoffMs = registration.MaxBackoffMs > 0 ? registration.MaxBackoffMs : 300_000,
                LeaseTtlMs = registration.LeaseTtlMs > 0 ? registration.LeaseTtlMs : 30_000,
                Adapter = registration.Adapter ?? "generic",
                Observation = registration.Observation ?? "stream",
                IdentityFields = (registration.IdentityFields ?? Array.Empty<string>()).ToList(),
                AdapterDigest = registration.AdapterDigest,
                Checkpoint = checkpoint,
                Cursor = CursorOf(checkpoint),
                DesiredState = "configured",
                ObservedState = "configured",
                Health = "unknown",
                UpdatedAt = now,
            };
            // Both maps are written together, so a later Register for the same instance resolves
            // to this record.
            _activations[id] = activation;
            _byInstance[activation.InstanceId] = id;
            return Ok("registered", activation, now);
        }
    }

    /// <summary>
    /// Claims a lease for the activation. Revoked and quarantined records are refused first. Next
    /// comes the same-owner reuse path, then singleton overlap, then the lifecycle rules and
    /// finally lease admission. The record changes only after admission succeeds, so any rejection
    /// leaves it as it was.
    /// </summary>
    public SupervisorCommandResult Start(string activationId, string owner, long now, string? accountId = null, IWorkflowVNextInputAuthority? authority = null)
    {
        lock (_gate)
        {
            if (!_activations.TryGetValue(activationId, out var activation)) return Fail("rejected", "activation_not_found");
            if (activation.Revoked) return Fail("rejected", "uninstalled", activation, now);
            if (activation.Quarantined) return Fail("rejected", "quarantined", activation, now);
            // If the same owner still holds a live fence, Start is idempotent: the lease is
            // extended and reported as reused. A different owner falls through, and overlap,
            // lifecycle and admission decide instead.
            if (HasLiveFence(activation, now) && string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal))
            {
                Heartbeat(activation, now);
                return Ok("started", activation, now, reused: true, lease: CurrentLease(activation));
            }
            // Another activation with the same non-blank singleton key that still occupies its
            // slot blocks this one. A blank key never conflicts.
            if (OtherOccupant(activation) is not null) return Fail("rejected", "overlap_rejected", activation, now);
            var decision = WorkflowVNextLifecycle.Evaluate(new WorkflowVNextLifecycleCommand("start-instance", "service"), activation.DesiredState, activation.ObservedState);
            if (!decision.Ok) return Fail("rejected", decision.Error?.Code ?? "invalid_lifecycle_transition", activation, now);
            // The lease is keyed by instance id. When no account id is passed, the registration's
            // account is used.
            var admitted = _leases.Admit(activation.InstanceId, owner, activation.Policy, now, authority: authority, slotKind: "activation", ttlMs: activation.LeaseTtlMs, accountId: accountId ?? activation.AccountId);
            // A refused admission reports the store's own action, not "rejected", with its reason
            // or overlap_rejected.
            if (!admitted.Admitted) return Fail(admitted.Action, admitted.Reason ?? "overlap_rejected", activation, now);
            activation.DesiredState = decision.ToDesired;
            activation.ObservedState = decision.ToObserved;
            activation.Health = "unknown";
            activation.ResourceOwner = owner;
            // These mirrored fields are what DemandFence later compares caller tokens and owners
            // against.
            activation.LeaseId = admitted.Lease!.Id;
            activation.FencingToken = admitted.Lease.FencingToken;
            activation.Generation = admitted.Lease.Generation;
            activation.DegradationReason = null;
            activation.UpdatedAt = now;
            return Ok("started", activation, now, lease: admitted.Lease);
        }
    }

    /// <summary>
    /// Binds a process session to an activation whose lease the caller holds. The paused check
    /// comes before the fence check, so a paused activation is refused even for the right owner and
    /// token.
    /// </summary>
    public SupervisorCommandResult Connect(string activationId, string owner, string fencingToken, long now)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.DesiredState == "paused") return Fail("rejected", "paused", activation, now);
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            // The host limit counts live sessions of this owner across all activations. It is only
            // enforced when this activation has no session yet, so its own session never counts
            // against a re-connect. With the default 32, an owner already running 32 sessions
            // elsewhere is refused.
            if (LiveProcessCount(owner) >= activation.MaxProcessesPerHost && activation.SessionCount == 0)
                return Fail("rejected", "process_limit", activation, now);
            // A bound session at the limit is treated as the same session reconnecting: the lease
            // is refreshed and the record marked running, with reused set. With MaxSessions of 1,
            // every repeat Connect lands here.
            if (activation.SessionCount >= activation.MaxSessions && activation.SessionId is not null)
            {
                Heartbeat(activation, now);
                activation.ObservedState = "running";
                activation.Health = "ok";
                activation.DegradationReason = null;
                return Ok("connected", activation, now, reused: true, lease: CurrentLease(activation));
            }
            // This covers a session count at the limit with no session id bound.
            if (activation.SessionCount >= activation.MaxSessions) return Fail("rejected", "session_limit", activation, now);
            // BindProcess always sets SessionCount to 1. With MaxSessions above one, repeat
            // connects pass through here and leave the count at 1.
            BindProcess(activation, owner, now);
            activation.ObservedState = "running";
            activation.Health = "ok";
            activation.DegradationReason = null;
            // Clearing NextRetryAt ends any wait set by Backoff or RecordCrash, so Tick and
            // Reconnect are no longer held by not_due.
            activation.NextRetryAt = null;
            Heartbeat(activation, now);
            return Ok("connected", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// A fenced health report. The value must be one of the profile's service health states. Only
    /// "ok" clears the degradation reason, which is how an auth_expired hold set by Backoff can be
    /// lifted.
    /// </summary>
    public SupervisorCommandResult Health(string activationId, string owner, string fencingToken, long now, string health = "ok")
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            // Validation follows the fence check, so a bad value from a stale caller is reported
            // as a fence failure, not unknown_service_health.
            if (!WorkflowVNextProfiles.ServiceHealth.Contains(health)) return Fail("rejected", "unknown_service_health", activation, now);
            activation.Health = health;
            if (health == "ok") activation.DegradationReason = null;
            Heartbeat(activation, now);
            return Ok("health", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Stores a new checkpoint from the lease holder. It is scanned for secrets both before and
    /// after persistence, and rejected if either scan finds one.
    /// </summary>
    public SupervisorCommandResult Checkpoint(string activationId, string owner, string fencingToken, long now, JsonElement checkpoint)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            // The raw scan rejects a checkpoint carrying a secret even if persistence would strip
            // it. The second scan covers anything persistence keeps or produces.
            if (WorkflowVNextMcpSources.ContainsSecret(checkpoint.GetRawText())) return Fail("rejected", "secret_in_checkpoint", activation, now);
            var sanitized = Persist(checkpoint);
            if (WorkflowVNextMcpSources.ContainsSecret(sanitized.GetRawText())) return Fail("rejected", "secret_in_checkpoint", activation, now);
            activation.Checkpoint = sanitized;
            // A checkpoint without a non-null cursor property keeps the previous cursor, not
            // clearing it.
            activation.Cursor = CursorOf(sanitized) ?? activation.Cursor;
            Heartbeat(activation, now);
            return Ok("checkpoint", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// The recovery path. It refuses revoked, quarantined, paused and stopped activations, retries
    /// that are not yet due and auth expiry, in that order. It then restores the fence by takeover,
    /// first start or a caller check, and finishes through Connect.
    /// </summary>
    public SupervisorCommandResult Reconnect(string activationId, string owner, long now, string? fencingToken = null)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.Revoked || activation.Quarantined) return Fail("rejected", activation.Revoked ? "uninstalled" : "quarantined", activation, now);
            if (activation.DesiredState == "paused") return Fail("rejected", "paused", activation, now);
            if (activation.DesiredState is "stopped" or "stopping") return Fail("rejected", "stopped", activation, now);
            // For example, a crash recorded at 1,000 with the default 30,000 ms backoff is refused
            // until now reaches 31,000.
            if (activation.NextRetryAt is { } due && due > now) return Fail("rejected", "not_due", activation, now);
            // Auth expiry sets no retry time, so this reason alone holds recovery until something
            // clears DegradationReason, such as a Health call reporting ok or a Resume.
            if (activation.DegradationReason == "auth_expired") return Fail("rejected", "auth_expired", activation, now);
            // The lease has lapsed or was never recorded. An existing lease id is taken over by
            // this owner; with none, the activation goes through Start.
            if (!HasLiveFence(activation, now))
            {
                if (activation.LeaseId is not null)
                {
                    // A takeover issues a new token and generation. BindLease copies them along
                    // with the new owner, so any token held by the previous owner now fails
                    // DemandFence.
                    var takeover = _leases.Takeover(activation.LeaseId, owner, now, activation.LeaseTtlMs);
                    if (!takeover.Accepted) return Fail("rejected", takeover.Reason ?? "stale_fencing_token", activation, now);
                    BindLease(activation, takeover.Lease!);
                }
                else
                {
                    // A reconnect without a committed fence becomes the
                    // activation's single start.
                    return Start(activationId, owner, now);
                }
            }
            else if (fencingToken is not null)
            {
                // With a live fence and a supplied token, the full owner, token and store check
                // applies.
                var fence = DemandFence(activation, owner, fencingToken, now);
                if (!fence.Ok) return fence;
            }
            else if (!string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal)) return Fail("rejected", "stale_fencing_token", activation, now);
            // Counts every pass that reaches Connect, even if Connect then rejects.
            activation.ReconnectAttempt++;
            // Connect runs with the record's own token, which is current in every branch above.
            // Its rejection is returned unchanged.
            var connected = Connect(activationId, owner, activation.FencingToken!, now);
            if (!connected.Ok) return connected;
            // The result is rebuilt after Connect so the action reads "reconnected" while the
            // snapshot reflects the bound session.
            return Ok("reconnected", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Records a provider error from the lease holder. The process is always released but the lease
    /// is kept, so the same owner and token can still report health or resume.
    /// </summary>
    public SupervisorCommandResult Backoff(string activationId, string owner, string fencingToken, long now, JsonElement error)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            // NormalizeError turns a bare status, an object with httpStatus, or a prepared error
            // object into a category and a retry time.
            var normalized = NormalizeError(error, now);
            var reason = normalized.Category;
            // Auth expiry leaves NextRetryAt null, and Reconnect and Tick are held back by the
            // auth_expired reason instead of the not_due gate.
            if (reason == "auth_expired")
            {
                // Credential expiry is not crash recovery. Waiting here would
                // keep retrying with a dead secret, so release the process,
                // preserve owning account context and wait for reauthentication.
                ReleaseProcess(activation);
                // Only the process is released. The lease stays, so Health ok from the same owner
                // can later clear the auth_expired reason.
                activation.ObservedState = "failed";
                activation.Health = "failed";
                activation.DegradationReason = reason;
                activation.LastError = normalized.Error;
                activation.NextRetryAt = null;
                Heartbeat(activation, now);
                return Ok("disabled", activation, now, lease: CurrentLease(activation));
            }
            // Every other category marks the activation degraded and waits. For example, a 429
            // with no retryAfter at now 1,000 gives quota_reset and a retry at 31,000.
            ReleaseProcess(activation);
            activation.ObservedState = "degraded";
            activation.Health = "degraded";
            activation.DegradationReason = reason;
            activation.LastError = normalized.Error;
            activation.NextRetryAt = normalized.RetryAt;
            Heartbeat(activation, now);
            return Ok("backoff", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Stops without DemandFence. The owner must match when one is recorded, and the token is
    /// compared only when both are present; the lease store is not asked whether the lease is still
    /// live. This lets Stop succeed after a lease has expired.
    /// </summary>
    public SupervisorCommandResult Stop(string activationId, string owner, string? fencingToken, long now)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.ResourceOwner is not null && !string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal))
                return Fail("rejected", "stale_fencing_token", activation, now);
            if (fencingToken is not null && activation.FencingToken is not null && !string.Equals(activation.FencingToken, fencingToken, StringComparison.Ordinal))
                return Fail("rejected", "stale_fencing_token", activation, now);
            var decision = WorkflowVNextLifecycle.Evaluate(new WorkflowVNextLifecycleCommand("stop-instance", "service"), activation.DesiredState, activation.ObservedState);
            // ReleaseLease hands the lease back to the store and clears the id, token, generation
            // and owner, so a later Start must admit a fresh lease.
            ReleaseProcess(activation);
            ReleaseLease(activation, owner, now);
            activation.DesiredState = decision.ToDesired;
            activation.ObservedState = "stopped";
            activation.Health = "unknown";
            activation.DegradationReason = null;
            // Clearing quarantine lets Stop followed by Start recover from a crash loop. Crash
            // timestamps are kept, so earlier crashes still count toward the next window check.
            activation.Quarantined = false;
            activation.UpdatedAt = now;
            return Ok("stopped", activation, now);
        }
    }

    /// <summary>
    /// Pauses under a full fence check, if the lifecycle rules accept. The process is released but
    /// the lease is kept and heartbeated, and "paused" still counts as occupying, so the singleton
    /// slot stays held.
    /// </summary>
    public SupervisorCommandResult Pause(string activationId, string owner, string fencingToken, long now)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            var decision = WorkflowVNextLifecycle.Evaluate(new WorkflowVNextLifecycleCommand("pause-instance", "service"), activation.DesiredState, activation.ObservedState);
            if (!decision.Ok) return Fail("rejected", decision.Error?.Code ?? "invalid_lifecycle_transition", activation, now);
            ReleaseProcess(activation);
            activation.DesiredState = "paused";
            activation.ObservedState = "paused";
            activation.Health = "ok";
            activation.DegradationReason = "paused";
            Heartbeat(activation, now);
            return Ok("paused", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Leaves the paused state. The desired state and reason are updated before the fence is
    /// examined. A lapsed lease goes through Start; otherwise an optional token check runs before
    /// Connect.
    /// </summary>
    public SupervisorCommandResult Resume(string activationId, string owner, long now, string? fencingToken = null)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.DesiredState != "paused") return Fail("rejected", "invalid_lifecycle_transition", activation, now);
            var decision = WorkflowVNextLifecycle.Evaluate(new WorkflowVNextLifecycleCommand("resume-instance", "service"), activation.DesiredState, activation.ObservedState);
            if (!decision.Ok) return Fail("rejected", decision.Error?.Code ?? "invalid_lifecycle_transition", activation, now);
            activation.DesiredState = decision.ToDesired;
            activation.DegradationReason = null;
            // Start is called without an account id or authority, so admission uses the
            // registration's account.
            if (!HasLiveFence(activation, now)) return Start(activationId, owner, now);
            if (fencingToken is not null)
            {
                var fence = DemandFence(activation, owner, fencingToken, now);
                if (!fence.Ok) return fence;
            }
            var connected = Connect(activationId, owner, activation.FencingToken!, now);
            // `with` keeps Ok and Reason from Connect, so a rejected connect comes back as action
            // "resumed" with Ok false.
            return connected with { Action = "resumed" };
        }
    }

    /// <summary>
    /// Replaces the adapter descriptor and migrates the checkpoint to it. The ownership check
    /// depends on whether a session is live, and the migration's reason is recorded without
    /// touching occupancy.
    /// </summary>
    public SupervisorCommandResult Update(
        string activationId,
        string owner,
        long now,
        string adapterDigest,
        string? fencingToken = null,
        string? adapter = null,
        string? observation = null,
        IReadOnlyList<string>? identityFields = null)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.SessionCount > 0)
            {
                // Without a token the record's own token is used, so the check reduces to an owner
                // match plus a lease the store still accepts.
                var fence = DemandFence(activation, owner, fencingToken ?? activation.FencingToken ?? "", now);
                if (!fence.Ok) return fence;
            }
            else if (activation.ResourceOwner is not null && !string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal))
                return Fail("rejected", "stale_fencing_token", activation, now);
            // A connector update can correct the declared adapter shape, but it
            // never grants access to new adapter fields. Migration resets to the
            // adapter floor and keeps the payload-free checkpoint envelope.
            var nextAdapter = adapter ?? activation.Adapter;
            var nextObservation = observation ?? activation.Observation;
            // An empty or absent identity list keeps the current fields, rather than clearing
            // them.
            var nextIdentity = identityFields is { Count: > 0 } ? identityFields.ToArray() : activation.IdentityFields.ToArray();
            // Probe builds synthetic collection descriptors from adapter, observation and
            // identity. The migration compares the old and new descriptors to rewrite the
            // checkpoint.
            var previous = Probe(activation.Adapter, activation.Observation, activation.IdentityFields);
            var next = Probe(nextAdapter, nextObservation, nextIdentity);
            var migrated = WorkflowVNextMcpSources.MigrateAdapterCheckpoint(previous, next, activation.Checkpoint);
            activation.Checkpoint = migrated.Clone();
            activation.Cursor = CursorOf(migrated) ?? activation.Cursor;
            activation.Adapter = nextAdapter;
            activation.Observation = nextObservation;
            activation.IdentityFields = nextIdentity.ToList();
            activation.AdapterDigest = adapterDigest;
            // A migration may need reauthorization, but it does not by itself
            // tear down a running process. Record intent for the supervisor and
            // keep occupancy unchanged.
            if (migrated.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                activation.DegradationReason = reason.GetString();
            // The lease is extended only while a session is live. UpdatedAt is set either way.
            if (activation.SessionCount > 0) Heartbeat(activation, now);
            activation.UpdatedAt = now;
            return Ok("updated", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Uninstalls the activation, with the same owner and optional token checks as Stop. It
    /// releases process and lease and sets Revoked, which nothing here clears. Start and Reconnect
    /// then refuse with "uninstalled", and Occupies returns false, freeing the singleton slot.
    /// </summary>
    public SupervisorCommandResult Revoke(string activationId, string owner, long now, string? fencingToken = null)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            if (activation.ResourceOwner is not null && !string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal))
                return Fail("rejected", "stale_fencing_token", activation, now);
            if (fencingToken is not null && activation.FencingToken is not null && !string.Equals(activation.FencingToken, fencingToken, StringComparison.Ordinal))
                return Fail("rejected", "stale_fencing_token", activation, now);
            ReleaseProcess(activation);
            ReleaseLease(activation, owner, now);
            activation.Revoked = true;
            activation.Quarantined = false;
            activation.DesiredState = "stopped";
            activation.ObservedState = "stopped";
            activation.Health = "failed";
            activation.DegradationReason = "uninstalled";
            activation.ResourceOwner = null;
            activation.UpdatedAt = now;
            return Ok("revoked", activation, now);
        }
    }

    /// <summary>
    /// Isolates an activation with no ownership check. It releases the process but keeps any lease,
    /// extending it when one is bound. Quarantined records still occupy their singleton slot and
    /// are refused by Start and Reconnect until Stop clears the flag.
    /// </summary>
    public SupervisorCommandResult Quarantine(string activationId, long now, string reason = "crash_loop")
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            ReleaseProcess(activation);
            activation.Quarantined = true;
            activation.ObservedState = "degraded";
            activation.Health = "failed";
            activation.DegradationReason = reason;
            // Null retry time plus the quarantined flag means Reconnect refuses with
            // "quarantined", not not_due.
            activation.NextRetryAt = null;
            if (activation.LeaseId is not null && activation.FencingToken is not null && activation.ResourceOwner is not null)
                Heartbeat(activation, now);
            activation.UpdatedAt = now;
            return Ok("quarantined", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// Records a crash of the bound process, again with no ownership check. Once the number of
    /// crashes in the window reaches the threshold the activation is quarantined; otherwise it
    /// waits BackoffMs before recovery.
    /// </summary>
    public SupervisorCommandResult RecordCrash(string activationId, long now)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            // With no session and no process there is nothing to crash. The call returns before
            // recording a timestamp, so repeated reports after a release are not counted twice.
            if (activation.SessionCount == 0 && activation.ProcessOwner is null) return Ok("crashed", activation, now, reused: true);
            activation.Crashes.Add(now);
            ReleaseProcess(activation);
            activation.ReconnectAttempt++;
            // The window includes its start. With the defaults, crashes at 0, 10,000, 20,000 and
            // 30,000 plus one at 40,000 give five at or after -20,000, which reaches the threshold
            // of five and quarantines.
            var windowStart = now - activation.CrashLoopWindowMs;
            if (activation.Crashes.Count(at => at >= windowStart) >= activation.CrashLoopThreshold)
                return Quarantine(activationId, now, "crash_loop");
            activation.ObservedState = "awaiting-recovery";
            activation.Health = "degraded";
            activation.DegradationReason = "stale_process";
            // The delay is BackoffMs on every crash, and ReconnectAttempt does not lengthen it. A
            // crash at 1,000 with the default retries at 31,000.
            activation.NextRetryAt = now + activation.BackoffMs;
            activation.UpdatedAt = now;
            return Ok("crashed", activation, now, lease: CurrentLease(activation));
        }
    }

    /// <summary>
    /// A periodic driver. It refuses sleeping activations and retries not yet due, then runs
    /// Reconnect, which repeats its own gates and connects with this owner.
    /// </summary>
    public SupervisorCommandResult Tick(string activationId, string owner, long now)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            // Service occupancy and sleeping processes are different concepts.
            // Waiting on a durable timer without a process would make desired
            // state lie about preserved subscriptions and stream cursors.
            if (activation.Sleeping) return Fail("rejected", "sleeping_process_forbidden", activation, now);
            if (activation.NextRetryAt is { } retry && retry > now) return Fail("rejected", "not_due", activation, now);
            return Reconnect(activationId, owner, now);
        }
    }

    /// <summary>
    /// Emits a source event from a live, fenced session and queues a handler run for it. Repeated
    /// deliveries are deduplicated by key.
    /// </summary>
    public SupervisorCommandResult Emit(string activationId, string owner, string fencingToken, long now, string sourceEventType, JsonElement? payload = null, JsonElement? cursor = null, string? deliveryKey = null)
    {
        lock (_gate)
        {
            if (!TryActivation(activationId, out var activation, out var missing)) return missing;
            var fence = DemandFence(activation, owner, fencingToken, now);
            if (!fence.Ok) return fence;
            if (activation.SessionCount == 0) return Fail("rejected", "no_active_session", activation, now);
            if (payload is { } safePayload && WorkflowVNextMcpSources.ContainsSecret(safePayload.GetRawText())) return Fail("rejected", "secret_in_event", activation, now);
            // The cursor key is a string cursor's value, the raw text of a numeric "n" in an
            // object cursor, or else the activation id.
            var cursorKey = cursor is { ValueKind: JsonValueKind.String } scalar ? scalar.GetString()!
                : cursor is { ValueKind: JsonValueKind.Object } document && document.TryGetProperty("n", out var number) && number.ValueKind == JsonValueKind.Number ? number.GetRawText()
                : activation.Id;
            // For example, wsact_1 emitting issue.created with cursor {"n":42} gets the key
            // wsact_1|issue.created|42. Without a cursor or key, every emit of one type shares a
            // single key and replays the first.
            var key = string.IsNullOrWhiteSpace(deliveryKey) ? $"{activation.Id}|{sourceEventType}|{cursorKey}" : deliveryKey!;
            if (_deliveries.TryGetValue(key, out var existing))
            {
                // A replay must carry the token of the first emit. A newer token after a takeover
                // is refused as stale for keys delivered earlier.
                if (!string.Equals(existing.Token, fencingToken, StringComparison.Ordinal)) return Fail("rejected", "stale_fencing_token", activation, now);
                var firstEvent = _events.FirstOrDefault(item => item.Id == existing.EventId);
                var firstRun = _handlers.FirstOrDefault(item => item.Id == existing.HandlerRunId);
                // A replay returns the original event and run with reused set. It does not move
                // the cursor, create records or heartbeat.
                return new SupervisorCommandResult(true, "emitted", null, Snapshot(activation, now), firstEvent, firstRun, CurrentLease(activation), false, true);
            }
            // The cursor is committed only for new deliveries, and cloned so it outlives the
            // caller's document.
            if (cursor is { } committed) activation.Cursor = committed.Clone();
            var eventId = "wsevt_" + ++_seq;
            var runId = "wrun_" + ++_seq;
            // The event stores the record's cursor after any update. An emit without a cursor
            // therefore carries the previous one.
            var evt = new SupervisorSourceEvent(eventId, activation.Id, activation.InstanceId, "dramenex.workflow.vnext.service.event-emitted", sourceEventType, payload?.Clone(), activation.Cursor, key, runId, now);
            var run = new SupervisorHandlerRun(runId, activation.InstanceId, activation.Id, "queued", "service-event", eventId);
            _events.Add(evt);
            _handlers.Add(run);
            // The delivery is recorded only after both records are appended, so the ids it keeps
            // always resolve in the lists.
            _deliveries[key] = (fencingToken, runId, eventId);
            activation.LastEventId = eventId;
            activation.LastEventAt = now;
            activation.EmittedEventCount++;
            Heartbeat(activation, now);
            return new SupervisorCommandResult(true, "emitted", null, Snapshot(activation, now), evt, run, CurrentLease(activation), false, false);
        }
    }

    public SupervisorActivationSnapshot? Inspect(string activationId, long now)
    {
        // Returns null for an unknown id, not a failure result.
        lock (_gate) return _activations.TryGetValue(activationId, out var activation) ? Snapshot(activation, now) : null;
    }

    public int CountActiveConsumers(string? singletonKey, long now)
    {
        // A blank singleton key counts every occupying activation.
        lock (_gate)
            return _activations.Values.Count(item => Occupies(item) && (string.IsNullOrWhiteSpace(singletonKey) || string.Equals(item.SingletonKey, singletonKey, StringComparison.Ordinal)));
    }

    public int CountLiveProcesses(string? owner, long now)
    {
        // A null owner counts every activation with a live session.
        lock (_gate) return LiveProcessCount(owner);
    }
    /// <summary>
    /// Three checks must all pass: a lease is recorded, the caller's owner and token equal the
    /// record's, and the lease store still accepts the token. Callers only read Ok from the success
    /// result, which carries the store's lease but no snapshot.
    /// </summary>
    private SupervisorCommandResult DemandFence(Activation activation, string owner, string fencingToken, long now)
    {
        if (activation.LeaseId is null || activation.FencingToken is null) return Fail("rejected", "not_claimed", activation, now);
        if (!string.Equals(activation.ResourceOwner, owner, StringComparison.Ordinal) || !string.Equals(activation.FencingToken, fencingToken, StringComparison.Ordinal))
            return Fail("rejected", "stale_fencing_token", activation, now);
        var fence = _leases.AssertFence(activation.LeaseId, fencingToken, now);
        if (!fence.Accepted) return Fail("rejected", fence.Reason ?? "stale_fencing_token", activation, now);
        return new SupervisorCommandResult(true, "fenced", null, null, null, null, fence.Lease);
    }
    private bool TryActivation(string activationId, out Activation activation, out SupervisorCommandResult missing)
    {
        // Callers ignore the placeholder result when the record is found.
        if (_activations.TryGetValue(activationId, out activation!)) { missing = new SupervisorCommandResult(true, "ok", null, null, null, null, null); return true; }
        // Missing activations fail without a snapshot.
        missing = Fail("rejected", "activation_not_found"); return false;
    }
    private Activation? OtherOccupant(Activation activation)
    {
        // A blank singleton key never conflicts with anything.
        if (string.IsNullOrWhiteSpace(activation.SingletonKey)) return null;
        return _activations.Values.FirstOrDefault(item => item.Id != activation.Id && Occupies(item) && string.Equals(item.SingletonKey, activation.SingletonKey, StringComparison.Ordinal));
    }
    private bool HasLiveFence(Activation activation, long now)
    {
        // False when no lease is recorded, and also when the store has expired the lease or no
        // longer accepts this token.
        if (activation.LeaseId is null || activation.FencingToken is null) return false;
        return _leases.AssertFence(activation.LeaseId, activation.FencingToken, now).Accepted;
    }
    private void Heartbeat(Activation activation, long now)
    {
        // Missing lease fields make this a no-op apart from nothing; the guard returns before
        // UpdatedAt is set.
        if (activation.LeaseId is null || activation.FencingToken is null || activation.ResourceOwner is null) return;
        var beat = _leases.Heartbeat(activation.LeaseId, activation.ResourceOwner, activation.FencingToken, now, activation.LeaseTtlMs);
        // A refused heartbeat leaves the mirrored fields as they were, and only UpdatedAt moves.
        if (beat.Accepted && beat.Lease is not null) BindLease(activation, beat.Lease);
        activation.UpdatedAt = now;
    }
    private void BindLease(Activation activation, ConcurrencyLeaseState lease)
    {
        // The owner is copied too, so after a takeover ResourceOwner becomes the new lease holder.
        activation.LeaseId = lease.Id; activation.FencingToken = lease.FencingToken; activation.Generation = lease.Generation; activation.ResourceOwner = lease.Owner;
    }
    private void BindProcess(Activation activation, string owner, long now)
    {
        // The session id is derived from the activation id, so every reconnect reuses the same id.
        // The count never exceeds one.
        activation.ProcessOwner = owner; activation.SessionId = "wses_" + activation.Id; activation.SessionCount = 1; activation.UpdatedAt = now;
    }
    private void ReleaseProcess(Activation activation)
    {
        // The lease fields are left in place. Only ReleaseLease drops them.
        activation.ProcessOwner = null; activation.SessionId = null; activation.SessionCount = 0;
    }
    private void ReleaseLease(Activation activation, string owner, long now)
    {
        // Release is called with the caller's owner. The mirrored fields are cleared whatever the
        // store decides.
        if (activation.LeaseId is not null && activation.FencingToken is not null)
            _leases.Release(activation.LeaseId, owner, activation.FencingToken, now, activation.LeaseTtlMs);
        activation.LeaseId = null; activation.FencingToken = null; activation.Generation = 0; activation.ResourceOwner = null;
    }
    private ConcurrencyLeaseState? CurrentLease(Activation activation)
    {
        if (activation.LeaseId is null || activation.FencingToken is null) return null;
        // The store is asked as of UpdatedAt, not the caller's clock. The lease it returns is
        // reported even if the result itself is not accepted.
        return _leases.AssertFence(activation.LeaseId, activation.FencingToken, activation.UpdatedAt).Lease;
    }
    private int LiveProcessCount(string? owner)
    {
        // Sessions are matched by process owner, falling back to the lease owner when no process
        // owner is set.
        return _activations.Values.Count(item => item.SessionCount > 0 && (owner is null || string.Equals(item.ProcessOwner ?? item.ResourceOwner, owner, StringComparison.Ordinal)));
    }
    private static bool Occupies(Activation activation)
    {
        // Revoked records never occupy and quarantined ones always do. Otherwise any occupying
        // desired or observed state counts, and "stopping" counts only as an observed state. For
        // example, desired stopped with observed degraded still occupies, while Stop's observed
        // "stopped" frees the slot unless the desired state still occupies.
        return !activation.Revoked
            && (activation.Quarantined
                || activation.DesiredState is "running" or "paused" or "starting" or "degraded" or "awaiting-recovery"
                || activation.ObservedState is "running" or "paused" or "starting" or "degraded" or "awaiting-recovery" or "stopping");
    }
    /// <summary>
    /// JSON values are cloned so callers cannot share the record's elements. A record never updated
    /// reports the caller's now.
    /// </summary>
    private SupervisorActivationSnapshot Snapshot(Activation activation, long now)
        => new(
            activation.Id,
            activation.InstanceId,
            activation.AccountId,
            activation.VersionId,
            activation.DesiredState,
            activation.ObservedState,
            activation.Health,
            Clone(activation.Checkpoint),
            Clone(activation.Cursor),
            activation.LastEventId,
            activation.LastEventAt,
            Clone(activation.LastError),
            activation.NextRetryAt,
            activation.ResourceOwner,
            activation.DegradationReason,
            activation.ProcessOwner,
            activation.SessionId,
            activation.LeaseId,
            activation.FencingToken,
            activation.Generation,
            activation.ReconnectAttempt,
            activation.SessionCount,
            LiveProcessCount(activation.ProcessOwner ?? activation.ResourceOwner),
            activation.SingletonKey,
            activation.AdapterDigest,
            Sleeping: false,
            Occupies(activation),
            activation.Quarantined,
            activation.Revoked,
            activation.EmittedEventCount,
            activation.UpdatedAt == 0 ? now : activation.UpdatedAt);
    /// <summary>
    /// A success result carries a lease only when one is passed in.
    /// </summary>
    private SupervisorCommandResult Ok(string action, Activation activation, long now, bool reused = false, ConcurrencyLeaseState? lease = null)
        => new(true, action, null, Snapshot(activation, now), null, null, lease, false, reused);
    /// <summary>
    /// Used for unknown activations and invalid registrations, where no record can be snapshotted.
    /// </summary>
    private static SupervisorCommandResult Fail(string action, string reason) => new(false, action, reason, null, null, null, null);
    /// <summary>
    /// Failure results never carry a lease.
    /// </summary>
    private SupervisorCommandResult Fail(string action, string reason, Activation activation, long now)
        => new(false, action, reason, Snapshot(activation, now), null, null, null);
    private static JsonElement Persist(JsonElement? checkpoint)
    {
        return WorkflowVNextMcpSources.PersistCheckpoint(checkpoint);
    }
    /// <summary>
    /// Only an object checkpoint with a non-null cursor property yields a cursor. The value is
    /// cloned before it is kept.
    /// </summary>
    private static JsonElement? CursorOf(JsonElement checkpoint)
    {
        return checkpoint.ValueKind == JsonValueKind.Object && checkpoint.TryGetProperty("cursor", out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.Clone() : null;
    }
    /// <summary>
    /// Null and undefined both collapse to a missing value.
    /// </summary>
    private static JsonElement? Clone(JsonElement? value) => value is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } present ? present.Clone() : null;
    /// <summary>
    /// Builds a minimal source descriptor for checkpoint migration. Identity fields switch the
    /// change guarantee to "stable", otherwise "none".
    /// </summary>
    private static WorkflowVNextMcpCollection Probe(string adapter, string observation, IReadOnlyList<string> identity)
        => new("src", "Source", observation, "resource", "src", Array.Empty<string>(), Array.Empty<string>(), identity, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "acct_supervisor", WorkflowVNextMcpSources.DefaultPollingLimits(null), new WorkflowVNextMcpChangeGuarantee(identity.Count > 0 ? "stable" : "none", "changed-only", "at-least-once", false), null, adapter, "src", "connected", "mcp", null, null, null);
    /// <summary>
    /// Accepts a bare number treated as an HTTP status, an object with an integer httpStatus mapped
    /// with the object's retryAfter, or an object used as is. Authentication errors become
    /// auth_expired. Rate limits become quota_reset, capped at 300,000 ms ahead. Unavailable errors
    /// become offline. Anything else uses its code or provider_error, with a default wait of 30,000
    /// ms.
    /// </summary>
    private static (string Category, long RetryAt, JsonElement Error) NormalizeError(JsonElement error, long now)
    {
        var normalized = error.ValueKind == JsonValueKind.Number && error.TryGetInt32(out var status)
            ? WorkflowVNextOutcomes.MapHttpStatus(status, retryAfter: null).Error
            : error.TryGetProperty("httpStatus", out var raw) && raw.TryGetInt32(out var httpStatus)
                ? WorkflowVNextOutcomes.MapHttpStatus(httpStatus, retryAfter: TryInt64(error, "retryAfter")).Error
                : error.Clone();
        var category = StringProp(normalized, "category");
        var code = StringProp(normalized, "code");
        var httpStatusValue = TryInt32(normalized, "httpStatus");
        var retryAfter = TryInt64(normalized, "retryAfter");
        if (category == "authentication" || code == "http_401" || httpStatusValue == 401)
            return ("auth_expired", now, normalized);
        if (category == "rate-limit" || httpStatusValue == 429)
        {
            // retryAfter is compared as an absolute time. At now 1,000 a retryAfter of 500,000 is
            // capped to 301,000, and a missing one gives 31,000.
            var reset = Math.Min(retryAfter ?? now + 30_000, now + 300_000);
            return ("quota_reset", reset, normalized);
        }
        if (category == "unavailable" || code == "mcp_offline")
            return ("offline", retryAfter ?? now + 30_000, normalized);
        return (code ?? "provider_error", retryAfter ?? now + 30_000, normalized);
    }
    /// <summary>
    /// Missing or non-string properties read as null.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as null.
    /// </summary>
    private static int? TryInt32(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as null.
    /// </summary>
    private static long? TryInt64(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

    /// <summary>
    /// The mutable per-activation record. It is only read or written under _gate and never returned
    /// to callers, who receive snapshots.
    /// </summary>
    private sealed class Activation
    {
        public string Id { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string WorkspaceId { get; set; } = "";
        public string VersionId { get; set; } = "";
        public JsonElement Policy { get; set; }
        public string? SingletonKey { get; set; }
        public int MaxSessions { get; set; }
        public int MaxProcessesPerHost { get; set; }
        public int CrashLoopThreshold { get; set; }
        public int CrashLoopWindowMs { get; set; }
        public int BackoffMs { get; set; }
        public int MaxBackoffMs { get; set; }
        public int LeaseTtlMs { get; set; }
        public string Adapter { get; set; } = "generic";
        public string Observation { get; set; } = "stream";
        public List<string> IdentityFields { get; set; } = new();
        public string? AdapterDigest { get; set; }
        public JsonElement? Checkpoint { get; set; }
        public JsonElement? Cursor { get; set; }
        public string DesiredState { get; set; } = "configured";
        public string ObservedState { get; set; } = "configured";
        public string Health { get; set; } = "unknown";
        public string? DegradationReason { get; set; }
        public JsonElement? LastError { get; set; }
        public long? NextRetryAt { get; set; }
        public string? ResourceOwner { get; set; }
        public string? ProcessOwner { get; set; }
        public string? SessionId { get; set; }
        public string? LeaseId { get; set; }
        public string? FencingToken { get; set; }
        public int Generation { get; set; }
        public int ReconnectAttempt { get; set; }
        public int SessionCount { get; set; }
        public int EmittedEventCount { get; set; }
        public string? LastEventId { get; set; }
        public long? LastEventAt { get; set; }
        public bool Quarantined { get; set; }
        public bool Revoked { get; set; }
        public bool Sleeping => false;
        public long UpdatedAt { get; set; }
        /// <summary>
        /// Every recorded crash time is kept and never trimmed. The window count is recomputed at
        /// each crash.
        /// </summary>
        public List<long> Crashes { get; } = new();
    }
}
