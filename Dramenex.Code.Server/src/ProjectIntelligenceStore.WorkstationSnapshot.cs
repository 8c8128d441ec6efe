/*
 * Answers status questions about the snapshot's features and work items and projects a completion
 * date for a queue. Work items form a tree through their primary parent. DescendantIds walks that
 * tree down to the leaf work items under a feature or work item, and IsClosed, IsRunning and
 * EstimatedCompletion judge a reference by those leaves. EstimatedCompletion turns open leaves
 * into jobs, replays them as a schedule bounded by dependencies and a concurrency limit, and
 * converts the finishing time into days after the capture date.
 */
using System.Globalization;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private sealed partial class WorkstationSnapshot
    {
        internal bool IsClosed(ProjectIntelligenceWorkbenchReference item)
        {
            // An unknown id in either branch counts as not closed.
            if (item.RecordKind == "work_item")
            {
                if (!works.TryGetValue(item.RecordId, out var work)) return false;
                var rootDone = work.Archived || (work.ExecutionStatus ?? work.Status) is "achieved" or "cancelled" or "superseded";
                // A work item is closed when it is archived or terminal itself, or when it is a
                // feature-kind item whose leaves are all terminal. Indexing works[id] cannot miss
                // because DescendantIds only yields ids present in works.
                return rootDone || work.Kind == "feature" && DescendantIds(item).Count > 0
                    && DescendantIds(item).All(id => (works[id].ExecutionStatus ?? works[id].Status) is "achieved" or "cancelled" or "superseded");
            }
            if (!features.TryGetValue(item.RecordId, out var current)) return false;
            // Because && binds tighter than ||, this reads as: deprecated or removed; or available
            // with no leaves; or having leaves that are all terminal.
            return current.Lifecycle is "deprecated" or "removed" || current.Lifecycle == "available"
                && DescendantIds(item).Count == 0
                || DescendantIds(item).Count > 0
                    && DescendantIds(item).All(id => (works[id].ExecutionStatus ?? works[id].Status) is "achieved" or "cancelled" or "superseded");
        }
        /// <summary>
        /// True when any leaf under the reference is running or verifying.
        /// </summary>
        internal bool IsRunning(ProjectIntelligenceWorkbenchReference item) => DescendantIds(item).Any(id =>
            works.TryGetValue(id, out var work) && (work.ExecutionStatus ?? work.Status) is "running" or "verifying");
        internal HashSet<string> DescendantIds(ProjectIntelligenceWorkbenchReference item)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // A known feature starts from its linked work items. Any other reference, including an
            // unknown feature id, treats RecordId as a work item id.
            if (item.RecordKind == "feature" && features.TryGetValue(item.RecordId, out var feature))
                foreach (var child in feature.WorkItems)
                    Add(child.WorkItemId, result, visited);
            else
                Add(item.RecordId, result, visited);
            return result;
        }
        void Add(string id, HashSet<string> result, HashSet<string> visited)
        {
            // The visited set stops cycles and repeated subtrees, and unknown ids are dropped.
            // Only childless items reach the result, so A→B→D plus A→C yields {D, C}.
            if (!visited.Add(id) || !works.TryGetValue(id, out var work)) return;
            var children = works.Values.Where(child => child.PrimaryParent?.Id == id).ToArray();
            if (children.Length == 0) { result.Add(work.WorkItemId); return; }
            foreach (var child in children) Add(child.WorkItemId, result, visited);
        }
        /// <summary>
        /// Simulates the queued work as a dependency schedule with at most
        /// <paramref name="maxTasks"/> (capped at six) concurrent tasks and
        /// returns the projected completion date, or null when the completion
        /// cannot be estimated. A release does not occupy a concurrency slot.
        /// </summary>
        internal string EstimatedCompletion(IReadOnlyList<ProjectIntelligenceWorkbenchReference> queue,
            DateTimeOffset capturedAtUtc, decimal hoursPerDay, int maxTasks)
        {
            var queuedWorkIds = new HashSet<string>(StringComparer.Ordinal);
            // Collect the queued work first.
            List<(string Key, string Kind, long? Duration, string[] Deps, string Status)> jobs = [];
            foreach (var item in queue)
            {
                var closure = DescendantIds(item);
                ProjectIntelligenceFeatureRevision? top = null;
                // A live feature with no leaves gets a single placeholder job sized by its own
                // recorded estimate.
                var topFeature = closure.Count == 0 && item.RecordKind == "feature" && features.TryGetValue(item.RecordId, out top)
                    && top.Lifecycle is not ("available" or "removed" or "deprecated");
                if (topFeature && !jobs.Any(job => job.Key == "feature:" + item.RecordId))
                {
                    var expanded = top!.Estimate;
                    jobs.Add(("feature:" + item.RecordId, "feature",
                        expanded is { Status: "recorded" } ? expanded.RemainingDurationMilliseconds : null, [], "proposed"));
                }
                foreach (var id in closure)
                {
                    if (!works.TryGetValue(id, out var work) || work.Archived
                        || (work.ExecutionStatus ?? work.Status) is "achieved" or "cancelled" or "superseded") continue;
                    // A leaf shared by several queue entries becomes only one job.
                    if (!queuedWorkIds.Add(id)) continue;
                    var expanded = work.Estimate;
                    jobs.Add(("work_item:" + id, work.Kind,
                        expanded is { Status: "recorded" } ? expanded.RemainingDurationMilliseconds : null,
                        (work.DependsOn ?? []).Select(r => "work_item:" + r.WorkItemId).ToArray(), work.ExecutionStatus ?? work.Status));
                }
            }
            // Running leaf work outside the queue, or a queued job without a
            // recorded estimate, leaves the completion unknown.
            var runningElsewhere = works.Values.Any(work => IsLeaf(work.WorkItemId) && work.Kind != "release" && !work.Archived
                && !queuedWorkIds.Contains(work.WorkItemId) && (work.ExecutionStatus ?? work.Status) is "running" or "verifying");
            // One unknown duration or outside running work makes the whole projection unknown.
            if (runningElsewhere || jobs.Any(job => job.Duration is null)) return null!;
            var pending = new HashSet<string>(jobs.Select(job => job.Key), StringComparer.Ordinal);
            // Terminal or archived work counts as already satisfied for dependency checks.
            var finished = new HashSet<string>(works.Values
                .Where(work => work.Archived || (work.ExecutionStatus ?? work.Status) is "achieved" or "cancelled" or "superseded")
                .Select(work => "work_item:" + work.WorkItemId), StringComparer.Ordinal);
            var jobsByKey = jobs.ToDictionary(job => job.Key, StringComparer.Ordinal);
            var active = new Dictionary<string, double>(StringComparer.Ordinal);
            double elapsed = 0;
            var effectiveConcurrency = Math.Clamp(maxTasks, 1, 6);
            while (pending.Count > 0)
            {
                bool admitted = false;
                foreach (var job in jobs)
                {
                    if (!pending.Contains(job.Key)) continue;
                    // Recounted for each job, so admissions earlier in the same pass use up slots.
                    var runningKeys = active.Keys.Count(runningKey => jobsByKey[runningKey].Kind != "release");
                    if (job.Kind != "release" && runningKeys >= effectiveConcurrency)
                        continue;
                    if (job.Deps.Any(id => !finished.Contains(id))) continue;
                    pending.Remove(job.Key);
                    var duration = Math.Max(0, job.Duration ?? 0);
                    // Negative or zero durations finish at once, unblocking jobs later in the list
                    // during this same pass.
                    if (duration == 0) finished.Add(job.Key);
                    else active[job.Key] = elapsed + duration;
                    admitted = true;
                }
                if (pending.Count == 0) break;
                // With nothing running, a pass that admitted nothing means the remaining jobs wait
                // on dependencies that can never finish.
                if (active.Count == 0)
                {
                    if (!admitted) return null!;
                    continue;
                }
                // Jump the clock to the earliest end time and retire every job ending by then.
                elapsed = active.Values.Min();
                foreach (var key in active.Where(pair => pair.Value <= elapsed).Select(pair => pair.Key).ToArray())
                {
                    active.Remove(key);
                    finished.Add(key);
                }
            }
            // The loop can break while admitted jobs are still active, so their end times are
            // included.
            double critical = Math.Max(elapsed, active.Values.DefaultIfEmpty(0).Max());
            var dayMs = (double)hoursPerDay * 60 * 60 * 1000;
            // With 8 hours per day, a critical path of 40 hours is 5 days, which gives a delay of
            // 4. A zero path gives 0, meaning the capture date itself.
            var delay = Math.Max(0, Math.Ceiling(critical / dayMs) - 1);
            return capturedAtUtc.AddDays(delay).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A work item is a leaf when no item names it as primary parent.
        /// </summary>
        internal bool IsLeaf(string id) => !works.Values.Any(child => child.PrimaryParent?.Id == id);
    }
}
