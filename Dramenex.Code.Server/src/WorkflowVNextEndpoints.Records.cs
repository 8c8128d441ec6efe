/*
 * Declares private immutable records, nested in WorkflowVNextEndpoints, for human task actions
 * with their choice options and for an installed package paired with one contributed tool.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon;
using Dramenex.ExtensionHost;
using Dramenex.LiteRt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    private sealed partial record AgentEventSubscriptionCreateBody;

    /// <summary>
    /// InputSchema is nullable, so a choice may carry no schema.
    /// </summary>
    private sealed record WorkflowVNextHumanTaskChoiceOption(
        string Id,
        string Label,
        string ValueKind,
        JsonElement? InputSchema);

    /// <summary>
    /// Review defaults to null and may be omitted; ExpiresAt may be null.
    /// </summary>
    private sealed record WorkflowVNextHumanTaskActionRecord(
        string Id,
        string InstanceId,
        string RunId,
        string NodeId,
        string TaskKind,
        string Prompt,
        IReadOnlyList<WorkflowVNextHumanTaskChoiceOption> Choices,
        string Status,
        int Version,
        long? ExpiresAt,
        bool CanRespond,
        WorkflowVNextHumanTaskReview? Review = null);

    /// <summary>
    /// Binds a tool to its owning package under SelectionId.
    /// </summary>
    private sealed record ExtensionToolSelection(string SelectionId, InstalledPackage Package, InstalledContributionTool Tool);
}
