/*
 * Defines the scope strings, preset scope lists for each kind of client, and a table that maps
 * action names to the scopes they list as required. The presets are built once and shared by every
 * caller. ForProduct resolves a product name through RegisteredApplications rather than choosing
 * among these presets. RequiredFor returns an empty array for any action it does not know.
 */
namespace Dramenex.Auth;

using System;
using System.Collections.Generic;

public static class DeviceAuthScopes
{
    public const string AccountRead = "account:read";
    public const string MachinesRead = "machines:read";
    public const string MachinesWrite = "machines:write";
    public const string SessionsRead = "sessions:read";
    public const string SessionsWrite = "sessions:write";
    public const string DaemonSocket = "daemon:socket";
    public const string DevicesLink = "devices:link";
    public const string CodeSession = "code:session";
    public const string CodeDaemon = "code:daemon";
    public const string ProjectsRead = "projects:read";
    public const string IntegrationsRead = "integrations:read";
    public const string WorkflowsRead = "workflows:read";
    public const string WorkflowsWrite = "workflows:write";
    public const string WorkflowsRun = "workflows:run";
    public const string ExecutionsRead = "executions:read";
    public const string ExecutionsCancel = "executions:cancel";
    /// <summary>
    /// Every delegate scope has the "workflows:permissions:delegate:" prefix followed by a
    /// capability name. The terminal scope's capability is "target.command".
    /// </summary>
    public const string WorkflowSdkFilesystemRead = "workflows:permissions:delegate:filesystem.read";
    public const string WorkflowSdkFilesystemWrite = "workflows:permissions:delegate:filesystem.write";
    public const string WorkflowSdkTerminal = "workflows:permissions:delegate:target.command";
    public const string WorkflowSdkSessionSpawn = "workflows:permissions:delegate:session.spawn";
    public const string WorkflowAgentEventsSubscribe = "workflows:permissions:delegate:agent-events.subscribe";
    public const string WorkflowSdkNotification = "workflows:permissions:delegate:notification.send";
    public const string WorkflowSdkMcpInvoke = "workflows:permissions:delegate:mcp.invoke";
    public const string WorkflowSdkHttpRequest = "workflows:permissions:delegate:http.request";
    public const string WorkflowSdkCapabilityInvoke = "workflows:permissions:delegate:capability.invoke";
    public const string WorkflowSdkResultRead = "workflows:permissions:delegate:result.read";
    public const string WorkflowSdkResultReference = "workflows:permissions:delegate:result.reference";
    public const string WorkflowSdkResultPin = "workflows:permissions:delegate:result.pin";
    public const string WorkflowSdkResultRevoke = "workflows:permissions:delegate:result.revoke";

    /// <summary>
    /// Seven scopes. DevicesLink appears in this preset and in no other.
    /// </summary>
    public static IReadOnlyList<string> MobileApp { get; } =
    [
        AccountRead,
        MachinesRead,
        MachinesWrite,
        SessionsRead,
        SessionsWrite,
        DevicesLink,
        CodeSession
    ];

    /// <summary>
    /// DaemonSocket appears in this preset and in no other, so it is the only preset that holds the
    /// scope RequiredFor lists for "signaling.connect".
    /// </summary>
    public static IReadOnlyList<string> Daemon { get; } =
    [
        MachinesRead,
        MachinesWrite,
        SessionsRead,
        SessionsWrite,
        DaemonSocket,
        CodeDaemon
    ];

    /// <summary>
    /// Holds all thirteen delegate scopes. It has neither CodeSession nor CodeDaemon, although
    /// several RequiredFor entries list one of them, such as "executions.read", which lists
    /// ExecutionsRead together with CodeSession.
    /// </summary>
    public static IReadOnlyList<string> WorkflowDesigner { get; } =
    [
        AccountRead,
        MachinesRead,
        IntegrationsRead,
        ProjectsRead,
        SessionsRead,
        WorkflowsRead,
        WorkflowsWrite,
        WorkflowSdkFilesystemRead,
        WorkflowSdkFilesystemWrite,
        WorkflowSdkTerminal,
        WorkflowSdkSessionSpawn,
        WorkflowAgentEventsSubscribe,
        WorkflowSdkNotification,
        WorkflowSdkMcpInvoke,
        WorkflowSdkHttpRequest,
        WorkflowSdkCapabilityInvoke,
        WorkflowSdkResultRead,
        WorkflowSdkResultReference,
        WorkflowSdkResultPin,
        WorkflowSdkResultRevoke,
        WorkflowsRun,
        ExecutionsRead,
        ExecutionsCancel
    ];

    /// <summary>
    /// The smallest preset: three read scopes and no write scopes.
    /// </summary>
    public static IReadOnlyList<string> Platform { get; } =
    [
        AccountRead,
        SessionsRead,
        ExecutionsRead
    ];

    public static IReadOnlyList<string> ExtensionHost { get; } =
    [
        AccountRead,
        SessionsRead,
        SessionsWrite,
        CodeSession,
        ExecutionsRead
    ];

    /// <summary>
    /// Combines CodeSession and CodeDaemon with run and cancel rights on executions. It has no read
    /// scopes for account, sessions, workflows or projects.
    /// </summary>
    public static IReadOnlyList<string> WorkflowRuntime { get; } =
    [
        SessionsWrite,
        CodeSession,
        WorkflowsRun,
        ExecutionsRead,
        ExecutionsCancel,
        MachinesRead,
        MachinesWrite,
        CodeDaemon
    ];

    /// <summary>
    /// Passes null as the second argument to Resolve and returns the Scopes of whatever
    /// registration comes back.
    /// </summary>
    public static IReadOnlyList<string> ForProduct(string product) => RegisteredApplications.Resolve(product, null).Scopes;

    /// <summary>
    /// The action is matched exactly and case-sensitively, and several actions list more than one
    /// scope. For example, "executions.cancel" gives ExecutionsCancel, SessionsWrite and
    /// CodeSession. An unknown or misspelled name such as "machines.write" falls through to an
    /// empty array, as does "signaling.connect" when legacyCompatibility is true. Otherwise that
    /// action needs DaemonSocket. The action "workflows.permissions.delegate" maps to
    /// WorkflowsWrite, not to a delegate scope. The agent-events entry uses the singular
    /// "workflow." prefix.
    /// </summary>
    public static IReadOnlyList<string> RequiredFor(string action, bool legacyCompatibility) => action switch
    {
        "account.read" => new[] { AccountRead },
        "machines.read" => new[] { MachinesRead },
        "machines.manage" => new[] { MachinesWrite },
        "sessions.read" => new[] { SessionsRead },
        "sessions.execute" => new[] { SessionsWrite, CodeSession },
        "devices.manage" => new[] { DevicesLink },
        "workflows.read" => new[] { WorkflowsRead },
        "workflows.manage" => new[] { WorkflowsWrite },
        "workflows.permissions.delegate" => new[] { WorkflowsWrite },
        "workflows.sdk.filesystem.read.delegate" => new[] { WorkflowSdkFilesystemRead },
        "workflows.sdk.filesystem.write.delegate" => new[] { WorkflowSdkFilesystemWrite },
        "workflows.sdk.terminal.delegate" => new[] { WorkflowSdkTerminal },
        "workflows.sdk.session.spawn.delegate" => new[] { WorkflowSdkSessionSpawn },
        "workflow.agent-events.subscribe" => new[] { WorkflowAgentEventsSubscribe },
        "workflows.sdk.notification.delegate" => new[] { WorkflowSdkNotification },
        "workflows.sdk.mcp.invoke.delegate" => new[] { WorkflowSdkMcpInvoke },
        "workflows.sdk.http.request.delegate" => new[] { WorkflowSdkHttpRequest },
        "workflows.sdk.capability.invoke.delegate" => new[] { WorkflowSdkCapabilityInvoke },
        "workflows.sdk.result.read.delegate" => new[] { WorkflowSdkResultRead },
        "workflows.sdk.result.reference.delegate" => new[] { WorkflowSdkResultReference },
        "workflows.sdk.result.pin.delegate" => new[] { WorkflowSdkResultPin },
        "workflows.sdk.result.revoke.delegate" => new[] { WorkflowSdkResultRevoke },
        "workflows.run" => new[] { WorkflowsRun },
        "executions.read" => new[] { ExecutionsRead, CodeSession },
        "executions.cancel" => new[] { ExecutionsCancel, SessionsWrite, CodeSession },
        "projects.read" => new[] { ProjectsRead },
        "integrations.read" => new[] { IntegrationsRead, CodeSession },
        "machine.sessions.accept" => new[] { SessionsWrite, CodeDaemon },
        "machine.files.read" => new[] { MachinesRead, CodeDaemon },
        "machine.files.write" => new[] { MachinesWrite, CodeDaemon },
        "machine.terminal.use" => new[] { CodeDaemon },
        "machine.screen.use" => new[] { CodeDaemon },
        "machine.media.use" => new[] { CodeDaemon },
        "machine.network-proxy.use" => new[] { CodeDaemon },
        "machine.provider-lease.claim" => new[] { CodeDaemon },
        "signaling.connect" when !legacyCompatibility => new[] { DaemonSocket },
        _ => Array.Empty<string>()
    };
}
