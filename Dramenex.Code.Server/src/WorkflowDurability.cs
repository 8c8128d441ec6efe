/*
 * Builds, stores and restores the authority a workflow runs with, and holds the run-state names,
 * exceptions and snapshot records used around workflow storage. WorkflowAuthContext builds every
 * context with principal kind "workflow" and application data from the runtime application
 * registered under one fixed id. Serialize turns a context into a WorkflowAuthSnapshot as JSON.
 * Deserialize checks that JSON against the same registered application before it builds a context
 * again. ForDeployedWorkflow uses a workflow's stored snapshot when it has one.
 * ForServiceActivation grants a fixed narrow set instead of the application's full grant.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// The JSON form of a frozen context. System.Text.Json uses these property names by default, so
/// renaming a parameter changes the stored format.
/// </summary>
internal sealed record WorkflowAuthSnapshot(
    string AccountId,
    string PrincipalId,
    string PrincipalKind,
    string ApplicationId,
    string[] AllowedActions,
    string[] AllowedResourceKinds);

internal static class WorkflowAuthContext
{
    /// <summary>
    /// Every context built here resolves this registered application, and Deserialize rejects
    /// snapshots that name any other application id.
    /// </summary>
    public const string RuntimeApplicationId = "app.dramenex-workflow-runtime";

    public static Dramenex.Auth.AuthorizedAccountContext ForDeployedWorkflow(CellWorkflow workflow)
    {
        // A stored snapshot takes priority. An empty or whitespace value counts as absent, and
        // then a new principal is built from id and revision. For example, workflow "w1" at
        // revision 3 becomes "workflow:w1:3".
        if (!string.IsNullOrWhiteSpace(workflow.ExecutionAuthJson))
            return Deserialize(workflow.ExecutionAuthJson);
        return Create(workflow.AccountId, $"workflow:{workflow.Id}:{workflow.Revision}");
    }

    public static Dramenex.Auth.AuthorizedAccountContext Create(string accountId, string principalId)
    {
        // The new context receives the application's full action list, copied into an ordinal
        // (case-sensitive) set, and its resource kinds as registered.
        var application = Dramenex.Auth.RegisteredApplications.Get(RuntimeApplicationId);
        return new(
            accountId,
            principalId,
            "workflow",
            null, null, 1, 1, 1,
            AllowedActions: new HashSet<string>(application.Actions, StringComparer.Ordinal),
            ApplicationId: application.Id,
            ApplicationProfile: application.Profile,
            ApplicationAudience: application.Audience,
            AllowedResourceKinds: application.ResourceKinds);
    }

    public static Dramenex.Auth.AuthorizedAccountContext ForServiceActivation(
        WorkflowVNextServiceSupervisorCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        var application = Dramenex.Auth.RegisteredApplications.Get(RuntimeApplicationId);
        var accountId = candidate.Activation.Owner.AccountId;
        var principal = ServiceActivationPrincipal(
            candidate.Instance.Id,
            candidate.Activation.Id,
            candidate.Version.Id);
        // Service activations get only this one action and the three kinds below, however much
        // more the runtime application allows.
        var actions = new HashSet<string>(new[]
        {
            "integrations.read",
        }, StringComparer.Ordinal);
        var kinds = new HashSet<string>(new[]
        {
            "account",
            "workspace",
            "workflow",
        }, StringComparer.Ordinal);
        // Throws if the registered application does not itself hold every one of these grants, so
        // an activation never gets authority the application lacks.
        if (!application.Actions.Contains("integrations.read")
            || kinds.Any(kind => !application.ResourceKinds.Contains(kind)))
        {
            throw new WorkflowAuthorizationException("workflow_activation_authority_unavailable");
        }

        return new(
            accountId,
            principal,
            "workflow",
            null, null, 1, 1, 1,
            AllowedActions: actions,
            ApplicationId: application.Id,
            ApplicationProfile: application.Profile,
            ApplicationAudience: application.Audience,
            AllowedResourceKinds: kinds);
    }

    public static string ServiceActivationPrincipal(
        string instanceId,
        string activationId,
        string versionId)
    {
        // The principal uses colons as separators, so a colon inside any part would make the
        // joined id ambiguous. For example, ("i1","a2","v3") gives
        // "workflow-vnext:service:i1:a2:v3".
        if (string.IsNullOrWhiteSpace(instanceId)
            || string.IsNullOrWhiteSpace(activationId)
            || string.IsNullOrWhiteSpace(versionId)
            || instanceId.Contains(':')
            || activationId.Contains(':')
            || versionId.Contains(':'))
            throw new WorkflowAuthorizationException("workflow_activation_identity_invalid");
        return $"workflow-vnext:service:{instanceId}:{activationId}:{versionId}";
    }

    /// <summary>
    /// Freeze only the already-granted authority. It contains no JWT, client
    /// context, filesystem path, daemon URL, or secret material.
    /// </summary>
    public static string Serialize(Dramenex.Auth.AuthorizedAccountContext context)
    {
        // Only these six values are written. Profile and audience are not stored; Deserialize
        // reads them again from the registry.
        return JsonSerializer.Serialize(new WorkflowAuthSnapshot(
            context.AccountId,
            context.PrincipalId,
            context.PrincipalKind,
            context.ApplicationId,
            context.AllowedActions.ToArray(),
            context.ResourceKinds.ToArray()));
    }

    /// <summary>
    /// Rehydrate without consulting the current client/session. The snapshot can
    /// only narrow its recorded workflow authority, never expand it.
    /// </summary>
    public static Dramenex.Auth.AuthorizedAccountContext Deserialize(string json)
    {
        WorkflowAuthSnapshot snapshot;
        try
        {
            // The JSON literal null deserializes to null and is reported as missing. Malformed
            // JSON raises JsonException, which the catch below reports as tampering.
            snapshot = JsonSerializer.Deserialize<WorkflowAuthSnapshot>(json)
                ?? throw new WorkflowAuthorizationException("missing_execution_auth");
        }
        catch (JsonException)
        {
            throw new WorkflowAuthorizationException("tampered_execution_auth");
        }

        // A snapshot with no actions is rejected, so a restored context always holds at least one
        // action.
        if (string.IsNullOrWhiteSpace(snapshot.AccountId)
            || string.IsNullOrWhiteSpace(snapshot.PrincipalId)
            || snapshot.AllowedActions is not { Length: > 0 })
            throw new WorkflowAuthorizationException("missing_execution_auth");
        // The kind must be exactly "workflow", compared ordinally. Any other kind, such as a
        // client principal's, fails.
        if (!string.Equals(
            snapshot.PrincipalKind,
            "workflow",
            StringComparison.Ordinal))
            throw new WorkflowAuthorizationException("client_impersonation");
        // The named application must be registered and must also be the runtime application
        // itself.
        if (!Dramenex.Auth.RegisteredApplications.TryGet(snapshot.ApplicationId, out var application)
            || !string.Equals(application.Id, RuntimeApplicationId, StringComparison.Ordinal))
            throw new WorkflowAuthorizationException("unknown_application");

        var allowedActions = application.Actions;
        var allowedKinds = application.ResourceKinds;
        // A single action or kind the current application no longer grants rejects the whole
        // snapshot. Nothing is silently dropped.
        if (snapshot.AllowedActions.Any(action => !allowedActions.Contains(action))
            || snapshot.AllowedResourceKinds.Any(kind => !allowedKinds.Contains(kind)))
            throw new WorkflowAuthorizationException("expanded_authority");
        var actions = snapshot.AllowedActions.Where(allowedActions.Contains).ToArray();
        var kinds = snapshot.AllowedResourceKinds.Where(allowedKinds.Contains).ToArray();
        if (actions.Length == 0)
            throw new WorkflowAuthorizationException("missing_execution_auth");

        // The principal kind is set to "workflow" again. Profile and audience come from the
        // current registry entry, not from the snapshot.
        return new(
            snapshot.AccountId,
            snapshot.PrincipalId,
            "workflow",
            null, null, 1, 1, 1,
            AllowedActions: new HashSet<string>(actions, StringComparer.Ordinal),
            ApplicationId: application.Id,
            ApplicationProfile: application.Profile,
            ApplicationAudience: application.Audience,
            AllowedResourceKinds: new HashSet<string>(kinds, StringComparer.Ordinal));
    }
}

internal static class WorkflowRunStates
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Runs in these states are finished. Queued and running are not included. Comparison is
    /// ordinal, so "Failed" does not match.
    /// </summary>
    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(
        [Succeeded, Failed, Cancelled],
        StringComparer.Ordinal);
}

/// <summary>Thrown when a workflow change does not target its current revision.</summary>
internal sealed class WorkflowRevisionConflictException(int currentRevision)
    : InvalidOperationException($"Workflow revision conflict: current revision is {currentRevision}.")
{
    /// <summary>
    /// The revision the store held when the conflict was found; it is the same number shown in the
    /// message.
    /// </summary>
    public int CurrentRevision { get; } = currentRevision;
}

/// <summary>Carries the diagnostics that made a workflow definition invalid.</summary>
internal sealed class WorkflowValidationException(
    IReadOnlyList<WorkflowDiagnostic> diagnostics) : InvalidOperationException("workflow_invalid")
{
    /// <summary>
    /// The diagnostics exactly as passed in; the exception message stays "workflow_invalid"
    /// whatever they contain.
    /// </summary>
    public IReadOnlyList<WorkflowDiagnostic> Diagnostics { get; } = diagnostics;
}

/// <summary>Thrown when a workflow cannot be found.</summary>
internal sealed class WorkflowNotFoundException() : InvalidOperationException("workflow_not_found");

/// <summary>Represents a current workflow catalog entry.</summary>
internal sealed record WorkflowCatalogSnapshot(
    string Id,
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string Slug,
    string Name,
    string Description,
    int Revision,
    string ContentHash,
    string TriggerKind,
    bool Enabled,
    int? DeployedRevision,
    JsonElement Document,
    long UpdatedAt);

/// <summary>Represents a retained immutable workflow revision.</summary>
internal sealed record WorkflowRevisionSnapshot(int Revision, string ContentHash, long CreatedAt);
