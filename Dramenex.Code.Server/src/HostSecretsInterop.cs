/*
 * Keeps secrets in memory as a numbered history of values per key, all guarded by one lock. Put
 * appends the next version, the reveal methods return a value unless it is revoked, and Delete
 * drops a key's whole history. CopySlots clones the current version of several sources into new
 * target keys in one all-or-nothing step and tags each target with an operation id.
 * RollbackCopiedSlots later deletes those targets, while FinalizeCopiedSlots only forgets the tags
 * and keeps the copies.
 */
using System.Collections.Concurrent;

namespace Dramenex.Code.Server;

public readonly record struct HostSecretSlot(bool Configured, int Version, bool Revoked = false);

/// <summary>
/// ExpectedVersion must still match the source's current version at copy time, which works as an
/// optimistic check.
/// </summary>
public sealed record HostSecretSlotCopyRequest(string SourceKey, string TargetKey, int ExpectedVersion);

internal sealed class MemoryHostSecretService : IHostSecretService
{
    private sealed class SlotHistory
    {
        public Dictionary<int, string> Versions { get; } = new();

        /// <summary>
        /// Highest stored version, or 0 when empty; a copied slot starts at its source's number,
        /// not at 1.
        /// </summary>
        public int Current => Versions.Count == 0 ? 0 : Versions.Keys.Max();

        public bool Revoked { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, SlotHistory> _secrets = new(StringComparer.Ordinal);
    /// <summary>
    /// Copied target key to its operation id, until finalize, rollback or a Put or Delete on that key.
    /// </summary>
    private readonly Dictionary<string, string> _copyOwners = new(StringComparer.Ordinal);

    public HostSecretSlot Put(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        lock (_gate)
        {
            if (!_secrets.TryGetValue(key, out var history))
            {
                history = new SlotHistory();
                _secrets[key] = history;
            }

            // A key at version 3 gets 4; after Delete the history is gone and numbering restarts
            // at 1.
            var version = history.Current + 1;
            history.Versions[version] = value;
            // A new value lifts a revocation, and dropping the copy owner means a later rollback
            // of that operation no longer deletes this key.
            history.Revoked = false;
            _copyOwners.Remove(key);
            return new HostSecretSlot(true, version);
        }
    }

    public bool TryReveal(string key, out string? value)
    {
        lock (_gate)
        {
            if (_secrets.TryGetValue(key, out var history) &&
                !history.Revoked &&
                history.Current > 0)
            {
                value = history.Versions[history.Current];
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Unlike TryReveal, this can return any stored version; Revoked is checked only for the
    /// current version.
    /// </summary>
    public bool TryRevealVersion(string key, int version, out string? value)
    {
        lock (_gate)
        {
            if (_secrets.TryGetValue(key, out var history) &&
                !(history.Revoked && version == history.Current) &&
                history.Versions.TryGetValue(version, out var found))
            {
                value = found;
                return true;
            }
        }
        value = null;
        return false;
    }

    public HostSecretSlot Metadata(string key)
    {
        // A missing key reports as unconfigured with version 0, and a revoked key still reports
        // its current version.
        lock (_gate)
            return _secrets.TryGetValue(key, out var history) && history.Current > 0
                ? new HostSecretSlot(true, history.Current, history.Revoked)
                : new HostSecretSlot(false, 0);
    }

    public bool Delete(string key)
    {
        lock (_gate)
        {
            _copyOwners.Remove(key);
            return _secrets.Remove(key);
        }
    }

    public bool Revoke(string key)
    {
        lock (_gate)
        {
            // Revoking an already revoked key still returns true; only a missing or empty history
            // returns false.
            if (!_secrets.TryGetValue(key, out var history) || history.Current == 0)
            {
                return false;
            }
            history.Revoked = true;
            return true;
        }
    }

    public IReadOnlyList<HostSecretSlot> CopySlots(
        string operationId,
        IReadOnlyList<HostSecretSlotCopyRequest> requests)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        ArgumentNullException.ThrowIfNull(requests);
        lock (_gate)
        {
            // All requests are validated and checked against the store before anything is written,
            // so a failure leaves no partial copies behind.
            ValidateCopyRequests(requests);
            foreach (var request in requests)
            {
                if (!_secrets.TryGetValue(request.SourceKey, out var history) ||
                    history.Current != request.ExpectedVersion ||
                    history.Revoked)
                {
                    throw new InvalidOperationException("secret_copy_source_changed");
                }
                // Any existing target, even a revoked one, blocks the whole batch; a request whose
                // target equals its own source also fails here.
                if (_secrets.ContainsKey(request.TargetKey))
                {
                    throw new InvalidOperationException("secret_copy_target_exists");
                }
            }

            var results = new List<HostSecretSlot>(requests.Count);
            foreach (var request in requests)
            {
                var source = _secrets[request.SourceKey];
                var copy = new SlotHistory();
                // Only the current value is copied, keeping its number: a source at version 3
                // gives a target at 3, whose next Put makes 4.
                copy.Versions.Add(source.Current, source.Versions[source.Current]);
                _secrets.Add(request.TargetKey, copy);
                _copyOwners.Add(request.TargetKey, operationId);
                results.Add(new HostSecretSlot(true, copy.Current));
            }
            return results;
        }
    }

    public void RollbackCopiedSlots(string operationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        lock (_gate)
        {
            // ToArray snapshots the matching keys so the dictionaries can be changed inside the
            // loop; an unknown operation id removes nothing.
            foreach (var key in _copyOwners.Where(item => item.Value == operationId)
                .Select(item => item.Key).ToArray())
            {
                _copyOwners.Remove(key);
                _secrets.Remove(key);
            }
        }
    }

    /// <summary>
    /// Keeps the copied secrets and only drops their ownership, so a later rollback with the same
    /// id has no effect on them.
    /// </summary>
    public void FinalizeCopiedSlots(string operationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        lock (_gate)
        {
            foreach (var key in _copyOwners.Where(item => item.Value == operationId)
                .Select(item => item.Key).ToArray())
            {
                _copyOwners.Remove(key);
            }
        }
    }

    /// <summary>
    /// Rejects blank keys, versions below 1, and any source or target named twice in the batch, all
    /// with the same error.
    /// </summary>
    internal static void ValidateCopyRequests(IReadOnlyList<HostSecretSlotCopyRequest> requests)
    {
        var sources = new HashSet<string>(StringComparer.Ordinal);
        var targets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var request in requests)
        {
            if (string.IsNullOrWhiteSpace(request.SourceKey) ||
                string.IsNullOrWhiteSpace(request.TargetKey) ||
                request.ExpectedVersion < 1 ||
                !sources.Add(request.SourceKey) || !targets.Add(request.TargetKey))
            {
                throw new InvalidOperationException("secret_copy_request_invalid");
            }
        }
    }

}
