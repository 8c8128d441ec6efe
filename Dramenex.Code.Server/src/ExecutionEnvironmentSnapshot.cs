/*
 * An immutable record of one execution environment's state, covering identity, lifecycle, health
 * and storage, plus resource limits, usage and capabilities as raw JSON elements.
 */
namespace Dramenex.Code.Server
{
    using System.Text.Json;


    /// <summary>
    /// CreatedAt and UpdatedAt always have a value, but LastStartedAt and LastStoppedAt are
    /// nullable, so code reading them must handle null.
    /// </summary>
    internal sealed record ExecutionEnvironmentSnapshot(
        string Id,
        string Kind,
        string Name,
        string MachineId,
        bool IsDefault,
        string Backend,
        string Image,
        string LifecycleState,
        string HealthStatus,
        string HealthDetail,
        string PersistentStorageId,
        string PersistentRoot,
        string OperationTaskId,
        JsonElement ResourceLimits,
        JsonElement ResourceUsage,
        JsonElement Capabilities,
        string Color,
        long CreatedAt,
        long UpdatedAt,
        long? LastStartedAt,
        long? LastStoppedAt);
}
