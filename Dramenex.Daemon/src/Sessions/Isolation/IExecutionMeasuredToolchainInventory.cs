namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>Measures the toolchains the native worker is configured to offer.</summary>
public interface IExecutionMeasuredToolchainInventory
{
    Task<IReadOnlyList<ExecutionMeasuredToolchainMeasurement>> MeasureAsync(CancellationToken cancellationToken);
}
