/*
 * Immutable record of one budget audit event, with nullable Used and Limit so an entry may omit
 * counts.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record BudgetAuditEntry(
    long At,
    string Action,
    string Type,
    string Dimension,
    string Scope,
    string AccountId,
    string InstanceId,
    string RunId,
    long? Used,
    long? Limit,
    string Reason,
    string Outcome,
    string? InvokeKind = null);
