/*
 * Adapts IExtensionEventHandler to an ExtensionHostSession: each envelope is serialized with
 * WitMapper, sent to the session, and the session's reply is parsed back into a HandlerResult.
 */
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Abstractions.Mapping;

namespace Dramenex.ExtensionHost;

public sealed class SidecarExtensionEventHandler(ExtensionHostSession session) : IExtensionEventHandler
{
    public async Task<HandlerResult> HandleAsync(ExtensionEventEnvelope envelope, CancellationToken cancellationToken = default)
        => WitMapper.ParseHandlerResult(await session.HandleEventAsync(WitMapper.Write(envelope), cancellationToken).ConfigureAwait(false));
}
