using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Abstractions.Registry;

/// <summary>
/// Typed view over the host entity registries.
/// Extensions resolve replacement delegates through this registry.
/// </summary>
/// <typeparam name="T">Contribution kind.</typeparam>
public interface IContributionRegistry<T> : IAsyncDisposable, IDisposable
{
    /// <summary>Current snapshot of active contributions.</summary>
    IReadOnlyList<RegistryEntry<T>> Snapshot();

    RegistryEntry<T> Register(RegistryEntry<T> entry);
    RegistrationHandle RegisterWithHandle(RegistryEntry<T> entry);
    /// <summary>
    /// Replace returns a handle, like RegisterWithHandle, and TryRemove accepts that handle.
    /// </summary>
    RegistrationHandle Replace(RegistryEntry<T> entry);
    bool TryRemove(RegistrationHandle handle);

    /// <summary>Resolves the active contribution for the given id.</summary>
    T Resolve(string contributionId, ExtensionExecutionContext context);

    void ReportSuccess(string contributionId);
    void ReportFailure(string contributionId);

    /// <summary>
    /// The overlay is itself an IContributionRegistry&lt;T&gt;, so it can be disposed on its own,
    /// apart from the registry that created it.
    /// </summary>
    IContributionRegistry<T> CreateSessionOverlay();
    void EvictAccount(string accountId);
    void EvictSession(string sessionId);
}
