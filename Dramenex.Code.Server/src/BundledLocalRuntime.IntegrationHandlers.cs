/*
 * Serves account-scoped HTTP routes: moving a session onto another execution environment, listing,
 * creating, updating and deleting integration accounts, and reading account defaults. Every
 * handler authorizes first and returns that failure result unchanged; each later rejection becomes
 * a JSON body with an `error` code and a chosen status. The handoff path checks the target
 * environment, takes the project's writer lease, ensures a workspace row, has the target machine's
 * daemon materialize the project, and then rebinds the session. A failure inside that sequence
 * restores the previous lease, marks the workspace failed and restores quiesced sessions. For the
 * local LiteRT provider, the integration handlers pin exactly one verified model and require the
 * account's active machine credential. Deleting a managed CLI proxy provider first removes its
 * runtime through the account daemon's loopback endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

#nullable enable
namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
	private sealed partial class AccountRouteHandlers
	{
		/// <summary>
		/// Validation runs from cheap to costly: body, session, project, target environment,
		/// machine route, path, lease. Most checks end in 409 for a state conflict or 404 for a
		/// missing record.
		/// </summary>
		internal async Task<IResult> HandOffSessionAsync(HttpContext http, DeviceAuthService auth, string sessionId, BundledLocalRuntime.SessionHandoffBody body, CancellationToken ct)
		{
			var (failure, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
			if (failure != null)
			{
				return failure;
			}
			// This is checked before any store lookup, so a blank id gets 400 rather than a 404
			// from the environment resolver.
			if (string.IsNullOrWhiteSpace(body.ExecutionEnvironmentId))
			{
				return Results.Json(new
				{
					error = "execution_environment_id_required"
				}, statusCode: 400);
			}
			var currentSession = store.FindSession(claims.AccountId, sessionId);
			if (currentSession == null)
			{
				return Results.Json(new
				{
					error = "session_not_found"
				}, statusCode: 404);
			}
			var sourceWorkspace = store.FindWorkspace(claims.AccountId, currentSession.WorkspaceId);
			// The session's own project id wins; the source workspace's project is only a fallback
			// and may itself be null when the workspace row is gone.
			var projectId = currentSession.ProjectId ?? sourceWorkspace?.ProjectId;
			if (string.IsNullOrWhiteSpace(projectId))
			{
				return Results.Json(new
				{
					error = "project_required"
				}, statusCode: 409);
			}
			ExecutionEnvironmentSnapshot targetEnvironment;
			try
			{
				// Only InvalidOperationException is read as an unknown environment; other
				// exceptions, including cancellation, propagate out of the handler.
				targetEnvironment = await environmentStore.ResolveAsync(claims.AccountId, body.ExecutionEnvironmentId, ct).ConfigureAwait(false);
			}
			catch (InvalidOperationException)
			{
				return Results.Json(new
				{
					error = "execution_environment_not_found"
				}, statusCode: 404);
			}
			// An environment without a machine id has no daemon to receive the materialize RPC
			// used below.
			if (string.IsNullOrWhiteSpace(targetEnvironment.MachineId))
			{
				return Results.Json(new
				{
					error = "daemon_backed_environment_required"
				}, statusCode: 409);
			}
			if (!string.Equals(targetEnvironment.LifecycleState, "running", StringComparison.Ordinal))
			{
				return Results.Json(new
				{
					error = "execution_environment_not_running",
					state = targetEnvironment.LifecycleState
				}, statusCode: 409);
			}
			var targetMachineId = targetEnvironment.MachineId;
			// PersistentRoot is the base that the workspace directory is resolved inside, so an
			// unreconciled environment cannot host it.
			if (string.IsNullOrWhiteSpace(targetEnvironment.PersistentRoot))
			{
				return Results.Json(new
				{
					error = "execution_environment_not_reconciled"
				}, statusCode: 409);
			}
			// A non-null result means the caller may not control that machine, and it is returned
			// as is.
			var authResponse = await BundledLocalRuntime.EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, targetMachineId).ConfigureAwait(false);
			if (authResponse != null)
			{
				return authResponse;
			}
			var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
			// Host environments materialize under "projects" and every other kind under
			// "workspaces"; TryResolveWithin refuses a result that does not stay inside
			// PersistentRoot.
			var materializationRoot = targetEnvironment.Kind == "host" ? "projects" : "workspaces";
			if (!ExecutionTargetPathPolicy.TryResolveWithin(targetEnvironment.PersistentRoot, materializationRoot, out var targetCwd))
			{
				return Results.Json(new
				{
					error = "execution_environment_root_invalid"
				}, statusCode: 409);
			}
			// Pre-check with no side effects: when another environment holds the lease and
			// ConfirmWriterTransfer is false, the client gets both ids and can resend with
			// confirmation. No lease, or a lease already held by the target, passes.
			var currentWriter = coordinationStore.CurrentWriterLease(claims.AccountId, projectId)?.ExecutionEnvironmentId;
			if (!string.IsNullOrWhiteSpace(currentWriter) && !string.Equals(currentWriter, targetEnvironment.Id, StringComparison.Ordinal) && !body.ConfirmWriterTransfer)
			{
				return Results.Json(new
				{
					error = "writer_lease_confirmation_required",
					currentExecutionEnvironmentId = currentWriter,
					requestedExecutionEnvironmentId = targetEnvironment.Id
				}, statusCode: 409);
			}
			string? targetWorkspaceId = null;
			IReadOnlyList<string> quiescedSessionIds = Array.Empty<string>();
			// Captured before acquisition so the catch block can hand the lease back to its
			// previous holder.
			var previousWriterLease = coordinationStore.CurrentWriterLease(claims.AccountId, projectId);
			CellCoordinationStore.WriterLease? acquiredWriterLease = null;
			try
			{
				// A refusal is turned into an exception whose message starts with
				// "writer_lease_conflict:", which the status mapping below turns into 409;
				// acquiredWriterLease is still null then, so no lease restore runs.
				if (!coordinationStore.TryAcquireWriterLease(claims.AccountId, projectId, targetEnvironment.Id, body.ConfirmWriterTransfer, WriterLeaseDurationMs, out var writerLease, out var writerReason))
				{
					throw new InvalidOperationException("writer_lease_conflict:" + writerReason);
				}
				acquiredWriterLease = writerLease;
				var target = store.EnsureWorkspaceRow(claims.AccountId, new BundledLocalDataStore.EnsureWorkspaceInput
				{
					ProjectId = projectId,
					ExecutionEnvironmentId = targetEnvironment.Id,
					EnvironmentName = targetEnvironment.Name,
					WorkspaceRoot = targetCwd
				});
				// Set only after the row exists, so failures before this point mark no workspace
				// as failed.
				targetWorkspaceId = target.Id;

				var sameWorkspace = sourceWorkspace != null && string.Equals(sourceWorkspace.Id, target.Id, StringComparison.Ordinal);
				// Reusing the same workspace keeps its last checkpoint id; a copy into a different
				// workspace gets a fresh "checkpoint_" id followed by 32 hex digits.
				var checkpointId = sameWorkspace ? target.LastCheckpointId : ("checkpoint_" + Guid.NewGuid().ToString("N"));
				if (!sameWorkspace)
				{
					// A copy needs a source directory, and the source environment must be running
					// on the same machine as the target; otherwise the error maps to 503.
					if (sourceWorkspace == null || string.IsNullOrWhiteSpace(sourceWorkspace.Cwd))
					{
						throw new InvalidOperationException("source_materialization_unavailable");
					}
					var sourceEnvironment = await environmentStore.FindAsync(claims.AccountId, sourceWorkspace.ExecutionEnvironmentId, ct).ConfigureAwait(false);
					if (sourceEnvironment?.MachineId != targetMachineId || !string.Equals(sourceEnvironment.LifecycleState, "running", StringComparison.Ordinal))
					{
						throw new InvalidOperationException("source_materialization_unavailable");
					}
					// The target is marked preparing before project sessions are quiesced; the
					// returned ids are kept so the catch block can restore exactly those sessions.
					store.UpdateMaterialization(claims.AccountId, target.Id, "preparing", null, null);
					quiescedSessionIds = store.QuiesceProjectSessions(claims.AccountId, projectId);
					var materialize = await BundledLocalRuntime.InvokeDaemonMachineRpcAsync(daemonRouter, homeDir, claims.AccountId, targetMachineId, targetEnvironment.Id, target.Cwd, "project.materialize", new
					{
						targetWorkspaceId = target.Id,
						projectId,
						machineId = targetMachineId,
						cwd = target.Cwd,
						sourceExecutionEnvironmentId = sourceWorkspace.ExecutionEnvironmentId,
						sourceCwd = sourceWorkspace.Cwd
					}, ct, 60000).ConfigureAwait(false);
					// The daemon's own error text becomes the exception message, so it reaches the
					// client as the `error` code with status 400.
					if (!BundledLocalRuntime.DaemonMachineRpcSucceeded(materialize))
					{
						throw new InvalidOperationException(BundledLocalRuntime.DaemonMachineRpcError(materialize));
					}
					store.UpdateMaterialization(claims.AccountId, target.Id, "ready", null, checkpointId);
				}
				else if (!string.Equals(target.State, "ready", StringComparison.Ordinal))
				{
					var verify = await BundledLocalRuntime.InvokeDaemonMachineRpcAsync(daemonRouter, homeDir, claims.AccountId, targetMachineId, targetEnvironment.Id, target.Cwd, "project.materialize", new
					{
						targetWorkspaceId = target.Id,
						projectId,
						machineId = targetMachineId,
						cwd = target.Cwd
					}, ct, 60000).ConfigureAwait(false);
					if (!BundledLocalRuntime.DaemonMachineRpcSucceeded(verify))
					{
						throw new InvalidOperationException(BundledLocalRuntime.DaemonMachineRpcError(verify));
					}
					store.UpdateMaterialization(claims.AccountId, target.Id, "ready", null, checkpointId);
				}

				// Runs only once the target is ready; every other materialization of the project,
				// outside the target environment, becomes stale.
				store.MarkOtherMaterializationsStale(claims.AccountId, projectId, targetEnvironment.Id);
				if (!store.RebindSession(claims.AccountId, sessionId, projectId, target.Id))
				{
					return Results.Json(new
					{
						error = "session_not_found"
					}, statusCode: 404);
				}
				// The launch witness is pointed at the new machine, directory, workspace and
				// project only after the rebind has succeeded.
				coordinationStore.UpdateLaunchWitnessTarget(claims.AccountId, sessionId, targetMachineId, target.Cwd, target.Id, projectId);
				return Results.Json(new
				{
					sessionId,
					projectId,
					workspaceId = target.Id,
					executionEnvironmentId = targetEnvironment.Id,
					machineId = targetMachineId,
					cwd = target.Cwd,
					writerLeaseFencingToken = writerLease.FencingToken
				}, BundledLocalRuntime.JsonOptions);
			}
			catch (Exception ex)
			{
				// Rollback order: the lease goes back to the previous holder first, then the
				// workspace is marked failed with the message, where errors are swallowed so that
				// rollback can continue, and last the quiesced sessions are restored.
				if (acquiredWriterLease != null)
				{
					coordinationStore.RestoreWriterLeaseAfterFailure(acquiredWriterLease, previousWriterLease, WriterLeaseDurationMs);
				}
				if (targetWorkspaceId != null)
				{
					try
					{
						store.UpdateMaterialization(claims.AccountId, targetWorkspaceId, "failed", ex.Message, null);
					}
					catch
					{
					}
				}
				if (quiescedSessionIds.Count > 0)
				{
					store.RestoreQuiescedSessions(claims.AccountId, quiescedSessionIds);
				}
				// Path conflicts and any "writer_lease_conflict:<reason>" map to 409, an
				// unavailable source maps to 503, and everything else, daemon errors included,
				// maps to 400.
				var status = string.Equals(ex.Message, "path_conflict", StringComparison.Ordinal)
					|| string.Equals(ex.Message, "workspace_path_conflict", StringComparison.Ordinal)
					|| ex.Message.StartsWith("writer_lease_conflict:", StringComparison.Ordinal) ? 409
					: string.Equals(ex.Message, "source_materialization_unavailable", StringComparison.Ordinal) ? 503
					: 400;
				return Results.Json(new
				{
					error = ex.Message
				}, statusCode: status);
			}
		}

		internal IResult ListIntegrations(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy authorization)
		{
			// Read access is granted through either a code scope or a workflow-designer
			// permission, each named separately.
			var (failure, claims) = AccountResourceReadAuthorization.AuthorizeCodeOrWorkflowDesignerRead(http, auth, authorization, "integrations:read", "integrations.read");
			// claims is only read when there is no failure result.
			return failure ?? (IResult)Results.Json(store.ListIntegrationAccounts(claims.AccountId), BundledLocalRuntime.JsonOptions);
		}

		/// <summary>
		/// Creates an integration account, registers a grant for the calling application and
		/// publishes a change event. The local LiteRT branch adds checks before anything is stored.
		/// </summary>
		internal async Task<IResult> CreateIntegrationAsync(HttpContext http, DeviceAuthService auth, BundledLocalRuntime.CreateIntegrationBody body)
		{
			var (failure, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
			if (failure != null)
			{
				return failure;
			}
			if (string.IsNullOrWhiteSpace(body.Provider))
			{
				return Results.Json(new
				{
					error = "provider_required"
				}, statusCode: 400);
			}
			IReadOnlyList<string>? selectedModels = body.Models;
			if (BundledLocalRuntime.IsLocalLiteRtProvider(body.Provider))
			{
				// A local LiteRT integration carries no credential material: the auth method must
				// be exactly "none", the token payload an empty JSON object, and expiry, scopes,
				// site, handle and transport must all be absent.
				if (!string.Equals(body.AuthMethodId, "none", StringComparison.Ordinal) || !BundledLocalRuntime.IsEmptyJsonObject(body.TokenPayload) || body.TokenExpiresAt != null || (body.Scopes is { Count: > 0 }) || !string.IsNullOrWhiteSpace(body.SiteOrOrg) || !string.IsNullOrWhiteSpace(body.AccountHandle) || !string.IsNullOrWhiteSpace(body.Transport))
				{
					return Results.Json(new
					{
						error = "local_litert_credentials_not_supported"
					}, statusCode: 400);
				}
				var catalog = http.RequestServices.GetRequiredService<Dramenex.LiteRt.Runtime.LocalLiteRtModelService>();
				// Create passes selectTheOnlySupportedModel as true, while update passes false; on
				// success the requested list is replaced by the single resolved id.
				if (!LocalLiteRtEndpoints.TryResolveModelSelection(body.Models, catalog, selectTheOnlySupportedModel: true, out var selectedModelId))
				{
					return Results.Json(new
					{
						error = "local_litert_model_not_supported"
					}, statusCode: 400);
				}
				selectedModels = new[] { selectedModelId! };
				// A 503 carries the host's stated reason so the client can show why the runtime is
				// unavailable.
				var runtimeAvailability = http.RequestServices.GetRequiredService<NativeLiteRtHostAvailability>().Get();
				if (!runtimeAvailability.Available)
				{
					return Results.Json(new
					{
						error = "native_runtime_unavailable",
						reason = runtimeAvailability.Reason
					}, statusCode: 503);
				}
				var machineCredentials = http.RequestServices.GetRequiredService<BundledLocalMachineCredentialRegistry>();
				var activation = await machineCredentials.ActivateAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
				// The active machine credential must be found, usable without replacement, and
				// carry a machine id; the body's MachineId must then match it exactly.
				if (!activation.Found || activation.RequiresReplacement || string.IsNullOrWhiteSpace(activation.MachineId))
				{
					return Results.Json(new
					{
						error = "local_litert_machine_required"
					}, statusCode: 409);
				}
				if (!string.Equals(body.MachineId, activation.MachineId, StringComparison.Ordinal))
				{
					return Results.Json(new
					{
						error = "local_litert_machine_mismatch"
					}, statusCode: 409);
				}
				var modelStore = http.RequestServices.GetRequiredService<Dramenex.LiteRt.Models.LocalLiteRtModelStore>();
				// The model must already be verified in the local model store; a null result means
				// it is not ready, and the request gets 409 without creating anything.
				var selectedModel = await modelStore.GetVerifiedModelAsync(selectedModelId!, null, http.RequestAborted).ConfigureAwait(false);
				if (selectedModel == null)
				{
					return Results.Json(new
					{
						error = "local_litert_model_not_ready"
					}, statusCode: 409);
				}
			}
			try
			{
				// Any exception in this block, including one from the grant store after the row
				// exists, becomes 400 with its message.
				var created = store.CreateIntegrationAccountWithId(claims.AccountId, new BundledLocalDataStore.CreateIntegrationAccountInput
				{
					Provider = body.Provider,
					AuthMethodId = body.AuthMethodId,
					Label = body.Label,
					SiteOrOrg = body.SiteOrOrg,
					AccountHandle = body.AccountHandle,
					Scopes = body.Scopes,
					// A local LiteRT credential holds no values, stored as the empty object.
					TokenPayload = BundledLocalRuntime.IsLocalLiteRtProvider(body.Provider) ? "{}" : body.TokenPayload,
					TokenExpiresAt = body.TokenExpiresAt,
					Transport = body.Transport,
					MachineId = body.MachineId,
					Models = selectedModels
				});
				// A user creating a local credential for an authenticated client has
				// already bound Code to that client for this account.
				var proofGrants = http.RequestServices.GetRequiredService<IProviderApplicationGrantStore>();
				// The calling application's id, resolved from the token's product and application
				// claims, is passed in both application positions of the grant.
				var clientApplicationId = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId).Id;
				await proofGrants.UpsertAsync(claims.AccountId, created.Id, clientApplicationId, clientApplicationId, true).ConfigureAwait(false);
				// The change event is published only after both the row and the grant are written.
				BundledLocalRuntime.PublishProviderAccountChanged(http, claims.AccountId, created.Id);
				return Results.Json(created.Account, BundledLocalRuntime.JsonOptions);
			}
			catch (Exception ex)
			{
				return Results.Json(new
				{
					error = ex.Message
				}, statusCode: 400);
			}
		}

		/// <summary>
		/// Updates label and models. The provider lookup comes first, so an unknown id gets 404
		/// before any runtime or model check.
		/// </summary>
		internal async Task<IResult> UpdateIntegrationAsync(HttpContext http, DeviceAuthService auth, string id, BundledLocalRuntime.UpdateIntegrationBody body)
		{
			var (failure, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
			if (failure != null)
			{
				return failure;
			}

			var provider = store.GetIntegrationProvider(claims.AccountId, id);
			if (provider == null)
			{
				return Results.Json(new
				{
					error = "integration_not_found"
				}, statusCode: 404);
			}

			IReadOnlyList<string>? normalizedModels = body.Models;
			// Only a LiteRT integration whose request carries models goes through these checks; a
			// label-only update skips them.
			if (normalizedModels != null && BundledLocalRuntime.IsLocalLiteRtProvider(provider))
			{
				var catalog = http.RequestServices.GetRequiredService<Dramenex.LiteRt.Runtime.LocalLiteRtModelService>();
				if (!LocalLiteRtEndpoints.TryResolveModelSelection(normalizedModels, catalog, selectTheOnlySupportedModel: false, out var selectedModelId))
				{
					return Results.Json(new
					{
						error = "local_litert_model_not_supported"
					}, statusCode: 400);
				}
				// Retarget remains scoped to a credential bound to this exact runtime.
				var runtimeAvailability = http.RequestServices.GetRequiredService<NativeLiteRtHostAvailability>().Get();
				if (!runtimeAvailability.Available)
				{
					return Results.Json(new
					{
						error = "native_runtime_unavailable",
						reason = runtimeAvailability.Reason
					}, statusCode: 503);
				}
				// Unlike create, the machine is compared against the stored credential profile,
				// not the request; a missing profile counts as a mismatch.
				var profile = store.GetLlmCredentialProfile(claims.AccountId, id);
				var machineCredentials = http.RequestServices.GetRequiredService<BundledLocalMachineCredentialRegistry>();
				var activation = await machineCredentials.ActivateAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
				if (!activation.Found || activation.RequiresReplacement || string.IsNullOrWhiteSpace(activation.MachineId))
				{
					return Results.Json(new
					{
						error = "local_litert_machine_required"
					}, statusCode: 409);
				}
				if (profile == null || !string.Equals(profile.MachineId, activation.MachineId, StringComparison.Ordinal))
				{
					return Results.Json(new
					{
						error = "local_litert_machine_mismatch"
					}, statusCode: 409);
				}
				var modelStore = http.RequestServices.GetRequiredService<Dramenex.LiteRt.Models.LocalLiteRtModelStore>();
				var selectedModel = await modelStore.GetVerifiedModelAsync(selectedModelId!, null, http.RequestAborted).ConfigureAwait(false);
				if (selectedModel == null)
				{
					return Results.Json(new
					{
						error = "local_litert_model_not_ready"
					}, statusCode: 409);
				}
				// The stored list is replaced by the one resolved model id.
				normalizedModels = new[] { selectedModelId! };
			}

			try
			{
				// A null row from the store means the integration vanished, giving 404; only
				// ArgumentException becomes 400, and other exceptions propagate.
				return store.UpdateIntegrationAccount(claims.AccountId, id, body.Label, normalizedModels, body.LabelWasProvided) is { } row
					? Results.Json(row, BundledLocalRuntime.JsonOptions)
					: Results.Json(new
					{
						error = "integration_not_found"
					}, statusCode: 404);
			}
			catch (ArgumentException ex)
			{
				return Results.Json(new
				{
					error = ex.Message
				}, statusCode: 400);
			}
		}

		/// <summary>
		/// For a managed CLI proxy provider the runtime is removed before the row, so a failed
		/// cleanup leaves the integration in place with status 502.
		/// </summary>
		internal async Task<IResult> DeleteIntegrationAsync(HttpContext http, DeviceAuthService auth, string id)
		{
			var (failure, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
			if (failure != null)
			{
				return failure;
			}

			var deleteProfile = store.GetLlmCredentialProfile(claims.AccountId, id);
			if (deleteProfile != null && BundledLocalRuntime.IsManagedCliProxyProvider(deleteProfile.Provider))
			{
				// The runtime id comes from the profile's secrets and must pass the
				// managed-runtime id check before it is sent to the daemon.
				if (!deleteProfile.Secrets.TryGetValue("managedRuntimeId", out var runtimeId) || !BundledLocalRuntime.IsManagedCliProxyRuntimeId(runtimeId))
				{
					return Results.Json(new
					{
						error = "managed_provider_runtime_invalid"
					}, statusCode: 409);
				}
				// The registry is optional here; without it, or without a loopback endpoint for
				// the account's daemon, the handler returns 503.
				var machineCredentials = http.RequestServices.GetService<BundledLocalMachineCredentialRegistry>();
				if (machineCredentials == null || !BundledLocalRuntime.TryResolveAccountDaemonLoopbackApiEndpoint(machineCredentials, claims.AccountId, out var endpoint))
				{
					return Results.Json(new
					{
						error = "managed_provider_machine_unavailable"
					}, statusCode: 503);
				}
				var removed = await BundledLocalRuntime.RemoveManagedCliProxyRuntimeAsync(endpoint, runtimeId).ConfigureAwait(false);
				if (!removed)
				{
					return Results.Json(new
					{
						error = "managed_provider_cleanup_failed"
					}, statusCode: 502);
				}
			}

			// A false result means no row was deleted, so no grant is revoked.
			if (!store.DeleteIntegrationAccount(claims.AccountId, id))
			{
				return Results.Json(new
				{
					error = "integration_not_found"
				}, statusCode: 404);
			}
			// Revoke the Product-to-account capability as part of the same local authorization operation.
			await http.RequestServices.GetRequiredService<IProviderApplicationGrantStore>().RevokeAsync(claims.AccountId, id).ConfigureAwait(false);
			return Results.NoContent();
		}

		internal IResult GetAccountDefaults(HttpContext http, DeviceAuthService auth)
		{
			// Reading defaults requires the "sessions:read" scope, not the "code:session" scope
			// used by the write handlers above.
			var (failure, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:read");
			return failure ?? (IResult)Results.Json(store.GetAccountDefaults(claims.AccountId), BundledLocalRuntime.JsonOptions);
		}
	}
}
