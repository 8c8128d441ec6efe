namespace Dramenex.CodeAgent.Watch;

/// <summary>
/// Host-provided sink for out-of-band watch registrations. Implementations own
/// scheduling; the model contract is deliberately tiny ("register a watch").
/// </summary>
public interface IBackgroundWatchRegistrar
{
    /// <summary>Registers the watch. Async hosts should override <see cref="RegisterAsync"/>.</summary>
    WatchHandle Register(WatchRequest request);

    /// <summary>Registers the watch. The default implementation calls <see cref="Register"/> synchronously.</summary>
    Task<WatchHandle> RegisterAsync(WatchRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(Register(request));
}
