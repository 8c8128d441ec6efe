/*
 * Keeps a durable journal of session turns, keyed by account and operation key, so that a repeated
 * request for the same operation is recognised rather than treated as new. Accept records a turn
 * as accepted, MarkStarted moves it to started, and Settle stores a terminal status and caches the
 * full result, while GetStatus and WasAccepted read back what is held. Each change is made in
 * memory under one lock, the whole JSON file is rewritten, and the change is undone if that write
 * fails. The constructor loads the file and fences turns left accepted or started to
 * outcome-unknown; a failed load or write marks the ledger unavailable.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Daemon.Sessions;

internal sealed class WorkflowVNextSessionTurnLedger
{
    /// <summary>
    /// Caps the table in Accept, after pruning, and bounds how many stored entries are read on
    /// load.
    /// </summary>
    private const int MaxEntries = 10_000;
    /// <summary>
    /// 16 MiB, checked against the file before loading and against each serialized document before
    /// writing; an oversized document fails the write.
    /// </summary>
    private const long MaxJournalBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Only completed, failed, cancelled and rejected entries whose UpdatedAt is older than this
    /// are pruned; outcome-unknown entries stay.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Guards _entries, _results and _unavailable; PersistLocked expects the caller to hold it,
    /// except during construction.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, WorkflowVNextSessionTurnJournalEntry> _entries =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Held only in memory and filled by Settle, so after a restart results are rebuilt from the
    /// stored status and error alone.
    /// </summary>
    private readonly Dictionary<string, WorkflowVNextSessionTurnResult> _results =
        new(StringComparer.Ordinal);
    private readonly string _path;
    /// <summary>
    /// Once set it is never cleared for the life of the instance.
    /// </summary>
    private bool _unavailable;

    public WorkflowVNextSessionTurnLedger(string homeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        _path = Path.Combine(
            homeDirectory,
            "workflow-vnext-session-turns.journal.json");
        // A missing file yields an empty ledger; an unreadable or invalid one leaves it
        // unavailable rather than throwing.
        LoadAndFenceInterruptedTurns();
    }

    /// <summary>
    /// Returns false when no entry exists for the key, true when one exists for the same session,
    /// and null when the journal is unavailable or the key belongs to another session; only the
    /// session id is compared, not the fingerprint.
    /// </summary>
    internal bool? WasAccepted(string accountId, string operationKey, string sessionId)
    {
        lock (_gate)
        {
            if (_unavailable)
            {
                return null;
            }

            return _entries.TryGetValue(Key(accountId, operationKey), out var entry) switch
            {
                false => false,
                _ when entry.SessionId != sessionId => null,
                _ => true
            };
        }
    }

    /// <summary>
    /// A repeat of an existing key with identical identity fields and fingerprint gets the cached
    /// settled result, or else the entry's current status; a different request reusing the key is
    /// rejected as an identity conflict.
    /// </summary>
    public WorkflowVNextSessionTurnResult Accept(
        WorkflowVNextSessionTurnRequest request,
        string fingerprint)
    {
        lock (_gate)
        {
            if (_unavailable)
            {
                return Result(request, "outcome-unknown", "session_turn_journal_unavailable");
            }

            var key = Key(request.AccountId, request.OperationKey);
            if (_entries.TryGetValue(key, out var existing))
            {
                return Matches(existing, request, fingerprint)
                    ? _results.TryGetValue(key, out var settled)
                        ? settled
                        : ExistingResult(existing, request)
                    : Result(request, "rejected", "session_turn_identity_conflict");
            }

            // Pruning first lets expired terminal entries free room before the capacity check; the
            // removals reach disk with the next successful write.
            PruneCompletedEntries();
            if (_entries.Count >= MaxEntries)
            {
                return Result(request, "rejected", "session_turn_journal_capacity");
            }

            // CreatedAt and UpdatedAt start equal; CreatedAt later orders the entries in the file.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var entry = new WorkflowVNextSessionTurnJournalEntry(
                request.AccountId,
                request.MachineId,
                request.Target.SessionId,
                request.WorkflowId,
                request.InstanceId,
                request.PublishedVersionId,
                request.RunId,
                request.NodeId,
                request.AttemptNumber,
                request.ExecutionOwner,
                request.WriterFencingToken,
                request.OperationKey,
                request.TurnId,
                fingerprint,
                request.Purpose,
                "accepted",
                null,
                now,
                now);
            _entries.Add(key, entry);
            // The entry is written before accepted is reported; on failure it is removed again so
            // memory matches disk, and the caller gets outcome-unknown.
            if (!PersistLocked())
            {
                _entries.Remove(key);
                return Result(request, "outcome-unknown", "session_turn_journal_unavailable");
            }

            return Result(request, "accepted");
        }
    }

    /// <summary>
    /// Only an entry still in accepted moves to started; a repeat on a started or settled entry
    /// returns its current status without writing.
    /// </summary>
    public WorkflowVNextSessionTurnResult MarkStarted(
        WorkflowVNextSessionTurnRequest request,
        string fingerprint)
    {
        lock (_gate)
        {
            var key = Key(request.AccountId, request.OperationKey);
            if (!_entries.TryGetValue(key, out var entry) ||
                !Matches(entry, request, fingerprint))
            {
                return Result(request, "rejected", "session_turn_not_accepted");
            }

            if (entry.Status != "accepted")
            {
                return _results.TryGetValue(key, out var existing)
                    ? existing
                    : ExistingResult(entry, request);
            }

            var next = entry with
            {
                Status = "started",
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            _entries[key] = next;
            // On a failed write the previous entry is put back, so the turn stays accepted in
            // memory.
            if (!PersistLocked())
            {
                _entries[key] = entry;
                return Result(request, "outcome-unknown", "session_turn_journal_unavailable");
            }

            return Result(request, "started");
        }
    }

    /// <summary>
    /// Any matching entry is overwritten with the new terminal status, whatever its current status.
    /// For example, a started entry settled with a completed result is saved as completed and the
    /// result is cached. A mismatch gives outcome-unknown rather than rejected.
    /// </summary>
    public WorkflowVNextSessionTurnResult Settle(
        WorkflowVNextSessionTurnRequest request,
        string fingerprint,
        WorkflowVNextSessionTurnResult result)
    {
        lock (_gate)
        {
            var key = Key(request.AccountId, request.OperationKey);
            if (!_entries.TryGetValue(key, out var entry) ||
                !Matches(entry, request, fingerprint))
            {
                return Result(request, "outcome-unknown", "session_turn_identity_conflict");
            }
            // Non-terminal statuses are refused without touching the entry.
            if (!WorkflowVNextSessionTurnPolicy.IsTerminal(result.Status))
            {
                return Result(request, "outcome-unknown", "session_turn_terminal_missing");
            }

            var next = entry with
            {
                Status = result.Status,
                Error = result.Error,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            _entries[key] = next;
            if (!PersistLocked())
            {
                _entries[key] = entry;
                return Result(request, "outcome-unknown", "session_turn_journal_unavailable");
            }

            // Cached only after the write succeeds, so a held result always agrees with the status
            // on disk.
            _results[key] = result;
            return result;
        }
    }

    /// <summary>
    /// Identity is checked against the fingerprint carried in the status request itself.
    /// </summary>
    public WorkflowVNextSessionTurnResult GetStatus(
        WorkflowVNextSessionTurnStatusRequest request)
    {
        lock (_gate)
        {
            if (_unavailable)
            {
                return Result(request, "outcome-unknown", "session_turn_journal_unavailable");
            }

            var key = Key(request.AccountId, request.OperationKey);
            if (!_entries.TryGetValue(key, out var entry))
            {
                return Result(request, "rejected", "session_turn_not_found");
            }
            if (!Matches(entry, request))
            {
                return Result(request, "rejected", "session_turn_identity_conflict");
            }

            return _results.TryGetValue(key, out var settled)
                ? settled
                : ExistingResult(entry, request);
        }
    }

    private void LoadAndFenceInterruptedTurns()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            var info = new FileInfo(_path);
            // Checked before reading so an oversized file is never loaded into memory.
            if (info.Length > MaxJournalBytes)
            {
                throw new InvalidDataException("session_turn_journal_too_large");
            }
            var document = JsonSerializer.Deserialize<WorkflowVNextSessionTurnJournalDocument>(
                File.ReadAllBytes(_path),
                JsonOptions)
                ?? throw new InvalidDataException("session_turn_journal_invalid");
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Entries past MaxEntries are dropped, and a later entry with the same key replaces an
            // earlier one.
            foreach (var entry in document.Entries.Take(MaxEntries))
            {
                // A single invalid entry fails the whole load through the catch below.
                if (string.IsNullOrWhiteSpace(entry.AccountId) ||
                    string.IsNullOrWhiteSpace(entry.OperationKey) ||
                    string.IsNullOrWhiteSpace(entry.RequestFingerprint) ||
                    string.IsNullOrWhiteSpace(entry.SessionId) ||
                    string.IsNullOrWhiteSpace(entry.TurnId) ||
                    !WorkflowVNextSessionTurnPolicy.IsKnownPurpose(entry.Purpose))
                {
                    throw new InvalidDataException("session_turn_journal_invalid");
                }

                // After a restart nobody knows whether these turns ran or how they ended, so they
                // are fenced to outcome-unknown. Completed, cancelled, failed, rejected and
                // outcome-unknown entries are kept as stored.
                var normalized = entry.Status is "accepted" or "started"
                    ? entry with
                    {
                        Status = "outcome-unknown",
                        Error = "session_turn_process_restarted",
                        UpdatedAt = now
                    }
                    : entry;
                _entries[Key(entry.AccountId, entry.OperationKey)] = normalized;
            }
            // Also true for entries fenced by an earlier load and stored that way, so the file can
            // be rewritten unchanged.
            if (_entries.Values.Any(entry =>
                entry.Status == "outcome-unknown" &&
                entry.Error == "session_turn_process_restarted"))
            {
                // The result is ignored; a failed write sets _unavailable but leaves the loaded
                // entries in place.
                PersistLocked();
            }
        }
        catch
        {
            // Any failure, whether I/O, JSON, size or validation, discards the partly loaded
            // entries.
            _entries.Clear();
            _unavailable = true;
        }
    }

    private void PruneCompletedEntries()
    {
        // Now minus 30 days, in Unix milliseconds, comparable with UpdatedAt.
        var cutoff = DateTimeOffset.UtcNow.Subtract(Retention).ToUnixTimeMilliseconds();
        // ToArray takes a snapshot so the dictionaries can be modified while looping.
        foreach (var pair in _entries
            .Where(pair =>
                pair.Value.UpdatedAt < cutoff &&
                pair.Value.Status is "completed" or "failed" or "cancelled" or "rejected")
            .ToArray())
        {
            _entries.Remove(pair.Key);
            _results.Remove(pair.Key);
        }
    }

    private bool PersistLocked()
    {
        try
        {
            // The full journal is rewritten on every call, ordered by CreatedAt.
            var document = new WorkflowVNextSessionTurnJournalDocument(
                _entries.Values.OrderBy(entry => entry.CreatedAt).ToArray());
            var content = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
            if (content.Length > MaxJournalBytes)
            {
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A unique temporary name keeps writes from colliding; the move then replaces the
            // journal in one step.
            var temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary, content);
                File.Move(temporary, _path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone; this removes leftovers only
                // when the write or move failed.
                try { File.Delete(temporary); } catch { }
            }

            return true;
        }
        catch
        {
            // Any failure marks the ledger unavailable; callers undo their in-memory change when
            // this returns false.
            _unavailable = true;
            return false;
        }
    }

    /// <summary>
    /// Every identity field and the fingerprint must match; the fingerprints are compared in fixed
    /// time over their ASCII bytes, and unequal lengths give false.
    /// </summary>
    private static bool Matches(
        WorkflowVNextSessionTurnJournalEntry entry,
        WorkflowVNextSessionTurnRequest request,
        string fingerprint) =>
        entry.AccountId == request.AccountId &&
        entry.MachineId == request.MachineId &&
        entry.SessionId == request.Target.SessionId &&
        entry.WorkflowId == request.WorkflowId &&
        entry.InstanceId == request.InstanceId &&
        entry.PublishedVersionId == request.PublishedVersionId &&
        entry.RunId == request.RunId &&
        entry.NodeId == request.NodeId &&
        entry.AttemptNumber == request.AttemptNumber &&
        entry.ExecutionOwner == request.ExecutionOwner &&
        entry.WriterFencingToken == request.WriterFencingToken &&
        entry.OperationKey == request.OperationKey &&
        entry.TurnId == request.TurnId &&
        entry.Purpose == request.Purpose &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(entry.RequestFingerprint),
            Encoding.ASCII.GetBytes(fingerprint));

    /// <summary>
    /// The same comparison for status requests, using the fingerprint the request carries.
    /// </summary>
    private static bool Matches(
        WorkflowVNextSessionTurnJournalEntry entry,
        WorkflowVNextSessionTurnStatusRequest request) =>
        entry.AccountId == request.AccountId &&
        entry.MachineId == request.MachineId &&
        entry.SessionId == request.Target.SessionId &&
        entry.WorkflowId == request.WorkflowId &&
        entry.InstanceId == request.InstanceId &&
        entry.PublishedVersionId == request.PublishedVersionId &&
        entry.RunId == request.RunId &&
        entry.NodeId == request.NodeId &&
        entry.AttemptNumber == request.AttemptNumber &&
        entry.ExecutionOwner == request.ExecutionOwner &&
        entry.WriterFencingToken == request.WriterFencingToken &&
        entry.OperationKey == request.OperationKey &&
        entry.TurnId == request.TurnId &&
        entry.Purpose == request.Purpose &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(entry.RequestFingerprint),
            Encoding.ASCII.GetBytes(request.RequestFingerprint));

    /// <summary>
    /// Rebuilds a result from the stored status and error only.
    /// </summary>
    private static WorkflowVNextSessionTurnResult ExistingResult(
        WorkflowVNextSessionTurnJournalEntry entry,
        WorkflowVNextSessionTurnRequest request) =>
        Result(request, entry.Status, entry.Error);

    private static WorkflowVNextSessionTurnResult ExistingResult(
        WorkflowVNextSessionTurnJournalEntry entry,
        WorkflowVNextSessionTurnStatusRequest request) =>
        Result(request, entry.Status, entry.Error);

    /// <summary>
    /// Only session id, turn id, status and error are filled; the other positions are null or
    /// false.
    /// </summary>
    private static WorkflowVNextSessionTurnResult Result(
        WorkflowVNextSessionTurnRequest request,
        string status,
        string? error = null) =>
        new(
            request.Target.SessionId,
            request.TurnId,
            status,
            null,
            null,
            error,
            false);

    private static WorkflowVNextSessionTurnResult Result(
        WorkflowVNextSessionTurnStatusRequest request,
        string status,
        string? error = null) =>
        new(
            request.Target.SessionId,
            request.TurnId,
            status,
            null,
            null,
            error,
            false);

    private static string Key(string accountId, string operationKey)
    {
        // The newline separates the parts, so account "a" with operation "op-1" gives "a\nop-1".
        return $"{accountId}\n{operationKey}";
    }
}

/// <summary>
/// Root of the journal file: a single array of entries.
/// </summary>
internal sealed record WorkflowVNextSessionTurnJournalDocument(
    IReadOnlyList<WorkflowVNextSessionTurnJournalEntry> Entries);
