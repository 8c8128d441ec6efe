using Dramenex.Extensions.Abstractions.Events;

namespace Dramenex.Code.Server;

/// <summary>
/// Delivers an event to the installed handler component of its target through the event sidecars.
/// </summary>
internal sealed class SidecarExtensionEventDeliveryRouter(
    IExtensionEventComponentResolver resolver,
    IExtensionEventSidecarSessions sessions) : IExtensionEventDeliveryRouter
{
    public Task<HandlerResult> DeliverAsync(ExtensionEventDeliveryTarget target, ExtensionEventEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(envelope);
        // As in the direct router, another account's event is never handed to the handler.
        if (!string.Equals(target.AccountId, envelope.AccountId, StringComparison.Ordinal))
            return Task.FromResult<HandlerResult>(new HandlerResult.DeadLetter("account_mismatch"));
        if (!resolver.TryResolve(target, out var binding))
            return Task.FromResult<HandlerResult>(new HandlerResult.DeadLetter("component_unbound"));
        return sessions.InvokeAsync(target, binding, envelope, cancellationToken);
    }
}
