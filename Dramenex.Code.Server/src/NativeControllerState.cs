/*
 * Declares sealed positional records that carry grouped values between parts of the server,
 * covering native controller recovery, published native execution sources, notification delivery
 * writes, package resource reprojection results and execution target choices. Records compare by
 * value, but a dictionary member compares by reference.
 */
using System.Text.Json;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal sealed record NativeControllerRecoveryChallenge(
    ExecutionNativeLiveScopeRequest Request,
    ExecutionNativeWorkRouteBinding Route,
    string ProposedControllerOwner);

internal sealed record WorkflowNativeExecutionPublishedSource(
    string AccountId,
    string DefinitionId,
    string VersionId,
    int VersionNumber,
    string ContentHash,
    string NodeId,
    bool DeclarationPresent,
    Dramenex.Contracts.Workflow.WorkflowNativeExecutionDeclarationIndex? Declaration,
    Dramenex.Contracts.Workflow.WorkflowNativeExecutionBinding Binding);

internal sealed record WorkflowVNextNotificationDeliverWrite(
    string AccountId,
    string TaskId,
    string SourceApplicationId,
    string SourcePrincipalId,
    string IdempotencyKey,
    string? DeepLink = null,
    string? Id = null);

/// <summary>
/// The two factories below build results with an empty binding map that matches keys by exact
/// ordinal comparison.
/// </summary>
internal sealed record WorkflowPackageResourceReprojection(
    JsonElement Graph,
    IReadOnlyDictionary<string, JsonElement> DeclaredBindings,
    Dramenex.Contracts.Workflow.WorkflowDiagnostic? Diagnostic)
{
    /// <summary>
    /// Returns the given graph with no declared bindings and a null diagnostic.
    /// </summary>
    public static WorkflowPackageResourceReprojection Unchanged(JsonElement graph) => new(
        graph,
        new Dictionary<string, JsonElement>(StringComparer.Ordinal),
        null);

    /// <summary>
    /// Keeps the given graph and attaches the diagnostic, still with no declared bindings.
    /// </summary>
    public static WorkflowPackageResourceReprojection Failed(
        JsonElement graph,
        Dramenex.Contracts.Workflow.WorkflowDiagnostic diagnostic) => new(
        graph,
        new Dictionary<string, JsonElement>(StringComparer.Ordinal),
        diagnostic);
}

internal sealed record WorkflowVNextExecutionTargetChoice(
    string Id,
    string Name,
    string Kind,
    string State,
    bool Online);
