/*
 * Keeps the persisted execution-environment rows for an account and publishes an upsert event
 * after most changes: the built-in host and browser environments, user-created sandboxes,
 * sandboxes recovered from storage on a machine, and their lifecycle. List and adopt calls first
 * seed the built-in rows through EnsureBuiltInsAsync, which is serialized by a semaphore and
 * retries when the database's identity index reports a race. Lifecycle work goes in two steps:
 * BeginLifecycleActionAsync moves a steady state to an in-progress state and stamps a new
 * operation task id. ApplyDaemonStateAsync or CompleteDestroyAsync then accept the daemon's report
 * only when it carries that same task id. Every state change is a conditional ExecuteUpdate on the
 * state and task id read earlier, so a concurrent change makes it fail instead of overwriting.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>
/// Storage that a machine reports for a sandbox it still holds; CreatedAt is Unix milliseconds when
/// known, and OwnerFingerprint must equal the account's fingerprint for
/// AdoptRecoveredSandboxesAsync to use the entry.
/// </summary>
sealed record RecoveredSandboxStorage(string Id, string PersistentRoot, long? CreatedAt = null, string? OwnerFingerprint = null);

/// <summary>
/// Every method opens its own short-lived context from the factory, so instances share no tracked
/// entities; the only state shared across calls is builtInsGate and the test hook.
/// </summary>
[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Execution-environment persistence and lifecycle are deliberately one serialized boundary.")]
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Best-effort reconciliation cleanup must never mask committed lifecycle state.")]
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "All public methods originate from strongly typed execution-environment handlers.")]
[SuppressMessage("MicrosoftCodeAnalysisCorrectness", "RS0030:The symbol is banned in this project", Justification = "The exact host-kernel diagnostic must expose the caught exception message to local operators.")]
internal sealed class ExecutionEnvironmentStore(IDbContextFactory<CellDbContext> contextFactory, ControlEventPublisher events)
{
    /// <summary>
    /// Name of the unique index on (AccountId, MachineId, Kind, Name) that
    /// IsBuiltInIdentityConflict matches against the Postgres constraint name.
    /// </summary>
    private const string BuiltInIdentityIndex = "IX_execution_environments_AccountId_MachineId_Kind_Name";
    /// <summary>
    /// SQLite names no index in a unique failure, only the table-qualified columns in its message,
    /// so this text is matched against that message instead.
    /// </summary>
    private const string BuiltInIdentitySqliteColumns = "execution_environments.AccountId, execution_environments.MachineId, execution_environments.Kind, execution_environments.Name";

    /// <summary>
    /// Lets one EnsureBuiltInsAsync run at a time within this instance only; other instances or
    /// processes can still race, which the retry loop handles.
    /// </summary>
    private readonly SemaphoreSlim builtInsGate = new(1, 1);

    /// <summary>
    /// When set, it is awaited inside the BeginLifecycleActionAsync transaction after the action is
    /// validated and before the conditional update, so a concurrent change can be injected at that
    /// point.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeLifecycleTransitionForTesting { get; set; }

    /// <summary>
    /// Table of the states a daemon report may move an environment into from its stored state.
    /// In-progress states may only settle or fail, steady states may only repeat themselves, and
    /// failed may recover to running. For example, stored "starting" accepts "running" but not
    /// "stopped", and "destroying" accepts "destroyed" only when CompleteDestroyAsync passes
    /// allowDestroyCompletion. Unknown stored states allow nothing.
    /// </summary>
    internal static bool IsDaemonStateTransitionAllowed(string currentState, string reportedState, bool allowDestroyCompletion = false) =>
        currentState switch
        {
            "provisioning" => reportedState is "running" or "failed",
            "starting" => reportedState is "running" or "failed",
            "stopping" => reportedState is "stopped" or "failed",
            "repairing" => reportedState is "running" or "failed",
            "destroying" => reportedState == "failed" || (allowDestroyCompletion && reportedState == "destroyed"),
            "running" => reportedState == "running",
            "stopped" => reportedState == "stopped",
            "failed" => reportedState is "failed" or "running",
            _ => false,
        };

    public async Task<IReadOnlyList<ExecutionEnvironmentSnapshot>> ListAsync(
        string accountId,
        IReadOnlyCollection<string> machineIds,
        bool includeBrowser,
        CancellationToken cancellationToken
    )
    {
        // Seeds the host row for each listed machine, and the browser row if asked, before
        // reading, so a first listing already contains them.
        await EnsureBuiltInsAsync(accountId, machineIds, includeBrowser, cancellationToken);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Order: machine environments before the browser one, then by machine id, the default
        // first within a machine, then oldest first.
        var rows = await context.ExecutionEnvironments
            .AsNoTracking()
            .Where(environment => environment.AccountId == accountId)
            .OrderBy(environment => environment.Kind == "browser" ? 1 : 0)
            .ThenBy(environment => environment.MachineId)
            .ThenByDescending(environment => environment.IsDefault)
            .ThenBy(environment => environment.CreatedAt)
            .ToListAsync(cancellationToken);
        return rows.Select(Map).ToArray();
    }

    public async Task<ExecutionEnvironmentSnapshot?> FindAsync(string accountId, string environmentId, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ExecutionEnvironments
            .AsNoTracking()
            .SingleOrDefaultAsync(
                environment => environment.AccountId == accountId && environment.Id == environmentId,
                cancellationToken
            );
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Same lookup as FindAsync, but a missing or other-account id throws
    /// execution_environment_not_found instead of returning null.
    /// </summary>
    public async Task<ExecutionEnvironmentSnapshot> ResolveAsync(string accountId, string environmentId, CancellationToken cancellationToken) =>
        await FindAsync(accountId, environmentId, cancellationToken) ?? throw new InvalidOperationException("execution_environment_not_found");

    /// <summary>
    /// Checks only that the machine membership exists for this account; it creates nothing.
    /// </summary>
    public async Task<bool> HasMachineAsync(string accountId, string machineId, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.MachineMemberships.AsNoTracking().AnyAsync(
            machine => machine.AccountId == accountId && machine.Id == machineId,
            cancellationToken
        );
    }

    public async Task<IReadOnlyList<ExecutionEnvironmentSnapshot>> ListForMachineAsync(
        string accountId,
        string machineId,
        CancellationToken cancellationToken
    )
    {
        await EnsureBuiltInsAsync(accountId, [machineId], false, cancellationToken);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Default first, then by creation time, matching the per-machine order used by ListAsync.
        var rows = await context.ExecutionEnvironments
            .AsNoTracking()
            .Where(environment => environment.AccountId == accountId && environment.MachineId == machineId)
            .OrderByDescending(environment => environment.IsDefault)
            .ThenBy(environment => environment.CreatedAt)
            .ToListAsync(cancellationToken);
        return rows.Select(Map).ToArray();
    }

    public async Task<ExecutionEnvironmentSnapshot> CreateSandboxAsync(
        string accountId,
        CreateExecutionEnvironmentRequest request,
        CancellationToken cancellationToken
    )
    {
        // Trims the machine id and rejects it when empty or longer than 200 characters, before any
        // database work.
        var machineId = Required(request.MachineId, 200, "machine_id_required");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var machine = await context.MachineMemberships.SingleOrDefaultAsync(
            candidate => candidate.AccountId == accountId && candidate.Id == machineId,
            cancellationToken
        ) ?? throw new InvalidOperationException("machine_not_found");
        // Android machines are rejected here, before built-ins are seeded; ResolveBackend would
        // also reject them later.
        if (string.Equals(machine.Platform, "android", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("sandbox_unsupported_on_android");
        }

        // Makes sure the host row exists, so its color is known and sandbox colors can avoid it.
        await EnsureBuiltInsAsync(accountId, [machineId], false, cancellationToken);
        var existingCount = await context.ExecutionEnvironments.CountAsync(
            environment => environment.AccountId == accountId && environment.MachineId == machineId && environment.Kind == "sandbox",
            cancellationToken
        );
        // An explicit IsDefault wins; otherwise the machine's first sandbox becomes default. For
        // example, with no sandboxes and IsDefault null, existingCount is 0 and makeDefault is
        // true.
        var makeDefault = request.IsDefault ?? existingCount == 0;
        if (makeDefault)
        {
            // Only one default per machine: every current default row on this machine, whatever
            // its kind, is cleared in this context and saved together with the new row.
            foreach (var existing in await context.ExecutionEnvironments
                .Where(environment => environment.AccountId == accountId && environment.MachineId == machineId && environment.IsDefault)
                .ToListAsync(cancellationToken))
            {
                existing.IsDefault = false;
            }
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var id = $"env_{Guid.NewGuid():N}";
        // Colors already held on this machine, so the new sandbox can take a different palette
        // entry when one is free.
        var persistedColors = await context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId && environment.MachineId == machineId)
            .Select(environment => environment.Color)
            .ToListAsync(cancellationToken);
        // The host's color is added by its deterministic id even if the host row is not yet
        // visible, so a sandbox never gets the host's color while other colors are free.
        var usedColors = new HashSet<string>(persistedColors, StringComparer.OrdinalIgnoreCase)
        {
            ColorFor(HostId(accountId, machineId))
        };
        // Rows added to this context but not yet saved are not returned by the query above, so
        // their colors are collected from the change tracker.
        foreach (var tracked in context.ChangeTracker.Entries<CellExecutionEnvironment>()
            .Where(entry => entry.State == EntityState.Added
                && entry.Entity.AccountId == accountId
                && entry.Entity.MachineId == machineId))
        {
            usedColors.Add(tracked.Entity.Color);
        }
        // Checked only for a default sandbox, so a second sandbox with the reserved name is not
        // created.
        var defaultNameTaken = makeDefault && await context.ExecutionEnvironments.AnyAsync(
            environment => environment.AccountId == accountId
                && environment.MachineId == machineId
                && environment.Kind == "sandbox"
                && environment.Name == "Default sandbox",
            cancellationToken
        );
        // Without a requested name, a new default gets "Default sandbox" unless that name is
        // taken; anything else gets "Sandbox N" from the count read earlier, e.g. two existing
        // sandboxes give "Sandbox 3". The row starts in provisioning with a fresh operation task
        // id, and its storage id is "dramenex-" plus its own id.
        var row = new CellExecutionEnvironment
        {
            Id = id,
            AccountId = accountId,
            MachineId = machineId,
            Kind = "sandbox",
            Name = Optional(request.Name, 200) ?? (makeDefault && !defaultNameTaken ? "Default sandbox" : $"Sandbox {existingCount + 1}"),
            IsDefault = makeDefault,
            Backend = ResolveBackend(machine.Platform),
            LifecycleState = "provisioning",
            HealthStatus = "unknown",
            PersistentStorageId = "dramenex-" + id,
            OperationTaskId = $"task_{Guid.NewGuid():N}",
            ResourceLimitsJson = NormalizeJson(request.ResourceLimits, "{}"),
            ResourceUsageJson = "{}",
            CapabilitiesJson = "[]",
            Color = ColorFor(id, usedColors),
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.ExecutionEnvironments.Add(row);
        // The default reset and the new row are written in one save, so the machine is not left
        // with two defaults.
        await context.SaveChangesAsync(cancellationToken);
        var snapshot = Map(row);
        // The event is sent only after the save succeeds, with the same snapshot the caller
        // receives.
        await events.PublishAccountAsync(accountId, "execution-environment.upsert", snapshot, cancellationToken);
        return snapshot;
    }

    public async Task<ExecutionEnvironmentSnapshot> RenameSandboxAsync(
        string accountId,
        string environmentId,
        string name,
        CancellationToken cancellationToken
    )
    {
        // The new name is trimmed and must be 1 to 200 characters, otherwise
        // environment_name_required is thrown.
        var normalizedName = Required(name, 200, "environment_name_required");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ExecutionEnvironments.SingleOrDefaultAsync(
            environment => environment.AccountId == accountId && environment.Id == environmentId,
            cancellationToken
        ) ?? throw new InvalidOperationException("execution_environment_not_found");
        // Host and browser rows keep fixed names; only sandboxes can be renamed.
        if (row.Kind != "sandbox")
        {
            throw new InvalidOperationException("sandbox_environment_required");
        }
        // An unchanged name (exact, case-sensitive) returns at once without saving or publishing
        // an event.
        if (string.Equals(row.Name, normalizedName, StringComparison.Ordinal))
        {
            return Map(row);
        }
        row.Name = normalizedName;
        row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await context.SaveChangesAsync(cancellationToken);
        var snapshot = Map(row);
        await events.PublishAccountAsync(accountId, "execution-environment.upsert", snapshot, cancellationToken);
        return snapshot;
    }

    public async Task<IReadOnlyList<ExecutionEnvironmentSnapshot>> AdoptRecoveredSandboxesAsync(
        string accountId,
        string machineId,
        IReadOnlyList<RecoveredSandboxStorage> recovered,
        CancellationToken cancellationToken
    )
    {
        // Seeds the host row before the machine checks; every return path below lists the machine,
        // which seeds it again.
        await EnsureBuiltInsAsync(accountId, [machineId], false, cancellationToken);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Trimmed, non-empty, distinct ids the machine reported; only these ids may be adopted
        // below.
        var recoveredIds = recovered
            .Select(static candidate => candidate.Id.Trim())
            .Where(static candidateId => !string.IsNullOrEmpty(candidateId))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // With nothing usable reported, the machine's list is returned without checking the
        // machine or writing anything.
        if (recoveredIds.Length == 0)
        {
            return await ListForMachineAsync(accountId, machineId, cancellationToken);
        }

        var machine = await context.MachineMemberships.SingleOrDefaultAsync(
            candidate => candidate.AccountId == accountId && candidate.Id == machineId,
            cancellationToken
        ) ?? throw new InvalidOperationException("machine_not_found");
        if (string.Equals(machine.Platform, "android", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("sandbox_unsupported_on_android");
        }

        // Fingerprint that a recovered entry must carry to count as belonging to this account;
        // NormalizeRecovered drops entries whose fingerprint differs.
        var ownerFingerprint = Dramenex.Hosting.Abstractions.SandboxRecoveryOwnership.ForAccount(accountId);
        // Keeps entries that pass NormalizeRecovered and whose id was in the reported set, one per
        // id, ordered oldest first with unknown creation times last and ties broken by id. The
        // later default choice relies on this order.
        var markerVerified = recovered
            .Select(candidate => NormalizeRecovered(candidate, ownerFingerprint))
            .Where(static candidate => candidate is not null)
            .Select(static candidate => candidate!)
            .Where(candidate => recoveredIds.Contains(candidate.Id, StringComparer.Ordinal))
            .GroupBy(static candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static candidate => candidate.CreatedAt ?? long.MaxValue)
            .ThenBy(static candidate => candidate.Id, StringComparer.Ordinal)
            .ToArray();
        // Nothing passed the ownership and path checks, so nothing is adopted.
        if (markerVerified.Length == 0)
        {
            return await ListForMachineAsync(accountId, machineId, cancellationToken);
        }

        // Sandboxes created here store their storage id as "dramenex-" plus the id the agent
        // reports, so both forms match an existing row.
        var storageIds = markerVerified.SelectMany(static candidate => new[] { candidate.Id, "dramenex-" + candidate.Id }).ToArray();
        // Existing sandbox rows on this machine whose storage id matches either form, keyed by
        // storage id for the skip test in the loop.
        var existingById = await context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId
                && environment.MachineId == machineId
                && environment.Kind == "sandbox"
                && environment.PersistentStorageId != null
                && storageIds.Contains(environment.PersistentStorageId))
            .ToDictionaryAsync(
                static environment => environment.PersistentStorageId!,
                StringComparer.Ordinal,
                cancellationToken
            );
        var adopted = new List<CellExecutionEnvironment>();
        // Names already used by sandboxes on this machine. NextRecoveredName adds each name it
        // hands out here, so names within one call are unique too.
        var takenNames = new HashSet<string>(
            await context.ExecutionEnvironments
                .Where(environment => environment.AccountId == accountId
                    && environment.MachineId == machineId
                    && environment.Kind == "sandbox")
                .Select(static environment => environment.Name)
                .ToArrayAsync(cancellationToken),
            StringComparer.Ordinal);
        foreach (var candidate in markerVerified)
        {
            // Storage already owned by a row, in either id form, is skipped, so repeating the same
            // report adopts nothing twice.
            if (existingById.ContainsKey(candidate.Id) || existingById.ContainsKey("dramenex-" + candidate.Id))
            {
                continue;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A positive reported creation time is kept, so recovered sandboxes sort by their real
            // age; otherwise the adoption time is used.
            var createdAt = candidate.CreatedAt is > 0 ? candidate.CreatedAt.Value : now;
            var environmentId = "env_" + Guid.NewGuid().ToString("N");
            // Adopted rows start stopped with no operation task, so any lifecycle action can begin
            // on them at once. The storage id is the reported id without the "dramenex-" prefix,
            // and the root is the trimmed path the machine reported.
            var row = new CellExecutionEnvironment
            {
                Id = environmentId,
                AccountId = accountId,
                MachineId = machineId,
                Kind = "sandbox",
                Name = NextRecoveredName(takenNames, false),
                IsDefault = false,
                Backend = ResolveBackend(machine.Platform),
                LifecycleState = "stopped",
                HealthStatus = "unknown",
                HealthDetail = "Recovered from daemon-owned storage.",
                PersistentStorageId = candidate.Id,
                PersistentRoot = candidate.PersistentRoot,
                ResourceLimitsJson = "{}",
                ResourceUsageJson = "{}",
                CapabilitiesJson = "[]",
                Color = ColorFor(environmentId),
                CreatedAt = createdAt,
                UpdatedAt = now,
            };
            context.ExecutionEnvironments.Add(row);
            adopted.Add(row);
        }
        bool hasDefaultBefore;
        // Looks only at saved rows; the rows added above are never default at this point.
        hasDefaultBefore = await context.ExecutionEnvironments.AnyAsync(
            environment => environment.AccountId == accountId
                && environment.MachineId == machineId
                && environment.Kind == "sandbox"
                && environment.IsDefault,
            cancellationToken);
        // When the machine had no default sandbox, the oldest adopted row becomes default. A saved
        // sandbox still called "Default sandbox", oldest first among those with no operation in
        // progress, is renamed to the next recovered name so the default label is not held by a
        // non-default row.
        if (adopted.Count > 0 && !hasDefaultBefore)
        {
            var name = "Default sandbox";
            var candidate = (await context.ExecutionEnvironments
                .Where(environment => environment.AccountId == accountId
                    && environment.MachineId == machineId
                    && environment.Kind == "sandbox"
                    && environment.Name == name)
                .OrderBy(static environment => environment.CreatedAt)
                .ToListAsync(cancellationToken))
                .FirstOrDefault(environment => environment.OperationTaskId == null);
            if (candidate is not null)
            {
                candidate.Name = NextRecoveredName(takenNames, false);
            }
            // Ordered by CreatedAt; equal times keep the oldest-first order from markerVerified.
            adopted.OrderBy(static environment => environment.CreatedAt).First().IsDefault = true;
        }
        // New rows, the rename and the new default are written in one save.
        await context.SaveChangesAsync(cancellationToken);
        // Re-read through a new context, so the snapshots carry the saved values and the machine's
        // full current list.
        var snapshots = await ListForMachineAsync(accountId, machineId, cancellationToken);
        // An upsert event is sent only for the newly adopted rows; the renamed row and other rows
        // get no event here.
        foreach (var row in adopted)
        {
            var snapshot = snapshots.Single(environment => environment.Id == row.Id);
            await events.PublishAccountAsync(accountId, "execution-environment.upsert", snapshot, cancellationToken);
        }
        return snapshots;
    }

    /// <summary>
    /// Turns a reported entry into one that can be adopted, or null. It checks the owner
    /// fingerprint, the managed id format, a non-empty root of at most 4000 characters, and that
    /// the root's last path segment equals the id.
    /// </summary>
    private static RecoveredSandboxStorage? NormalizeRecovered(RecoveredSandboxStorage candidate, string expectedOwnerFingerprint)
    {
        if (!string.Equals(candidate.OwnerFingerprint, expectedOwnerFingerprint, StringComparison.Ordinal))
        {
            return null;
        }
        var id = candidate.Id?.Trim() ?? string.Empty;
        if (!IsManagedSandboxStorageId(id))
        {
            return null;
        }
        var root = candidate.PersistentRoot?.Trim() ?? string.Empty;
        if (root.Length is > 4000 or 0)
        {
            return null;
        }
        // Normalizing only for the check: for "D:\store\env_<32 hex>\" the path becomes
        // "D:/store/env_<32 hex>" and the leaf is "env_<32 hex>". A root with no separator is
        // compared whole.
        var normalizedRoot = root.Replace('\\', '/').TrimEnd('/');
        var separator = normalizedRoot.LastIndexOf('/');
        var leaf = separator < 0 ? normalizedRoot : normalizedRoot[(separator + 1)..];
        // Comparison is ordinal, so a leaf that differs only in case is rejected.
        if (!string.Equals(leaf, id, StringComparison.Ordinal))
        {
            return null;
        }
        // The returned root is the trimmed original text, backslashes kept, not the
        // slash-normalized form.
        return new RecoveredSandboxStorage(id, root, candidate.CreatedAt, expectedOwnerFingerprint);
    }

    /// <summary>
    /// Accepts only "env_" followed by exactly 32 lowercase hex digits, 36 characters in all, the
    /// shape of ids made with Guid format "N" or by DeterministicId. Uppercase hex, dashes or a
    /// "dramenex-" prefix fail.
    /// </summary>
    private static bool IsManagedSandboxStorageId(string value)
    {
        if (value.Length != "env_".Length + 32 || !value.StartsWith("env_", StringComparison.Ordinal))
        {
            return false;
        }
        // Every character after the prefix must be 0-9 or a-f.
        for (var index = "env_".Length; index < value.Length; index++)
        {
            var character = value[index];
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Takes the first free name and records it in takenNames. For example, if "Recovered sandbox"
    /// and "Recovered sandbox 2" are taken, "Recovered sandbox 3" is returned.
    /// </summary>
    private static string NextRecoveredName(HashSet<string> takenNames, bool makeDefault)
    {
        // HashSet.Add returns false when the name is already present, so it both tests and
        // reserves the name.
        if (makeDefault && takenNames.Add("Default sandbox"))
        {
            return "Default sandbox";
        }
        if (takenNames.Add("Recovered sandbox"))
        {
            return "Recovered sandbox";
        }
        // Suffixes run from 2 to 9999; once all are taken the method throws.
        for (var suffix = 2; suffix < 10_000; suffix++)
        {
            var candidate = $"Recovered sandbox {suffix}";
            if (takenNames.Add(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("environment_name_required");
    }

    /// <summary>
    /// Starts start, stop, repair or destroy by moving a steady state to its in-progress state,
    /// stamping a new operation task id and queueing a matching task, all in one transaction.
    /// Without force, the row must have no operation task; with force, it may replace one, but must
    /// still match the state and task id read at the start.
    /// </summary>
    public async Task<ExecutionEnvironmentMutationResult> BeginLifecycleActionAsync(
        string accountId,
        string environmentId,
        string action,
        bool force,
        CancellationToken cancellationToken
    )
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The state change, the revocations and the queued task commit together or not at all.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var row = await context.ExecutionEnvironments
            .SingleOrDefaultAsync(
                environment => environment.AccountId == accountId && environment.Id == environmentId,
                cancellationToken
            ) ?? throw new InvalidOperationException("execution_environment_not_found");
        // Only running, stopped and failed accept actions. For example, stop on a stopped row
        // throws invalid_environment_lifecycle_transition before anything is written.
        ValidateLifecycleAction(row.LifecycleState, action);
        if (BeforeLifecycleTransitionForTesting is not null)
        {
            await BeforeLifecycleTransitionForTesting(cancellationToken);
        }

        var targetState = action switch
        {
            "start" => "starting",
            "stop" => "stopping",
            "repair" => "repairing",
            "destroy" => "destroying",
            _ => throw new InvalidOperationException("invalid_environment_lifecycle_action"),
        };
        var activeTaskStates = new[] { "queued", "running", "cancelling" };
        var nowUtc = DateTimeOffset.UtcNow;
        // Conditional update on the state and task id just read; if another caller changed either
        // since then, no row matches.
        var transitionCommand = context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId
                && environment.Id == environmentId
                && environment.LifecycleState == row.LifecycleState
                && environment.OperationTaskId == row.OperationTaskId);
        var nowMs = nowUtc.ToUnixTimeMilliseconds();
        var operationTaskId = $"task_{Guid.NewGuid():N}";
        // Without force, an operation already in progress leaves no matching row, which is
        // reported as busy rather than stale.
        if (!force)
        {
            transitionCommand = transitionCommand.Where(environment => environment.OperationTaskId == null);
        }
        // Clears the previous health detail so nothing from the earlier state shows during the new
        // operation.
        var transitions = await transitionCommand.ExecuteUpdateAsync(
            setters => setters
                .SetProperty(environment => environment.LifecycleState, targetState)
                .SetProperty(environment => environment.OperationTaskId, operationTaskId)
                .SetProperty(environment => environment.UpdatedAt, nowMs)
                .SetProperty(environment => environment.HealthDetail, (string?)null),
            cancellationToken
        );
        // Zero rows means the row changed or was busy; the transaction is disposed without commit,
        // so nothing from this call persists.
        if (transitions != 1)
        {
            throw new InvalidOperationException(force ? "stale_execution_environment" : "execution_environment_busy");
        }

        // Stopping or destroying revokes, in the same transaction, the environment's execution
        // grants and provider credential leases that are still active.
        if (action is "stop" or "destroy")
        {
            await context.ExecutionGrants
                .Where(grant => grant.AccountId == accountId
                    && grant.ExecutionEnvironmentId == environmentId
                    && grant.RevokedAt == null)
                .ExecuteUpdateAsync(
                    setters => setters
                        .SetProperty(grant => grant.RevokedAt, nowUtc)
                        .SetProperty(grant => grant.RevocationReason, "execution_environment_stopped"),
                    cancellationToken
                );
            await context.ProviderCredentialLeases
                .Where(lease => lease.AccountId == accountId && lease.ExecutionEnvironmentId == environmentId && lease.RevokedAt == null)
                .ExecuteUpdateAsync(
                    setters => setters.SetProperty(lease => lease.RevokedAt, nowUtc),
                    cancellationToken
                );
        }

        // The queued task's id is the one stamped on the row, which is how ApplyDaemonStateAsync
        // and CompleteDestroyAsync later fence the daemon's report. Its lease expires 120,000 ms,
        // two minutes, after creation.
        await context.Tasks.AddAsync(new CellTask
        {
            Id = operationTaskId,
            AccountId = accountId,
            ExecutionEnvironmentId = environmentId,
            Type = "execution-environment." + action,
            State = "queued",
            AttemptCount = 0,
            ClaimGeneration = "queued",
            Progress = 0,
            MessagesJson = "[]",
            CreatedAt = nowMs,
            LeaseExpiresAt = nowMs + 120_000,
        }, cancellationToken);
        // Saves the added task before committing; the ExecuteUpdate calls above already ran in the
        // same transaction.
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // ExecuteUpdate bypasses the change tracker, so the tracked row still holds the old state;
        // clearing it makes the re-read return the committed values.
        context.ChangeTracker.Clear();
        var updated = await context.ExecutionEnvironments.AsNoTracking().SingleAsync(
            environment => environment.AccountId == accountId && environment.Id == environmentId,
            cancellationToken);
        var snapshot = Map(updated);
        return new ExecutionEnvironmentMutationResult(snapshot);
    }

    /// <summary>
    /// Applies a daemon's report of state, health, storage root, usage, capabilities and image. It
    /// checks that the transition is allowed and that the operation task id matches, then writes
    /// with a conditional update that also clears the operation task id.
    /// </summary>
    public async Task<ExecutionEnvironmentSnapshot> ApplyDaemonStateAsync(
        string accountId,
        string machineId,
        string environmentId,
        string lifecycleState,
        string healthStatus,
        string? healthDetail,
        string persistentRoot,
        JsonElement? resourceUsage,
        JsonElement? capabilities,
        string? image,
        string? operationTaskId,
        CancellationToken cancellationToken
    )
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ExecutionEnvironments.SingleOrDefaultAsync(
            environment => environment.AccountId == accountId && environment.Id == environmentId && environment.MachineId == machineId,
            cancellationToken
        ) ?? throw new InvalidOperationException("execution_environment_not_found");
        // Rejects names outside the known state and health sets before the transition checks.
        ValidateState(lifecycleState, healthStatus);
        // Example: stored "starting" with task_A and a report of "running" with task_A passes; the
        // same report with task_B or no task id throws stale_environment_operation_report.
        ValidateDaemonStateTransition(
            row.LifecycleState,
            lifecycleState,
            row.OperationTaskId,
            operationTaskId
        );
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Optional fields become null when blank and throw when too long; the persistent root is
        // required and must be 1 to 4000 characters.
        var reportedImage = Optional(image, 1000);
        var normalizedHealthDetail = Optional(healthDetail, 2000);
        var normalizedPersistentRoot = Required(persistentRoot, 4000, "persistent_root_required");
        var normalizedResourceUsage = NormalizeJson(resourceUsage, "{}");
        var normalizedCapabilities = NormalizeJson(capabilities, "[]");

        // The task id captured before the update is the fence; it is cleared below, so a second
        // report with the same id no longer matches.
        var expectedOperationTaskId = row.OperationTaskId;
        // Only sandbox rows take a reported image, and a missing image keeps the stored one.
        var shouldUpdateImage = row.Kind == "sandbox" && reportedImage is not null;
        // Matches the state and task id read above, so a lifecycle action or report that lands in
        // between makes this update miss. LastStartedAt moves only on a "running" report and
        // LastStoppedAt only on "stopped"; otherwise each keeps its stored value.
        var reported = await context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId
                && environment.Id == environmentId
                && environment.MachineId == machineId
                && environment.LifecycleState == row.LifecycleState
                && environment.OperationTaskId == expectedOperationTaskId)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(environment => environment.LifecycleState, lifecycleState)
                    .SetProperty(environment => environment.HealthStatus, healthStatus)
                    .SetProperty(environment => environment.HealthDetail, normalizedHealthDetail)
                    .SetProperty(environment => environment.PersistentRoot, normalizedPersistentRoot)
                    .SetProperty(environment => environment.ResourceUsageJson, normalizedResourceUsage)
                    .SetProperty(environment => environment.CapabilitiesJson, normalizedCapabilities)
            .SetProperty(
                environment => environment.Image,
                environment => shouldUpdateImage ? reportedImage : environment.Image
            )
                    .SetProperty(environment => environment.OperationTaskId, (string?)null)
                    .SetProperty(environment => environment.UpdatedAt, now)
                    .SetProperty(
                        environment => environment.LastStartedAt,
                        environment => lifecycleState == "running" ? now : environment.LastStartedAt
                    )
                    .SetProperty(
                        environment => environment.LastStoppedAt,
                        environment => lifecycleState == "stopped" ? now : environment.LastStoppedAt
                    ),
                cancellationToken
            );
        // A miss means the row changed since it was read, and it is reported as a stale report.
        if (reported != 1)
        {
            throw new InvalidOperationException("stale_environment_operation_report");
        }

        // Clears tracked entities so the re-read returns the values written by ExecuteUpdate.
        context.ChangeTracker.Clear();
        var updated = await context.ExecutionEnvironments.AsNoTracking().SingleAsync(
            environment => environment.AccountId == accountId && environment.Id == environmentId && environment.MachineId == machineId,
            cancellationToken);
        var snapshot = Map(updated);
        await events.PublishAccountAsync(accountId, "execution-environment.upsert", snapshot, cancellationToken);
        return snapshot;
    }

    /// <summary>
    /// Finishes a sandbox destroy after the daemon removed its storage: it moves "destroying" to
    /// "destroyed" when the destroy's operation task id matches. The root, usage and capabilities
    /// are cleared, while the row itself stays in the table.
    /// </summary>
    public async Task CompleteDestroyAsync(
        string accountId,
        string machineId,
        string environmentId,
        string operationTaskId,
        CancellationToken cancellationToken
    )
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ExecutionEnvironments
            .SingleOrDefaultAsync(
                environment => environment.AccountId == accountId && environment.Id == environmentId && environment.MachineId == machineId && environment.Kind == "sandbox",
                cancellationToken
            ) ?? throw new InvalidOperationException("execution_environment_not_found");
        // Passes allowDestroyCompletion, so the "destroying" to "destroyed" step is allowed only
        // through this method.
        ValidateDaemonStateTransition(row.LifecycleState, "destroyed", row.OperationTaskId, operationTaskId, allowDestroyCompletion: true);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Besides the task-id fence, the update also requires "destroying" in SQL, so a concurrent
        // change of state makes it miss.
        var transitions = await context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId
                && environment.Id == environmentId
                && environment.MachineId == machineId
                && environment.Kind == "sandbox"
                && environment.LifecycleState == "destroying"
                && environment.OperationTaskId == row.OperationTaskId)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(environment => environment.LifecycleState, "destroyed")
                    .SetProperty(environment => environment.HealthStatus, "unknown")
                    .SetProperty(environment => environment.HealthDetail, "Sandbox storage was destroyed.")
                    .SetProperty(environment => environment.PersistentRoot, (string?)null)
                    .SetProperty(environment => environment.ResourceUsageJson, "{}")
                    .SetProperty(environment => environment.CapabilitiesJson, "[]")
                    .SetProperty(environment => environment.OperationTaskId, (string?)null)
                    .SetProperty(environment => environment.UpdatedAt, now)
                    .SetProperty(environment => environment.LastStoppedAt, now),
                cancellationToken
            );
        // No row updated means another change won the race, so the completion is treated as stale.
        if (transitions != 1)
        {
            throw new InvalidOperationException("stale_environment_operation_report");
        }
        context.ChangeTracker.Clear();
        var updated = await context.ExecutionEnvironments.AsNoTracking().SingleAsync(
            environment => environment.AccountId == accountId && environment.Id == environmentId,
            cancellationToken);
        // Publishes the destroyed row as an upsert rather than removing it.
        await events.PublishAccountAsync(accountId, "execution-environment.upsert", Map(updated), cancellationToken);
    }

    /// <summary>
    /// Makes sure each listed machine has its host row and, if asked, the account has its browser
    /// row, then recomputes colors for those machines. All of it is saved in one SaveChanges.
    /// </summary>
    private async Task EnsureBuiltInsAsync(
        string accountId,
        IReadOnlyCollection<string> machineIds,
        bool includeBrowser,
        CancellationToken cancellationToken
    )
    {
        await builtInsGate.WaitAsync(cancellationToken);
        try
        {
            // Duplicate machine ids are dropped so one attempt does not try to add the same host
            // twice.
            var distinctMachineIds = machineIds.Distinct(StringComparer.Ordinal).ToArray();
            // Bounds the retries by the number of built-ins that could collide. For example, two
            // machines plus the browser give a limit of 3: at most four attempts before the
            // conflict is rethrown.
            var retryLimit = distinctMachineIds.Length + (includeBrowser ? 1 : 0);
            for (var retries = 0; ; retries++)
            {
                // Reset on every attempt, so the catch only considers built-ins that this attempt
                // tried to add.
                var attemptedMachineIds = new List<string>();
                var attemptedBrowser = false;
                try
                {
                    // Each attempt uses a new context, so entities left tracked by a failed save
                    // are not carried into the retry.
                    await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
                    foreach (var machineId in distinctMachineIds)
                    {
                        if (await EnsureHostAsync(context, accountId, machineId, cancellationToken))
                        {
                            attemptedMachineIds.Add(machineId);
                        }
                    }
                    // Runs after the hosts are added, so new host rows are included in the color
                    // pass and saved in the same call.
                    await NormalizeMachineEnvironmentColorsAsync(context, accountId, distinctMachineIds, cancellationToken);
                    if (includeBrowser && !await BrowserExistsAsync(context, accountId, cancellationToken))
                    {
                        attemptedBrowser = true;
                        // The browser id comes only from the account, so every seeder derives the
                        // same id for it.
                        var id = DeterministicId(accountId, "browser", "portal");
                        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        context.ExecutionEnvironments.Add(new CellExecutionEnvironment
                        {
                            Id = id,
                            AccountId = accountId,
                            Kind = "browser",
                            Name = "Browser sandbox",
                            Backend = "c2w",
                            Image = null,
                            LifecycleState = "running",
                            HealthStatus = "healthy",
                            CapabilitiesJson = "[\"filesystem\",\"pty\",\"preview\"]",
                            Color = ColorFor(id),
                            CreatedAt = now,
                            UpdatedAt = now,
                            LastStartedAt = now,
                        });
                    }
                    // Host rows, browser row and color updates are saved together; an identity
                    // conflict fails the whole save, and the retry redoes all of it.
                    await context.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException exception) when (IsBuiltInIdentityConflict(exception))
                {
                    // Too many conflicts: the last one is rethrown.
                    if (retries >= retryLimit)
                    {
                        throw;
                    }
                    // The conflict did not come from a built-in this attempt added, so retrying
                    // would not change the result.
                    if (attemptedMachineIds.Count == 0 && !attemptedBrowser)
                    {
                        throw;
                    }
                    // The semaphore above serializes this store's callers. An
                    // identity conflict here is a race with another store or
                    // process. Retry the whole idempotent seed with a fresh context
                    // as long as an attempted built-in now exists, instead of
                    // treating the first identity conflict as proof of completion.
                    await using var exists = await contextFactory.CreateDbContextAsync(cancellationToken);
                    // Checked in a separate fresh context. If any attempted built-in now exists,
                    // another writer created it; the next attempt finds it and skips adding it.
                    if (!await HasAnyAttemptedBuiltInAsync(
                        exists,
                        accountId,
                        attemptedMachineIds,
                        attemptedBrowser,
                        cancellationToken))
                    {
                        throw;
                    }
                }
            }
        }
        finally
        {
            _ = builtInsGate.Release();
        }
    }

    /// <summary>
    /// True as soon as one attempted host exists; the browser is checked only when this attempt
    /// tried to add it.
    /// </summary>
    private static async Task<bool> HasAnyAttemptedBuiltInAsync(
        CellDbContext context,
        string accountId,
        IReadOnlyCollection<string> attemptedMachineIds,
        bool attemptedBrowser,
        CancellationToken cancellationToken
    )
    {
        foreach (var machineId in attemptedMachineIds)
        {
            if (await HostExistsAsync(context, accountId, machineId, cancellationToken))
            {
                return true;
            }
        }
        return attemptedBrowser && await BrowserExistsAsync(context, accountId, cancellationToken);
    }

    /// <summary>
    /// Looks for any host row for the machine, whatever its id.
    /// </summary>
    private static Task<bool> HostExistsAsync(
        CellDbContext context,
        string accountId,
        string machineId,
        CancellationToken cancellationToken
    ) => context.ExecutionEnvironments.AsNoTracking().AnyAsync(
        environment => environment.AccountId == accountId
            && environment.MachineId == machineId
            && environment.Kind == "host",
        cancellationToken);

    /// <summary>
    /// Looks for the browser row by its deterministic id, so a browser row under any other id does
    /// not count.
    /// </summary>
    private static Task<bool> BrowserExistsAsync(
        CellDbContext context,
        string accountId,
        CancellationToken cancellationToken
    )
    {
        var browserId = DeterministicId(accountId, "browser", "portal");
        return context.ExecutionEnvironments.AsNoTracking().AnyAsync(
            environment => environment.Id == browserId
                && environment.AccountId == accountId
                && environment.Kind == "browser",
            cancellationToken);
    }

    /// <summary>
    /// Walks the exception and each inner exception, and accepts only a unique violation on the
    /// built-in identity index. Any other constraint failure is not treated as a race.
    /// </summary>
    private static bool IsBuiltInIdentityConflict(DbUpdateException exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is PostgresException postgres
                && postgres.SqlState == PostgresErrorCodes.UniqueViolation
                && string.Equals(
                    postgres.ConstraintName,
                    BuiltInIdentityIndex,
                    StringComparison.Ordinal
                ))
            {
                return true;
            }
            if (current is SqliteException sqlite
                // SQLITE_CONSTRAINT_UNIQUE is 2067.
                && sqlite.SqliteExtendedErrorCode == 2067
                && sqlite.Message.Contains(BuiltInIdentitySqliteColumns, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a host row to the context without saving it, and returns true only when it added one.
    /// The caller saves, and uses the true result to know which machines to check after a conflict.
    /// </summary>
    private static async Task<bool> EnsureHostAsync(
        CellDbContext context,
        string accountId,
        string machineId,
        CancellationToken cancellationToken
    )
    {
        var id = DeterministicId(accountId, "host", machineId);
        // Checks the entities already tracked in this context, including unsaved ones, so the same
        // host is not added twice in one context.
        if (context.ExecutionEnvironments.Local.Any(environment =>
            environment.Id == id ||
            (environment.AccountId == accountId && environment.MachineId == machineId && environment.Kind == "host")))
        {
            return false;
        }
        // An existing row matches either by the deterministic id or by being a host for this
        // account and machine, so a host stored under another id still counts.
        var exists = await context.ExecutionEnvironments.AnyAsync(
            environment => environment.Id == id ||
                (environment.AccountId == accountId && environment.MachineId == machineId && environment.Kind == "host"),
            cancellationToken);
        if (exists)
        {
            return false;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        context.ExecutionEnvironments.Add(new CellExecutionEnvironment
        {
            Id = id,
            AccountId = accountId,
            MachineId = machineId,
            Kind = "host",
            Name = "Host",
            Backend = "native",
            LifecycleState = "running",
            HealthStatus = "unknown",
            CapabilitiesJson = "[]",
            Color = ColorFor(id),
            CreatedAt = now,
            UpdatedAt = now,
            LastStartedAt = now,
        });
        return true;
    }

    /// <summary>
    /// Same id that EnsureHostAsync gives the host row, so other code can refer to a machine's host
    /// without reading it.
    /// </summary>
    internal static string HostId(string accountId, string machineId) =>
        DeterministicId(accountId, "host", machineId);

    internal static string BrowserId(string accountId) =>
        DeterministicId(accountId, "browser", "portal");

    /// <summary>
    /// Hashes "account\nkind\nowner" with SHA-256 and keeps the first 16 bytes as 32 lowercase hex
    /// digits after "env_". The same inputs always give the same id, so concurrent seeders collide
    /// in the database instead of creating duplicates.
    /// </summary>
    private static string DeterministicId(string accountId, string kind, string owner)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{accountId}\n{kind}\n{owner}"));
        return "env_" + Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>
    /// Ten fixed colors; ColorFor chooses among them by hash.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#5B9BD5", "#8C73C9", "#2F9E85", "#C47A3E", "#B75F96",
        "#438A9E", "#A86D4C", "#6D82B8", "#69965A", "#A76868",
    ];

    /// <summary>
    /// Starts at the palette entry picked by the first byte of the id's SHA-256 hash and walks
    /// forward, wrapping around, to the first color not in unavailable. For example, a first byte
    /// of 37 gives start 7; if that color is used, index 8 is tried, then 9, 0 and so on.
    /// </summary>
    private static string ColorFor(string id, ISet<string>? unavailable = null)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        var start = bytes[0] % Palette.Length;
        for (var offset = 0; offset < Palette.Length; offset++)
        {
            var candidate = Palette[(start + offset) % Palette.Length];
            if (unavailable is null || !unavailable.Contains(candidate))
            {
                return candidate;
            }
        }
        // When all ten colors are unavailable, the starting color is reused.
        return Palette[start];
    }

    /// <summary>
    /// Reassigns colors on every row of the given machines so no two rows on a machine share one
    /// while palette colors remain. The host is colored first, then the rest by creation time and
    /// id. Changes stay in the tracked rows and are saved by the caller.
    /// </summary>
    private static async Task NormalizeMachineEnvironmentColorsAsync(
        CellDbContext context,
        string accountId,
        IReadOnlyCollection<string> machineIds,
        CancellationToken cancellationToken
    )
    {
        if (machineIds.Count == 0)
        {
            return;
        }
        // Loads the machines' saved rows tracked, so the color changes below are saved by the
        // caller.
        var rows = await context.ExecutionEnvironments
            .Where(environment => environment.AccountId == accountId
                && environment.MachineId != null
                && machineIds.Contains(environment.MachineId!))
            .ToListAsync(cancellationToken);
        // Adds host rows added earlier in this context but not yet saved, which the query above
        // cannot see.
        rows.AddRange(context.ChangeTracker.Entries<CellExecutionEnvironment>()
            .Where(entry => entry.State == EntityState.Added
                && entry.Entity.AccountId == accountId
                && entry.Entity.MachineId != null
                && machineIds.Contains(entry.Entity.MachineId!))
            .Select(static entry => entry.Entity));
        foreach (var group in rows.GroupBy(static row => row.MachineId!, StringComparer.Ordinal))
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Host rows first so the host keeps its own hash color; each later row avoids the
            // colors already given on its machine.
            foreach (var row in group
                .OrderBy(static row => row.Kind == "host" ? 0 : 1)
                .ThenBy(static row => row.CreatedAt)
                .ThenBy(static row => row.Id, StringComparer.Ordinal))
            {
                row.Color = ColorFor(row.Id, used);
                used.Add(row.Color);
            }
        }
    }

    /// <summary>
    /// Picks the sandbox backend from the machine's platform text, trimmed and lowercased. For
    /// example "win32" or "Windows 11" give wsl2-podman, "Linux" gives podman-gvisor, "darwin"
    /// gives podman-lima, and anything else throws.
    /// </summary>
    private static string ResolveBackend(string platform)
    {
        var normalized = platform?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized == "android")
        {
            throw new InvalidOperationException("sandbox_unsupported_on_android");
        }
        // Windows is tested before the "linux" and "mac" substrings, so a platform text containing
        // "windows" and another name resolves to Windows.
        if (normalized == "win32" || normalized.Contains("windows", StringComparison.Ordinal))
        {
            return "wsl2-podman";
        }
        if (normalized.Contains("linux", StringComparison.Ordinal))
        {
            return "podman-gvisor";
        }
        if (normalized.Contains("mac", StringComparison.Ordinal) || normalized.Contains("darwin", StringComparison.Ordinal))
        {
            return "podman-lima";
        }
        throw new InvalidOperationException("machine_platform_unsupported");
    }

    /// <summary>
    /// Rejects lifecycle states and health values outside the fixed sets, each with its own error
    /// code.
    /// </summary>
    private static void ValidateState(string lifecycleState, string healthStatus)
    {
        if (lifecycleState is not ("provisioning" or "stopped" or "running" or "starting" or "stopping" or "repairing" or "destroyed" or "failed" or "destroying"))
        {
            throw new InvalidOperationException("invalid_environment_state");
        }
        if (healthStatus is not ("healthy" or "degraded" or "unhealthy" or "unknown"))
        {
            throw new InvalidOperationException("invalid_environment_health");
        }
    }

    /// <summary>
    /// Fences daemon reports to the current operation. In-progress states need a stored task id
    /// equal to the reported one, and steady states must receive no task id at all. After that the
    /// transition table must allow the reported state.
    /// </summary>
    private static void ValidateDaemonStateTransition(
        string currentState,
        string reportedState,
        string? expectedOperationTaskId,
        string? reportedOperationTaskId,
        bool allowDestroyCompletion = false
    )
    {
        // These are the states that BeginLifecycleActionAsync or CreateSandboxAsync set along with
        // a task id.
        var requiresTaskFence = currentState is "provisioning" or "starting" or "stopping" or "repairing" or "destroying";
        if (requiresTaskFence)
        {
            if (string.IsNullOrWhiteSpace(expectedOperationTaskId)
                || !string.Equals(expectedOperationTaskId, reportedOperationTaskId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("stale_environment_operation_report");
            }
        }
        else if (!string.IsNullOrWhiteSpace(reportedOperationTaskId))
        {
            // A report that carries a task id while the stored state is steady belongs to an
            // operation that already settled, so it is rejected as stale.
            throw new InvalidOperationException("stale_environment_operation_report");
        }

        // Checked after the fence, so a report with the wrong task id is reported as stale rather
        // than as a bad transition.
        if (!IsDaemonStateTransitionAllowed(currentState, reportedState, allowDestroyCompletion))
        {
            throw new InvalidOperationException("invalid_environment_daemon_transition");
        }
    }

    /// <summary>
    /// Actions a user may start from each steady state; no action is accepted while an operation is
    /// in progress, in provisioning or after destroyed.
    /// </summary>
    private static void ValidateLifecycleAction(string lifecycleState, string action)
    {
        var valid = lifecycleState switch
        {
            "running" => action is "stop" or "repair" or "destroy",
            "stopped" => action is "start" or "repair" or "destroy",
            "failed" => action is "repair" or "destroy",
            _ => false,
        };
        if (!valid)
        {
            throw new InvalidOperationException("invalid_environment_lifecycle_transition");
        }
    }

    /// <summary>
    /// Trims the value and throws the given code when it is null, empty after trimming, or longer
    /// than max.
    /// </summary>
    private static string Required(string? value, int max, string code)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0 || normalized.Length > max)
        {
            throw new InvalidOperationException(code);
        }
        return normalized;
    }

    /// <summary>
    /// Trims the value; null or blank becomes null, and too long throws environment_field_too_long
    /// whatever the field.
    /// </summary>
    private static string? Optional(string? value, int max)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }
        if (normalized.Length > max)
        {
            throw new InvalidOperationException("environment_field_too_long");
        }
        return normalized;
    }

    /// <summary>
    /// Stores the element's raw JSON text unchanged; a missing, undefined or JSON null value is
    /// stored as the fallback.
    /// </summary>
    private static string NormalizeJson(JsonElement? value, string fallback) =>
        value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? fallback
            : value.Value.GetRawText();

    /// <summary>
    /// Copies a row into a snapshot and parses the three stored JSON columns into JsonElement
    /// values; stored text that is not valid JSON makes this throw.
    /// </summary>
    private static ExecutionEnvironmentSnapshot Map(CellExecutionEnvironment row) =>
        new(
            row.Id,
            row.Kind,
            row.Name,
            row.MachineId,
            row.IsDefault,
            row.Backend,
            row.Image,
            row.LifecycleState,
            row.HealthStatus,
            row.HealthDetail,
            row.PersistentStorageId,
            row.PersistentRoot,
            row.OperationTaskId,
            JsonSerializer.Deserialize<JsonElement>(row.ResourceLimitsJson),
            JsonSerializer.Deserialize<JsonElement>(row.ResourceUsageJson),
            JsonSerializer.Deserialize<JsonElement>(row.CapabilitiesJson),
            row.Color,
            row.CreatedAt,
            row.UpdatedAt,
            row.LastStartedAt,
            row.LastStoppedAt
        );
}
