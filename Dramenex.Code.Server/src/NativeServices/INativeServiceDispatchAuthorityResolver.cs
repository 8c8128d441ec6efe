/*
 * Resolves the current dispatch authority for a native service handle, given the execution
 * context, operation name and request body size.
 */
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Code.Server.NativeServices;

public interface INativeServiceDispatchAuthorityResolver
{
    ValueTask<NativeServiceDispatchAuthority> ResolveCurrentAsync(
        string handle,
        ExtensionExecutionContext execution,
        string operation,
        int requestBodyBytes,
        CancellationToken cancellationToken);
}
