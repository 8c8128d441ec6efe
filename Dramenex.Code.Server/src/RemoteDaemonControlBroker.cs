using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>What a machine's daemon answered to a brokered control request.</summary>
internal sealed record RemoteDaemonControlResponse(bool Success, int StatusCode, JsonElement? Json, string Text);

/// <summary>
/// A control request queued for a machine. The daemon pulls it from
/// GET /v1/daemon-control/requests/next and reads exactly these fields.
/// </summary>
internal sealed record RemoteDaemonControlRequest(
    string AccountId,
    string MachineId,
    string Id,
    string Method,
    string Path,
    JsonElement? Body,
    int TimeoutMs);

/// <summary>
/// Carries daemon control requests to machines that have no loopback endpoint on this host. A
/// request is queued per machine, the machine is told through its control hub group
/// ("daemon-control.requested"), and the daemon drains the queue and posts each result back. The
/// caller waits for that result until its timeout. A machine counts as active while it holds a
/// machine hub connection or has polled within the last minute.
/// </summary>
internal sealed class RemoteDaemonControlBroker(ControlEventPublisher events)
{
    private static readonly TimeSpan SeenWindow = TimeSpan.FromMinutes(1);
    private const int MinimumTimeoutMs = 1000;
    private const int MaximumTimeoutMs = 10 * 60 * 1000;

    private readonly ConcurrentDictionary<string, int> _connections = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _lastSeen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ConcurrentQueue<RemoteDaemonControlRequest>> _queues = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    public void ConnectionOpened(string accountId, string machineId)
    {
        _connections.AddOrUpdate(Key(accountId, machineId), 1, static (_, count) => count + 1);
        MarkSeen(accountId, machineId);
    }

    public void ConnectionClosed(string accountId, string machineId)
    {
        var key = Key(accountId, machineId);
        var remaining = _connections.AddOrUpdate(key, 0, static (_, count) => Math.Max(0, count - 1));
        if (remaining == 0) _connections.TryRemove(new KeyValuePair<string, int>(key, 0));
    }

    public void MarkSeen(string accountId, string machineId)
        => _lastSeen[Key(accountId, machineId)] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public bool IsActive(string accountId, string machineId)
    {
        var key = Key(accountId, machineId);
        if (_connections.TryGetValue(key, out var count) && count > 0) return true;
        return _lastSeen.TryGetValue(key, out var seen)
            && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - seen <= (long)SeenWindow.TotalMilliseconds;
    }

    public async Task<RemoteDaemonControlResponse> InvokeAsync(
        string accountId,
        string machineId,
        string method,
        string path,
        JsonElement? body,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!IsActive(accountId, machineId))
            return Failure(503, "daemon_control_machine_unreachable");

        var timeout = Math.Clamp(timeoutMs, MinimumTimeoutMs, MaximumTimeoutMs);
        var request = new RemoteDaemonControlRequest(
            accountId, machineId, "dcr_" + Guid.NewGuid().ToString("N"), method, path, body, timeout);
        var pending = new Pending(request);
        _pending[request.Id] = pending;
        _queues.GetOrAdd(Key(accountId, machineId), static _ => new()).Enqueue(request);
        try
        {
            await events.PublishMachineAsync(
                accountId, machineId, "daemon-control.requested", new { requestId = request.Id }, cancellationToken)
                .ConfigureAwait(false);
            return await pending.Completion.Task.WaitAsync(TimeSpan.FromMilliseconds(timeout), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return Failure(504, "daemon_control_timed_out");
        }
        finally
        {
            // A request that was never pulled is dropped from the queue by TryDequeue, which skips
            // ids no longer pending.
            _pending.TryRemove(request.Id, out _);
        }
    }

    public RemoteDaemonControlRequest? TryDequeue(string accountId, string machineId)
    {
        MarkSeen(accountId, machineId);
        if (!_queues.TryGetValue(Key(accountId, machineId), out var queue)) return null;
        while (queue.TryDequeue(out var request))
        {
            if (_pending.ContainsKey(request.Id)) return request;
        }
        return null;
    }

    /// <summary>
    /// Accepted only for a pending request that was queued for this account and machine.
    /// </summary>
    public bool Complete(string accountId, string machineId, string requestId, RemoteDaemonControlResponse response)
    {
        if (string.IsNullOrWhiteSpace(requestId)
            || !_pending.TryGetValue(requestId, out var pending)
            || !string.Equals(pending.Request.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(pending.Request.MachineId, machineId, StringComparison.Ordinal))
        {
            return false;
        }
        MarkSeen(accountId, machineId);
        return pending.Completion.TrySetResult(response);
    }

    private static RemoteDaemonControlResponse Failure(int statusCode, string error)
    {
        var text = JsonSerializer.Serialize(new { error });
        return new RemoteDaemonControlResponse(false, statusCode, JsonSerializer.SerializeToElement(new { error }), text);
    }

    private static string Key(string accountId, string machineId) => accountId + "\n" + machineId;

    private sealed class Pending(RemoteDaemonControlRequest request)
    {
        public RemoteDaemonControlRequest Request { get; } = request;
        public TaskCompletionSource<RemoteDaemonControlResponse> Completion { get; }
            = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
