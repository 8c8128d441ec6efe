/*
 * Returned grant id, token, expiry in milliseconds, writer fencing token and generation.
 */
using System.Collections.Immutable;

namespace Dramenex.Auth;

public sealed record IssueWorkflowRunNativeWorkExecutionGrantResponse(
    string GrantId,
    string GrantToken,
    long ExpiresAtMs,
    long WriterFencingToken,
    string GrantGeneration);
