/*
 * Stores per-version launch counters, guardian states, pending launch attempts and a blacklist in
 * one JSON file that several processes share. Public calls go through Read, which holds an
 * in-process lock and an exclusive lock file and reloads the whole document from disk before
 * running its action. Mutating actions then rewrite the file through a temporary copy. Each
 * attempt is tied to an exact process id and start time. Attempts whose process has gone count as
 * unhealthy when an attempt begins or a commit confirmation runs. Healthy streaks commit a
 * version, unhealthy streaks claim recovery, and a witness file lets an outside install commit
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Threading;

namespace Dramenex.PlatformServices.Update;

/// <summary>JSON-backed durable implementation of <see cref="ILaunchLedger"/>.</summary>
public sealed class JsonLaunchLedger : ILaunchLedger
{
    private readonly string _path;
    private readonly string _lockPath;
    private readonly string _externalInstallWitnessPath;
    /// <summary>
    /// Returns the calling process's id and UTC start ticks; the pair is stored on each attempt so
    /// that a later process reusing the same id is not mistaken for it.
    /// </summary>
    private readonly Func<(int ProcessId, long StartTimeUtcTicks)> _currentProcess;
    /// <summary>
    /// Given a process id and UTC start ticks, reports whether that exact process still runs; false
    /// makes a pending attempt count as an unhealthy launch.
    /// </summary>
    private readonly Func<int, long, bool> _isProcessAlive;
    /// <summary>
    /// Serialises the threads of this instance; the lock file in AcquireFileLock serialises other
    /// processes and other instances.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// In-memory copy of the ledger, replaced by a fresh load on every Read and only meaningful
    /// while both locks are held.
    /// </summary>
    private LedgerDocument _doc;

    public static string DefaultPath =>
        Path.Combine(RuntimeHomePaths.HomeDir, "updates", "launch-ledger.json");

    public JsonLaunchLedger()
        : this(DefaultPath)
    {
    }

    public JsonLaunchLedger(string path)
        : this(path, GetCurrentProcessIdentity, IsExactProcessAlive)
    {
    }

    /// <summary>
    /// Lets the process identity and liveness checks be substituted; the public constructors pass
    /// the real process lookups.
    /// </summary>
    internal JsonLaunchLedger(string path, Func<(int ProcessId, long StartTimeUtcTicks)> currentProcess,
        Func<int, long, bool> isProcessAlive)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        // The lock is a separate file beside the ledger, so the ledger itself can be replaced
        // while the lock is held.
        _lockPath = _path + ".lock";
        // The witness file sits in the ledger's directory, or in the current directory when the
        // ledger path has none.
        _externalInstallWitnessPath = Path.Combine(Path.GetDirectoryName(_path) ?? ".", "external-install-witness.json");
        _currentProcess = currentProcess ?? throw new ArgumentNullException(nameof(currentProcess));
        _isProcessAlive = isProcessAlive ?? throw new ArgumentNullException(nameof(isProcessAlive));
        // Loaded here, though every call reloads it under the locks before use.
        _doc = Load(_path);
    }

    /// <summary>
    /// Counts a launch directly, with no pending attempt involved.
    /// </summary>
    public VersionLedger RecordLaunch(string version, bool healthy)
    {
        return Mutate(() =>
        {
            var record = RecordLaunchLocked(version, healthy);
            SaveLocked();
            return record;
        }, version);
    }

    /// <summary>
    /// Registers a pending attempt for the current process whatever the version's state, after
    /// counting an outstanding pending version and any dead attempts as unhealthy launches.
    /// </summary>
    public LaunchAttempt BeginAttempt(string version)
    {
        return Mutate(() =>
        {
            MigrateLegacyPendingLocked();
            ReapDeadAttemptsLocked();
            var current = _currentProcess();
            var attempt = new PendingAttempt
            {
                Version = version,
                AttemptId = Guid.NewGuid().ToString("N"),
                ProcessId = current.ProcessId,
                StartTimeUtcTicks = current.StartTimeUtcTicks
            };
            _doc.PendingAttempts.Add(attempt);
            SaveLocked();
            return new LaunchAttempt { Version = version, AttemptId = attempt.AttemptId, Record = GetEntryLocked(version).ToRecord(version) };
        }, version);
    }

    /// <summary>
    /// Decides whether this launch may run under the health gate: a version outside
    /// PendingHealthGate is terminal, an unhealthy streak at or above crashThreshold claims
    /// recovery, and otherwise a new attempt is registered.
    /// </summary>
    public LaunchGateStart BeginAttemptOrClaimRecovery(string version, int crashThreshold)
    {
        return Mutate(() =>
        {
            // A threshold of 0 would claim recovery with no unhealthy launch at all.
            ArgumentOutOfRangeException.ThrowIfLessThan(crashThreshold, 1);
            MigrateLegacyPendingLocked();
            ReapDeadAttemptsLocked();
            var entry = GetEntryLocked(version);
            if (entry.State != GuardianState.PendingHealthGate)
            {
                // Saved even on this path so the migration and reaping above persist.
                SaveLocked();
                return new LaunchGateStart { Disposition = LaunchGateDisposition.Terminal, Record = entry.ToRecord(version) };
            }

            // Example: threshold 3 and three earlier attempts whose processes died unconfirmed
            // give ConsecutiveUnhealthy 3 after reaping, so this launch switches the version to
            // Reverting instead of running it.
            if (entry.ConsecutiveUnhealthy >= crashThreshold)
            {
                entry.State = GuardianState.Reverting;
                // Removing the version's other attempts keeps later reaping from adding more
                // unhealthy counts to a version already reverting.
                _doc.PendingAttempts.RemoveAll(a => string.Equals(a.Version, version, StringComparison.Ordinal));
                SaveLocked();
                return new LaunchGateStart { Disposition = LaunchGateDisposition.RecoveryClaimed, Record = entry.ToRecord(version) };
            }

            var current = _currentProcess();
            var attempt = new PendingAttempt
            {
                Version = version,
                AttemptId = Guid.NewGuid().ToString("N"),
                ProcessId = current.ProcessId,
                StartTimeUtcTicks = current.StartTimeUtcTicks
            };
            _doc.PendingAttempts.Add(attempt);
            SaveLocked();
            return new LaunchGateStart
            {
                Disposition = LaunchGateDisposition.Proceed,
                AttemptId = attempt.AttemptId,
                Record = entry.ToRecord(version)
            };
        }, version);
    }

    /// <summary>
    /// Removes the attempt without recording any launch, so the counters stay as they were; false
    /// when that exact attempt is no longer pending.
    /// </summary>
    public bool AbandonAttempt(string version, string attemptId)
    {
        return Mutate(() =>
        {
            var removed = RemoveExactAttemptLocked(version, attemptId);
            if (removed)
            {
                SaveLocked();
            }

            return removed;
        }, version, attemptId);
    }

    /// <summary>
    /// Returns false without touching counters when the attempt is gone, for example after it was
    /// abandoned, invalidated or reaped.
    /// </summary>
    public bool ConfirmHealthy(string version, string attemptId)
    {
        return Mutate(() =>
        {
            if (!RemoveExactAttemptLocked(version, attemptId))
            {
                return false;
            }

            RecordLaunchLocked(version, healthy: true);
            SaveLocked();
            return true;
        }, version, attemptId);
    }

    /// <summary>
    /// Records a healthy launch for an attempt still pending under the health gate, and commits the
    /// version once the healthy streak reaches commitThreshold.
    /// </summary>
    public LaunchGateConfirmation ConfirmHealthyAndMaybeCommit(string version, string attemptId, int commitThreshold)
    {
        return Mutate(() =>
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(commitThreshold, 1);
            // The caller's own attempt is excluded so it cannot be reaped and counted unhealthy
            // just before it is confirmed.
            ReapDeadAttemptsLocked(attemptId);
            var entry = GetEntryLocked(version);
            // When the state has moved on, the attempt is not removed and nothing is saved.
            if (entry.State != GuardianState.PendingHealthGate || !RemoveExactAttemptLocked(version, attemptId))
            {
                return new LaunchGateConfirmation { Confirmed = false, Record = entry.ToRecord(version) };
            }

            RecordLaunchLocked(version, healthy: true);
            // Example: with threshold 2, a first confirmation makes ConsecutiveHealthy 1 and the
            // state stays; a second makes it 2 and commits. An unhealthy launch between them
            // resets the streak to 0.
            if (entry.ConsecutiveHealthy >= commitThreshold)
            {
                entry.State = GuardianState.Committed;
            }
            SaveLocked();
            return new LaunchGateConfirmation { Confirmed = true, Record = entry.ToRecord(version) };
        }, version, attemptId);
    }

    /// <summary>
    /// Commits a version installed outside this flow, but only when the witness file names the same
    /// version with a nonce not consumed before.
    /// </summary>
    public bool AcceptExternalInstall(string version)
    {
        return Mutate(() =>
        {
            if (!TryReadExternalInstallWitness(out var witnessVersion, out var nonce) ||
                !string.Equals(witnessVersion, version, StringComparison.Ordinal) ||
                string.IsNullOrEmpty(nonce))
            {
                return false;
            }

            // A replayed nonce is rejected and its witness file removed so it is not read again.
            if (_doc.ConsumedExternalInstallNonces.Contains(nonce))
            {
                try { File.Delete(_externalInstallWitnessPath); } catch { }
                return false;
            }

            // Clears every pending trace of the version and its blacklisting, then resets both
            // streaks and marks it Committed; total and healthy launch counts are kept.
            _doc.PendingAttempts.RemoveAll(a => string.Equals(a.Version, version, StringComparison.Ordinal));
            if (string.Equals(_doc.PendingVersion, version, StringComparison.Ordinal))
            {
                _doc.PendingVersion = null;
            }
            _doc.Blacklist.Remove(version);

            var entry = GetEntryLocked(version);
            entry.ConsecutiveHealthy = 0;
            entry.ConsecutiveUnhealthy = 0;
            entry.State = GuardianState.Committed;
            // The nonce is recorded in the same save as the commit, so the same witness cannot be
            // accepted twice even if deleting the file below fails.
            _doc.ConsumedExternalInstallNonces.Add(nonce);
            SaveLocked();
            try { File.Delete(_externalInstallWitnessPath); } catch { }
            return true;
        }, version);
    }

    /// <summary>
    /// Example: two attempts for the version plus a matching PendingVersion return 3; the file is
    /// only rewritten when the result is above 0.
    /// </summary>
    public int InvalidateAttempts(string version)
    {
        return Mutate(() =>
        {
            var removed = _doc.PendingAttempts.RemoveAll(a => string.Equals(a.Version, version, StringComparison.Ordinal));
            if (string.Equals(_doc.PendingVersion, version, StringComparison.Ordinal))
            {
                _doc.PendingVersion = null;
                removed++;
            }
            if (removed > 0)
            {
                SaveLocked();
            }

            return removed;
        }, version);
    }

    /// <summary>
    /// Unlike the mutating calls, this does not add an unknown version to the document; it returns
    /// an empty record instead.
    /// </summary>
    public VersionLedger Get(string version)
    {
        return Read(() => _doc.Versions.TryGetValue(version, out var entry)
            ? entry.ToRecord(version) : VersionLedger.Empty(version), version);
    }

    /// <summary>
    /// Sets the state unconditionally, creating an entry with zero counters when none exists.
    /// </summary>
    public void SetState(string version, GuardianState state)
    {
        Mutate(() =>
        {
            GetEntryLocked(version).State = state;
            SaveLocked();
            return true;
        }, version);
    }

    /// <summary>
    /// Compare-and-set on the state; because it runs under both locks, only one of several racing
    /// callers expecting the same state succeeds.
    /// </summary>
    public bool TryTransitionState(string version, GuardianState expected, GuardianState next)
    {
        return Mutate(() =>
        {
            var entry = GetEntryLocked(version);
            if (entry.State != expected)
            {
                return false;
            }

            entry.State = next;
            SaveLocked();
            return true;
        }, version);
    }

    /// <summary>
    /// Returns a version to Idle only when it is in the health gate but no launch was ever counted
    /// or attempted: every counter zero, no pending version and no pending attempt.
    /// </summary>
    internal bool TryResetUnstartedUpdate(string version)
    {
        return Mutate(() =>
        {
            var entry = GetEntryLocked(version);
            if (entry.State != GuardianState.PendingHealthGate ||
                entry.TotalLaunches != 0 ||
                entry.HealthyLaunches != 0 ||
                entry.ConsecutiveHealthy != 0 ||
                entry.ConsecutiveUnhealthy != 0 ||
                string.Equals(_doc.PendingVersion, version, StringComparison.Ordinal) ||
                _doc.PendingAttempts.Any(a => string.Equals(a.Version, version, StringComparison.Ordinal)))
            {
                return false;
            }

            entry.State = GuardianState.Idle;
            SaveLocked();
            return true;
        }, version);
    }

    /// <summary>
    /// Rewrites the file only when the version was not already listed.
    /// </summary>
    public void Blacklist(string version)
    {
        Mutate(() =>
        {
            if (_doc.Blacklist.Add(version))
            {
                SaveLocked();
            }
            return true;
        }, version);
    }

    public void RemoveFromBlacklist(string version)
    {
        Mutate(() =>
        {
            if (_doc.Blacklist.Remove(version))
            {
                SaveLocked();
            }
            return true;
        }, version);
    }

    /// <summary>
    /// A null or empty version reports false instead of throwing, and the lookup itself passes no
    /// arguments to validate.
    /// </summary>
    public bool IsBlacklisted(string version)
    {
        return !string.IsNullOrEmpty(version) && Read(() => _doc.Blacklist.Contains(version));
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; a null PendingVersion is
    /// left out of the file, and enums are written by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Validates arguments before locking, then holds the thread lock and the file lock while
    /// reloading and running the action, so each call sees changes from other processes and
    /// mutations cannot interleave.
    /// </summary>
    private T Read<T>(Func<T> action, params string[] required)
    {
        Validate(required);
        lock (_gate)
        {
            using var fileLock = AcquireFileLock();
            _doc = Load(_path);
            return action();
        }
    }

    /// <summary>
    /// Same path as Read; the action itself decides whether to call SaveLocked.
    /// </summary>
    private T Mutate<T>(Func<T> action, params string[] required) => Read(action, required);

    /// <summary>
    /// Opens the lock file exclusively; the open handle is the lock and is released when Read
    /// disposes it. Only IOException is retried, every 20 ms until 5 seconds pass, and the do-while
    /// makes at least one try; other exceptions propagate at once.
    /// </summary>
    private FileStream AcquireFileLock()
    {
        var directory = Path.GetDirectoryName(_lockPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        Exception? lastFailure = null;
        do
        {
            try
            {
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception)
            {
                lastFailure = exception;
                Thread.Sleep(20);
            }
        } while (DateTime.UtcNow < deadline);

        // The last sharing failure becomes the inner exception.
        throw new IOException($"Timed out acquiring launch-ledger lock '{_lockPath}'.", lastFailure);
    }

    /// <summary>
    /// A non-empty PendingVersion counts as one unhealthy launch of that version and is then
    /// cleared, so it is counted once.
    /// </summary>
    private void MigrateLegacyPendingLocked()
    {
        if (string.IsNullOrEmpty(_doc.PendingVersion))
        {
            return;
        }

        RecordLaunchLocked(_doc.PendingVersion!, healthy: false);
        _doc.PendingVersion = null;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift unvisited items. Any attempt whose exact process
    /// is gone, other than exceptAttemptId, counts as an unhealthy launch and is removed.
    /// </summary>
    private void ReapDeadAttemptsLocked(string? exceptAttemptId = null)
    {
        for (var i = _doc.PendingAttempts.Count - 1; i >= 0; --i)
        {
            var attempt = _doc.PendingAttempts[i];
            if (string.Equals(attempt.AttemptId, exceptAttemptId, StringComparison.Ordinal))
            {
                continue;
            }
            if (_isProcessAlive(attempt.ProcessId, attempt.StartTimeUtcTicks))
            {
                continue;
            }
            RecordLaunchLocked(attempt.Version, healthy: false);
            _doc.PendingAttempts.RemoveAt(i);
        }
    }

    /// <summary>
    /// Both version and attempt id must match; an id belonging to another version removes nothing.
    /// </summary>
    private bool RemoveExactAttemptLocked(string version, string attemptId)
    {
        var index = _doc.PendingAttempts.FindIndex(a =>
            string.Equals(a.Version, version, StringComparison.Ordinal) &&
            string.Equals(a.AttemptId, attemptId, StringComparison.Ordinal));
        if (index < 0)
        {
            return false;
        }

        _doc.PendingAttempts.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Example: total 3, healthy 2, healthy streak 2 and unhealthy streak 0; an unhealthy launch
    /// gives total 4, healthy 2, streaks 0 and 1. Returns a snapshot taken after the update.
    /// </summary>
    private VersionLedger RecordLaunchLocked(string version, bool healthy)
    {
        var entry = GetEntryLocked(version);
        entry.TotalLaunches++;
        if (healthy)
        {
            entry.HealthyLaunches++;
            entry.ConsecutiveHealthy++;
            entry.ConsecutiveUnhealthy = 0;
        }
        else
        {
            entry.ConsecutiveUnhealthy++;
            entry.ConsecutiveHealthy = 0;
        }

        return entry.ToRecord(version);
    }

    /// <summary>
    /// Creates and stores a zeroed entry when missing, so a caller that then saves persists it.
    /// </summary>
    private LedgerEntry GetEntryLocked(string version)
    {
        if (!_doc.Versions.TryGetValue(version, out var entry))
        {
            entry = new LedgerEntry();
            _doc.Versions[version] = entry;
        }
        return entry;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and swaps it in with File.Replace, or File.Move
    /// when no ledger exists yet, so a reader never sees a half-written ledger. The finally block
    /// removes the temporary file if the swap failed, and the failure still propagates.
    /// </summary>
    private void SaveLocked()
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_doc, JsonOptions));
        try
        {
            if (File.Exists(_path))
            {
                File.Replace(temporaryPath, _path, null);
            }
            else
            {
                File.Move(temporaryPath, _path);
            }
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A missing file, a JSON null, or any read or parse failure yields an empty document.
    /// </summary>
    private static LedgerDocument Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LedgerDocument>(File.ReadAllText(path), JsonOptions) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Whole persisted state: PendingVersion is a single pending version that
    /// MigrateLegacyPendingLocked counts, while PendingAttempts holds per-process attempts.
    /// </summary>
    private sealed class LedgerDocument
    {
        public Dictionary<string, LedgerEntry> Versions { get; init; } = new(StringComparer.Ordinal);
        public string? PendingVersion { get; set; }
        public List<PendingAttempt> PendingAttempts { get; init; } = new();
        public HashSet<string> Blacklist { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> ConsumedExternalInstallNonces { get; init; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// An in-flight launch; the process id and UTC start ticks together identify the exact process
    /// that owns it.
    /// </summary>
    private sealed class PendingAttempt
    {
        public string Version { get; init; } = "";
        public string AttemptId { get; init; } = "";
        public int ProcessId { get; init; }
        public long StartTimeUtcTicks { get; init; }
    }

    /// <summary>
    /// Mutable counters behind a version; ToRecord copies them into an immutable snapshot.
    /// </summary>
    private sealed class LedgerEntry
    {
        public int TotalLaunches { get; set; }
        public int HealthyLaunches { get; set; }
        public int ConsecutiveHealthy { get; set; }
        public int ConsecutiveUnhealthy { get; set; }
        public GuardianState State { get; set; }

        public VersionLedger ToRecord(string version) => new()
        {
            Version = version,
            TotalLaunches = TotalLaunches,
            HealthyLaunches = HealthyLaunches,
            ConsecutiveHealthy = ConsecutiveHealthy,
            ConsecutiveUnhealthy = ConsecutiveUnhealthy,
            State = State,
        };
    }

    /// <summary>
    /// Expects a JSON object with string properties version and nonce; a missing file, a missing or
    /// non-string property, a blank value or a parse failure returns false.
    /// </summary>
    private bool TryReadExternalInstallWitness(out string? version, out string? nonce)
    {
        version = null;
        nonce = null;
        try
        {
            if (!File.Exists(_externalInstallWitnessPath)) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(_externalInstallWitnessPath));
            if (!document.RootElement.TryGetProperty("version", out var v) ||
                !document.RootElement.TryGetProperty("nonce", out var n)) return false;
            version = v.GetString();
            nonce = n.GetString();
            return !string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(nonce);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The start time is converted to UTC ticks so it compares equal to the value
    /// IsExactProcessAlive reads later.
    /// </summary>
    private static (int ProcessId, long StartTimeUtcTicks) GetCurrentProcessIdentity()
    {
        using var process = Process.GetCurrentProcess();
        return (process.Id, process.StartTime.ToUniversalTime().Ticks);
    }

    /// <summary>
    /// Any failure to find the process or read its start time counts as not alive, and a different
    /// start time means the id now belongs to another process.
    /// </summary>
    private static bool IsExactProcessAlive(int processId, long startTimeUtcTicks)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.StartTime.ToUniversalTime().Ticks == startTimeUtcTicks;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws for a null or empty value; Read calls this before any lock is taken.
    /// </summary>
    private static void Validate(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            ArgumentException.ThrowIfNullOrEmpty(value);
        }
    }
}
