/*
 * Declares how execution targets are described and used, and how earlier results may be reused. A
 * provider advertises its kind, protocol, capabilities and whether it needs a machine. It
 * discovers and looks up target descriptors per account, and opens a session bound to one target
 * for cancelling and reading output. The result contracts resolve reuse bindings between a
 * consumer and a producer, persist producer receipts, admit artifacts, and resolve result
 * references and output lifecycle facts.
 */
using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal interface IExecutionTargetProvider
{
    string Kind { get; }
    string TransportProtocol { get; }
    IReadOnlySet<string> Capabilities { get; }
    bool RequiresMachine { get; }
    Task<IReadOnlyList<ExecutionTargetDescriptor>> DiscoverAsync(string accountId, CancellationToken cancellationToken = default);
    Task<ExecutionTargetDescriptor> GetAsync(string accountId, string targetId, CancellationToken cancellationToken = default);
    Task<ExecutionTargetDescriptor> GetHealthAsync(string accountId, string targetId, CancellationToken cancellationToken = default);
    ExecutionTargetGrantBinding BindGrant(ExecutionTargetDescriptor target);
    /// <summary>
    /// The session is IAsyncDisposable, so the caller owns it and must dispose it, typically with
    /// await using.
    /// </summary>
    Task<IExecutionTargetSession> OpenSessionAsync(ExecutionTargetDescriptor target, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancelling through the provider needs the account and target id. A session's CancelAsync
    /// needs only the execution id, since the session exposes its own TargetId.
    /// </summary>
    Task CancelAsync(string accountId, string targetId, string executionId, CancellationToken cancellationToken = default);
}

internal interface IExecutionTargetSession : IAsyncDisposable
{
    string Protocol { get; }
    string TargetId { get; }
    Task CancelAsync(string executionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Output is paged by an int cursor that defaults to 0.
    /// </summary>
    Task<DurableExecutionOutputPage> ReadOutputAsync(string executionId, int cursor = 0, CancellationToken cancellationToken = default);
}

public interface IExecutionResultReuseAuthority
{
    /// <summary>
    /// Every lookup except the two grant checks returns a nullable result, so a caller must handle
    /// a null binding, null requirements or a null compatible target.
    /// </summary>
    Task<ExecutionResultReuseWorkBinding?> ResolveWorkBindingAsync(ValidatedExecutionWorkIdentitySnapshot requested, CancellationToken cancellationToken = default);
    Task<ExecutionResultReuseRequirements?> ResolveRequirementsAsync(ExecutionResultReuseWorkBinding consumer, CancellationToken cancellationToken = default);
    Task<bool> IsReadGrantCurrentAsync(ExecutionResultReuseWorkBinding consumer, ExecutionResultReuseWorkBinding producer, CancellationToken cancellationToken = default);
    Task<bool> IsRunGrantCurrentAsync(ExecutionResultReuseWorkBinding consumer, CancellationToken cancellationToken = default);
    Task<ExecutionWorkerTargetAuthoritySnapshot?> ResolveCompatibleTargetAsync(ExecutionResultReuseWorkBinding consumer, ExecutionResultReuseWorkBinding producer, CancellationToken cancellationToken = default);
}

public interface IExecutionResultProducerAuthority
{
    Task<AuthoritativeExecutionProducer?> ResolveAsync(string accountId, string resultId, CancellationToken cancellationToken = default);
    Task<ExecutionResultReceipt> PersistReceiptAsync(ValidatedExecutionWorkIdentitySnapshot producer, string producerStatus, ExecutionResultReceipt receipt, CancellationToken cancellationToken = default);
}

/// <summary>
/// The three admission contracts share ExecutionResultArtifactAdmissionRequest and
/// ExecutionResultArtifactAdmissionDecision, so the same request can be passed to each of them.
/// </summary>
public interface IExecutionResultArtifactAdmissionAuthority { Task<ExecutionResultArtifactAdmissionDecision> AdmitAsync(ExecutionResultArtifactAdmissionRequest request, CancellationToken cancellationToken = default); }
public interface IExecutionFoundationArtifactAttestor { Task<ExecutionResultArtifactAdmissionDecision> AttestAsync(ExecutionResultArtifactAdmissionRequest request, CancellationToken cancellationToken = default); }
public interface ITrustedExecutionArtifactCollectorAuthority { Task<ExecutionResultArtifactAdmissionDecision> AdmitAsync(ExecutionResultArtifactAdmissionRequest request, CancellationToken cancellationToken = default); }
internal interface IExecutionResultReferenceAuthority
{
    Task<ExecutionResultReferenceBinding?> ResolveCurrentAsync(string accountId, string resultId, string consumerExecutionId, string referenceKind, CancellationToken cancellationToken);
    Task<ExecutionResultReferenceRevocation?> ResolveCurrentRevocationAsync(string accountId, string referenceId, CancellationToken cancellationToken);
}
public interface IExecutionOutputLifecycleAuthority { Task<ExecutionOutputLifecycleFacts> ResolveAsync(string requestedAccountId, string resultId, CancellationToken cancellationToken = default); }
