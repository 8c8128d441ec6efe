/*
 * Holds the data passed around a native workflow dispatch: a prepared command that bundles a
 * submit with its plan, canonical JSON forms, digest, invocation and process descriptor; a daemon
 * reply; and two exceptions that carry a code or an execution id.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

internal sealed record PreparedExecutionNativeWorkflowCommand(
    DurableExecutionSubmit Submit,
    ExecutionNativeWorkPlanDocument Plan,
    string CanonicalWorkPlanJson,
    string CanonicalWorkPlanDigest,
    string WorkIdentityJson,
    string CanonicalInvocationJson,
    ValidatedExecutionInvocationInput Invocation,
    DurableNativeExecutionProcessDescriptor ProcessDescriptor);

internal sealed record ExecutionNativeWorkflowDaemonResponse(
    bool Accepted,
    string? UnavailableReason,
    string Status,
    ExecutionNativeWorkOutputPageResponse? Output,
    ExecutionNativeWorkStatusResponse? Record);

/// <summary>
/// The code passed in becomes both the exception message and the Code property, so callers can read
/// it without parsing Message.
/// </summary>
internal sealed class ExecutionNativeWorkflowDispatchException(string code) : InvalidOperationException(code)
{
    public string Code { get; } = code;
}

/// <summary>
/// The message is fixed at native_execution_outcome_unknown, so instances differ only by execution
/// id and the optional inner exception.
/// </summary>
internal sealed class ExecutionNativeWorkflowOutcomeUnknownException(
    string executionId,
    Exception? innerException = null) : InvalidOperationException("native_execution_outcome_unknown", innerException)
{
    public string ExecutionId { get; } = executionId;
}
