/*
 * Holds the identifiers, scope, limits and expiry of one workflow run's execution grant as an
 * immutable positional record with no logic of its own.
 */
using Dramenex.Contracts;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dramenex.Auth;

/// <summary>
/// Record equality compares the three collection members by reference, so two grants holding equal
/// contents in separate collections are not equal.
/// </summary>
public sealed record WorkflowRunExecutionGrantContext(
    string GrantId,
    string AccountId,
    string WorkflowPrincipalId,
    string WorkflowId,
    string RunId,
    string InstanceId,
    string ExecutionSourceKind,
    string ExecutionSourceId,
    string VersionId,
    string ExecutionEnvironmentId,
    string MachineId,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string NodeId,
    int AttemptNumber,
    string OperationKey,
    string ExecutionOwner,
    IReadOnlySet<string> AllowedOperations,
    IReadOnlyList<string> AllowedRoots,
    IReadOnlyList<string> ProviderLeaseIds,
    long WriterFencingToken,
    DateTimeOffset ExpiresAt);
