/*
 * Stores each account's background task records in the database, serves filtered reads over them,
 * and applies state changes reported by producers. Every public method creates its own short-lived
 * context from the factory, so no tracked entities outlive a call. Writes from producers go
 * through UpsertAsync, which validates the snapshot, ignores versions that are not newer, checks
 * the state transition, copies trimmed fields onto the row and saves. ReconcileDaemonAsync replays
 * a machine's full report through UpsertAsync and then marks that machine's unreported active rows
 * interrupted. When a publisher was supplied, each saved change is announced to the account as a
 * "task.upsert" or "task.removed" event.
 */
using System.Linq.Expressions;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The publisher is optional; with null, every method still reads and writes but publishes nothing.
/// </summary>
internal sealed class BackgroundTaskStore(IDbContextFactory<CellDbContext> contextFactory, ControlEventPublisher? events = null)
{
  /// <summary>
  /// 24 hours, i.e. 86,400,000 ms; the look-back used by ListAsync's recent mode.
  /// </summary>
  private static readonly long RecentWindowMs = (long)TimeSpan.FromHours(24).TotalMilliseconds;
  /// <summary>
  /// 7 days, i.e. 604,800,000 ms; terminal rows finished earlier than this are purged by
  /// DeleteExpiredAsync.
  /// </summary>
  private static readonly long RetentionWindowMs = (long)TimeSpan.FromDays(7).TotalMilliseconds;
  private readonly IDbContextFactory<CellDbContext> dbContextFactory = contextFactory;
  private readonly ControlEventPublisher? eventPublisher = events;
  /// <summary>
  /// Caps ListAsync's result size, and is also reused as the 200-character length limit for Id and
  /// several identifier fields.
  /// </summary>
  private const int MaximumRecentLimit = 200;

  /// <summary>
  /// SinceMs takes precedence over IncludeRecent; with neither set, only active tasks are returned,
  /// always scoped to the given account.
  /// </summary>
  public async Task<IReadOnlyList<BackgroundTaskSnapshot>> ListAsync(string accountId, BackgroundTaskQuery query, CancellationToken cancellationToken = default)
  {
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    // The state sets are materialized as arrays for the Contains filters inside the database
    // query.
    string[] activeStates = [.. BackgroundTaskStates.Active];
    string[] terminalStates = [.. BackgroundTaskStates.Terminal];
    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    IQueryable<CellBackgroundTask> tasks = context.BackgroundTasks.AsNoTracking().Where(task => task.AccountId == accountId);
    // Since mode returns rows updated after the mark, plus interrupted rows finished after it:
    // with since=1000, an interrupted row with UpdatedAt 900 and FinishedAt 1100 is still
    // returned.
    if (query.SinceMs is long since)
      tasks = tasks.Where(task => task.UpdatedAt > since || (task.State == "interrupted" && task.FinishedAt > since));
    else if (query.IncludeRecent)
      tasks = tasks.Where(task => activeStates.Contains(task.State)
        || task.UpdatedAt >= now - RecentWindowMs
        || (terminalStates.Contains(task.State) && task.FinishedAt >= now - RecentWindowMs));
    else
      tasks = tasks.Where(task => activeStates.Contains(task.State));
    // Out-of-range limits are pulled into 1..200: 0 or -5 becomes 1, 500 becomes 200.
    int limit = Math.Clamp(query.Limit, 1, MaximumRecentLimit);
    // Sorting newest-updated first makes the limit keep the most recent rows.
    var rows = await tasks.OrderByDescending(task => task.UpdatedAt).Take(limit).ToListAsync(cancellationToken);
    return [.. rows.Select(Map)];
  }

  /// <summary>
  /// The account filter means another account's task id yields null rather than its row.
  /// </summary>
  public async Task<BackgroundTaskSnapshot?> FindAsync(string accountId, string taskId, CancellationToken cancellationToken = default)
  {
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    var row = await context.BackgroundTasks.AsNoTracking()
      .SingleOrDefaultAsync(task => task.AccountId == accountId && task.Id == taskId, cancellationToken);
    return row is null ? null : Map(row);
  }

  /// <summary>
  /// Validation throws before any database work; producerKind is stored on the row and echoed in
  /// the returned snapshot.
  /// </summary>
  public async Task<BackgroundTaskUpsertResult> UpsertAsync(string accountId, BackgroundTaskSnapshot snapshot, string producerKind, string? authenticatedMachineId = null, CancellationToken cancellationToken = default)
  {
    Validate(snapshot, authenticatedMachineId);
    // Validate has already rejected a conflicting non-null claim, so this only fills in a missing
    // MachineId or keeps the same value.
    var normalized = authenticatedMachineId is null ? snapshot : snapshot with { MachineId = authenticatedMachineId };
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    CellBackgroundTask? row = await context.BackgroundTasks
      .SingleOrDefaultAsync(task => task.AccountId == accountId && task.Id == normalized.Id, cancellationToken);
    // An update whose ProducerVersion is not above the stored one is dropped without error and
    // returns the stored row with Applied false, so a replayed or equal version never overwrites
    // newer state.
    if (row is not null && normalized.ProducerVersion <= row.ProducerVersion)
      return new BackgroundTaskUpsertResult(Map(row), false);
    // Checked only after the version test, so a stale update is ignored rather than rejected; the
    // message names both states, e.g. "invalid_task_state_transition:succeeded:running".
    if (row is not null && !CanTransition(row.State, normalized.State))
      throw new InvalidOperationException($"invalid_task_state_transition:{row.State}:{normalized.State}");
    // A found row is already tracked by this context, so the Detached check adds only a newly
    // created row.
    row ??= new CellBackgroundTask { Id = normalized.Id, AccountId = accountId };
    if (context.Entry(row).State == EntityState.Detached)
      context.BackgroundTasks.Add(row);
    Apply(row, normalized, producerKind);
    await context.SaveChangesAsync(cancellationToken);
    // Mapped from the row, not the input, so callers and events see the trimmed values and the
    // adjusted CanCancel.
    BackgroundTaskSnapshot saved = Map(row);
    if (eventPublisher is not null)
      await eventPublisher.PublishAccountAsync(accountId, "task.upsert", saved, cancellationToken);
    return new BackgroundTaskUpsertResult(saved, true);
  }

  /// <summary>
  /// Returns null for a missing task, and the unchanged snapshot when the task is not cancellable,
  /// not active, or already cancelling; none of these cases writes or publishes.
  /// </summary>
  public async Task<BackgroundTaskSnapshot?> RequestCancellationAsync(string accountId, string taskId, CancellationToken cancellationToken = default)
  {
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    var row = await context.BackgroundTasks.SingleOrDefaultAsync(task => task.AccountId == accountId && task.Id == taskId, cancellationToken);
    if (row is null) return null;
    if (!row.CanCancel || !BackgroundTaskStates.Active.Contains(row.State)) return Map(row);
    if (string.Equals(row.State, "cancelling", StringComparison.Ordinal)) return Map(row);
    row.State = "cancelling";
    row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    // After the bump, a producer's upsert must carry a version above the new value to apply.
    row.ProducerVersion++;
    await context.SaveChangesAsync(cancellationToken);
    var updated = Map(row);
    if (eventPublisher is not null)
      await eventPublisher.PublishAccountAsync(accountId, "task.upsert", updated, cancellationToken);
    return updated;
  }

  /// <summary>
  /// Only terminal tasks are removed; an active one comes back with its snapshot and false, a
  /// missing one with null and false.
  /// </summary>
  public async Task<BackgroundTaskDeleteResult> DeleteTerminalAsync(string accountId, string taskId, CancellationToken cancellationToken = default)
  {
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    var row = await context.BackgroundTasks.SingleOrDefaultAsync(task => task.AccountId == accountId && task.Id == taskId, cancellationToken);
    if (row is null) return new BackgroundTaskDeleteResult(null, false);
    // Captured before removal so the caller receives the deleted task's last state.
    var snapshot = Map(row);
    if (!BackgroundTaskStates.Terminal.Contains(row.State)) return new BackgroundTaskDeleteResult(snapshot, false);
    context.BackgroundTasks.Remove(row);
    await context.SaveChangesAsync(cancellationToken);
    if (eventPublisher is not null)
      await eventPublisher.PublishAccountAsync(accountId, "task.removed", new { id = taskId }, cancellationToken);
    return new BackgroundTaskDeleteResult(snapshot, true);
  }

  /// <summary>
  /// Returns the removed ids, or an empty list without issuing a delete when the account has no
  /// terminal tasks.
  /// </summary>
  public async Task<IReadOnlyList<string>> ClearTerminalAsync(string accountId, CancellationToken cancellationToken = default)
  {
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    string[] terminalStates = [.. BackgroundTaskStates.Terminal];
    var ids = await context.BackgroundTasks
      .Where(task => task.AccountId == accountId && terminalStates.Contains(task.State))
      .Select(task => task.Id)
      .ToListAsync(cancellationToken);
    if (ids.Count == 0) return [];
    // ExecuteDeleteAsync runs a set-based delete in the database without loading entities, using
    // the same filter as the id query above.
    await context.BackgroundTasks.Where(task => task.AccountId == accountId && terminalStates.Contains(task.State)).ExecuteDeleteAsync(cancellationToken);
    if (eventPublisher is not null)
      foreach (var id in ids)
        await eventPublisher.PublishAccountAsync(accountId, "task.removed", new { id }, cancellationToken);
    return ids;
  }

  // Reconciles only the named authenticated machine's active rows; active rows
  // the machine no longer reports become interruptions.
  public async Task<IReadOnlyList<BackgroundTaskSnapshot>> ReconcileDaemonAsync(
    string accountId,
    string machineId,
    IReadOnlyList<BackgroundTaskSnapshot> snapshots,
    CancellationToken cancellationToken = default)
  {
    // Collects every snapshot this call changed, whether applied upserts or new interruptions.
    var changed = new List<BackgroundTaskSnapshot>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var snapshot in snapshots)
    {
      // Each earlier snapshot was already saved by its own UpsertAsync call, so a mismatch here
      // leaves those writes in place.
      if (!string.Equals(snapshot.MachineId, machineId, StringComparison.Ordinal))
        throw new InvalidOperationException("task_machine_claim_mismatch");
      var result = await UpsertAsync(accountId, snapshot, "daemon", machineId, cancellationToken);
      if (result.Applied) changed.Add(result.Task);
      // Recorded even when the upsert was ignored as stale, so a reported task is never
      // interrupted below.
      seen.Add(snapshot.Id);
    }
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    string[] activeStates = [.. BackgroundTaskStates.Active];
    // Loaded after the upserts, so the states just written by this call are reflected.
    var active = await context.BackgroundTasks.Where(task => task.AccountId == accountId && task.MachineId == machineId && activeStates.Contains(task.State)).ToListAsync(cancellationToken);
    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    foreach (var row in active)
    {
      if (seen.Contains(row.Id)) continue;
      row.State = "interrupted";
      row.ErrorCode = "server_node_disconnected";
      row.CanCancel = false;
      row.UpdatedAt = now;
      // FinishedAt is set because a terminal state requires it; the version bump makes a later
      // daemon report need a higher version to apply.
      row.FinishedAt = now;
      row.ProducerVersion++;
      changed.Add(Map(row));
    }
    if (changed.Count > 0) await context.SaveChangesAsync(cancellationToken);
    if (eventPublisher is not null)
      foreach (var snapshot in changed.Where(task => !string.Equals(task.ProducerKind, "daemon", StringComparison.Ordinal) || !seen.Contains(task.Id)))
        await eventPublisher.PublishAccountAsync(accountId, "task.upsert", snapshot, cancellationToken);
    return changed;
  }

  /// <summary>
  /// Runs across all accounts; with now at 1,000,000,000,000 ms the cutoff is 999,395,200,000.
  /// </summary>
  public async Task<int> DeleteExpiredAsync(CancellationToken cancellationToken = default)
  {
    long cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - RetentionWindowMs;
    await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
    string[] terminalStates = [.. BackgroundTaskStates.Terminal];
    var expired = await context.BackgroundTasks.Where(task => terminalStates.Contains(task.State) && task.FinishedAt < cutoff)
      .Select(task => new { task.AccountId, task.Id }).ToListAsync(cancellationToken);
    await context.BackgroundTasks.Where(task => terminalStates.Contains(task.State) && task.FinishedAt < cutoff)
      .ExecuteDeleteAsync(cancellationToken);
    if (eventPublisher is not null)
      foreach (var task in expired)
        await eventPublisher.PublishAccountAsync(task.AccountId, "task.removed", new { id = task.Id }, cancellationToken);
    // The count comes from the ids read before the delete.
    return expired.Count;
  }

  /// <summary>
  /// Throws on an over-long or malformed field; the caller's context then saves nothing.
  /// </summary>
  private static void Apply(CellBackgroundTask row, BackgroundTaskSnapshot task, string producerKind)
  {
    row.Kind = SafeRequired(task.Kind, 100, nameof(task.Kind));
    row.SourceId = SafeOptional(task.SourceId, 300);
    // MaximumRecentLimit serves here only as a 200-character length limit.
    row.ParentTaskId = SafeOptional(task.ParentTaskId, MaximumRecentLimit);
    row.MachineId = SafeOptional(task.MachineId, MaximumRecentLimit); row.ExecutionEnvironmentId = SafeOptional(task.ExecutionEnvironmentId, MaximumRecentLimit); row.ProjectId = SafeOptional(task.ProjectId, MaximumRecentLimit);
    row.WorkspaceId = SafeOptional(task.WorkspaceId, MaximumRecentLimit);
    row.SessionId = SafeOptional(task.SessionId, MaximumRecentLimit);
    row.State = task.State; row.Title = SafeRequired(task.Title, 300, nameof(task.Title));
    row.Summary = SafeOptional(task.Summary, 1000); row.ProgressCurrent = task.ProgressCurrent;
    row.ProgressTotal = task.ProgressTotal; row.ProgressUnit = SafeOptional(task.ProgressUnit, 40);
    // A terminal state always stores CanCancel false, whatever the producer sent.
    row.DeepLink = SafeOptional(task.DeepLink, 1000); row.CanCancel = task.CanCancel && BackgroundTaskStates.Active.Contains(task.State);
    row.WarningCode = SafeCode(task.WarningCode); row.ErrorCode = SafeCode(task.ErrorCode);
    row.CreatedAt = task.CreatedAt; row.StartedAt = task.StartedAt; row.UpdatedAt = task.UpdatedAt;
    row.FinishedAt = task.FinishedAt; row.ProducerVersion = task.ProducerVersion; row.ProducerKind = producerKind;
  }

  /// <summary>
  /// Every failure throws InvalidOperationException with a short code, before the database is
  /// touched.
  /// </summary>
  private static void Validate(BackgroundTaskSnapshot task, string? authenticatedMachineId)
  {
    SafeRequired(task.Id, MaximumRecentLimit, nameof(task.Id));
    SafeRequired(task.Kind, 100, nameof(task.Kind));
    SafeRequired(task.Title, 300, nameof(task.Title));
    if (!BackgroundTaskStates.Active.Contains(task.State) && !BackgroundTaskStates.Terminal.Contains(task.State))
      throw new InvalidOperationException("invalid_task_state");
    if (task.CreatedAt < 0 || task.UpdatedAt < task.CreatedAt || task.ProducerVersion < 0)
      throw new InvalidOperationException("invalid_task_lifecycle");
    // Terminal states require FinishedAt and active states forbid it: "succeeded" without it
    // fails, and so does "running" with it.
    if (BackgroundTaskStates.Terminal.Contains(task.State) != task.FinishedAt.HasValue)
      throw new InvalidOperationException("invalid_task_finished_at");
    // Total must be positive and current within 0..total; current 5 with total 3 fails.
    if (task.ProgressCurrent < 0 || task.ProgressTotal <= 0 || task.ProgressCurrent > task.ProgressTotal)
      throw new InvalidOperationException("invalid_task_progress");
    // Only two differing non-null ids conflict; a snapshot with no MachineId passes.
    if (authenticatedMachineId is not null && task.MachineId is not null && !string.Equals(task.MachineId, authenticatedMachineId, StringComparison.Ordinal))
      throw new InvalidOperationException("task_machine_claim_mismatch");
  }

  // Authority must not resurrect a terminal task or move a terminal state to a
  // different terminal state.
  private static bool CanTransition(string current, string next)
  {
    // An unchanged state is always allowed, so repeated reports with newer versions still update
    // the other fields.
    if (string.Equals(current, next, StringComparison.Ordinal)) return true;
    if (BackgroundTaskStates.Terminal.Contains(current)) return false;
    // Cancelling may only end as cancelled, failed or interrupted, never return to running; an
    // unknown current state allows nothing.
    return current switch
    {
      "queued" => next is "running" or "waiting_for_user" or "cancelling" or "succeeded" or "cancelled" or "failed" or "interrupted",
      "running" => next is "waiting_for_user" or "cancelling" or "succeeded" or "failed" or "cancelled" or "interrupted",
      "waiting_for_user" => next is "running" or "cancelling" or "succeeded" or "failed" or "cancelled" or "interrupted",
      "cancelling" => next is "cancelled" or "failed" or "interrupted",
      _ => false
    };
  }

  /// <summary>
  /// Whitespace-only counts as empty; the error code comes from the field name, e.g. "Title" gives
  /// "invalid_task_title".
  /// </summary>
  private static string SafeRequired(string value, int maximum, string name)
  {
    string trimmed = value.Trim();
    if (trimmed.Length == 0 || trimmed.Length > maximum) throw new InvalidOperationException($"invalid_task_{name.ToLowerInvariant()}");
    return trimmed;
  }

  /// <summary>
  /// Null, empty or whitespace-only input becomes null; over-long input throws one shared code for
  /// all optional fields.
  /// </summary>
  private static string? SafeOptional(string? value, int maximum)
  {
    string? trimmed = value?.Trim();
    if (string.IsNullOrEmpty(trimmed)) return null;
    if (trimmed.Length > maximum) throw new InvalidOperationException("task_presentation_field_too_long");
    return trimmed;
  }

  /// <summary>
  /// Allows up to 100 ASCII letters, digits, '-', '.' and '_': "disk.full" passes, "disk full"
  /// throws.
  /// </summary>
  private static string? SafeCode(string? value)
  {
    string? trimmed = SafeOptional(value, 100);
    if (trimmed is not null && trimmed.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_'))
      throw new InvalidOperationException("invalid_task_code");
    return trimmed;
  }

  /// <summary>
  /// Arguments are positional, so their order must match the snapshot constructor, where
  /// ExecutionEnvironmentId and ProducerKind come last.
  /// </summary>
  private static BackgroundTaskSnapshot Map(CellBackgroundTask row) => new(
    row.Id, row.Kind, row.SourceId, row.ParentTaskId, row.MachineId, row.ProjectId, row.WorkspaceId, row.SessionId,
    row.State, row.Title, row.Summary, row.ProgressCurrent, row.ProgressTotal, row.ProgressUnit, row.DeepLink,
    row.CanCancel, row.WarningCode, row.ErrorCode, row.CreatedAt, row.StartedAt, row.UpdatedAt, row.FinishedAt,
    row.ProducerVersion, row.ExecutionEnvironmentId, row.ProducerKind);
}
