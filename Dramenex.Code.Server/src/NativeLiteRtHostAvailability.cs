/*
 * Asks the engine factory once whether the local model runtime is usable and caches the answer.
 * Every later Get returns that same snapshot, so the runtime is never probed again during the
 * process's life.
 */
using Dramenex.LiteRt.Runtime;

namespace Dramenex.Code.Server;

/// <summary>
/// Whether the local model runtime is usable, where its library is, and why.
/// </summary>
internal sealed record NativeLiteRtHostAvailabilitySnapshot(
    bool Available,
    string LibraryPath,
    string Reason);

internal sealed class NativeLiteRtHostAvailability
{
    private readonly Lazy<NativeLiteRtHostAvailabilitySnapshot> _snapshot;

    public NativeLiteRtHostAvailability(NativeLiteRtEngineFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // ExecutionAndPublication lets only one thread run the probe while concurrent first
        // callers wait. If the probe throws, Lazy caches that exception and rethrows it on every
        // later Get.
        _snapshot = new Lazy<NativeLiteRtHostAvailabilitySnapshot>(
            () =>
            {
                var availability = factory.GetAvailability();
                return new NativeLiteRtHostAvailabilitySnapshot(
                    availability.Available,
                    availability.LibraryPath,
                    availability.Reason);
            },
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public NativeLiteRtHostAvailabilitySnapshot Get() => _snapshot.Value;
}
