namespace Dramenex.Auth;

/// <summary>
/// Action names that registered applications may perform. The scope each action needs is listed
/// in DeviceAuthScopes.RequiredFor; these sets say which actions an application's tokens carry.
/// </summary>
public static class AccountActions
{
    /// <summary>
    /// Spread into both ClientProductActions and WorkflowDesignerActions. A change here changes
    /// both sets.
    /// </summary>
    private static readonly string[] WorkflowDelegates =
    [
        "workflows.permissions.delegate",
        "workflows.sdk.filesystem.read.delegate",
        "workflows.sdk.filesystem.write.delegate",
        "workflows.sdk.terminal.delegate",
        "workflows.sdk.session.spawn.delegate",
        "workflow.agent-events.subscribe",
        "workflows.sdk.notification.delegate",
        "workflows.sdk.mcp.invoke.delegate",
        "workflows.sdk.http.request.delegate",
        "workflows.sdk.capability.invoke.delegate",
        "workflows.sdk.result.read.delegate",
        "workflows.sdk.result.reference.delegate",
        "workflows.sdk.result.pin.delegate",
        "workflows.sdk.result.revoke.delegate",
    ];

    /// <summary>Actions that only a daemon-control (machine) token may perform.</summary>
    public static IReadOnlyList<string> MachineCapabilityActions { get; } =
    [
        "machine.sessions.accept",
        "machine.files.read",
        "machine.files.write",
        "machine.terminal.use",
        "machine.screen.use",
        "machine.browser.use",
        "machine.media.use",
        "machine.network-proxy.use",
        "machine.provider-lease.claim",
        "signaling.connect",
    ];

    /// <summary>The historical action set of the first-party Code, OS and mobile clients.</summary>
    public static IReadOnlyList<string> ClientProductActions { get; } =
    [
        "account.read", "account.manage", "machines.read", "machines.manage", "sessions.read",
        "sessions.execute", "devices.manage", "pairings.approve", "projects.read", "projects.manage",
        "integrations.read", "integrations.manage", "notifications.manage", "workflows.read",
        "workflows.manage", "workflows.run", "executions.read", "executions.cancel", "signaling.connect",
        .. WorkflowDelegates,
    ];

    public static IReadOnlyList<string> WorkflowDesignerActions { get; } =
    [
        "account.read", "machines.read", "integrations.read", "projects.read", "sessions.read",
        "workflows.read", "workflows.manage", "workflows.run", "executions.read", "executions.cancel",
        .. WorkflowDelegates,
    ];

    public static IReadOnlyList<string> PlatformActions { get; } = ["account.read", "sessions.read", "executions.read"];

    public static IReadOnlyList<string> ExtensionHostActions { get; } =
        ["account.read", "sessions.read", "sessions.execute", "executions.read"];

    /// <summary>
    /// The only action set here that carries machine.* capabilities.
    /// </summary>
    public static IReadOnlyList<string> WorkflowRuntimeActions { get; } =
    [
        "sessions.execute", "workflows.run", "executions.read", "executions.cancel", "machines.read",
        "machines.manage", "machine.sessions.accept", "machine.files.read", "machine.files.write",
        "machine.terminal.use", "machine.provider-lease.claim",
    ];

    /// <summary>
    /// An ordinal prefix test: "machine.files.read" matches, but "machines.read" does not because
    /// of the dot. Only the prefix decides, not membership in MachineCapabilityActions.
    /// </summary>
    public static bool IsMachineCapability(string action) =>
        action.StartsWith("machine.", StringComparison.Ordinal);
}

/// <summary>
/// Turns validated token claims into an authorized account context: the actions come from the
/// registered application the claims resolve to.
/// </summary>
public sealed class AccountAuthorizationPolicy
{
    public AuthorizedAccountContext Create(DeviceAuthClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Actions, audience and resource kinds come from the registered application, never from
        // the claims. The claims only select which application.
        var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
        return new AuthorizedAccountContext(
            claims.AccountId,
            claims.PrincipalId,
            claims.PrincipalKind,
            claims.ClientDeviceId ?? string.Empty,
            claims.MachineId ?? string.Empty,
            claims.AccountSecurityVersion,
            claims.CredentialVersion,
            claims.PolicyVersion,
            application.Actions,
            application.Id,
            application.Profile,
            application.Audience,
            application.ResourceKinds);
    }

    public AuthorizedAccountContext Authorize(DeviceAuthClaims claims, string action)
    {
        var context = Create(claims);
        context.Demand(action);
        return context;
    }

    public AuthorizedAccountContext Authorize(DeviceAuthClaims claims, string action, AuthorizationResource resource)
    {
        // The action is demanded before the resource.
        var context = Authorize(claims, action);
        context.DemandResource(resource);
        return context;
    }
}
