/*
 * Carries a validated command invocation from typed records through to an operating-system process
 * start. Parameters and environment entries are plain records, and environment entries can only be
 * built through factories that separate literal values from secret handles.
 * ValidatedExecutionInvocationInput can only be created inside its assembly. It holds the
 * arguments, an environment map, the secret handles and a digest. CreateStartInfo turns only the
 * arguments and the environment map into a ProcessStartInfo that runs the executable directly,
 * without a shell.
 */
using System.Diagnostics;

namespace Dramenex.Contracts.Execution;

/// <summary>Secret is the name the daemon's loopback routes use for SecretHandle.</summary>
public enum ExecutionParameterKind { String, Integer, Decimal, Boolean, Json, SecretHandle, Secret = SecretHandle }

/// <summary>Value is the name the server's command planner uses for Literal.</summary>
public enum ExecutionEnvironmentEntryKind { Literal, SecretHandle, Value = Literal }

public sealed record ExecutionParameter(
    string Name,
    ExecutionParameterKind Kind,
    string Value);

public sealed record ExecutionEnvironmentEntry
{
    /// <summary>
    /// Private, so every entry comes from Literal or SecretHandle, which set Kind to match the
    /// payload. Neither factory checks the name.
    /// </summary>
    private ExecutionEnvironmentEntry(
        string name,
        ExecutionEnvironmentEntryKind kind,
        string valueOrHandle)
    {
        Name = name;
        Kind = kind;
        ValueOrHandle = valueOrHandle;
    }

    public string Name { get; }
    public ExecutionEnvironmentEntryKind Kind { get; }
    public string ValueOrHandle { get; }

    /// <summary>
    /// Throws ArgumentNullException on a null value, but an empty string is accepted.
    /// </summary>
    public static ExecutionEnvironmentEntry Literal(
        string name,
        string value) => new(name, ExecutionEnvironmentEntryKind.Literal, value ?? throw new ArgumentNullException(nameof(value)));

    public static ExecutionEnvironmentEntry SecretHandle(
        string name,
        string handleId) => new(name, ExecutionEnvironmentEntryKind.SecretHandle, handleId ?? throw new ArgumentNullException(nameof(handleId)));
}

/// <summary>
/// Immutable invocation payload whose argv/env view is derived directly from
/// validated records rather than resolved configuration or shell text.
/// </summary>
public sealed class ValidatedExecutionInvocationInput
{
    /// <summary>
    /// Internal, so callers outside the assembly cannot construct one. The lists and the map are
    /// stored as the references passed in, with no copying.
    /// </summary>
    internal ValidatedExecutionInvocationInput(
        ValidatedExecutionWorkIdentitySnapshot identity,
        IReadOnlyList<string> arguments,
        IReadOnlyList<ExecutionParameter> parameters,
        IReadOnlyDictionary<string, string> environment,
        IReadOnlyList<ExecutionEnvironmentEntry> secretHandles,
        string invocationDigest)
    {
        Identity = identity;
        Arguments = arguments;
        Parameters = parameters;
        Environment = environment;
        SecretHandles = secretHandles;
        InvocationDigest = invocationDigest;
    }

    public ValidatedExecutionWorkIdentitySnapshot Identity { get; }
    public IReadOnlyList<string> Arguments { get; }
    public IReadOnlyList<ExecutionParameter> Parameters { get; }
    public IReadOnlyDictionary<string, string> Environment { get; }
    public IReadOnlyList<ExecutionEnvironmentEntry> SecretHandles { get; }
    public string InvocationDigest { get; }

    public ProcessStartInfo CreateStartInfo(
        string executable,
        string workingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

        // UseShellExecute must be false for the Environment collection to apply. It also starts
        // the executable directly instead of through a shell.
        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        // ProcessStartInfo starts with the current process's variables, so clearing it leaves the
        // child only the Environment map. SecretHandles and Parameters are not added here.
        startInfo.Environment.Clear();
        // ArgumentList passes each item as its own argv element, so spaces or quotes inside an
        // argument are neither split nor need escaping.
        foreach (var argument in Arguments)
            startInfo.ArgumentList.Add(argument);
        foreach (var item in Environment)
            startInfo.Environment.Add(item.Key, item.Value);
        return startInfo;
    }
}
