/*
 * Resolves whether an account may bind a referenced item, identified by kind and id, to a state
 * plus the account that owns it. One implementation reports every reference as Missing. The other
 * looks items up in an in-memory table that chained Add calls fill before Resolve is used. A
 * separate record holds an evaluation outcome with diagnostics and optional redacted JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextInputEvaluation(
    bool Ok,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics,
    JsonElement? Redacted,
    string Redaction
);

/// <summary>
/// How a referenced secret, provider or resource stands for the asking account. Active and
/// CrossAccount are the names the server's secret authority uses for Authorized and Foreign.
/// </summary>
public enum WorkflowVNextInputRefState
{
    Missing,
    Authorized,
    Foreign,
    Revoked,
    /// <summary>
    /// Shares the value of Authorized, so the two names compare equal.
    /// </summary>
    Active = Authorized,
    CrossAccount = Foreign
}

/// <summary>Answers whether an account may bind the referenced item (kind and id).</summary>
public interface IWorkflowVNextInputAuthority
{
    WorkflowVNextInputRefResolution Resolve(string accountId, string kind, string id);
}

public sealed record WorkflowVNextInputRefResolution(
    WorkflowVNextInputRefState State,
    string AccountId
);

/// <summary>
/// Echoes the caller's account and never finds any item.
/// </summary>
public sealed class ClosedWorkflowVNextInputAuthority : IWorkflowVNextInputAuthority
{
    public static readonly ClosedWorkflowVNextInputAuthority Instance = new();

    public WorkflowVNextInputRefResolution Resolve(
        string accountId,
        string kind,
        string id
    ) =>
        new(
            WorkflowVNextInputRefState.Missing,
            accountId
        );
}

public sealed class InMemoryWorkflowVNextInputAuthority : IWorkflowVNextInputAuthority
{
    /// <summary>
    /// Keyed by "kind:id" with ordinal comparison, so "Secret:k1" and "secret:k1" are different
    /// entries.
    /// </summary>
    private readonly Dictionary<string, (string Kind, string AccountId, bool Revoked)> _refs =
        new(StringComparer.Ordinal);

    public InMemoryWorkflowVNextInputAuthority Add(
        string kind,
        string id,
        string accountId,
        bool revoked = false
    )
    {
        // Adding the same kind and id again overwrites the earlier entry.
        _refs[Key(kind, id)] = (kind, accountId, revoked);
        return this;
    }

    public WorkflowVNextInputRefResolution Resolve(
        string accountId,
        string kind,
        string id
    )
    {
        // Tries the exact kind first, then an entry registered under kind "any" with the same id.
        if (
            !_refs.TryGetValue(Key(kind, id), out var value)
            && !_refs.TryGetValue(Key("any", id), out value)
        )
        {
            return new(
                WorkflowVNextInputRefState.Missing,
                accountId
            );
        }

        // Ownership is checked before revocation, so a revoked item of another account reports
        // Foreign with the owner's id.
        if (!string.Equals(value.AccountId, accountId, StringComparison.Ordinal))
        {
            return new(
                WorkflowVNextInputRefState.Foreign,
                value.AccountId
            );
        }

        return value.Revoked
            ? new(
                WorkflowVNextInputRefState.Revoked,
                value.AccountId
            )
            : new(
                WorkflowVNextInputRefState.Authorized,
                value.AccountId
            );
    }

    private static string Key(string kind, string id) => kind + ":" + id;
}
