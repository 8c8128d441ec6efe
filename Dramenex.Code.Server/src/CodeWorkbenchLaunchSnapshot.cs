/*
 * Holds a plan revision with a list of step id and revision pairs; each step id serializes to JSON
 * under the name "step_id".
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed record WorkbenchLaunchSnapshot(
    long PlanRevision,
    IReadOnlyList<WorkbenchLaunchStepHead> Steps);

internal sealed record WorkbenchLaunchStepHead(
    [property: JsonPropertyName("step_id")] string StepId,
    long Revision);
