/*
 * Freezes a caller's command-invocation candidate (arguments, parameters and environment entries)
 * into read-only lists together with a digest of those same lists, and defines the request record
 * that carries that snapshot into work plan qualification. Create caps each input count, copies
 * the items, derives the digest, and reports every rejection as an
 * ExecutionNativeWorkPlanException carrying a stable code.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

// Request for native work plan qualification, carrying the selected
// invocation snapshot.
internal sealed record ExecutionNativeWorkPlanQualificationRequest(
    string AccountId,
    string RunId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string SourceKind,
    string SourceId,
    string SourceContentHash,
    string ProjectId,
    string WorkspaceId,
    string TargetId,
    string MachineId,
    long WriterFencingToken,
    string OriginalExecutionOwner,
    string GraphJson,
    string RuntimeJson,
    string PermissionsJson,
    string InstanceInputSchemaJson,
    string RunInputSchemaJson,
    string InstanceInputsSnapshotJson,
    string InputSnapshotJson,
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string DraftSourceId,
    string WorkspaceRoot,
    string ExecutionEnvironmentId,
    string OperationKey,
    ExecutionNativeWorkInvocationCandidate Invocation,
    string? RequestedWorkingDirectory = null,
    int? RequestedTimeoutMs = null);

// A digestible immutable invocation snapshot.
internal sealed class ExecutionNativeWorkInvocationCandidate
{
    /// <summary>
    /// Private, so within this class only Create builds an instance, and the stored lists are
    /// always the ones the digest was computed from.
    /// </summary>
    private ExecutionNativeWorkInvocationCandidate(
        IReadOnlyList<string> arguments,
        IReadOnlyList<ExecutionParameter> parameters,
        IReadOnlyList<ExecutionEnvironmentEntry> environment,
        string inputDigest)
    {
        Arguments = arguments;
        Parameters = parameters;
        Environment = environment;
        InputDigest = inputDigest;
    }

    internal IReadOnlyList<string> Arguments { get; }

    internal IReadOnlyList<ExecutionParameter> Parameters { get; }

    internal IReadOnlyList<ExecutionEnvironmentEntry> Environment { get; }

    internal string InputDigest { get; }

    // Snapshots the caller's candidate; it does not interpret a command.
    internal static ExecutionNativeWorkInvocationCandidate Create(
        IEnumerable<string> arguments,
        IEnumerable<ExecutionParameter> parameters,
        IEnumerable<ExecutionEnvironmentEntry> environment)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(environment);

        var immutableArguments = SnapshotBounded(
            arguments,
            256,
            "too_many_arguments");

        // A record `with { }` makes a shallow copy, so later changes to the caller's parameter
        // objects do not reach the snapshot; null items stay null and are left for the digest call
        // to judge.
        var immutableParameters = SnapshotBounded(
                parameters,
                256,
                "too_many_parameters")
            .Select(parameter => parameter is null ? null : parameter with { })
            .ToArray();
        // An unsupported kind throws while ToArray enumerates here, before the try block, so its
        // code reaches the caller directly and is not rewrapped by the catch below.
        var immutableEnvironment = SnapshotBounded(
                environment,
                128,
                "too_many_environment_entries")
            // Relabel every entry as immutable input while preserving provenance.
            .Select(entry => entry switch
            {
                null => null,
                { Kind: ExecutionEnvironmentEntryKind.Literal } =>
                    ExecutionEnvironmentEntry.Literal(entry.Name, entry.ValueOrHandle),
                { Kind: ExecutionEnvironmentEntryKind.SecretHandle } =>
                    ExecutionEnvironmentEntry.SecretHandle(entry.Name, entry.ValueOrHandle),
                _ => throw Invalid("unsupported_environment_entry_kind")
            })
            .ToArray();

        // Only ExecutionInputValidationException is translated; any other exception from the
        // digest call propagates unchanged.
        try
        {
            // The digest is computed over the same ordered snapshots that are stored.
            var digest = ExecutionInputPolicy.ComputeInvocationDigest(
                immutableArguments,
                immutableParameters,
                immutableEnvironment);
            // Array.AsReadOnly wraps arrays that nothing else references, so the stored lists
            // cannot be changed after construction.
            return new ExecutionNativeWorkInvocationCandidate(
                Array.AsReadOnly(immutableArguments),
                Array.AsReadOnly(immutableParameters),
                Array.AsReadOnly(immutableEnvironment),
                digest);
        }
        catch (ExecutionInputValidationException exception)
        {
            // Surface the stable validation code, not the exception text.
            throw Invalid(exception.Code);
        }
    }

    /// <summary>
    /// Enumerates the source exactly once, which also fixes the content of lazy or changing
    /// sequences. The limit is inclusive: with a maximum of 256, a 256-item sequence succeeds and
    /// the 257th item throws.
    /// </summary>
    private static T[] SnapshotBounded<T>(
        IEnumerable<T> values,
        int maximum,
        string errorCode)
    {
        // Starts at 16 slots, or fewer when the maximum is smaller, to avoid allocating the full
        // cap for short inputs.
        var snapshot = new List<T>(Math.Min(maximum, 16));
        foreach (var value in values)
        {
            if (snapshot.Count == maximum)
            {
                throw Invalid(errorCode);
            }

            snapshot.Add(value);
        }

        return snapshot.ToArray();
    }

    private static ExecutionNativeWorkPlanException Invalid(string code) =>
        new(code, null);
}
