/*
 * Immutable records describing a native process launch and the environment variables bound for it.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record DurableNativeExecutionProcessDescriptor(
 string PayloadHash,
 string Executable,
 IReadOnlyList<string> Arguments,
 string WorkingDirectory,
 int TimeoutMs,
 IReadOnlyList<string> ToolchainDirectories,
 IReadOnlyList<DurableNativeExecutionEnvironmentBinding> EnvironmentBindings);

/// <summary>
/// Each binding carries a variable name plus two string fields, a literal value and an opaque
/// handle.
/// </summary>
public sealed record DurableNativeExecutionEnvironmentBinding(
 string Name,
 string LiteralValue,
 string OpaqueHandle);
