namespace Dramenex.Code.Server;

/// <summary>
/// Refuses runtime options outside the bounds the checkpoint table and the catalog allow.
/// </summary>
internal static class BackgroundServiceRuntimeOptionsValidation
{
    public static BackgroundServiceRuntimeOptions Validate(BackgroundServiceRuntimeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The table holds intervals from 1 s to 24 h and checkpoints of at most 1 MiB.
        if (options.MinimumIntervalMs < 1000 || options.MaximumIntervalMs > 86_400_000 || options.MinimumIntervalMs > options.MaximumIntervalMs)
            throw new ArgumentOutOfRangeException(nameof(options), "background_service_interval_bounds_invalid");
        if (options.MaxCheckpointBytes is < 1 or > 1_048_576)
            throw new ArgumentOutOfRangeException(nameof(options), "background_service_checkpoint_limit_invalid");
        if (options.MaxConcurrentInvocations < 1 || options.TickIntervalMs < 1 || options.LeaseDurationMs < 1 || options.MaxResultBytes < 1 || options.MaxEventsPerWake < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "background_service_limits_invalid");
        return options;
    }
}
