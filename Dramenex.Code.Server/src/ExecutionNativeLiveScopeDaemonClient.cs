/*
 * Sends a native live-scope proof request to a connected daemon and returns its parsed response,
 * or null. ObserveAsync validates the request against the route at the current time and serializes
 * it canonically. It wraps the result in an envelope with the route's account, machine and target,
 * then posts it through the router's authenticated maintenance call. The reply is parsed against
 * the validated request. A failed post, a non-object reply, or a protocol or JSON parse error all
 * yield null.
 */
using Dramenex.Contracts.Execution;
using Dramenex.ControlPlane;
using System.Text;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Reaches a connected daemon's loopback-only native observer through the server-only
/// authenticated maintenance route.
/// </summary>
internal sealed class ExecutionNativeLiveScopeDaemonClient
{
				private readonly DaemonControlRouter router;
				/// <summary>
				/// 12000 ms, passed to the router as the timeout for each proof request.
				/// </summary>
				private const int RequestTimeoutMilliseconds = 12000;
				private const string ProofPath = "/_control/native-live-scope/proof";

				public ExecutionNativeLiveScopeDaemonClient(DaemonControlRouter router)
				{
								this.router = router;
				}

				public async Task<ExecutionNativeLiveScopeResponse?> ObserveAsync(
								ExecutionNativeWorkRouteBinding route,
								ExecutionNativeLiveScopeRequest request,
								CancellationToken cancellationToken)
				{
								ArgumentNullException.ThrowIfNull(route);
								ArgumentNullException.ThrowIfNull(request);
								var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
								// Validate locally before transport.
								var validated = ExecutionNativeLiveScopeProtocol.RequireRequest(request, route, now);

								JsonElement requestElement;
								using (var payloadDocument = JsonDocument.Parse(
												ExecutionNativeLiveScopeProtocol.SerializeCanonical(validated)))
								{
												// Clone copies the root out of the document so it
												// stays usable after the using block disposes
												// payloadDocument.
												requestElement = payloadDocument.RootElement.Clone();
								}

								// The route binding repeats under the route's authenticated account,
								// machine, and target. Never pass the untrusted payload target as the
								// daemon routing identity.
								var envelope = JsonSerializer.SerializeToElement(
												new
												{
																AccountId = route.AccountId,
																MachineId = route.MachineId,
																TargetId = route.TargetId,
																Request = requestElement,
												},
												ControlPlaneJson.Options);

								var result = await router.PostAuthenticatedMaintenanceJsonAsync(
												route.AccountId,
												route.MachineId,
												ProofPath,
												envelope,
												RequestTimeoutMilliseconds,
												cancellationToken).ConfigureAwait(false);
								// A failed post and a reply that is not a JSON object both return
								// null instead of throwing.
								if (!result.Success || result.Json is not { ValueKind: JsonValueKind.Object } element)
												return null;

								try
								{
												// Time is read again after the round trip, so the
												// response is checked against when it was received,
												// not when the request was sent.
												var parsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
												var bytes = Encoding.UTF8.GetBytes(element.GetRawText());
												return ExecutionNativeLiveScopeProtocol.ParseResponseJson(bytes, validated, parsedAt);
								}
								catch (ExecutionNativeLiveScopeProtocolException)
								{
												return null;
								}
								catch (JsonException)
								{
												return null;
								}
				}
}
