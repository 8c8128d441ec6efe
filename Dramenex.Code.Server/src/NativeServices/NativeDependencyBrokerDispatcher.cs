using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// The extension host's native service dispatcher: each call resolves a fresh authority for the
/// handle, authorizes it against the handle store, and forwards the body to the bound dependency
/// process within the shorter of the requested deadline and the handle's request timeout. Every
/// refusal is a denial carrying its stable code.
/// </summary>
internal sealed class NativeDependencyBrokerDispatcher(
    INativeServiceDispatchAuthorityResolver resolver,
    NativeServiceHandleStore handles) : INativeServiceBrokerDispatcher
{
    public async ValueTask<NativeServiceDispatchResult> InvokeAsync(
        string handle,
        string operation,
        string method,
        string? contentType,
        ReadOnlyMemory<byte> body,
        TimeSpan requestedDeadline,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        // Authorization runs before any deadline source exists, so a refused handle never starts a
        // timer or reaches the invoker.
        var (authority, denial) = await AuthorizeAsync(handle, operation, body, execution, cancellationToken)
            .ConfigureAwait(false);
        if (authority is null)
            return NativeServiceDispatchResult.Denied(denial!);
        // The linked source fires on the caller's token or after the shorter of the requested
        // deadline and the handle's RequestTimeout. For example, 30 s requested against a 10 s
        // timeout cancels after 10 s.
        using var deadline = Deadline(authority, requestedDeadline, cancellationToken);
        try
        {
            var response = await authority.Invoker.InvokeAsync(operation, body, deadline.Token).ConfigureAwait(false);
            // A successful call always answers 200 with no content type.
            return NativeServiceDispatchResult.Success(200, null, response);
        }
        catch (Exception exception) when (Denial(exception, cancellationToken) is { } code)
        {
            // Reached only when Denial maps the exception to a code. The caller's own cancellation
            // and any unmapped exception fail the filter and propagate.
            return NativeServiceDispatchResult.Denied(code);
        }
    }

    public async ValueTask<NativeServiceStreamStartResult> StartStreamAsync(
        string handle,
        string operation,
        string method,
        string? contentType,
        ReadOnlyMemory<byte> body,
        TimeSpan requestedDeadline,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        var (authority, denial) = await AuthorizeAsync(handle, operation, body, execution, cancellationToken)
            .ConfigureAwait(false);
        if (authority is null)
            return NativeServiceStreamStartResult.Denied(denial!);
        using var deadline = Deadline(authority, requestedDeadline, cancellationToken);
        try
        {
            var stream = await authority.Invoker.InvokeStreamingAsync(operation, body, deadline.Token).ConfigureAwait(false);
            // A started stream always answers 200 with no content type and no headers.
            return NativeServiceStreamStartResult.Success(200, null, [], stream);
        }
        catch (Exception exception) when (Denial(exception, cancellationToken) is { } code)
        {
            return NativeServiceStreamStartResult.Denied(code);
        }
    }

    private async ValueTask<(NativeServiceDispatchAuthority? Authority, string? Denial)> AuthorizeAsync(
        string handle,
        string operation,
        ReadOnlyMemory<byte> body,
        ExtensionExecutionContext execution,
        CancellationToken cancellationToken)
    {
        NativeServiceDispatchAuthority authority;
        try
        {
            // A NativeServiceDispatchAuthorityException from resolution becomes a denial carrying
            // its code. Other exceptions propagate.
            authority = await resolver.ResolveCurrentAsync(handle, execution, operation, body.Length, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (NativeServiceDispatchAuthorityException exception)
        {
            return (null, exception.Code);
        }
        // A resolved authority still has to pass the handle store check before it is returned.
        var authorization = authority.Authorize(handles);
        return authorization.Authorized ? (authority, null) : (null, authorization.Code);
    }

    private static CancellationTokenSource Deadline(
        NativeServiceDispatchAuthority authority,
        TimeSpan requestedDeadline,
        CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(requestedDeadline < authority.RequestTimeout ? requestedDeadline : authority.RequestTimeout);
        return source;
    }

    /// <summary>The caller's own cancellation is not a denial and propagates.</summary>
    private static string? Denial(Exception exception, CancellationToken cancellationToken) => exception switch
    {
        OperationCanceledException when cancellationToken.IsCancellationRequested => null,
        OperationCanceledException => "timeout",
        NativeDependencySupervisorException supervisor => supervisor.Code,
        _ => null,
    };
}
