/*
 * Holds the retention limits for finished runs and the per-run progress record that the background
 * worker and the API calls share. RunState guards every field with a single lock. Snapshot copies
 * its error and note lists, so callers never see later changes. The worker calls SetTotal, then
 * StartSource and MarkSourceDone for each source, then SetDraft and finally MarkFinished.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.BackgroundTasks;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Import.Distill;

/// <summary>
/// Runs distillation in the background: re-parses source sessions, extracts durable facts,
/// and tracks progress.
/// </summary>
public sealed partial class DistillOrchestrator
{
    /// <summary>
    /// Finished runs older than this are removed on the next prune.
    /// </summary>
    private static readonly TimeSpan CompletedRunRetention = TimeSpan.FromDays(1);
    /// <summary>
    /// Even within the retention window, no more than this many finished runs are kept.
    /// </summary>
    private const int MaxRetainedCompletedRuns = 32;

    private sealed class RunState
    {
        private int _total;
        private int _done;
        private string? _currentSourceId;
        private string? _currentTool;
        private DistillDraft? _draft;
        private bool _finished;
        private DateTimeOffset? _finishedAt;
        private readonly object _gate = new();
        private readonly List<string> _errors = [];
        private readonly List<string> _notes = [];

        public RunState(DistillRunRequest request)
        {
            // Starts as the full source count. The worker later lowers it to the capped count.
            _total = request.Sources.Count;
        }

        public DistillDraft? Draft
        {
            get { lock (_gate) return _draft; }
        }

        public bool Finished
        {
            get { lock (_gate) return _finished; }
        }

        public DateTimeOffset? FinishedAt
        {
            get { lock (_gate) return _finishedAt; }
        }

        public void SetTotal(int total)
        {
            lock (_gate) _total = total;
        }

        public void StartSource(DistillSourceRef source)
        {
            lock (_gate)
            {
                _currentSourceId = source.SourceId;
                _currentTool = source.Tool.ToString().ToLowerInvariant();
            }
        }

        public void MarkSourceDone()
        {
            lock (_gate)
            {
                // Clamped at the total, so Done never exceeds Total even if more sources are
                // marked done than were counted.
                _done = Math.Min(_total, _done + 1);
                _currentSourceId = null;
                _currentTool = null;
            }
        }

        public void AddError(string message)
        {
            lock (_gate) _errors.Add(message);
        }

        public void AddNote(string message)
        {
            lock (_gate) _notes.Add(message);
        }

        public IReadOnlyList<string> NotesSnapshot()
        {
            lock (_gate) return _notes.ToArray();
        }

        public void SetDraft(DistillDraft draft)
        {
            lock (_gate) _draft = draft;
        }

        public void MarkFinished()
        {
            lock (_gate)
            {
                _finished = true;
                // ??= keeps the first finish time if this is called again.
                _finishedAt ??= DateTimeOffset.UtcNow;
                _currentSourceId = null;
                _currentTool = null;
            }
        }

        public DistillRunStatus Snapshot(string runId)
        {
            // Every field is read under one lock, so the snapshot is consistent across concurrent
            // updates.
            lock (_gate)
            {
                return new DistillRunStatus(
                    runId, _total, _done, _currentSourceId, _currentTool, _finished, _draft,
                    _errors.ToArray(), _notes.ToArray());
            }
        }
    }
}
