/*
 * Appends middleware transform and observer audit records as JSON lines to per-account, per-day
 * files under the configured home directory. Both record methods wrap their result in a typed
 * entry and share one append path. That path requires a real calling identity, adds account,
 * session and invocation fields with a UTC timestamp, and rejects oversized records. Appends for
 * one account within this instance take turns through a per-account semaphore.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;

namespace Dramenex.Code.Server;

internal sealed class MessageMiddlewareAuditSink : IMessageMiddlewareResultSink
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ValueTask RecordTransformAsync(
        ExtensionExecutionContext context,
        MessageMiddlewareTransformResult result,
        CancellationToken ct)
        => AppendAsync(context, new { type = "transform", audit = result.Audit }, ct);

    public ValueTask RecordObserversQueuedAsync(
        ExtensionExecutionContext context,
        MessageMiddlewareObserverResult result,
        CancellationToken ct)
        => AppendAsync(context, new { type = "observer", audit = result.Audit, observations = result.Observations }, ct);

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);
    private InstalledContributionInvocationOptions _options;
    public MessageMiddlewareAuditSink(InstalledContributionInvocationOptions options) => _options = options;

    private async ValueTask AppendAsync(ExtensionExecutionContext context, object entry, CancellationToken ct)
    {
        // Synthetic host accounts and callers without a host calling identity are refused before
        // anything is serialized or written.
        if (!context.HasHostCallingIdentity
            || ExtensionExecutionContext.IsSyntheticHostAccount(context.AccountId))
        {
            throw new InvalidOperationException("middleware_audit_identity_required");
        }
        var json = JsonSerializer.Serialize(new
        {
            accountId = context.AccountId, sessionId = context.SessionId,
            invocationId = context.InvocationId, callingApplicationId = context.CallingApplicationId,
            recordedAt = DateTimeOffset.UtcNow, entry,
        }, Json);
        // The limit counts UTF-8 bytes, not characters: 256 * 1024 = 262144 bytes.
        if (Encoding.UTF8.GetByteCount(json) > 256 * 1024)
        {
            throw new InvalidOperationException("middleware_audit_too_large");
        }
        // The hex SHA-256 of the account id names both the lock and the directory, so raw account
        // ids do not appear in paths.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.AccountId)));
        // Semaphores are created once per key and kept for the life of the sink.
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dir = Path.Combine(_options.HomeDirectory, "extensions", "message-audit", key);
            Directory.CreateDirectory(dir);
            // Each UTC day gets its own file, so appends after midnight UTC start a new file.
            var file = Path.Combine(dir, DateTimeOffset.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
            await using var stream = new FileStream(
                file, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough);
            await stream.WriteAsync(Encoding.UTF8.GetBytes(json + "\n"), ct).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            gate.Release();
        }
    }
}
