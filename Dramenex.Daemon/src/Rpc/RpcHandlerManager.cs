using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Daemon.Rpc;

/// <summary>
/// The RPC methods one machine, session or execution environment answers. Handlers are registered
/// by method name with typed request and response; a request arrives as JSON, is bound to the
/// request type, and the handler's response goes back as JSON. The key is the scope's data key
/// for callers that carry the request encrypted.
/// </summary>
public sealed class RpcHandlerManager
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ConcurrentDictionary<string, Func<JsonElement, CancellationToken, Task<JsonElement>>> _handlers =
        new(StringComparer.Ordinal);
    private readonly ILogger _logger;

    public RpcHandlerManager(string scopeId, byte[] encryptionKey, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentNullException.ThrowIfNull(encryptionKey);
        ArgumentNullException.ThrowIfNull(logger);
        ScopeId = scopeId;
        EncryptionKey = encryptionKey;
        _logger = logger;
    }

    public string ScopeId { get; }
    public byte[] EncryptionKey { get; }

    public IReadOnlyCollection<string> Methods => _handlers.Keys.ToArray();

    /// <summary>
    /// A later registration of the same method replaces the earlier one. Disposing the result
    /// removes the handler only while it is still the registered one.
    /// </summary>
    public IDisposable RegisterHandler<TRequest, TResponse>(
        string method,
        Func<TRequest, CancellationToken, Task<TResponse>> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(handler);
        Func<JsonElement, CancellationToken, Task<JsonElement>> invoke = async (parameters, ct) =>
        {
            var request = parameters.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? default
                : parameters.Deserialize<TRequest>(JsonOptions);
            var response = await handler(request!, ct).ConfigureAwait(false);
            return JsonSerializer.SerializeToElement(response, JsonOptions);
        };
        _handlers[method] = invoke;
        return new Registration(() => _handlers.TryRemove(new KeyValuePair<string, Func<JsonElement, CancellationToken, Task<JsonElement>>>(method, invoke)));
    }

    public bool HasHandler(string method) => _handlers.ContainsKey(method);

    /// <summary>
    /// Runs the handler of <paramref name="method"/>. An unknown method or a request that does
    /// not bind throws; a handler's own exception is logged and rethrown.
    /// </summary>
    public async Task<JsonElement> HandlePlainRequestAsync(
        string method,
        JsonElement parameters,
        CancellationToken cancellationToken = default)
    {
        if (!_handlers.TryGetValue(method, out var handler))
        {
            throw new InvalidOperationException($"rpc_method_not_found: {method}");
        }

        try
        {
            return await handler(parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "RPC {Method} failed in {Scope}.", method, ScopeId);
            throw;
        }
    }

    private sealed class Registration(Action remove) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                remove();
            }
        }
    }
}
