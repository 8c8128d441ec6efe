using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Left out of the build (NotYetBuilt): a route of the first commit's map (BundledLocalRuntime.2.Projects), moved
    // here unchanged, whose handlers call what stands nowhere in this version (see README).
    private static void MapProjectAndSessionRoutesNotYetBuilt(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        app.MapPost("/v1/execution-environments/{executionEnvironmentId}/sessions/reconcile", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string executionEnvironmentId,
            ReconcileExecutionEnvironmentSessionsBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedMachineId = NormalizeRequired(body.MachineId, nameof(body.MachineId));
            var normalizedExecutionEnvironmentId = NormalizeRequired(executionEnvironmentId, nameof(executionEnvironmentId));
            var plan = CellSessionExecutionEnvironmentRebindPlanner.Plan(
                ResolveRequestDeviceId(context),
                normalizedMachineId,
                normalizedExecutionEnvironmentId);

            var localControlContextProof = new
            {
                machineIdHeader = plan.ControlContextMachineId,
                executionEnvironmentIdHeader = plan.ControlContextExecutionEnvironmentId,
                deviceModeHeader = plan.ControlContextDeviceMode,
            };

            var environment = store.GetExecutionEnvironment(actor.AccountId, plan.EffectiveExecutionEnvironmentId)
                ?? CreateControlExecutionEnvironmentProjection(
                    actor,
                    plan.EffectiveDeviceId,
                    plan.EffectiveExecutionEnvironmentId);

            var updatedSessionIds = new List<string>();
            foreach (var sessionId in body.SessionIds ?? [])
            {
                var normalizedSessionId = sessionId.Trim();
                var session = store.GetSession(actor.AccountId, normalizedSessionId);
                if (session is null)
                    continue;

                if (app.GetKestrelListenPortOrDefault() == null)
                {
                    using var cell = BundledLocalRuntime.OpenLocalSessionMetadataDb(homeDir);
                    await cell.UpdateSessionExecutionEnvironmentAsync(
                        actor.AccountId,
                        normalizedSessionId,
                        plan.EffectiveDeviceId,
                        plan.EffectiveExecutionEnvironmentId,
                        context.RequestAborted);
                    if (session.ProjectId is not null)
                    {
                        await cell.SetSessionProjectAsync(
                            actor.AccountId,
                            normalizedSessionId,
                            session.ProjectId,
                            plan.EffectiveDeviceId,
                            plan.EffectiveExecutionEnvironmentId,
                            context.RequestAborted);
                    }
                }
                else
                {
                    await blockIfCoordinationStoreActive.WaitIfActiveAsync(context.RequestAborted);
                    store.ReassignSessionExecutionEnvironment(actor.AccountId, normalizedSessionId, plan.EffectiveDeviceId, plan.EffectiveExecutionEnvironmentId);
                }
                updatedSessionIds.Add(normalizedSessionId);
            }

            return Results.Ok(new
            {
                deviceId = plan.EffectiveDeviceId,
                updatedSessionIds,
                environment,
                localControlContextProof,
            });
        });
    }
}
