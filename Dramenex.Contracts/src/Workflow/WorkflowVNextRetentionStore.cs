/*
 * Keeps workflow retention state for many accounts in memory behind one lock: account and instance
 * retention bounds, stored records, legal holds and background jobs. An account needs a published
 * account policy before records, holds, target mutations, exports or jobs for it are accepted, and
 * an instance policy can only tighten that account policy. Direct archive, compact and delete
 * requests all go through Mutate, which refuses the whole request when any matching record is held
 * or active. Purge, archive, compact, export and reconcile jobs are started by StartJob and driven
 * in steps by AdvanceJob, which records processed ids so a crashed job can resume where it
 * stopped. ExportSnapshot writes the whole state, including the id sequence, and RestoreSnapshot
 * replaces the whole state from such a snapshot.
 */
using System.Buffers;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// In-memory retention, search lifecycle, snapshot redaction, legal holds,
/// purge/archive/compact jobs, and repair.
/// </summary>
public sealed class WorkflowVNextRetentionStore
{
    /// <summary>
    /// Every public entry point runs under this lock, either directly or through Mutate. The
    /// private helpers assume it is already held and do not take it themselves. The one exception
    /// is ExportRecordsUnlocked, which takes it again through ExportRecords; a C# lock allows the
    /// same thread to enter it again.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Account and instance policies share this one dictionary and are told apart by the "account:"
    /// and "instance:" key prefixes. An instance key carries no account id, so a given instance id
    /// can hold only one policy across all accounts.
    /// </summary>
    private readonly Dictionary<string, StoredPolicy> _policies = new(StringComparer.Ordinal);
    /// <summary>
    /// Records are keyed by id alone across all accounts. That is why PutRecord and the
    /// target-based mutations check which account owns an id before they act on it.
    /// </summary>
    private readonly Dictionary<string, StoredRecord> _records = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds are also keyed across all accounts. IsHeld scans every hold in this dictionary for
    /// each record it tests.
    /// </summary>
    private readonly Dictionary<string, StoredHold> _holds = new(StringComparer.Ordinal);
    /// <summary>
    /// Jobs are keyed by job id. A job whose AccountId is null works over every account that has an
    /// account-scope policy.
    /// </summary>
    private readonly Dictionary<string, StoredJob> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Audit appends one "{at}:{action}" line per successful change. These lines are not written to
    /// snapshots, and RestoreSnapshot clears them.
    /// </summary>
    private readonly List<string> _audit = [];
    /// <summary>
    /// One counter serves NextId for every generated id, whatever its prefix. Snapshots save it and
    /// RestoreSnapshot reads it back, so ids generated after a restore keep counting past the ones
    /// already issued.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Creates or replaces an account policy. The policy must validate with every class required,
    /// and ReadBounds must yield at least one bound per entry in Classes. Replacing the policy
    /// leaves earlier instance policies untouched: they keep the bounds they were tightened to when
    /// they were bound.
    /// </summary>
    public RetentionDecision PublishAccountPolicy(string accountId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            if (WorkflowVNextRetention.LooksLikeSecret(accountId))
            {
                return WorkflowVNextRetention.Deny("secret_in_policy", "/accountId");
            }

            var diagnostics = new List<WorkflowDiagnostic>();
            WorkflowVNextRetention.ValidatePolicy(policy, "/retention", diagnostics, requireAllClasses: true);
            if (diagnostics.Count > 0)
            {
                // Only the first diagnostic is reported back, with its code and path.
                return WorkflowVNextRetention.Deny(diagnostics[0].Code, diagnostics[0].Path);
            }

            var bounds = WorkflowVNextRetention.ReadBounds(policy);
            // This compares counts only, so it passes whenever ReadBounds returns at least as many
            // entries as Classes holds.
            if (bounds.Count < WorkflowVNextRetention.Classes.Count)
            {
                return WorkflowVNextRetention.Deny("missing_retention_bound", "/retention/bounds");
            }

            // The bounds are copied into a new ordinal dictionary that belongs to the stored
            // policy.
            _policies[AccountKey(accountId)] = new StoredPolicy(
                accountId,
                null,
                "account",
                "admin",
                new Dictionary<string, RetentionBound>(bounds, StringComparer.Ordinal));
            // Audit entries use the clock value the caller passes in; nothing in this class reads
            // the system time.
            Audit(now, "published");
            return WorkflowVNextRetention.Allow("published");
        }
    }

    /// <summary>
    /// Stores a per-instance overlay on the account policy. The candidate may name only some
    /// classes. Each named class is checked against the account bound, not against any earlier
    /// instance policy. The stored bounds are what TightenBounds makes of the account bounds
    /// combined with the candidate.
    /// </summary>
    public RetentionDecision BindInstancePolicy(string accountId, string instanceId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            var guard = IdentityGuard(accountId, instanceId);
            if (guard is not null)
            {
                return guard;
            }
            // The account policy must exist first, because every candidate bound is compared
            // against it and merged into it.
            if (!_policies.TryGetValue(AccountKey(accountId), out var account))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy", "/retention");
            }

            var diagnostics = new List<WorkflowDiagnostic>();
            WorkflowVNextRetention.ValidatePolicy(policy, "/retention", diagnostics, requireAllClasses: false);
            if (diagnostics.Count > 0)
            {
                return WorkflowVNextRetention.Deny(diagnostics[0].Code, diagnostics[0].Path);
            }

            var bounds = WorkflowVNextRetention.ReadBounds(policy);
            // A single loosened bound in any class rejects the whole binding. The denial path
            // names the class and whatever LoosensBound returned for it.
            foreach (var (className, candidate) in bounds)
            {
                if (account.Bounds.TryGetValue(className, out var current))
                {
                    var loosened = WorkflowVNextRetention.LoosensBound(candidate, current);
                    if (loosened is not null)
                    {
                        return WorkflowVNextRetention.Deny("policy_tighten_only", $"/retention/bounds/{className}/{loosened}");
                    }
                }
            }

            var applied = WorkflowVNextRetention.TightenBounds(account.Bounds, bounds);
            // Instance ids are global keys. The binding is therefore refused when another account
            // has records under this instance id, or already owns the instance policy. A rebind by
            // the same account just replaces its earlier overlay.
            if (FindForeign(accountId, "instance", instanceId) ||
                (_policies.TryGetValue(InstanceKey(instanceId), out var prior) && prior.AccountId != accountId))
            {
                return WorkflowVNextRetention.Deny("foreign_tenant");
            }
            _policies[InstanceKey(instanceId)] = new StoredPolicy(
                accountId,
                instanceId,
                "instance",
                "instance",
                applied);
            Audit(now, "bound");
            return WorkflowVNextRetention.Allow("bound");
        }
    }

    /// <summary>
    /// Places or replaces a legal hold on a target of one of the TargetKinds. A blank reason
    /// becomes "legal" before it is checked against HoldReasons. The account must already have a
    /// published policy.
    /// </summary>
    public RetentionDecision PutLegalHold(RetentionHoldRequest req)
    {
        lock (_gate)
        {
            var guard = IdentityGuard(req.AccountId, req.TargetId, req.Reason);
            if (guard is not null)
            {
                return guard;
            }
            if (!WorkflowVNextRetention.TargetKinds.Contains(req.TargetKind))
            {
                return WorkflowVNextRetention.Deny("unknown_retention_target", "/hold/targetKind");
            }
            // Account-kind holds also need a target id here. IsHeld matches such a hold only when
            // its TargetId equals the record's account id.
            if (string.IsNullOrWhiteSpace(req.TargetId))
            {
                return WorkflowVNextRetention.Deny("missing_retention_target", "/hold/targetId");
            }

            var reason = string.IsNullOrWhiteSpace(req.Reason) ? "legal" : req.Reason.Trim();
            if (!WorkflowVNextRetention.HoldReasons.Contains(reason))
            {
                return WorkflowVNextRetention.Deny("unknown_hold_reason", "/hold/reason");
            }
            if (!_policies.ContainsKey(AccountKey(req.AccountId)))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }

            // A hold is not checked against existing records, so it can be placed before the
            // records it will cover. Reusing a hold id of the same account replaces that hold.
            var holdId = string.IsNullOrWhiteSpace(req.HoldId) ? NextId("whold_") : req.HoldId.Trim();
            // A caller-supplied hold id that already belongs to another account is refused rather
            // than overwritten.
            if (_holds.TryGetValue(holdId, out var priorHold) && priorHold.AccountId != req.AccountId)
            {
                return WorkflowVNextRetention.Deny("foreign_tenant");
            }
            _holds[holdId] = new StoredHold(holdId, req.AccountId, req.TargetKind, req.TargetId, reason, req.Now);
            Audit(req.Now, "held");
            return WorkflowVNextRetention.Allow("held", holdId: holdId);
        }
    }

    /// <summary>
    /// Removes a hold by id. When accountId is null the ownership check is skipped. No account
    /// policy is required here, and now only feeds the audit line, defaulting to 0.
    /// </summary>
    public RetentionDecision ReleaseLegalHold(string holdId, string? accountId = null, long now = 0)
    {
        lock (_gate)
        {
            if (!_holds.TryGetValue(holdId, out var hold))
            {
                return WorkflowVNextRetention.Deny("missing_legal_hold", "/hold/holdId");
            }
            if (accountId is not null && accountId != hold.AccountId)
            {
                return WorkflowVNextRetention.Deny("foreign_tenant");
            }
            _holds.Remove(holdId);
            Audit(now, "released");
            return WorkflowVNextRetention.Allow("released", holdId: holdId);
        }
    }

    /// <summary>
    /// Inserts a record or wholly replaces one with the same id. A fresh StoredRecord is built each
    /// time, so replacing a same-account record resets it to active with empty metadata and clears
    /// ArchivedAt and CompactedAt.
    /// </summary>
    public RetentionDecision PutRecord(RetentionPutRequest req)
    {
        lock (_gate)
        {
            var guard = IdentityGuard(req.AccountId, req.Id, req.InstanceId, req.RunId, req.DefinitionId);
            if (guard is not null)
            {
                return guard;
            }
            if (!_policies.ContainsKey(AccountKey(req.AccountId)))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }
            if (!WorkflowVNextRetention.IsClass(req.Class))
            {
                return WorkflowVNextRetention.Deny("unknown_retention_class", "/record/class");
            }
            // && binds tighter than ||, so the record is refused if its payload holds a secret
            // value, or if its status looks like a secret. A null payload skips only the first
            // test.
            if (req.Payload is { } payload && WorkflowVNextRetention.ContainsSecretValue(payload) ||
                WorkflowVNextRetention.LooksLikeSecret(req.Status))
            {
                return WorkflowVNextRetention.Deny("secret_in_snapshot", "/record/payload");
            }

            // A generated id is the class prefix plus the next counter value. For example, a logs
            // record created when _seq is 6 gets "wlog_7".
            var id = string.IsNullOrWhiteSpace(req.Id) ? NextId(PrefixFor(req.Class)) : req.Id.Trim();
            if (_records.TryGetValue(id, out var existing) && existing.AccountId != req.AccountId)
            {
                return WorkflowVNextRetention.Deny("foreign_tenant");
            }

            var row = new StoredRecord
            {
                Id = id,
                Class = req.Class,
                AccountId = req.AccountId,
                InstanceId = EmptyToNull(req.InstanceId),
                DefinitionId = EmptyToNull(req.DefinitionId),
                RunId = EmptyToNull(req.RunId) ?? (req.Class == "run-history" ? id : null),
                Status = string.IsNullOrWhiteSpace(req.Status) ? "succeeded" : req.Status.Trim(),
                CreatedAt = req.CreatedAt,
                Payload = Clone(req.Payload),
                Metadata = EmptyObject(),
                LifecycleStatus = "active",
            };
            _records[id] = row;
            Audit(req.CreatedAt, "recorded");
            return WorkflowVNextRetention.Allow("recorded", record: ViewOf(row));
        }
    }

    /// <summary>
    /// Archive, Compact and Delete share all of Mutate's checks. They differ only in the action
    /// applied to the matched records and in the shape of the result.
    /// </summary>
    public RetentionDecision Archive(RetentionTargetRequest req) => Mutate("archive", req);

    public RetentionDecision Compact(RetentionTargetRequest req) => Mutate("compact", req);

    public RetentionDecision Delete(RetentionTargetRequest req) => Mutate("delete", req);

    /// <summary>
    /// Builds a JSON export of one account's records, optionally limited to one class, in
    /// CompareRecords order. Each record is written by WriteRedactedRecord. The finished document
    /// is scanned once more for secret values before it is returned as the decision's artifact.
    /// </summary>
    public RetentionDecision ExportRecords(string accountId, string? className = null)
    {
        lock (_gate)
        {
            var guard = IdentityGuard(accountId);
            if (guard is not null)
            {
                return guard;
            }
            if (!_policies.ContainsKey(AccountKey(accountId)))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }

            var rows = ListUnlocked(accountId, className);
            var export = WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("recordKind", "retention-export");
                writer.WriteString("accountId", accountId);
                // The top-level redaction value is always "none-required". Compaction shows only
                // in each record's own redaction field.
                writer.WriteString("redaction", "none-required");
                writer.WritePropertyName("records");
                writer.WriteStartArray();
                foreach (var row in rows)
                {
                    WriteRedactedRecord(writer, row);
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            });

            // This last scan covers the whole export (ids, statuses, metadata and payloads), not
            // only the payloads checked in PutRecord.
            if (WorkflowVNextRetention.ContainsSecretValue(export))
            {
                return WorkflowVNextRetention.Deny("secret_in_export", "/export");
            }

            return WorkflowVNextRetention.Allow("exported", artifact: export);
        }
    }

    /// <summary>
    /// Registers a job in the running state without doing any work; AdvanceJob does the work. A
    /// blank kind means purge. A blank account means every account with an account policy, and that
    /// set is worked out again on each advance.
    /// </summary>
    public RetentionDecision StartJob(RetentionJobRequest req)
    {
        lock (_gate)
        {
            var kind = string.IsNullOrWhiteSpace(req.Kind) ? "purge" : req.Kind.Trim();
            if (!WorkflowVNextRetention.JobKinds.Contains(kind))
            {
                return WorkflowVNextRetention.Deny("unknown_retention_job", "/job/kind");
            }
            if (WorkflowVNextRetention.LooksLikeSecret(req.AccountId) ||
                WorkflowVNextRetention.LooksLikeSecret(req.JobId))
            {
                return WorkflowVNextRetention.Deny("secret_in_policy", "/job/accountId");
            }
            // A named account must have its own policy.
            if (!string.IsNullOrWhiteSpace(req.AccountId) && !_policies.ContainsKey(AccountKey(req.AccountId)))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }
            // A job over all accounts only needs at least one account policy to exist.
            if (string.IsNullOrWhiteSpace(req.AccountId) && KnownAccounts().Count == 0)
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }

            // Reusing a job id replaces that job with a fresh one, so its progress, cursor and
            // processed ids are dropped.
            var id = string.IsNullOrWhiteSpace(req.JobId) ? NextId("wretjob_") : req.JobId.Trim();
            var job = new StoredJob
            {
                JobId = id,
                AccountId = EmptyToNull(req.AccountId),
                Kind = kind,
                Status = "running",
                StartedAt = req.Now,
                UpdatedAt = req.Now,
            };
            _jobs[id] = job;
            Audit(req.Now, "job-started");
            return WorkflowVNextRetention.Allow("started", job: ViewOf(job));
        }
    }

    /// <summary>
    /// Marks a job crashed. AdvanceJob stops only on completed or failed, so the next advance
    /// resumes a crashed job and skips everything already listed in its ProcessedIds.
    /// </summary>
    public RetentionDecision CrashJob(string jobId, long now)
    {
        lock (_gate)
        {
            if (!_jobs.TryGetValue(jobId, out var job))
            {
                return WorkflowVNextRetention.Deny("missing_retention_job");
            }
            job.Status = "crashed";
            job.UpdatedAt = now;
            Audit(now, "job-crashed");
            return WorkflowVNextRetention.Allow("crashed", job: ViewOf(job));
        }
    }

    /// <summary>
    /// Runs one step of a job and reports "completed" or "running". Export and reconcile jobs
    /// finish every pending account in one call and ignore limit. Purge, archive and compact jobs
    /// handle at most limit candidate records per call. Calling this on a completed job just
    /// returns its view again.
    /// </summary>
    public RetentionDecision AdvanceJob(string jobId, long now, int limit = 32)
    {
        lock (_gate)
        {
            if (!_jobs.TryGetValue(jobId, out var job))
            {
                return WorkflowVNextRetention.Deny("missing_retention_job");
            }
            if (job.Status == "completed")
            {
                return WorkflowVNextRetention.Allow("completed", job: ViewOf(job));
            }
            if (job.Status == "failed")
            {
                return WorkflowVNextRetention.Deny("retention_job_failed");
            }
            // This revives a crashed job and stamps UpdatedAt before any work starts.
            job.Status = "running";
            job.UpdatedAt = now;
            // A limit of zero or below is treated as 1, so each call makes progress.
            limit = Math.Max(1, limit);

            if (job.Kind == "export")
            {
                foreach (var accountId in JobAccounts(job))
                {
                    // Account markers share ProcessedIds with record ids. The "export:" prefix
                    // keeps an account that was already exported from being exported again when
                    // the job resumes.
                    var marker = "export:" + accountId;
                    if (job.ProcessedIds.Contains(marker))
                    {
                        continue;
                    }

                    // A failed export marks the job failed and returns the export's denial. Later
                    // calls then get retention_job_failed.
                    var exported = ExportRecordsUnlocked(accountId);
                    if (!exported.Ok)
                    {
                        job.Status = "failed";
                        return exported;
                    }

                    // The artifact is overwritten for each account, so the job keeps the export of
                    // the last account it exported.
                    job.Artifact = exported.Artifact;
                    job.Progress.Exported += 1;
                    job.Progress.Processed += 1;
                    job.ProcessedIds.Add(marker);
                    job.Cursor = new RetentionCursor(accountId, null, marker, now, job.Progress.Processed);
                }

                job.Status = "completed";
                return WorkflowVNextRetention.Allow("completed", job: ViewOf(job), artifact: job.Artifact);
            }

            if (job.Kind == "reconcile")
            {
                foreach (var accountId in JobAccounts(job))
                {
                    var marker = "reconcile:" + accountId;
                    if (job.ProcessedIds.Contains(marker))
                    {
                        continue;
                    }

                    // Reconcile runs with repair on, so orphans are deleted and their count is
                    // added to Repaired.
                    var reconciled = ReconcileUnlocked(accountId, repair: true);
                    if (!reconciled.Ok)
                    {
                        job.Status = "failed";
                        return reconciled;
                    }

                    job.Progress.Repaired += reconciled.Repaired?.Count ?? 0;
                    job.Progress.Processed += 1;
                    job.ProcessedIds.Add(marker);
                    job.Cursor = new RetentionCursor(accountId, null, marker, now, job.Progress.Processed);
                }

                job.Status = "completed";
                return WorkflowVNextRetention.Allow("completed", job: ViewOf(job));
            }

            // The candidate list is built once per call. Rows that CascadeOrphansForRun deletes
            // stay in this list, but their ids go into ProcessedIds; the check below then counts
            // them as skipped instead of handling them twice.
            var candidates = JobCandidates(job);
            var done = 0;
            foreach (var row in candidates)
            {
                // The limit counts every row handled and marked processed here, whether it was
                // held, skipped or changed. Rows skipped because they were already processed do
                // not count.
                if (done >= limit)
                {
                    break;
                }
                if (job.ProcessedIds.Contains(row.Id))
                {
                    job.Progress.Skipped += 1;
                    continue;
                }
                // Held rows are left unchanged but are still marked processed, so this job does
                // not revisit them after the hold is released; a new job would.
                if (IsHeld(row))
                {
                    job.Progress.Held += 1;
                    MarkProcessed(job, row, now);
                    done++;
                    continue;
                }
                // Active rows are likewise marked processed and left alone for the rest of this
                // job.
                if (IsActive(row))
                {
                    job.Progress.Skipped += 1;
                    MarkProcessed(job, row, now);
                    done++;
                    continue;
                }
                // Rows not yet eligible are marked processed too, so this job decides each row
                // only once. A row that becomes eligible later needs a new job.
                if (!EligibleFor(job.Kind, row, now))
                {
                    job.Progress.Skipped += 1;
                    MarkProcessed(job, row, now);
                    done++;
                    continue;
                }

                if (job.Kind == "purge")
                {
                    // Purge removes the row outright. For a run-history row it then deletes that
                    // run's dependents through CascadeOrphansForRun, and those deletions do not
                    // count against limit.
                    _records.Remove(row.Id);
                    job.Progress.Deleted += 1;
                    CascadeOrphansForRun(job, row);
                }
                else if (job.Kind == "archive")
                {
                    ApplyAction("archive", row, now);
                    job.Progress.Archived += 1;
                }
                else
                {
                    ApplyAction("compact", row, now);
                    job.Progress.Compacted += 1;
                }

                MarkProcessed(job, row, now);
                done++;
            }

            // Example: with limit 32 and 40 candidates, the first call handles 32. done then
            // equals limit and 8 remain, so the job reports "running". The second call handles the
            // last 8, done is below limit, and the job completes. With exactly 32 candidates, the
            // recount finds none left and the first call completes the job.
            if (done < limit || JobCandidates(job).Count == 0)
            {
                job.Status = "completed";
                return WorkflowVNextRetention.Allow("completed", job: ViewOf(job));
            }

            return WorkflowVNextRetention.Allow("running", job: ViewOf(job));
        }
    }

    /// <summary>
    /// Without repair, any orphan turns the result into an orphan_reference denial that lists the
    /// orphan ids. With repair, the orphans are deleted and listed as repaired.
    /// </summary>
    public RetentionDecision Reconcile(string accountId, bool repair = false)
    {
        lock (_gate)
        {
            return ReconcileUnlocked(accountId, repair);
        }
    }

    /// <summary>
    /// Returns views in CompareRecords order, optionally for one class. No policy check is made, so
    /// an unknown account just yields an empty list.
    /// </summary>
    public IReadOnlyList<RetentionRecordView> List(string accountId, string? className = null)
    {
        lock (_gate)
        {
            return ListUnlocked(accountId, className).Select(ViewOf).ToArray();
        }
    }

    /// <summary>
    /// Writes the full state: policies, records with their payloads unredacted, holds, and jobs
    /// with their progress and processed ids. The audit list is not included, and each dictionary
    /// is written in its own enumeration order.
    /// </summary>
    public JsonElement ExportSnapshot()
    {
        lock (_gate)
        {
            return WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("recordKind", "retention-snapshot");
                writer.WriteNumber("seq", _seq);
                WritePolicies(writer);
                WriteRecords(writer);
                WriteHolds(writer);
                WriteJobs(writer);
                writer.WriteEndObject();
            });
        }
    }

    /// <summary>
    /// Replaces all state with a snapshot. The kind check and the secret check run before anything
    /// is cleared, so a rejected snapshot leaves the store unchanged. After that, malformed entries
    /// are skipped one by one instead of failing the restore, and policies and records are taken
    /// without the validation the put methods apply.
    /// </summary>
    public RetentionDecision RestoreSnapshot(JsonElement snapshot)
    {
        lock (_gate)
        {
            if (snapshot.ValueKind != JsonValueKind.Object ||
                WorkflowVNextRetention.StringProp(snapshot, "recordKind") != "retention-snapshot")
            {
                return WorkflowVNextRetention.Deny("invalid_retention");
            }
            if (WorkflowVNextRetention.ContainsSecretValue(snapshot))
            {
                return WorkflowVNextRetention.Deny("secret_in_snapshot");
            }

            _policies.Clear();
            _records.Clear();
            _holds.Clear();
            _jobs.Clear();
            _audit.Clear();
            // If seq is missing or does not fit an int, _seq keeps its current value rather than
            // being reset.
            if (snapshot.TryGetProperty("seq", out var seqValue) && seqValue.TryGetInt32(out var seq))
            {
                _seq = seq;
            }

            // Policies are read before records, although nothing during reading depends on that
            // order. Each reader skips a missing or non-array section.
            ReadPolicies(snapshot);
            ReadRecords(snapshot);
            ReadHolds(snapshot);
            ReadJobs(snapshot);
            return WorkflowVNextRetention.Allow("restored");
        }
    }

    /// <summary>
    /// Shared body of Archive, Compact and Delete. It resolves the target to this account's records
    /// and refuses the whole request if any match is held or active. Otherwise it applies the
    /// action to every match. Nothing changes unless all checks pass.
    /// </summary>
    private RetentionDecision Mutate(string action, RetentionTargetRequest req)
    {
        lock (_gate)
        {
            var guard = IdentityGuard(req.AccountId, req.TargetId);
            if (guard is not null)
            {
                return guard;
            }
            if (!_policies.ContainsKey(AccountKey(req.AccountId)))
            {
                return WorkflowVNextRetention.Deny("missing_retention_policy");
            }

            // The target kind defaults to record. The account kind needs no id and matches every
            // record of the account.
            var targetKind = string.IsNullOrWhiteSpace(req.TargetKind) ? "record" : req.TargetKind.Trim();
            var targetId = req.TargetId?.Trim() ?? "";
            if (!WorkflowVNextRetention.TargetKinds.Contains(targetKind))
            {
                return WorkflowVNextRetention.Deny("unknown_retention_target", "/targetKind");
            }
            if (targetId.Length == 0 && targetKind != "account")
            {
                return WorkflowVNextRetention.Deny("missing_retention_target", "/targetId");
            }
            // The request is refused when another account has a record matching the same target
            // id, even if this account also has matches.
            if (FindForeign(req.AccountId, targetKind, targetId))
            {
                return WorkflowVNextRetention.Deny("foreign_tenant");
            }

            var matches = MatchingRecords(req.AccountId, targetKind, targetId);
            // Deleting with no matches succeeds as already_deleted, so repeated deletes give the
            // same result. Archive or compact with no matches succeed with an empty id list.
            if (matches.Count == 0 && action == "delete")
            {
                return WorkflowVNextRetention.Allow("already_deleted", deleted: []);
            }
            if (matches.Any(IsHeld))
            {
                return WorkflowVNextRetention.Deny("legal_hold", "/" + targetKind, targetKind: targetKind);
            }
            if (matches.Any(IsActive))
            {
                return WorkflowVNextRetention.Deny("active_work_stranded", "/" + targetKind, targetKind: targetKind);
            }
            // A definition delete also needs every matching record to be purge-eligible under
            // EffectiveBound. Deletes of other target kinds ignore retention age.
            if (action == "delete" && targetKind == "definition" &&
                matches.Any(row => !EligibleFor("purge", row, req.Now)))
            {
                return WorkflowVNextRetention.Deny("definition_has_protected_instances", "/definition", targetKind: "definition");
            }

            var affected = new List<string>();
            foreach (var row in matches)
            {
                ApplyAction(action, row, req.Now);
                affected.Add(row.Id);
                if (action == "delete")
                {
                    _records.Remove(row.Id);
                }
            }

            // After a delete, the orphan sweep covers the whole account. It removes every record
            // whose RunId no longer resolves, unless that record is held.
            if (action == "delete")
            {
                foreach (var orphan in FindOrphans(req.AccountId).Where(o => !IsHeld(o)).ToArray())
                {
                    _records.Remove(orphan.Id);
                    affected.Add(orphan.Id);
                }
            }

            Audit(req.Now, action);
            // Distinct keeps the first-seen order of the ids.
            var ids = affected.Distinct(StringComparer.Ordinal).ToArray();
            // The ids are passed into different positional arguments of Allow depending on the
            // action.
            return action switch
            {
                "delete" => WorkflowVNextRetention.Allow("deleted", deleted: ids),
                "archive" => WorkflowVNextRetention.Allow("archived", null, null, null, null, null, ids),
                _ => WorkflowVNextRetention.Allow("compacted", null, null, null, null, null, null, ids),
            };
        }
    }

    /// <summary>
    /// Changes one record in place. A delete only removes the row. An archive stamps ArchivedAt and
    /// the archived status and keeps the payload. Any other action compacts the record.
    /// </summary>
    private void ApplyAction(string action, StoredRecord row, long now)
    {
        if (action == "delete")
        {
            _records.Remove(row.Id);
            return;
        }

        if (action == "archive")
        {
            row.ArchivedAt = now;
            row.LifecycleStatus = "archived";
            return;
        }

        // Compaction drops the payload and stamps CompactedAt. It keeps an archived lifecycle
        // status rather than replacing it with "compacted".
        row.Payload = null;
        row.CompactedAt = now;
        if (row.LifecycleStatus != "archived")
        {
            row.LifecycleStatus = "compacted";
        }
        // Metadata is replaced by a marker object, so a compacted record keeps no earlier
        // metadata.
        row.Metadata = WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("redaction", "compacted");
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Runs under the caller's lock. With repair, every orphan is removed and listed as repaired,
    /// and the orphan list is then emptied. Without repair, finding orphans produces a denial that
    /// still lists their ids.
    /// </summary>
    private RetentionDecision ReconcileUnlocked(string accountId, bool repair)
    {
        var guard = IdentityGuard(accountId);
        if (guard is not null)
        {
            return guard;
        }
        if (!_policies.ContainsKey(AccountKey(accountId)))
        {
            return WorkflowVNextRetention.Deny("missing_retention_policy");
        }

        var orphans = FindOrphans(accountId);
        var repaired = new List<string>();
        if (repair)
        {
            foreach (var orphan in orphans.ToArray())
            {
                _records.Remove(orphan.Id);
                repaired.Add(orphan.Id);
            }
            orphans = [];
        }

        if (orphans.Count > 0 && !repair)
        {
            // Built directly rather than through Deny, so the orphan ids and the repaired list can
            // be attached to the denial.
            return new RetentionDecision(
                false,
                "reconcile",
                "orphan_reference",
                "denied",
                WorkflowVNextRetention.TypedError("orphan_reference", "/records"),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                orphans.Select(row => row.Id).ToArray(),
                repaired,
                false);
        }

        return WorkflowVNextRetention.Allow("reconciled", orphans: orphans.Select(row => row.Id).ToArray(), repaired: repaired);
    }

    /// <summary>
    /// Called from AdvanceJob while the lock is already held. It takes the lock again through
    /// ExportRecords and exports every class.
    /// </summary>
    private RetentionDecision ExportRecordsUnlocked(string accountId)
    {
        return ExportRecords(accountId);
    }

    /// <summary>
    /// A run target matches both the run-history row whose id is the run id and every record whose
    /// RunId points at it. An unknown kind matches nothing.
    /// </summary>
    private List<StoredRecord> MatchingRecords(string accountId, string targetKind, string targetId)
    {
        var rows = _records.Values.Where(row => row.AccountId == accountId);
        return targetKind switch
        {
            "account" => rows.ToList(),
            "record" => rows.Where(row => row.Id == targetId).ToList(),
            "run" => rows.Where(row => row.Id == targetId || row.RunId == targetId).ToList(),
            "instance" => rows.Where(row => row.InstanceId == targetId).ToList(),
            "definition" => rows.Where(row => row.DefinitionId == targetId).ToList(),
            _ => [],
        };
    }

    /// <summary>
    /// Returns true when any record of another account matches the target. A blank id, or the
    /// account kind, is never treated as foreign.
    /// </summary>
    private bool FindForeign(string accountId, string targetKind, string targetId)
    {
        if (string.IsNullOrWhiteSpace(targetId) || targetKind == "account")
        {
            return false;
        }

        return _records.Values.Any(row => row.AccountId != accountId &&
                                          targetKind switch
                                          {
                                              "record" => row.Id == targetId,
                                              "run" => row.Id == targetId || row.RunId == targetId,
                                              "instance" => row.InstanceId == targetId,
                                              "definition" => row.DefinitionId == targetId,
                                              _ => false,
                                          });
    }

    /// <summary>
    /// Filters to one account and an optional class, then sorts with CompareRecords.
    /// </summary>
    private List<StoredRecord> ListUnlocked(string accountId, string? className)
    {
        return _records.Values
            .Where(row => row.AccountId == accountId && (className is null || row.Class == className))
            .OrderBy(row => row, Comparer<StoredRecord>.Create(CompareRecords))
            .ToList();
    }

    /// <summary>
    /// Candidates follow account order, then the order of Classes, then CompareRecords within each
    /// class. Already processed ids are left out, and records whose class is not in Classes are
    /// never candidates.
    /// </summary>
    private List<StoredRecord> JobCandidates(StoredJob job)
    {
        var all = new List<StoredRecord>();
        foreach (var accountId in JobAccounts(job))
        {
            foreach (var className in WorkflowVNextRetention.Classes)
            {
                foreach (var item in _records.Values
                             .Where(item => item.AccountId == accountId && item.Class == className)
                             .OrderBy(item => item, Comparer<StoredRecord>.Create(CompareRecords)))
                {
                    if (!job.ProcessedIds.Contains(item.Id))
                    {
                        all.Add(item);
                    }
                }
            }
        }

        return all;
    }

    /// <summary>
    /// Times are in milliseconds, and a missing bound makes nothing eligible. Example: with
    /// CreatedAt 1,000 and RetainDays 30, 30 × 86,400,000 = 2,592,000,000, so purge becomes
    /// eligible once now is at least 2,592,001,000.
    /// </summary>
    private bool EligibleFor(string kind, StoredRecord row, long now)
    {
        var bounds = EffectiveBound(row);
        if (bounds is null)
        {
            return false;
        }

        if (kind == "purge")
        {
            // Purge is also allowed before the age limit when the record is among the excess
            // oldest in its group.
            return row.CreatedAt + bounds.RetainDays * 86_400_000L <= now || OverMaxCount(row, bounds);
        }
        if (kind == "archive")
        {
            // Archive skips records already archived, and compact skips records already compacted,
            // so each action applies at most once per record.
            return row.CreatedAt + bounds.ArchiveAfterDays * 86_400_000L <= now && row.LifecycleStatus != "archived";
        }
        if (kind == "compact")
        {
            return row.CreatedAt + bounds.CompactAfterDays * 86_400_000L <= now && row.CompactedAt is null;
        }

        return false;
    }

    /// <summary>
    /// Groups by account, class and instance, with a missing instance grouped as "". Example: five
    /// records in one group with MaxCount 3 gives 5 − 3 = 2, so the two oldest in CompareRecords
    /// order are over the count and the newest three are not.
    /// </summary>
    private bool OverMaxCount(StoredRecord row, RetentionBound bounds)
    {
        var within = _records.Values
            .Where(item => item.AccountId == row.AccountId &&
                           item.Class == row.Class &&
                           (item.InstanceId ?? "") == (row.InstanceId ?? ""))
            .OrderBy(item => item, Comparer<StoredRecord>.Create(CompareRecords))
            .ToList();
        if (within.Count <= bounds.MaxCount)
        {
            return false;
        }
        return within.Take(within.Count - bounds.MaxCount).Any(item => item.Id == row.Id);
    }

    /// <summary>
    /// Uses the instance policy's bounds when one exists for the record's instance, otherwise the
    /// account's. A class the instance overlay lacks falls back to the account bound. There is no
    /// bound when the account has no policy.
    /// </summary>
    private RetentionBound? EffectiveBound(StoredRecord row)
    {
        if (!_policies.TryGetValue(AccountKey(row.AccountId), out var account))
        {
            return null;
        }

        var overlay = row.InstanceId is not null && _policies.TryGetValue(InstanceKey(row.InstanceId), out var instance)
            ? instance.Bounds
            : account.Bounds;
        return overlay.TryGetValue(row.Class, out var bound) ? bound : account.Bounds.TryGetValue(row.Class, out var fallback) ? fallback : null;
    }

    /// <summary>
    /// Only run-history, attempts, waits and human-tasks records can be active; every other class
    /// is never active.
    /// </summary>
    private static bool IsActive(StoredRecord row)
    {
        return row.Class switch
        {
            "run-history" or "attempts" => WorkflowVNextRetention.ActiveRunStatuses.Contains(row.Status),
            "waits" => WorkflowVNextRetention.ActiveWaitStatuses.Contains(row.Status),
            "human-tasks" => WorkflowVNextRetention.ActiveHumanStatuses.Contains(row.Status),
            _ => false,
        };
    }

    /// <summary>
    /// Only holds of the record's own account count. A run hold matches either the record's RunId
    /// or its id, so it covers the run-history row and its dependents.
    /// </summary>
    private bool IsHeld(StoredRecord row)
    {
        foreach (var hold in _holds.Values)
        {
            if (hold.AccountId != row.AccountId)
            {
                continue;
            }

            if (hold.TargetKind == "account" && hold.TargetId == row.AccountId)
            {
                return true;
            }
            if (hold.TargetKind == "definition" && hold.TargetId == row.DefinitionId)
            {
                return true;
            }
            if (hold.TargetKind == "instance" && hold.TargetId == row.InstanceId)
            {
                return true;
            }
            if (hold.TargetKind == "run" && (hold.TargetId == row.RunId || hold.TargetId == row.Id))
            {
                return true;
            }
            if (hold.TargetKind == "record" && hold.TargetId == row.Id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Callers run this after rows are removed. A deleted run-history row no longer supplies ids to
    /// the set, so its dependents appear here.
    /// </summary>
    private List<StoredRecord> FindOrphans(string accountId)
    {
        // Orphans are non-run-history records whose RunId names neither the id nor the RunId of any
        // run-history record in the same account. A record without a RunId is never an orphan.
        var runs = _records.Values
            .Where(row => row.AccountId == accountId && row.Class == "run-history")
            .SelectMany(row => row.RunId is null ? new[] { row.Id } : new[] { row.Id, row.RunId })
            .ToHashSet(StringComparer.Ordinal);
        return _records.Values
            .Where(row => row.AccountId == accountId && row.Class != "run-history" &&
                         row.RunId is not null && !runs.Contains(row.RunId))
            .ToList();
    }

    /// <summary>
    /// Called right after a run-history row is removed. Only orphans that point at this run by its
    /// id or run id are deleted, and held, active or already processed ones are kept. UpdatedAt was
    /// stamped at the start of AdvanceJob, so it serves as the time here.
    /// </summary>
    private void CascadeOrphansForRun(StoredJob job, StoredRecord row)
    {
        if (row.Class != "run-history")
        {
            return;
        }

        foreach (var orphan in FindOrphans(row.AccountId).ToArray())
        {
            if (orphan.RunId == row.Id || orphan.RunId == row.RunId)
            {
                if (!job.ProcessedIds.Contains(orphan.Id) && !IsHeld(orphan) && !IsActive(orphan))
                {
                    _records.Remove(orphan.Id);
                    job.Progress.Deleted += 1;
                    MarkProcessed(job, orphan, job.UpdatedAt);
                }
            }
        }
    }

    /// <summary>
    /// Sorts by account (ordinal), then class position in Classes, then CreatedAt, then id. The
    /// final id comparison makes the order total, so ties on time stay stable.
    /// </summary>
    private static int CompareRecords(StoredRecord a, StoredRecord b)
    {
        var accountCompare = string.CompareOrdinal(a.AccountId, b.AccountId);
        if (accountCompare != 0)
        {
            return accountCompare;
        }

        var classCompare = ClassIndex(a.Class).CompareTo(ClassIndex(b.Class));
        if (classCompare != 0)
        {
            return classCompare;
        }

        if (a.CreatedAt != b.CreatedAt)
        {
            return a.CreatedAt.CompareTo(b.CreatedAt);
        }

        return string.CompareOrdinal(a.Id, b.Id);
    }

    /// <summary>
    /// Unknown class names sort after every known class.
    /// </summary>
    private static int ClassIndex(string name)
    {
        var names = WorkflowVNextRetention.Classes.ToList();
        var index = names.IndexOf(name);
        return index >= 0 ? index : WorkflowVNextRetention.Classes.Count;
    }

    /// <summary>
    /// The cursor records the row's own CreatedAt, not the processing time, together with the
    /// running processed count.
    /// </summary>
    private static void MarkProcessed(StoredJob job, StoredRecord row, long now)
    {
        job.ProcessedIds.Add(row.Id);
        job.Progress.Processed += 1;
        job.Cursor = new RetentionCursor(row.AccountId, row.Class, row.Id, row.CreatedAt, job.Progress.Processed);
        job.UpdatedAt = now;
    }

    /// <summary>
    /// A job without an account resolves the account set on every call, so accounts published after
    /// the job started are included.
    /// </summary>
    private List<string> JobAccounts(StoredJob job)
    {
        return job.AccountId is null ? KnownAccounts() : [job.AccountId];
    }

    /// <summary>
    /// Only account-scope policies count. The ids are sorted ordinally, so jobs walk accounts in a
    /// fixed order.
    /// </summary>
    private List<string> KnownAccounts()
    {
        return _policies.Values
            .Where(policy => policy.Scope == "account" && policy.AccountId is not null)
            .Select(policy => policy.AccountId!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Any single value that looks like a secret rejects the request with a generic
    /// secret_in_policy denial, without a path.
    /// </summary>
    private RetentionDecision? IdentityGuard(params string?[] values)
    {
        foreach (var value in values)
        {
            if (WorkflowVNextRetention.LooksLikeSecret(value))
            {
                return WorkflowVNextRetention.Deny("secret_in_policy");
            }
        }
        return null;
    }

    /// <summary>
    /// Paired with InstanceKey to keep both policy kinds apart in one dictionary.
    /// </summary>
    private static string AccountKey(string accountId) => "account:" + accountId;

    private static string InstanceKey(string instanceId) => "instance:" + instanceId;

    /// <summary>
    /// Blank strings become null and other strings are trimmed, so stored ids never carry
    /// surrounding whitespace.
    /// </summary>
    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Increments before formatting, so the first generated id after construction ends in 1.
    /// </summary>
    private string NextId(string prefix)
    {
        _seq++;
        return $"{prefix}{_seq}";
    }

    /// <summary>
    /// Example: a hold placed with now 42 adds "42:held".
    /// </summary>
    private void Audit(long at, string action)
    {
        _audit.Add($"{at}:{action}");
    }

    /// <summary>
    /// Classes without a listed prefix get "wret_".
    /// </summary>
    private static string PrefixFor(string className)
    {
        return className switch
        {
            "run-history" => "wrun_",
            "attempts" => "wattempt_",
            "logs" => "wlog_",
            "input-snapshots" => "wsnapin_",
            "output-snapshots" => "wsnapout_",
            "state" => "wstate_",
            "waits" => "wwait_",
            "receipts" => "wreceipt_",
            "human-tasks" => "whtask_",
            _ => "wret_",
        };
    }

    /// <summary>
    /// The view carries the stored payload and metadata elements as they are.
    /// </summary>
    private static RetentionRecordView ViewOf(StoredRecord row)
    {
        return new RetentionRecordView(
            row.Id,
            row.Class,
            row.AccountId,
            row.InstanceId,
            row.DefinitionId,
            row.RunId,
            row.Status,
            row.CreatedAt,
            row.ArchivedAt,
            row.CompactedAt,
            row.LifecycleStatus,
            row.Payload,
            row.Metadata);
    }

    /// <summary>
    /// The view passes on the job's current cursor, progress and artifact.
    /// </summary>
    private static RetentionJobView ViewOf(StoredJob job)
    {
        return new RetentionJobView(
            job.JobId,
            job.AccountId,
            job.Kind,
            job.Status,
            job.Cursor,
            job.Progress,
            job.Artifact);
    }

    /// <summary>
    /// JSON null or undefined values become null. Anything else is cloned, so it stays valid after
    /// its source document is disposed.
    /// </summary>
    private static JsonElement? Clone(JsonElement? value)
        => value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : value.Value.Clone();

    /// <summary>
    /// Gives a new record metadata that is an empty object rather than missing.
    /// </summary>
    private static JsonElement EmptyObject()
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Unlike WriteRecords, this leaves out archivedAt and compactedAt and adds a per-record
    /// redaction flag that reads "compacted" once CompactedAt is set.
    /// </summary>
    private static void WriteRedactedRecord(Utf8JsonWriter writer, StoredRecord row)
    {
        writer.WriteStartObject();
        writer.WriteString("id", row.Id);
        writer.WriteString("class", row.Class);
        writer.WriteString("accountId", row.AccountId);
        if (row.InstanceId is not null)
        {
            writer.WriteString("instanceId", row.InstanceId);
        }
        if (row.DefinitionId is not null)
        {
            writer.WriteString("definitionId", row.DefinitionId);
        }
        if (row.RunId is not null)
        {
            writer.WriteString("runId", row.RunId);
        }
        writer.WriteString("status", row.Status);
        writer.WriteNumber("createdAt", row.CreatedAt);
        writer.WriteString("lifecycleStatus", row.LifecycleStatus);
        writer.WriteString("redaction", row.CompactedAt is null ? "none-required" : "compacted");
        if (row.Metadata is { } metadata)
        {
            writer.WritePropertyName("metadata");
            metadata.WriteTo(writer);
        }
        if (row.Payload is { } payload)
        {
            writer.WritePropertyName("payload");
            payload.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Each policy is written with its scope, its source and one object per class holding its four
    /// bound numbers; ReadPolicies reads back the same layout.
    /// </summary>
    private void WritePolicies(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("policies");
        writer.WriteStartArray();
        foreach (var policy in _policies.Values)
        {
            writer.WriteStartObject();
            writer.WriteString("accountId", policy.AccountId);
            if (policy.InstanceId is not null)
            {
                writer.WriteString("instanceId", policy.InstanceId);
            }
            writer.WriteString("scope", policy.Scope);
            writer.WriteString("source", policy.Source);
            writer.WritePropertyName("bounds");
            writer.WriteStartObject();
            foreach (var (className, bounds) in policy.Bounds)
            {
                writer.WritePropertyName(className);
                writer.WriteStartObject();
                writer.WriteNumber("retainDays", bounds.RetainDays);
                writer.WriteNumber("maxCount", bounds.MaxCount);
                writer.WriteNumber("archiveAfterDays", bounds.ArchiveAfterDays);
                writer.WriteNumber("compactAfterDays", bounds.CompactAfterDays);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes every record of every account, including payloads, in the layout ReadRecords expects.
    /// </summary>
    private void WriteRecords(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("records");
        writer.WriteStartArray();
        foreach (var row in _records.Values)
        {
            writer.WriteStartObject();
            writer.WriteString("id", row.Id);
            writer.WriteString("class", row.Class);
            writer.WriteString("accountId", row.AccountId);
            if (row.InstanceId is not null)
            {
                writer.WriteString("instanceId", row.InstanceId);
            }
            if (row.DefinitionId is not null)
            {
                writer.WriteString("definitionId", row.DefinitionId);
            }
            if (row.RunId is not null)
            {
                writer.WriteString("runId", row.RunId);
            }
            writer.WriteString("status", row.Status);
            writer.WriteNumber("createdAt", row.CreatedAt);
            if (row.ArchivedAt is not null)
            {
                writer.WriteNumber("archivedAt", row.ArchivedAt.Value);
            }
            if (row.CompactedAt is not null)
            {
                writer.WriteNumber("compactedAt", row.CompactedAt.Value);
            }
            writer.WriteString("lifecycleStatus", row.LifecycleStatus);
            if (row.Metadata is { } metadata)
            {
                writer.WritePropertyName("metadata");
                metadata.WriteTo(writer);
            }
            if (row.Payload is { } payload)
            {
                writer.WritePropertyName("payload");
                payload.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Holds are written with every field ReadHolds needs to rebuild them.
    /// </summary>
    private void WriteHolds(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("holds");
        writer.WriteStartArray();
        foreach (var hold in _holds.Values)
        {
            writer.WriteStartObject();
            writer.WriteString("holdId", hold.HoldId);
            writer.WriteString("accountId", hold.AccountId);
            writer.WriteString("targetKind", hold.TargetKind);
            writer.WriteString("targetId", hold.TargetId);
            writer.WriteString("reason", hold.Reason);
            writer.WriteNumber("createdAt", hold.CreatedAt);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// The processed ids, markers included, are written so a restored job can resume without
    /// repeating work. The cursor omits its null fields.
    /// </summary>
    private void WriteJobs(Utf8JsonWriter writer)
    {
        writer.WritePropertyName("jobs");
        writer.WriteStartArray();
        foreach (var job in _jobs.Values)
        {
            writer.WriteStartObject();
            writer.WriteString("jobId", job.JobId);
            if (job.AccountId is not null)
            {
                writer.WriteString("accountId", job.AccountId);
            }
            writer.WriteString("kind", job.Kind);
            writer.WriteString("status", job.Status);
            writer.WriteNumber("startedAt", job.StartedAt);
            writer.WriteNumber("updatedAt", job.UpdatedAt);
            writer.WritePropertyName("cursor");
            writer.WriteStartObject();
            if (job.Cursor.AccountId is not null)
            {
                writer.WriteString("accountId", job.Cursor.AccountId);
            }
            if (job.Cursor.ClassName is not null)
            {
                writer.WriteString("className", job.Cursor.ClassName);
            }
            if (job.Cursor.RecordId is not null)
            {
                writer.WriteString("recordId", job.Cursor.RecordId);
            }
            if (job.Cursor.CreatedAt is not null)
            {
                writer.WriteNumber("createdAt", job.Cursor.CreatedAt.Value);
            }
            writer.WriteNumber("processed", job.Cursor.Processed);
            writer.WriteEndObject();
            writer.WritePropertyName("progress");
            writer.WriteStartObject();
            writer.WriteNumber("processed", job.Progress.Processed);
            writer.WriteNumber("deleted", job.Progress.Deleted);
            writer.WriteNumber("archived", job.Progress.Archived);
            writer.WriteNumber("compacted", job.Progress.Compacted);
            writer.WriteNumber("skipped", job.Progress.Skipped);
            writer.WriteNumber("held", job.Progress.Held);
            writer.WriteNumber("exported", job.Progress.Exported);
            writer.WriteNumber("repaired", job.Progress.Repaired);
            writer.WriteEndObject();
            writer.WritePropertyName("processedIds");
            writer.WriteStartArray();
            foreach (var processed in job.ProcessedIds)
            {
                writer.WriteStringValue(processed);
            }
            writer.WriteEndArray();
            if (job.Artifact is { } artifact)
            {
                writer.WritePropertyName("artifact");
                artifact.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// The key is rebuilt from the presence of instanceId. A missing scope is inferred from that,
    /// and a missing source defaults to "admin".
    /// </summary>
    private void ReadPolicies(JsonElement snapshot)
    {
        if (!snapshot.TryGetProperty("policies", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var element in array.EnumerateArray())
        {
            var accountId = WorkflowVNextRetention.StringProp(element, "accountId");
            if (accountId is null)
            {
                continue;
            }

            var instanceId = WorkflowVNextRetention.StringProp(element, "instanceId");
            var bounds = WorkflowVNextRetention.ReadBounds(element);
            var key = instanceId is null ? AccountKey(accountId) : InstanceKey(instanceId);
            _policies[key] = new StoredPolicy(
                accountId,
                instanceId,
                WorkflowVNextRetention.StringProp(element, "scope") ?? (instanceId is null ? "account" : "instance"),
                WorkflowVNextRetention.StringProp(element, "source") ?? "admin",
                new Dictionary<string, RetentionBound>(bounds, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Entries lacking id, class or account are skipped. A later entry with the same id overwrites
    /// an earlier one, and a missing createdAt becomes 0.
    /// </summary>
    private void ReadRecords(JsonElement snapshot)
    {
        if (!snapshot.TryGetProperty("records", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var element in array.EnumerateArray())
        {
            var id = WorkflowVNextRetention.StringProp(element, "id");
            var className = WorkflowVNextRetention.StringProp(element, "class");
            var accountId = WorkflowVNextRetention.StringProp(element, "accountId");
            if (id is null || className is null || accountId is null)
            {
                continue;
            }

            _records[id] = new StoredRecord
            {
                Id = id,
                Class = className,
                AccountId = accountId,
                InstanceId = WorkflowVNextRetention.StringProp(element, "instanceId"),
                DefinitionId = WorkflowVNextRetention.StringProp(element, "definitionId"),
                RunId = WorkflowVNextRetention.StringProp(element, "runId"),
                Status = WorkflowVNextRetention.StringProp(element, "status") ?? "succeeded",
                CreatedAt = LongProp(element, "createdAt"),
                ArchivedAt = OptionalLong(element, "archivedAt"),
                CompactedAt = OptionalLong(element, "compactedAt"),
                LifecycleStatus = WorkflowVNextRetention.StringProp(element, "lifecycleStatus") ?? "active",
                Payload = Clone(ObjectProp(element, "payload")),
                Metadata = Clone(ObjectProp(element, "metadata")) ?? EmptyObject(),
            };
        }
    }

    /// <summary>
    /// Entries lacking any of the four identity fields are skipped. A missing reason becomes
    /// "legal".
    /// </summary>
    private void ReadHolds(JsonElement snapshot)
    {
        if (!snapshot.TryGetProperty("holds", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var element in array.EnumerateArray())
        {
            var holdId = WorkflowVNextRetention.StringProp(element, "holdId");
            var accountId = WorkflowVNextRetention.StringProp(element, "accountId");
            var targetKind = WorkflowVNextRetention.StringProp(element, "targetKind");
            var targetId = WorkflowVNextRetention.StringProp(element, "targetId");
            if (holdId is null || accountId is null || targetKind is null || targetId is null)
            {
                continue;
            }

            _holds[holdId] = new StoredHold(
                holdId,
                accountId,
                targetKind,
                targetId,
                WorkflowVNextRetention.StringProp(element, "reason") ?? "legal",
                LongProp(element, "createdAt"));
        }
    }

    /// <summary>
    /// Jobs come back with their status as written, so a running or crashed job can be advanced
    /// again after a restore. Non-string processed ids are dropped.
    /// </summary>
    private void ReadJobs(JsonElement snapshot)
    {
        if (!snapshot.TryGetProperty("jobs", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var element in array.EnumerateArray())
        {
            var jobId = WorkflowVNextRetention.StringProp(element, "jobId");
            if (jobId is null)
            {
                continue;
            }

            var processed = new List<string>();
            if (element.TryGetProperty("processedIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in ids.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } value)
                    {
                        processed.Add(value);
                    }
                }
            }

            var cursor = ObjectProp(element, "cursor");
            var progress = ObjectProp(element, "progress");
            _jobs[jobId] = new StoredJob
            {
                JobId = jobId,
                AccountId = WorkflowVNextRetention.StringProp(element, "accountId"),
                Kind = WorkflowVNextRetention.StringProp(element, "kind") ?? "purge",
                Status = WorkflowVNextRetention.StringProp(element, "status") ?? "running",
                Cursor = new RetentionCursor(
                    cursor is null ? null : WorkflowVNextRetention.StringProp(cursor.Value, "accountId"),
                    cursor is null ? null : WorkflowVNextRetention.StringProp(cursor.Value, "className"),
                    cursor is null ? null : WorkflowVNextRetention.StringProp(cursor.Value, "recordId"),
                    cursor is null ? null : OptionalLong(cursor.Value, "createdAt"),
                    cursor is null ? 0 : IntProp(cursor.Value, "processed")),
                Progress = new RetentionProgress(
                    progress is null ? 0 : IntProp(progress.Value, "processed"),
                    progress is null ? 0 : IntProp(progress.Value, "deleted"),
                    progress is null ? 0 : IntProp(progress.Value, "archived"),
                    progress is null ? 0 : IntProp(progress.Value, "compacted"),
                    progress is null ? 0 : IntProp(progress.Value, "skipped"),
                    progress is null ? 0 : IntProp(progress.Value, "held"),
                    progress is null ? 0 : IntProp(progress.Value, "exported"),
                    progress is null ? 0 : IntProp(progress.Value, "repaired")),
                ProcessedIds = processed,
                StartedAt = LongProp(element, "startedAt"),
                UpdatedAt = LongProp(element, "updatedAt"),
                Artifact = Clone(ObjectProp(element, "artifact")),
            };
        }
    }

    /// <summary>
    /// Scope is "account" or "instance"; KnownAccounts counts only "account" entries.
    /// </summary>
    private sealed record StoredPolicy(
        string AccountId,
        string? InstanceId,
        string Scope,
        string Source,
        Dictionary<string, RetentionBound> Bounds);

    /// <summary>
    /// Holds are immutable; placing a hold with the same id replaces the whole entry.
    /// </summary>
    private sealed record StoredHold(
        string HoldId,
        string AccountId,
        string TargetKind,
        string TargetId,
        string Reason,
        long CreatedAt);

    /// <summary>
    /// Mutable on purpose: archive and compact change these fields in place. Views copy the field
    /// values at the moment they are made.
    /// </summary>
    private sealed class StoredRecord
    {
        public required string Id { get; set; }
        public required string Class { get; set; }
        public required string AccountId { get; set; }
        public string? InstanceId { get; set; }
        public string? DefinitionId { get; set; }
        public string? RunId { get; set; }
        public string Status { get; set; } = "succeeded";
        public long CreatedAt { get; set; }
        public long? ArchivedAt { get; set; }
        public long? CompactedAt { get; set; }
        public string LifecycleStatus { get; set; } = "active";
        public JsonElement? Payload { get; set; }
        public JsonElement? Metadata { get; set; }
    }

    /// <summary>
    /// Mutated in place by AdvanceJob and CrashJob while the lock is held.
    /// </summary>
    private sealed class StoredJob
    {
        public required string JobId { get; set; }
        public string? AccountId { get; set; }
        public string Kind { get; set; } = "purge";
        public string Status { get; set; } = "running";
        public RetentionCursor Cursor { get; set; } = new(null, null, null, null, 0);
        public RetentionProgress Progress { get; set; } = new(0, 0, 0, 0, 0, 0, 0, 0);
        public List<string> ProcessedIds { get; set; } = [];
        public long StartedAt { get; set; }
        public long UpdatedAt { get; set; }
        public JsonElement? Artifact { get; set; }
    }

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0.
    /// </summary>
    private static long LongProp(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed) ? parsed : 0;

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0.
    /// </summary>
    private static int IntProp(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : 0;

    /// <summary>
    /// Like LongProp, but gives null instead of 0, so an absent timestamp stays absent.
    /// </summary>
    private static long? OptionalLong(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed) ? parsed : null;

    /// <summary>
    /// Only objects and arrays are taken, and they are cloned. Any other kind, such as a string
    /// payload, reads as null.
    /// </summary>
    private static JsonElement? ObjectProp(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? value.Clone() : null;
}
