/*
 * Immutable record pairing success and reuse flags and a reason with a wait record.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextWaitResume(
    bool Ok,
    bool Reused,
    string Reason,
    WorkflowVNextWaitRecord Wait);
