using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Answer of one native-work loopback operation: accepted or rejected with a reason, the durable
/// state when one is known, and the output page and/or work status the operation produced.
/// </summary>
internal sealed record ExecutionNativeLoopbackOperationResponse(
    bool Accepted,
    string? Reason,
    string? State,
    ExecutionNativeWorkOutputPageResponse? Output,
    ExecutionNativeWorkStatusResponse? Status);
