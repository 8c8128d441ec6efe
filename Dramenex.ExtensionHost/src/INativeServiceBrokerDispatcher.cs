/*
 * Defines the contract the extension host uses to forward native service calls, plus the result
 * records those calls produce. InvokeAsync returns a whole buffered response. StartStreamAsync by
 * default calls InvokeAsync and wraps the buffered body in a stream, so an implementation only has
 * to supply the unary call. DenyAllNativeServiceBrokerDispatcher is one shared instance that
 * refuses every call.
 */
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.ExtensionHost;

public interface INativeServiceBrokerDispatcher
{
    ValueTask<NativeServiceDispatchResult> InvokeAsync(
        string handle,
        string operation,
        string method,
        string? contentType,
        ReadOnlyMemory<byte> body,
        TimeSpan requestedDeadline,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken);

    /// <summary>
    /// This default streaming path awaits the unary call and passes its denial code through
    /// unchanged. It refuses any body over 131,072 bytes: a 131,072-byte body is accepted, while a
    /// 131,073-byte body yields response_too_large. An accepted body is copied into a non-writable
    /// MemoryStream that starts at position zero.
    /// </summary>
    async ValueTask<NativeServiceStreamStartResult> StartStreamAsync(
        string handle,
        string operation,
        string method,
        string? contentType,
        ReadOnlyMemory<byte> body,
        TimeSpan requestedDeadline,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        var result = await InvokeAsync(
                handle, operation, method, contentType, body, requestedDeadline, execution, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Allow)
            return NativeServiceStreamStartResult.Denied(result.Code);
        if (result.Body.Length > 131_072)
            return NativeServiceStreamStartResult.Denied("response_too_large");
        return NativeServiceStreamStartResult.Success(
            result.StatusCode, result.ContentType, result.Headers, new MemoryStream(result.Body.ToArray(), false));
    }
}

public sealed class DenyAllNativeServiceBrokerDispatcher : INativeServiceBrokerDispatcher
{
    private DenyAllNativeServiceBrokerDispatcher()
    {
    }

    public static DenyAllNativeServiceBrokerDispatcher Instance { get; } = new();

    public ValueTask<NativeServiceDispatchResult> InvokeAsync(
        string handle,
        string operation,
        string method,
        string? contentType,
        ReadOnlyMemory<byte> body,
        TimeSpan requestedDeadline,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        // If the token is already cancelled, this throws OperationCanceledException instead of
        // returning the denial.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(NativeServiceDispatchResult.Denied("native_service_unavailable"));
    }
}

public sealed record NativeServiceDispatchResult(
    bool Allow,
    string Code,
    uint? StatusCode,
    string? ContentType,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    ReadOnlyMemory<byte> Body)
{
    /// <summary>
    /// A denial carries no status or content type and has an empty body, but Headers is still an
    /// empty array rather than null.
    /// </summary>
    public static NativeServiceDispatchResult Denied(string code) =>
        new(false, code, null, null, Array.Empty<KeyValuePair<string, string>>(), ReadOnlyMemory<byte>.Empty);

    /// <summary>
    /// Success always uses the code "allow", and omitted headers become an empty array, so Headers
    /// is never null.
    /// </summary>
    public static NativeServiceDispatchResult Success(
        uint? statusCode,
        string? contentType,
        ReadOnlyMemory<byte> body,
        IReadOnlyList<KeyValuePair<string, string>>? headers = null) =>
        new(true, "allow", statusCode, contentType, headers ?? Array.Empty<KeyValuePair<string, string>>(), body);
}

public sealed record NativeServiceStreamStartResult(
    bool Allow,
    string Code,
    uint? StatusCode,
    string? ContentType,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    Stream? Body)
{
    /// <summary>
    /// Stream denials leave Body null; only Success supplies a stream.
    /// </summary>
    public static NativeServiceStreamStartResult Denied(string code) =>
        new(false, code, null, null, Array.Empty<KeyValuePair<string, string>>(), null);

    public static NativeServiceStreamStartResult Success(
        uint? statusCode,
        string? contentType,
        IReadOnlyList<KeyValuePair<string, string>> headers,
        Stream body) => new(true, "allow", statusCode, contentType, headers, body);
}
