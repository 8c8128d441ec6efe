/*
 * Holds the inputs for creating an execution environment; any of them may be null.
 */
namespace Dramenex.Code.Server
{
    using System.Text.Json;


    internal sealed record CreateExecutionEnvironmentRequest(
        string? MachineId,
        string? Name,
        bool? IsDefault,
        JsonElement? ResourceLimits);
}
