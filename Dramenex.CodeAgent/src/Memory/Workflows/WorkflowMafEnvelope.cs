/*
 * Carries a run's state from one executor to the next: the run inputs, the outputs of finished
 * steps keyed by step id, the dotted run path and the slug. It also carries a declined flag that
 * makes every later step executor skip its work.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

public sealed record WorkflowMafEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("inputs")] Dictionary<string, string> Inputs,
    [property: System.Text.Json.Serialization.JsonPropertyName("stepOutputs")] Dictionary<string, string> StepOutputs,
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path,
    [property: System.Text.Json.Serialization.JsonPropertyName("slug")] string Slug,
    [property: System.Text.Json.Serialization.JsonPropertyName("declined")] bool Declined = false);
