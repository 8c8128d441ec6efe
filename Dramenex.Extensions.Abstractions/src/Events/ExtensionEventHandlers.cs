namespace Dramenex.Extensions.Abstractions.Events;

/// <summary>Handles one delivered extension event.</summary>
public interface IExtensionEventHandler
{
    Task<HandlerResult> HandleAsync(ExtensionEventEnvelope envelope, CancellationToken cancellationToken = default);
}

/// <summary>Routes an event to the handler of its delivery target.</summary>
public interface IExtensionEventDeliveryRouter
{
    Task<HandlerResult> DeliverAsync(
        ExtensionEventDeliveryTarget target,
        ExtensionEventEnvelope envelope,
        CancellationToken cancellationToken = default);
}
