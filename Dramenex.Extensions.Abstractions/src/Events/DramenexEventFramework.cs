/*
 * Passes an extension event envelope straight to a single handler, but returns a dead-letter
 * result without calling the handler when the target and envelope name different accounts.
 */
namespace Dramenex.Extensions.Abstractions.Events;

public sealed record EventPrincipal(string Kind, string Id, string? PackageId = null);

public sealed class DirectExtensionEventDeliveryRouter(IExtensionEventHandler handler) : IExtensionEventDeliveryRouter
{
	public Task<HandlerResult> DeliverAsync(
		ExtensionEventDeliveryTarget target,
		ExtensionEventEnvelope envelope,
		CancellationToken cancellationToken = default
	)
	{
		ArgumentNullException.ThrowIfNull(target);
		ArgumentNullException.ThrowIfNull(envelope);
		// The comparison is ordinal, so account IDs that differ only in case count as a mismatch.
		if (!string.Equals(target.AccountId, envelope.AccountId, StringComparison.Ordinal))
		{
			return Task.FromResult<HandlerResult>(new HandlerResult.DeadLetter("account_mismatch"));
		}
		return handler.HandleAsync(envelope, cancellationToken);
	}
}
