/*
 * Stores per-application native dependency graphs through one EF Core context: candidate
 * generations with their node rows, a pointer row per account and application, binding history,
 * consents and service bindings. Generations are deduplicated by graph digest. Every pointer
 * change is gated by a caller-held revision and increments that revision. The usual order of calls
 * is CreateCandidateGenerationAsync, then MarkCandidatePendingAsync, then
 * TryPromoteGenerationAsync, with RecoverAsync settling a pointer left in candidate_pending.
 * Because every method saves through the same context, entities from a rejected save are detached
 * so a later SaveChangesAsync does not send them again. First-insert unique races on generations
 * and pointers are recognised for PostgreSQL and SQLite and resolved by rereading the winning row.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Microsoft.Data.Sqlite;
using Dramenex.Cell.Db.Entities;
using Dramenex.ServiceCatalog;

namespace Dramenex.Cell.Db;

/// <summary>
/// Durable graph generations and an active pointer with revision-checked
/// promotion and a recovery path distinguishing an interrupted pending
/// candidate from the active one. ActiveGenerationId starts null and
/// <see cref="CellNativeDependencyActivePointer.Phase"/> tracks
/// none|candidate_pending|active. Lifecycle history is recorded as
/// <see cref="CellNativeDependencyGenerationBinding"/> rows.
/// </summary>
public sealed class NativeDependencyGraphRepository
{
    /// <summary>
    /// Shared by every method. One SaveChangesAsync commits everything the context is tracking,
    /// which is why the failure paths detach rejected entities.
    /// </summary>
    private readonly CellDbContext _context;

    public NativeDependencyGraphRepository(CellDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Each id is a type prefix followed by the GUID in "N" format, which is 32 hex digits with no
    /// hyphens. For example, "ndgen_" plus 32 characters gives 38 characters.
    /// </summary>
    public static string NewGenerationId() => "ndgen_" + Guid.NewGuid().ToString("N");
    public static string NewNodeId() => "ndnode_" + Guid.NewGuid().ToString("N");
    public static string NewPointerId() => "ndptr_" + Guid.NewGuid().ToString("N");
    public static string NewBindingId() => "ndbind_" + Guid.NewGuid().ToString("N");
    public static string NewConsentId() => "ndcon_" + Guid.NewGuid().ToString("N");
    public static string NewServiceBindingId() => "ndsvc_" + Guid.NewGuid().ToString("N");

    public Task<CellNativeDependencyGraphGeneration?> GetGenerationAsync(string accountId, string applicationId, string generationId, CancellationToken ct = default) =>
        _context.NativeDependencyGraphGenerations.AsNoTracking()
            .FirstOrDefaultAsync(generation => generation.AccountId == accountId && generation.ApplicationId == applicationId && generation.Id == generationId, ct);

    /// <summary>
    /// Picks the newest binding by BoundAt across all generations of the application. If two
    /// bindings share a BoundAt, the query does not fix which one is returned.
    /// </summary>
    public Task<CellNativeDependencyGenerationBinding?> GetLatestBindingAsync(string accountId, string applicationId, CancellationToken ct = default) =>
        _context.NativeDependencyGenerationBindings.AsNoTracking()
            .Where(binding => binding.AccountId == accountId && binding.ApplicationId == applicationId)
            .OrderByDescending(binding => binding.BoundAt)
            .FirstOrDefaultAsync(ct);

    public Task<CellNativeDependencyGenerationBinding?> GetLatestBindingForGenerationAsync(string accountId, string applicationId, string generationId, CancellationToken ct = default) =>
        _context.NativeDependencyGenerationBindings.AsNoTracking()
            .Where(binding => binding.AccountId == accountId && binding.ApplicationId == applicationId && binding.GenerationId == generationId)
            .OrderByDescending(binding => binding.BoundAt)
            .FirstOrDefaultAsync(ct);

    public async Task<CellNativeDependencyGraphGeneration> CreateCandidateGenerationAsync(
        string accountId, string applicationId, IReadOnlyList<NativeDependencyGraphNode> nodes, int graphRevision, long now, CancellationToken ct = default)
    {
        // The digest covers the node list and graphRevision. It is both the deduplication key and
        // the value compared again after a lost insert race.
        var digest = NativeDependencyGraphLock.ComputeDigest(nodes, graphRevision, 1).Value;

        // Idempotency: an identical graph image for the same application is the same candidate.
        var existing = await _context.NativeDependencyGraphGenerations.AsNoTracking()
            .FirstOrDefaultAsync(g => g.AccountId == accountId && g.ApplicationId == applicationId && g.GraphDigest == digest, ct)
            .ConfigureAwait(false);
        if (existing is not null) return existing;

        // Builds a new generation only when no row with this digest exists yet. The generation and
        // its nodes are added to the context and committed by the single save below, so they
        // persist together or not at all.
        var generation = new CellNativeDependencyGraphGeneration
        {
            Id = NewGenerationId(),
            AccountId = accountId,
            ApplicationId = applicationId,
            GraphDigest = digest,
            GraphRevision = graphRevision,
            CreatedAt = now,
        };
        _context.NativeDependencyGraphGenerations.Add(generation);
        foreach (var node in nodes)
        {
            // Each node row carries its generation id and the account id, which is how
            // GetGenerationNodesAsync finds it again. Capabilities are stored as a JSON array.
            _context.NativeDependencyGraphNodes.Add(new CellNativeDependencyGraphNode
            {
                Id = NewNodeId(),
                AccountId = accountId,
                GenerationId = generation.Id,
                PackageId = node.PackageId,
                Version = node.Version,
                Rid = node.Rid,
                ArtifactDigest = node.ArtifactDigest,
                Required = node.Required,
                ServiceAbi = node.ServiceAbi,
                CapabilitiesJson = JsonSerializer.Serialize(node.Capabilities),
            });
        }

        try
        {
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException firstInsertFailure)
        {
            // Records the classification now, before detaching and rereading. The original
            // exception is then rethrown only after the reread shows whether any row exists.
            var expectedRace = IsExpectedUniqueConflict(
                firstInsertFailure,
                "UX_native_dependency_graph_generations_Account_App_Digest",
                "native_dependency_graph_generations.AccountId, native_dependency_graph_generations.ApplicationId, native_dependency_graph_generations.GraphDigest");
            // Detaches the generation and all its tracked nodes so this context's next save does
            // not retry the failed inserts.
            DetachCandidate(generation);
            CellNativeDependencyGraphGeneration? winner;
            try
            {
                // Rereads by digest without tracking to find the row another writer committed
                // first.
                winner = await _context.NativeDependencyGraphGenerations.AsNoTracking()
                    .FirstOrDefaultAsync(g => g.AccountId == accountId && g.ApplicationId == applicationId && g.GraphDigest == digest, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception re) when (re is not OperationCanceledException)
            {
                // Any failure other than cancellation during the reread is reported together with
                // the original insert failure, so neither cause is lost.
                throw new NativeDependencyFirstInsertException("graph generation", new AggregateException(firstInsertFailure, re));
            }

            // If no row exists, the insert failed for some other reason. It is surfaced as a
            // first-insert failure rather than a missing generation.
            if (winner is null)
                throw new NativeDependencyFirstInsertException("graph generation", firstInsertFailure);
            // A row exists but the error was not the known digest constraint, so the original
            // exception is rethrown unchanged.
            if (!expectedRace)
                throw;

            // Recomputes the digest from the winner's stored nodes. Matching the stored generation
            // digest alone would not prove its node rows match this graph.
            var winnerNodes = await GetGenerationNodesAsync(accountId, winner.Id, ct).ConfigureAwait(false);
            var winnerDigest = NativeDependencyGraphLock.ComputeDigest(winnerNodes, winner.GraphRevision, 1).Value;
            if (!string.Equals(winnerDigest, digest, StringComparison.Ordinal))
                throw new NativeDependencyFirstInsertException("graph generation integrity", firstInsertFailure);
            return winner;
        }
        return generation;
    }

    /// <summary>
    /// Nodes are returned in whatever order the database yields them, because the query has no
    /// ordering. A capabilities JSON that deserializes to null becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<NativeDependencyGraphNode>> GetGenerationNodesAsync(string accountId, string generationId, CancellationToken ct = default)
    {
        var rows = await _context.NativeDependencyGraphNodes.AsNoTracking()
            .Where(node => node.AccountId == accountId && node.GenerationId == generationId)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows.Select(row => new NativeDependencyGraphNode(
            row.PackageId, row.Version, row.Rid, row.ArtifactDigest, row.Required, row.ServiceAbi,
            JsonSerializer.Deserialize<List<string>>(row.CapabilitiesJson) ?? new List<string>())).ToArray();
    }

    /// <summary>
    /// CAS-mark a candidate pending: only succeeds when the caller-held revision
    /// equals the stored pointer revision.
    /// </summary>
    public async Task<NativeDependencyCasResult> MarkCandidatePendingAsync(
        string accountId, string applicationId, string candidateGenerationId, int expectedRevision, long now, CancellationToken ct = default)
    {
        // Returns the tracked pointer, creating one at revision 1 with phase "none" if absent. A
        // caller that has never read the pointer can therefore pass 1.
        var pointer = await GetOrCreatePointerAsync(accountId, applicationId, now, ct).ConfigureAwait(false);
        // The revision comparison uses the value just loaded. A concurrent writer between this
        // read and the save is caught by the concurrency exception below. Any current phase is
        // accepted here.
        if (pointer.Revision != expectedRevision)
        {
            return new NativeDependencyCasResult(
                NativeDependencyCasOutcome.Stale, pointer.ActiveGenerationId, pointer.Phase, pointer.Revision,
                $"Expected revision {expectedRevision} but pointer is at {pointer.Revision}.");
        }

        // For example, at revision 3 with expectedRevision 3, the pointer records the pending
        // candidate and moves to revision 4. A caller still holding 3 will then get Stale.
        pointer.PendingGenerationId = candidateGenerationId;
        pointer.Phase = "candidate_pending";
        pointer.Revision += 1;
        pointer.UpdatedAt = now;
        try
        {
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Detach the rejected pointer so later reads and saves on this context start fresh.
            _context.Entry(pointer).State = EntityState.Detached;
            // After a rejected save the real pointer state is unknown, so the result carries no
            // active generation, the phase "unknown", and the caller's own expected revision.
            return new NativeDependencyCasResult(NativeDependencyCasOutcome.Stale, null, "unknown", expectedRevision, "Concurrent update; pointer is stale.");
        }
        return new NativeDependencyCasResult(NativeDependencyCasOutcome.Applied, pointer.ActiveGenerationId, pointer.Phase, pointer.Revision, "Candidate recorded as pending promotion.");
    }

    /// <summary>
    /// Promote a candidate to active when the caller-held revision matches and
    /// record a binding row. A concurrent update makes this attempt stale.
    /// </summary>
    public async Task<NativeDependencyCasResult> TryPromoteGenerationAsync(
        string accountId, string applicationId, string candidateGenerationId, int expectedRevision, long now, CancellationToken ct = default,
        string? bindingKind = null)
    {
        // Null is allowed and means the kind is derived below. Any other value must be one of the
        // three literal kinds.
        if (bindingKind is not null and not ("activate" or "supersede" or "rollback"))
            throw new ArgumentOutOfRangeException(nameof(bindingKind), "Native dependency generation binding kind is invalid.");

        var pointer = await GetOrCreatePointerAsync(accountId, applicationId, now, ct).ConfigureAwait(false);
        if (pointer.Revision != expectedRevision)
        {
            return new NativeDependencyCasResult(
                NativeDependencyCasOutcome.Stale, pointer.ActiveGenerationId, pointer.Phase, pointer.Revision,
                $"Expected revision {expectedRevision} but pointer is at {pointer.Revision}.");
        }

        // Promotion neither requires phase candidate_pending nor checks that the candidate equals
        // PendingGenerationId. Only the revision gates it. Pending is cleared either way.
        var previous = pointer.ActiveGenerationId;
        pointer.ActiveGenerationId = candidateGenerationId;
        pointer.PendingGenerationId = null;
        pointer.Phase = "active";
        pointer.Revision += 1;
        pointer.UpdatedAt = now;

        // The binding is added in the same save as the pointer change, so the history row and the
        // new active pointer are committed together. Without an explicit kind, the first promotion
        // of an application (previous null) is "activate" and later ones are "supersede".
        // "rollback" appears only when passed in.
        var binding = _context.NativeDependencyGenerationBindings.Add(new CellNativeDependencyGenerationBinding
        {
            Id = NewBindingId(),
            AccountId = accountId,
            ApplicationId = applicationId,
            GenerationId = candidateGenerationId,
            PreviousGenerationId = previous,
            BindingKind = bindingKind ?? (previous is null ? "activate" : "supersede"),
            BoundAt = now,
        });

        try
        {
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Both the binding and the pointer are detached. Otherwise the binding would be
            // inserted and the stale pointer retried by the next save on this context.
            binding.State = EntityState.Detached;
            _context.Entry(pointer).State = EntityState.Detached;
            return new NativeDependencyCasResult(NativeDependencyCasOutcome.Stale, null, "unknown", expectedRevision, "A concurrent promotion won the race; this attempt is stale.");
        }
        return new NativeDependencyCasResult(NativeDependencyCasOutcome.Applied, candidateGenerationId, "active", pointer.Revision, "Promoted.");
    }

    /// <summary>
    /// Recovery: a node that died mid-promotion leaves Phase=candidate_pending.
    /// If the latest binding is for the pointer's PendingGenerationId, recovery
    /// completes the promotion; otherwise it abandons the pending candidate back
    /// to none/active.
    /// </summary>
    public async Task<NativeDependencyRecoveryResult> RecoverAsync(
        string accountId, string applicationId, long now, CancellationToken ct = default)
    {
        // Loaded with tracking because the pending branches modify and save it. Recovery does not
        // check a caller revision.
        var pointer = await _context.NativeDependencyActivePointers
            .FirstOrDefaultAsync(p => p.AccountId == accountId && p.ApplicationId == applicationId, ct).ConfigureAwait(false);
        if (pointer is null)
            return new NativeDependencyRecoveryResult(NativeDependencyRecoveryOutcome.NoPointer, null, "none");
        // Phases "active" and "none" need no work. Any other phase value, not only
        // candidate_pending, falls through to the branches below.
        if (pointer.Phase == "active")
            return new NativeDependencyRecoveryResult(NativeDependencyRecoveryOutcome.NoOpAlreadyActive, pointer.ActiveGenerationId, pointer.Phase);
        if (pointer.Phase == "none")
            return new NativeDependencyRecoveryResult(NativeDependencyRecoveryOutcome.NoOpNoneActive, null, pointer.Phase);

        // Phase is candidate_pending. Distinguish a candidate whose binding was
        // recorded from one that never reached promotion.
        var bound = await _context.NativeDependencyGenerationBindings
            .Where(binding => binding.AccountId == accountId && binding.ApplicationId == applicationId)
            .OrderByDescending(binding => binding.BoundAt)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Only the single newest binding is compared. An older binding for the pending generation
        // does not count.
        if (bound is not null && bound.GenerationId == pointer.PendingGenerationId)
        {
            // Completing moves the pending id into ActiveGenerationId and bumps the revision, so
            // callers holding the previous revision become stale.
            pointer.ActiveGenerationId = pointer.PendingGenerationId;
            pointer.Phase = "active";
            pointer.PendingGenerationId = null;
            pointer.Revision += 1;
            pointer.UpdatedAt = now;
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
            return new NativeDependencyRecoveryResult(NativeDependencyRecoveryOutcome.CompletedPromotion, pointer.ActiveGenerationId, pointer.Phase);
        }

        // Abandoning restores the phase from the active id. For example, with ActiveGenerationId
        // null and a pending X whose binding is not the newest, the phase becomes "none". With an
        // active Y, the phase is "active" again and Y is kept.
        pointer.Phase = pointer.ActiveGenerationId is null ? "none" : "active";
        pointer.PendingGenerationId = null;
        pointer.Revision += 1;
        pointer.UpdatedAt = now;
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        return new NativeDependencyRecoveryResult(NativeDependencyRecoveryOutcome.AbandonedCandidate, pointer.ActiveGenerationId, pointer.Phase);
    }

    public async Task<CellNativeDependencyGraphGeneration?> GetActiveGenerationAsync(string accountId, string applicationId, CancellationToken ct = default)
    {
        var pointer = await _context.NativeDependencyActivePointers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.AccountId == accountId && p.ApplicationId == applicationId, ct).ConfigureAwait(false);
        // Returns null unless the phase is "active" and an id is set, so a pending candidate never
        // counts as active.
        if (pointer is null || pointer.Phase != "active" || pointer.ActiveGenerationId is null) return null;
        // The generation is matched on account and id only. The id came from the pointer of this
        // application.
        return await _context.NativeDependencyGraphGenerations.AsNoTracking()
            .FirstOrDefaultAsync(g => g.AccountId == accountId && g.Id == pointer.ActiveGenerationId, ct).ConfigureAwait(false);
    }

    public async Task<CellNativeDependencyActivePointer?> GetPointerAsync(string accountId, string applicationId, CancellationToken ct = default) =>
        await _context.NativeDependencyActivePointers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.AccountId == accountId && p.ApplicationId == applicationId, ct).ConfigureAwait(false);

    /// <summary>
    /// Each grant inserts a new row and never replaces an earlier one. The latest-consent query
    /// later picks by GrantedAt, which is stored as Unix milliseconds.
    /// </summary>
    public async Task<CellNativeDependencyConsent> GrantConsentAsync(string accountId, string applicationId, NativeDependencyConsentRecord record, CancellationToken ct = default)
    {
        var consent = new CellNativeDependencyConsent
        {
            Id = NewConsentId(),
            AccountId = accountId,
            ApplicationId = applicationId,
            GraphDigest = record.GraphDigest,
            CapabilityDeltaJson = JsonSerializer.Serialize(record.CapabilityDelta),
            GrantedBy = record.GrantedBy,
            GrantedAt = record.GrantedAt.ToUnixTimeMilliseconds(),
        };
        _context.NativeDependencyConsents.Add(consent);
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        return consent;
    }

    public async Task RevokeConsentAsync(string accountId, string consentId, long revokedAt, CancellationToken ct = default)
    {
        // FirstAsync throws when no consent matches the account and id. The lookup is not scoped
        // by application.
        var consent = await _context.NativeDependencyConsents.FirstAsync(c => c.AccountId == accountId && c.Id == consentId, ct).ConfigureAwait(false);
        consent.RevokedAt = revokedAt;
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<CellNativeDependencyConsent?> GetLatestActiveConsentAsync(string accountId, string applicationId, CancellationToken ct = default)
    {
        var consent = await _context.NativeDependencyConsents.AsNoTracking()
            .Where(c => c.AccountId == accountId && c.ApplicationId == applicationId)
            .OrderByDescending(c => c.GrantedAt)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Only the newest grant is considered. If it is revoked, null is returned even when an
        // older grant is still unrevoked.
        return consent is not null && consent.RevokedAt is null ? consent : null;
    }

    public async Task<NativeDependencyConsentVerdict> ValidateStoredConsentAsync(string accountId, string applicationId, string? currentGraphDigest, IEnumerable<string> currentCapabilitySet, CancellationToken ct = default)
    {
        // Without an active consent the verdict is a refusal with reason "no_consent_recorded",
        // and no validation is run.
        var consent = await GetLatestActiveConsentAsync(accountId, applicationId, ct).ConfigureAwait(false);
        if (consent is null) return new NativeDependencyConsentVerdict(false, "no_consent_recorded", "No active consent recorded for this application.");
        // Rebuilds the record from the stored row. The JSON delta becomes a list, or an empty one
        // when the JSON is null, and the milliseconds become a DateTimeOffset again, before
        // handing it to the validator.
        var record = new NativeDependencyConsentRecord(
            consent.GraphDigest,
            JsonSerializer.Deserialize<List<string>>(consent.CapabilityDeltaJson) ?? new List<string>(),
            consent.GrantedBy,
            DateTimeOffset.FromUnixTimeMilliseconds(consent.GrantedAt));
        return NativeDependencyConsentValidator.Validate(record, currentGraphDigest, currentCapabilitySet);
    }

    public async Task<CellNativeDependencyServiceBinding> UpsertServiceBindingAsync(string accountId, string applicationId, string packageId, string generationId, string? machineId, string? processRef, string status, long now, CancellationToken ct = default)
    {
        // A service binding is keyed by account, application and package. It is loaded with
        // tracking so the update branch only needs to set fields before saving.
        var existing = await _context.NativeDependencyServiceBindings
            .FirstOrDefaultAsync(b => b.AccountId == accountId && b.ApplicationId == applicationId && b.PackageId == packageId, ct).ConfigureAwait(false);
        if (existing is null)
        {
            existing = new CellNativeDependencyServiceBinding
            {
                Id = NewServiceBindingId(),
                AccountId = accountId,
                ApplicationId = applicationId,
                PackageId = packageId,
                GenerationId = generationId,
                MachineId = machineId,
                ProcessRef = processRef,
                Status = status,
                CreatedAt = now,
                UpdatedAt = now,
            };
            _context.NativeDependencyServiceBindings.Add(existing);
        }
        else
        {
            // An update overwrites every mutable field, including setting MachineId and ProcessRef
            // to null when passed null. CreatedAt keeps its first value.
            existing.GenerationId = generationId;
            existing.MachineId = machineId;
            existing.ProcessRef = processRef;
            existing.Status = status;
            existing.UpdatedAt = now;
        }
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        return existing;
    }

    public async Task<CellNativeDependencyActivePointer> GetOrCreatePointerAsync(string accountId, string applicationId, long now, CancellationToken ct = default)
    {
        // On SQLite, busy_timeout makes the connection wait up to 5000 ms for a locked database
        // instead of failing at once with a busy error. This matters when several writers race to
        // create or update the pointer.
        if (_context.Database.IsSqlite())
            await _context.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=5000;", ct).ConfigureAwait(false);

        // Tracked, so callers can change the returned pointer and persist it with their own
        // SaveChangesAsync.
        var pointer = await _context.NativeDependencyActivePointers
            .FirstOrDefaultAsync(p => p.AccountId == accountId && p.ApplicationId == applicationId, ct).ConfigureAwait(false);
        if (pointer is not null)
            return pointer;

        // A new pointer starts at revision 1 with phase "none" and no active or pending
        // generation.
        pointer = new CellNativeDependencyActivePointer
        {
            Id = NewPointerId(),
            AccountId = accountId,
            ApplicationId = applicationId,
            ActiveGenerationId = null,
            PendingGenerationId = null,
            Phase = "none",
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        _context.NativeDependencyActivePointers.Add(pointer);
        try
        {
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException firstInsertFailure)
        {
            // Fence only the known first-insert unique race. Any other database
            // failure remains a durable-store failure, never a null CAS basis.
            var expectedRace = IsExpectedUniqueConflict(
                firstInsertFailure,
                "AK_native_dependency_active_pointers_AccountId_ApplicationId",
                "native_dependency_active_pointers.AccountId, native_dependency_active_pointers.ApplicationId");
            // The rejected insert is detached so that neither the reread nor a caller's later save
            // sees it.
            _context.Entry(pointer).State = EntityState.Detached;
            CellNativeDependencyActivePointer? winner;
            try
            {
                // SingleOrDefaultAsync throws if more than one pointer matches. That exception is
                // wrapped by the catch below together with the insert failure.
                winner = await _context.NativeDependencyActivePointers.SingleOrDefaultAsync(
                    p => p.AccountId == accountId && p.ApplicationId == applicationId, ct).ConfigureAwait(false);
            }
            catch (Exception re) when (re is not OperationCanceledException)
            {
                throw new NativeDependencyFirstInsertException("active pointer", new AggregateException(firstInsertFailure, re));
            }

            // The winner-null check runs before the race check, so any insert failure that left no
            // pointer row becomes a first-insert failure instead of returning null.
            if (winner is null)
                throw new NativeDependencyFirstInsertException("active pointer", firstInsertFailure);
            if (!expectedRace)
                throw;
            // The tracked winner replaces the local pointer, so the caller gets a real CAS basis
            // with the winner's revision.
            pointer = winner;
        }
        return pointer;
    }

    private static bool IsExpectedUniqueConflict(DbUpdateException exception, string postgresConstraint, string sqliteColumns)
    {
        // Walks the whole InnerException chain, because the provider exception is usually wrapped
        // inside the DbUpdateException.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // On PostgreSQL a match needs both the unique-violation SQLSTATE and the exact
            // constraint name. A unique conflict on another constraint does not count.
            if (current is PostgresException postgres
                && postgres.SqlState == PostgresErrorCodes.UniqueViolation
                && string.Equals(postgres.ConstraintName, postgresConstraint, StringComparison.Ordinal))
            {
                return true;
            }

            // SQLite reports no constraint name, so the match uses the extended UNIQUE error code
            // plus the "table.column, table.column" list that SQLite writes into its
            // constraint-failed message.
            if (current is SqliteException sqlite
                && sqlite.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE
                && sqlite.Message.Contains(sqliteColumns, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private void DetachCandidate(CellNativeDependencyGraphGeneration generation)
    {
        // The entries are copied with ToList before any state is changed, because detaching alters
        // the tracker while it is being enumerated. Nodes are matched by the generation id they
        // carry.
        foreach (var entry in _context.ChangeTracker.Entries().Where(entry => ReferenceEquals(entry.Entity, generation)
            || (entry.Entity is CellNativeDependencyGraphNode node && node.GenerationId == generation.Id)).ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
