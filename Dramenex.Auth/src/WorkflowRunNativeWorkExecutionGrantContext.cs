/*
 * Describes an issued native work grant: purpose, id, generation, binding, allowed operations and
 * roots, expiry, and three version numbers.
 */
using System.Collections.Immutable;

namespace Dramenex.Auth;

public sealed record WorkflowRunNativeWorkExecutionGrantContext(
    string Purpose,
    string GrantId,
    string GrantGeneration,
    WorkflowRunNativeWorkCapabilityBinding Binding,
    IReadOnlySet<string> AllowedOperations,
    IReadOnlyList<string> AllowedRoots,
    DateTimeOffset ExpiresAt,
    int AccountSecurityVersion,
    int PolicyVersion,
    int MachineCredentialVersion);
