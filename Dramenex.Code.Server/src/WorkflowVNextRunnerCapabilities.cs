namespace Dramenex.Code.Server;

/// <summary>
/// Limits of the graph runner. MaxNodes = 16 admits the program's own templates (the project
/// intelligence onboarding has 14 nodes) and matches the published runtime's retry subgraph limit;
/// the checkpoint store keeps 16 * 2 + 4 = 36 checkpoints.
/// </summary>
internal static class WorkflowVNextRunnerCapabilities
{
    public const int MaxNodes = 16;
    // A graph the runner takes fits in one portable workflow file.
    public const int MaxGraphBytes = Dramenex.Contracts.Workflow.WorkflowVNextPortable.MaxFileBytes;

    // The provider dispatcher's job graph: one synchronous agent node and no edges, with the
    // prompt limit the legacy provider call applies.
    public const int ProviderNodeCount = 1;
    public const int ProviderEdgeCount = 0;
    public const string ProviderNodeKind = Dramenex.Contracts.Workflow.WorkflowVNextAgents.AgentNodeKind;
    public const string ProviderCompletion = Dramenex.Contracts.Workflow.WorkflowVNextAgents.DefaultCompletion;
    public const int ProviderMaxPromptLength = 32_000;

    /// <summary>The trigger kinds a run can start from.</summary>
    public static bool SupportsTrigger(string? kind) => kind is "manual" or "schedule" or "event";

    /// <summary>The port of a condition node whose test held.</summary>
    public const string ConditionTruePort = "true";

    /// <summary>The node kinds a linear plan runs: side-effect-free transforms, logs and extension nodes.</summary>
    public static bool SupportsLinearNodeKind(string? kind) => kind is "map" or "business-validation" or "log" or "workflow-extension-node";

    /// <summary>The map kinds the run dispatcher can replay: identity, property and constant.</summary>
    public static bool SupportsMapKind(string? kind) => kind is "identity" or "property" or "constant";

    /// <summary>These limits as the capabilities route hands them to clients.</summary>
    public static readonly object JsonContract = new
    {
        maxNodes = MaxNodes,
        maxGraphBytes = MaxGraphBytes,
        triggers = new[] { "manual", "schedule", "event" },
        linearNodeKinds = new[] { "map", "business-validation", "log", "workflow-extension-node" },
        mapKinds = new[] { "identity", "property", "constant" },
    };
}
