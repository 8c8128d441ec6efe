/*
 * Places each authenticated connection in the groups ControlEventPublisher sends to, using claims
 * from the principal. A connection without account or device claims is aborted. Workflow designer
 * connections skip the account group and may join a notification group found in the auth database;
 * machine principals join a machine group and notify the daemon broker, other principals join a
 * device group. Disconnect undoes the registry and broker or runtime bookkeeping from the same
 * claims.
 */
using Dramenex.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Account/device control plane over SignalR.
/// </summary>
[Authorize]
internal sealed class ControlHub(
    RemoteDaemonControlBroker daemonControl,
    ControlConnectionRegistry connections,
    DeviceAuthDatabase authDatabase) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var accountId = Context.User?.FindFirst("account_id")?.Value;
        var deviceId = Context.User?.FindFirst("device_id")?.Value;
        var principalKind = Context.User?.FindFirst("principal_kind")?.Value;
        if (String.IsNullOrWhiteSpace(accountId) || String.IsNullOrWhiteSpace(deviceId))
        {
            // Aborting before the registry entry means OnDisconnectedAsync sees the same missing
            // claims and skips removal.
            Context.Abort();
            return;
        }
        var applicationId = Context.User?.FindFirst("azp")?.Value;
        var isWorkflowDesigner = IsWorkflowDesigner(applicationId);
        if (isWorkflowDesigner)
        {
            var principalId = Context.User?.FindFirst("principal_id")?.Value;
            // Without a principal_id no lookup runs; the group name joins the source device and
            // this device, matching the names PublishSerializedAsync builds from mappings.
            var sourceDeviceId = String.IsNullOrWhiteSpace(principalId)
                ? null
                : await authDatabase.GetWorkflowCreatorNotificationSourceDeviceAsync(
                    accountId, principalId, deviceId, Context.ConnectionAborted);
            if (!String.IsNullOrWhiteSpace(sourceDeviceId))
                await Groups.AddToGroupAsync(
                    Context.ConnectionId,
                    ControlHubGroups.WorkflowAccountNotificationDevice(accountId, sourceDeviceId, deviceId),
                    Context.ConnectionAborted);
        }
        connections.Add(accountId, deviceId, Context);
        // Designers reach account-wide traffic only through the application and notification
        // groups.
        if (!isWorkflowDesigner)
            await Groups.AddToGroupAsync(Context.ConnectionId, ControlHubGroups.Account(accountId));
        if (!String.IsNullOrWhiteSpace(applicationId))
            await Groups.AddToGroupAsync(Context.ConnectionId, ControlHubGroups.Application(accountId, applicationId));
        if (String.Equals(principalKind, "machine", StringComparison.Ordinal))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, ControlHubGroups.Machine(accountId, deviceId));
            daemonControl.ConnectionOpened(accountId, deviceId);
        }
        else
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, ControlHubGroups.Device(accountId, deviceId));
            // Designer connections are not reported to BundledLocalRuntime, and the disconnect
            // path skips them the same way.
            if (!isWorkflowDesigner)
                BundledLocalRuntime.ControlConnectionOpened(accountId, deviceId);
        }
        await base.OnConnectedAsync();
    }

    private static bool IsWorkflowDesigner(string? applicationId) => String.Equals(applicationId, "app.dramenex-workflow-designer", StringComparison.Ordinal);

    public async Task SubscribeResource(string kind, string id)
    {
        // Designers cannot join resource groups; for others the account comes from the claim and
        // kind and id go through TryResource, which returns null and ends the call on invalid
        // input.
        if (IsWorkflowDesigner(Context.User?.FindFirst("azp")?.Value)) return;
        var accountId = Context.User?.FindFirst("account_id")?.Value;
        var group = ControlHubGroups.TryResource(accountId, kind, id);
        if (group is null) return;
        await Groups.AddToGroupAsync(Context.ConnectionId, group);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var accountId = Context.User?.FindFirst("account_id")?.Value;
        var deviceId = Context.User?.FindFirst("device_id")?.Value;
        var principalKind = Context.User?.FindFirst("principal_kind")?.Value;
        if (!String.IsNullOrWhiteSpace(accountId) && !String.IsNullOrWhiteSpace(deviceId))
        {
            // Runs only when both claims are present, matching the condition that let the
            // connection be added.
            connections.Remove(accountId, deviceId, Context.ConnectionId);
            if (String.Equals(principalKind, "machine", StringComparison.Ordinal))
                daemonControl.ConnectionClosed(accountId, deviceId);
            else if (!IsWorkflowDesigner(Context.User?.FindFirst("azp")?.Value))
                BundledLocalRuntime.ControlConnectionClosed(accountId, deviceId);
        }
        await base.OnDisconnectedAsync(exception);
    }
}
