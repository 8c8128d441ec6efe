/*
 * Holds one human task's whole state as an immutable positional record, linking it to its
 * instance, run, attempt and node, and carrying prompt, choices, assignment, lifecycle status,
 * reminder and escalation settings, and audit entries.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Record equality compares Choices and Audit by list reference, so two copies with equal contents
/// in separate lists are unequal. CreatedAt is required, while ExpiresAt, ResolvedAt, ExpiredAt and
/// CancelledAt are nullable.
/// </summary>
public sealed record WorkflowVNextHumanTaskRecord(
    string Id, string InstanceId, string RunId, string AttemptId, string NodeId, string TaskKind, string Prompt,
    IReadOnlyList<WorkflowVNextHumanChoice> Choices, string ResultSchemaJson,
    WorkflowVNextHumanAuthorization Authorization, WorkflowVNextHumanAssignment Assignment,
    string Status, string RunState, string AttemptState, int Version, string ResumeToken,
    string TimeoutRoute, long? ExpiresAt, string ResultJson, string IdempotencyKey, bool Resumed,
    string ResumePort, bool DeviceIndependent, bool ConsumesConcurrencySlot, long CreatedAt,
    long? ResolvedAt, long? ExpiredAt, long? CancelledAt,
    WorkflowVNextHumanReminders Reminders, WorkflowVNextHumanEscalation Escalation,
    int ReminderCount, bool Escalated, IReadOnlyList<WorkflowVNextHumanTaskAudit> Audit);
