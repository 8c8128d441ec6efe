/*
 * Defines the capability names execution targets can offer, the records that describe a target and
 * a grant bound to one, and an exception carrying an error code and HTTP status.
 * ExecutionTargetMapping turns an environment snapshot into a descriptor and decides whether it
 * counts as online.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static class ExecutionTargetCapabilities
{
    public const string Command = "command";
    public const string Argv = "argv";
    public const string Filesystem = "filesystem";
    public const string Pty = "pty";
    public const string Process = "process";
    public const string Preview = "preview";
    /// <summary>
    /// Holds all six capability names, compared ordinally, so matching is case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> HostAndSandbox = new HashSet<string>(StringComparer.Ordinal)
    {
        Command, Argv, Filesystem, Pty, Process, Preview
    };
    /// <summary>
    /// Browser targets offer only preview.
    /// </summary>
    public static readonly IReadOnlySet<string> Browser = new HashSet<string>(StringComparer.Ordinal) { Preview };
}

internal sealed record ExecutionTargetDescriptor(
    string TargetId,
    string Kind,
    string AccountId,
    string? MachineId,
    string? ExecutionEnvironmentId,
    string Status,
    string TransportProtocol,
    IReadOnlySet<string> Capabilities,
    JsonElement Platform,
    bool Online);

internal sealed record ExecutionTargetGrantBinding(
    string TargetId,
    string Kind,
    string? MachineId,
    string ExecutionEnvironmentId,
    bool RequiresWriterFence,
    IReadOnlySet<string> Operations);

/// <summary>
/// Status defaults to 400 unless a caller passes another.
/// </summary>
internal sealed class ExecutionTargetException(string code, string message, int statusCode = StatusCodes.Status400BadRequest) : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
}

internal static class ExecutionTargetMapping
{
    public static ExecutionTargetDescriptor From(string accountId, ExecutionEnvironmentSnapshot environment, IReadOnlySet<string> capabilities, string transport)
    {
        // Packs backend, image, health and lifecycle state into one JSON object.
        var platform = JsonSerializer.SerializeToElement(new { backend = environment.Backend, image = environment.Image, healthStatus = environment.HealthStatus, lifecycleState = environment.LifecycleState });
        // The environment id fills both TargetId and ExecutionEnvironmentId, and Status repeats
        // the lifecycle state.
        return new ExecutionTargetDescriptor(environment.Id, environment.Kind, accountId, environment.MachineId, environment.Id, environment.LifecycleState, transport, capabilities, platform, IsOnline(environment));
    }

    public static bool IsOnline(ExecutionEnvironmentSnapshot environment) => IsOnline(environment.LifecycleState, environment.HealthStatus);

    /// <summary>
    /// Offline if lifecycle is one of five terminal or stopping states, or health is exactly
    /// "unhealthy"; e.g. "running" with "unhealthy" is offline.
    /// </summary>
    public static bool IsOnline(string lifecycleState, string healthStatus) => lifecycleState is not ("failed" or "destroyed" or "destroying" or "stopped" or "stopping") && healthStatus != "unhealthy";
}
