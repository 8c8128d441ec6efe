using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// What one dispatch may do, as the resolver found it from current state: the invocation the
/// handle store authorizes against the current graph, the handle's request timeout, and the
/// invoker bound to the admitted dependency process.
/// </summary>
public sealed class NativeServiceDispatchAuthority
{
    private readonly string _graphDigest;
    private readonly string _graphGenerationId;
    private readonly int _graphActivationRevision;
    private readonly INativeDependencyApprovalRegistry _approvals;

    internal NativeServiceDispatchAuthority(
        NativeServiceInvocationRequest invocation,
        string graphDigest,
        string graphGenerationId,
        int graphActivationRevision,
        INativeDependencyApprovalRegistry approvals,
        TimeSpan requestTimeout,
        NativeServiceProcessReferenceOperationInvoker invoker)
    {
        Invocation = invocation;
        _graphDigest = graphDigest;
        _graphGenerationId = graphGenerationId;
        _graphActivationRevision = graphActivationRevision;
        _approvals = approvals;
        RequestTimeout = requestTimeout;
        Invoker = invoker;
    }

    public NativeServiceInvocationRequest Invocation { get; }
    public TimeSpan RequestTimeout { get; }
    internal NativeServiceProcessReferenceOperationInvoker Invoker { get; }

    /// <summary>Authorizes the invocation from scratch against the handle's lease as it stands now.</summary>
    public NativeServiceAuthorization Authorize(NativeServiceHandleStore handles) =>
        handles.TryAuthorize(Invocation, _graphDigest, _graphGenerationId, _graphActivationRevision, _approvals);
}
