/*
 * Defines an exception that carries a code string and a list of workflow diagnostics, plus
 * immutable positional records for a notification producer, a recipient, a host-known action and a
 * command binding.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextModuleException : Exception
{
    /// <summary>
    /// The code is also passed to the base constructor, so it doubles as the exception's Message.
    /// </summary>
    public WorkflowVNextModuleException(string code, IReadOnlyList<WorkflowDiagnostic> diagnostics) : base(code)
    {
        Code = code;
        Diagnostics = diagnostics;
    }

    public string Code { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics { get; }
}

/// <summary>
/// As a record, two instances with equal ApplicationId and PrincipalId compare equal.
/// </summary>
public sealed record WorkflowVNextNotificationProducer(
    string ApplicationId,
    string PrincipalId);

public sealed record WorkflowVNextNotificationRecipient(
    string UserId,
    string RoleId,
    string AppId);

public sealed record WorkflowVNextHostKnownAction(
    string Id,
    string Label,
    string Kind,
    string CommandToken,
    string ChoiceId,
    string ValueKind);

public sealed record WorkflowVNextCommandBinding(
    string NotificationId,
    string AccountId,
    string TaskId,
    string ChoiceId,
    string CommandToken);
