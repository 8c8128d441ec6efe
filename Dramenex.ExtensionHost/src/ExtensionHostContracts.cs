using System.Diagnostics;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

/// <summary>Ends a sidecar process by its recorded identity, outside any channel to it.</summary>
public interface ISidecarProcessTerminator
{
    void Terminate(SidecarProcessIdentity identity, Process? handle, TimeSpan timeout);
}

/// <summary>Receives each sidecar lifecycle record (retiring, retired, failed) for durable audit.</summary>
public interface ISidecarLifecycleAudit
{
    void Write(SidecarLifecycleRecord record);
}

/// <summary>Whether the calling application may invoke an installed contribution at all.</summary>
public interface IInvocationEntitlement
{
    Task<bool> IsEntitledAsync(
        ExtensionExecutionContext context,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken);
}

/// <summary>Turns an installed package's declared capabilities into the bundle granted for one invocation.</summary>
public interface IInvocationCapabilityResolver
{
    Task<CapabilityBundle> ResolveAsync(
        ExtensionExecutionContext context,
        InstalledCapabilityTemplate template,
        CancellationToken cancellationToken);
}

/// <summary>Issues the host-held provider context that one provider invocation carries.</summary>
public interface IProviderInvocationContextIssuer
{
    Task<IProviderInvocationContextLease> AcquireAsync(
        CapabilityBundle bundle,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken);
}

/// <summary>A provider context held for one invocation and released after it.</summary>
public interface IProviderInvocationContextLease : IAsyncDisposable
{
    long CapabilityGrantGeneration { get; }
    string? ProviderContextJson { get; }
}

public enum SidecarLifecycleState
{
    Ready,
    Retiring,
    Retired,
    RetirementFailed,
}

public enum SidecarRecoveryOutcome
{
    Recovered,
    InProgress,
    NotPoisoned,
    NoOwnerState,
    StillAlive,
}

/// <summary>What a probe of a recorded sidecar process finds.</summary>
public enum SidecarProcessState
{
    Live,
    Gone,
    Unverifiable,
}
