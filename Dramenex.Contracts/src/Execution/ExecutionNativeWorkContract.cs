/*
 * Validates native-work protocol messages against an expected route binding, and throws an
 * ExecutionNativeWorkProtocolException carrying a snake_case code at the first rule that fails.
 * The messages are a request to run an executable, a request for output, and the readiness, status
 * and output-page responses. Each public Require method checks the contract version and the route
 * identifiers first, then the fields of that message. It returns a validated wrapper or a `with {
 * }` copy of the record. Request validation passes identity and input checks to
 * ExecutionWorkIdentityPolicy and ExecutionInputPolicy, and rethrows their codes as this class's
 * exception so callers catch one type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeWorkProtocol
{
    /// <summary>
    /// Every message, chunk, environment binding and source reference must carry exactly this
    /// string, compared ordinally by RequireVersion.
    /// </summary>
    public const string ContractVersion = "dramenex.native-work.v1";
    public const string LiteralEnvironmentKind = "literal";
    public const string SecretHandleEnvironmentKind = "secret_handle";
    /// <summary>
    /// 24 * 60 * 60 * 1000 = 86,400,000 ms (one day), which fits in an int.
    /// </summary>
    public const int MaximumTimeoutMs = 24 * 60 * 60 * 1000;
    public const int MaximumToolchainDirectories = 64;
    public const int MaximumEnvironmentBindings = 128;
    public const int MaximumPathLength = 1024;
    public const int MaximumOutputPageSize = 128;
    /// <summary>
    /// Chunk and page limits are counted in UTF-8 bytes of chunk text, so a page holds at most
    /// eight full-size 32 KiB chunks before the 256 KiB page cap is reached.
    /// </summary>
    public const int MaximumOutputChunkBytes = 32 * 1024;
    public const int MaximumOutputPageBytes = 256 * 1024;
    /// <summary>
    /// Accepts 1 to 256 characters: an ASCII letter or digit, then letters, digits, '.', '_', ':'
    /// or '-'. \A and \z anchor the whole string, so a trailing newline fails, unlike with $.
    /// RequireId adds a 128-character cap.
    /// </summary>
    private static readonly Regex OpaqueIdPattern = new(
        @"\A[A-Za-z0-9][A-Za-z0-9._:-]{0,255}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts 1 to 128 characters, starting with a lowercase letter and continuing with lowercase
    /// letters, digits or underscores.
    /// </summary>
    private static readonly Regex ErrorCodePattern = new(
        @"\A[a-z][a-z0-9_]{0,127}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a drive path such as C:\tools\cl.exe or C:/x. "C:" alone and the drive-relative
    /// "C:foo" do not match.
    /// </summary>
    private static readonly Regex WindowsDrivePathPattern = new(
        @"\A[A-Za-z]:[\\/].+\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a UNC path such as \\build\share or \\build\share\bin, which needs both a server and
    /// a share segment.
    /// </summary>
    private static readonly Regex WindowsUncPathPattern = new(
        @"\A\\\\[^\\/]+[\\/][^\\/]+(?:[\\/].*)?\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks run in a fixed order, so the first failure decides the code: arguments, version,
    /// identifiers, grant and claim fields, route match, work identity, paths, timeout, toolchain,
    /// environment, inputs, digest match, and finally the source reference.
    /// </summary>
    public static ValidatedExecutionNativeWorkRequest Require(
        ExecutionNativeWorkRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute,
        IReadOnlySet<string> allowedEnvironmentNames)
    {
        if (request is null)
            throw Invalid("missing_request");
        if (expectedRoute is null)
            throw Invalid("missing_expected_route");
        if (allowedEnvironmentNames is null)
            throw Invalid("missing_environment_allowlist");
        RequireVersion(request.ContractVersion);
        RequireRoute(expectedRoute);
        RequireId(request.AccountId, "invalid_account_id");
        RequireId(request.MachineId, "invalid_machine_id");
        RequireId(request.TargetId, "invalid_target_id");
        RequireId(request.ExecutionId, "invalid_execution_id");
        // GrantFence is required and GrantId is optional. Both use only the opaque pattern, so
        // they skip RequireId's 128-character cap and its "latest" rejection.
        RequireOpaque(request.GrantFence, "invalid_grant_fence");
        if (request.GrantId is not null)
            RequireOpaque(request.GrantId, "invalid_grant_id");
        ValidateObservedClaim(request.ClaimId, request.ClaimLeaseExpiresAtUnixMilliseconds);
        // The identifiers have already passed the format checks, so a failure here means the
        // request is well formed but addressed to another route.
        if (!string.Equals(request.AccountId, expectedRoute.AccountId, StringComparison.Ordinal)
            || !string.Equals(request.MachineId, expectedRoute.MachineId, StringComparison.Ordinal)
            || !string.Equals(request.TargetId, expectedRoute.TargetId, StringComparison.Ordinal)
            || !string.Equals(request.ExecutionId, expectedRoute.ExecutionId, StringComparison.Ordinal))
        {
            throw Invalid("route_mismatch");
        }
        if (request.WorkIdentity is null)
            throw Invalid("missing_work_identity");
        ValidatedExecutionWorkIdentitySnapshot identity;
        // Identity policy failures are rethrown under their own code, so callers see the same code
        // from either layer.
        try
        {
            identity = ExecutionWorkIdentityPolicy.Require(request.WorkIdentity);
        }
        catch (ExecutionIdentityValidationException exception)
        {
            throw Invalid(exception.Code);
        }
        // The identity must belong to the same account, worker machine and worker target.
        // ExecutionId is not compared with the identity.
        if (!string.Equals(identity.AccountId, request.AccountId, StringComparison.Ordinal)
            || !string.Equals(identity.WorkerMachineId, request.MachineId, StringComparison.Ordinal)
            || !string.Equals(identity.WorkerTargetId, request.TargetId, StringComparison.Ordinal))
        {
            throw Invalid("work_identity_route_mismatch");
        }
        if (!ExecutionWorkIdentityPolicy.IsDigest(request.InvocationDigest))
            throw Invalid("invalid_invocation_digest");
        if (string.IsNullOrWhiteSpace(request.Executable)
            || !IsSafeAbsolutePath(request.Executable))
        {
            throw Invalid("invalid_executable");
        }
        if (string.IsNullOrWhiteSpace(request.WorkingDirectory)
            || !IsSafeAbsolutePath(request.WorkingDirectory))
        {
            throw Invalid("invalid_working_directory");
        }
        // Accepts 1 through MaximumTimeoutMs. Zero and negative values fail.
        if (request.TimeoutMs is <= 0 or > MaximumTimeoutMs)
            throw Invalid("invalid_timeout_ms");
        // The toolchain and environment snapshots are built before the null check on Arguments and
        // Parameters, so a missing bindings list is reported first.
        var toolchainDirectories = SnapshotToolchainDirectories(
            request.ToolchainDirectories);
        var environment = SnapshotEnvironment(request.EnvironmentBindings);
        if (request.Arguments is null || request.Parameters is null)
            throw Invalid("missing_execution_inputs");
        ValidatedExecutionInvocationInput inputs;
        try
        {
            // Copying into an ordinal set makes name matching exact and case-sensitive, whatever
            // comparer the caller's set uses.
            var inputAllowlist = new HashSet<string>(
                allowedEnvironmentNames,
                StringComparer.Ordinal);
            inputs = ExecutionInputPolicy.Require(
                request.WorkIdentity,
                request.Arguments,
                request.Parameters,
                ToInputEnvironment(environment),
                inputAllowlist);
        }
        catch (ExecutionIdentityValidationException exception)
        {
            throw Invalid(exception.Code);
        }
        catch (ExecutionInputValidationException exception)
        {
            throw Invalid(exception.Code);
        }
        if (!string.Equals(
            inputs.InvocationDigest,
            request.InvocationDigest,
            StringComparison.Ordinal))
        {
            throw Invalid("invocation_digest_mismatch");
        }
        var sourceReference = SnapshotSourceReference(request.SourceReference);
        // The wrapper carries the identity taken from the input result and a read-only view of the
        // toolchain array.
        return new ValidatedExecutionNativeWorkRequest(
            request,
            inputs.Identity,
            inputs,
            Array.AsReadOnly(toolchainDirectories),
            sourceReference);
    }

    /// <summary>
    /// Validates a request for output pages. Route and work identity are checked together by
    /// RequireRoutedIdentity, and the cursor must be zero or more with a page size from 1 to
    /// MaximumOutputPageSize.
    /// </summary>
    public static ValidatedExecutionNativeWorkOutputRequest RequireOutputRequest(
        ExecutionNativeWorkOutputRequest request,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        if (request is null)
            throw Invalid("missing_output_request");
        RequireVersion(request.ContractVersion);
        RequireRoute(expectedRoute);
        RequireRoutedIdentity(
            request.AccountId,
            request.MachineId,
            request.TargetId,
            request.ExecutionId,
            request.WorkIdentity,
            expectedRoute);
        RequireOpaque(request.GrantFence, "invalid_grant_fence");
        if (request.GrantId is not null)
            RequireOpaque(request.GrantId, "invalid_grant_id");
        ValidateObservedClaim(request.ClaimId, request.ClaimLeaseExpiresAtUnixMilliseconds);
        if (request.Cursor < 0)
            throw Invalid("invalid_output_cursor");
        if (request.PageSize is < 1 or > MaximumOutputPageSize)
            throw Invalid("invalid_output_page_size");
        return new ValidatedExecutionNativeWorkOutputRequest(request);
    }

    /// <summary>
    /// A ready response must have no unavailable reason. A response that is not ready must carry a
    /// reason from ExecutionNativeWorkUnavailableReasons.All.
    /// </summary>
    public static ExecutionNativeWorkReadinessResponse
        RequireReadiness(
            ExecutionNativeWorkReadinessResponse response,
            ExecutionNativeWorkRouteBinding expectedRoute)
    {
        if (response is null)
            throw Invalid("missing_readiness_response");
        RequireVersion(response.ContractVersion);
        RequireRoute(expectedRoute);
        RequireResponseRoute(
            response.AccountId,
            response.MachineId,
            response.TargetId,
            response.ExecutionId,
            expectedRoute);
        if (response.Ready)
        {
            if (response.UnavailableReason is not null)
                throw Invalid("unexpected_unavailable_reason");
        }
        else if (
            response.UnavailableReason is null
            || !ExecutionNativeWorkUnavailableReasons.All.Contains(
                response.UnavailableReason))
        {
            throw Invalid("invalid_unavailable_reason");
        }
        // `with { }` returns a shallow copy of the record, not the instance the caller passed in.
        return response with { };
    }

    /// <summary>
    /// State must be a known value, the claim fields must be consistent, the output cursor must not
    /// be negative, and an error code must match ErrorCodePattern when present.
    /// </summary>
    public static ExecutionNativeWorkStatusResponse RequireStatus(
        ExecutionNativeWorkStatusResponse response,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        if (response is null)
            throw Invalid("missing_status_response");
        RequireVersion(response.ContractVersion);
        RequireRoute(expectedRoute);
        RequireResponseRoute(
            response.AccountId,
            response.MachineId,
            response.TargetId,
            response.ExecutionId,
            expectedRoute);
        if (response.State is null || !ExecutionNativeWorkStates.All.Contains(response.State))
            throw Invalid("invalid_execution_state");
        ValidateObservedClaim(response.ClaimId, response.ClaimLeaseExpiresAtUnixMilliseconds);
        if (response.OutputCursor < 0)
            throw Invalid("invalid_output_cursor");
        if (response.ErrorCode is not null && !ErrorCodePattern.IsMatch(response.ErrorCode))
            throw Invalid("invalid_error_code");
        return response with { };
    }

    /// <summary>
    /// Chunk cursors must rise strictly from requestedCursor. With requestedCursor 10, chunks at
    /// 11, 14 and 15 pass and NextCursor must be at least 15. A chunk at cursor 10, or a repeated
    /// cursor, fails.
    /// </summary>
    public static ExecutionNativeWorkOutputPageResponse RequireOutputPage(
        ExecutionNativeWorkOutputPageResponse response,
        ExecutionNativeWorkRouteBinding expectedRoute,
        long requestedCursor,
        int requestedPageSize)
    {
        if (response is null)
            throw Invalid("missing_output_page");
        RequireVersion(response.ContractVersion);
        RequireRoute(expectedRoute);
        RequireResponseRoute(
            response.AccountId,
            response.MachineId,
            response.TargetId,
            response.ExecutionId,
            expectedRoute);
        if (requestedCursor < 0)
            throw Invalid("invalid_output_cursor");
        if (requestedPageSize is < 1 or > MaximumOutputPageSize)
            throw Invalid("invalid_output_page_size");
        // A page may return fewer chunks than requested, but never more.
        if (response.Chunks is null || response.Chunks.Count > requestedPageSize)
            throw Invalid("invalid_output_page_count");
        if (response.NextCursor < requestedCursor)
            throw Invalid("invalid_next_output_cursor");
        var chunks = new List<ExecutionNativeWorkOutputChunk>(response.Chunks.Count);
        var cursor = requestedCursor;
        var pageUtf8Bytes = 0;
        foreach (var chunk in response.Chunks)
        {
            if (chunk is null)
                throw Invalid("invalid_output_chunk");
            RequireVersion(chunk.ContractVersion);
            if (chunk.Cursor <= cursor)
                throw Invalid("invalid_output_chunk_cursor");
            if (chunk.Stream is null
                || !ExecutionNativeWorkStreams.All.Contains(chunk.Stream))
            {
                throw Invalid("invalid_output_stream");
            }
            if (chunk.Text is null)
                throw Invalid("invalid_output_text");
            // Size is measured in encoded bytes, not characters: "é" counts as 2 bytes.
            var chunkUtf8Bytes = System.Text.Encoding.UTF8.GetByteCount(chunk.Text);
            if (chunkUtf8Bytes > MaximumOutputChunkBytes)
                throw Invalid("output_chunk_too_large");
            // checked makes an int overflow throw OverflowException instead of wrapping past the
            // page limit.
            pageUtf8Bytes = checked(pageUtf8Bytes + chunkUtf8Bytes);
            if (pageUtf8Bytes > MaximumOutputPageBytes)
                throw Invalid("output_page_too_large");
            cursor = chunk.Cursor;
            chunks.Add(chunk with { });
        }
        // An empty page must leave the cursor where the caller asked for it, so polling does not
        // skip output.
        if (chunks.Count == 0 && response.NextCursor != requestedCursor)
            throw Invalid("empty_page_cursor_advanced");
        // NextCursor may run past the last chunk's cursor, but it must not fall behind it.
        if (chunks.Count > 0 && response.NextCursor < cursor)
            throw Invalid("next_cursor_precedes_output");
        // The returned copy replaces Chunks with a read-only array of copied chunks.
        return response with { Chunks = Array.AsReadOnly(chunks.ToArray()) };
    }

    /// <summary>
    /// Checks the message identifiers against the expected route, then checks that the work
    /// identity names the same account, worker machine and worker target.
    /// </summary>
    private static void RequireRoutedIdentity(
        string accountId,
        string machineId,
        string targetId,
        string executionId,
        ExecutionWorkIdentity workIdentity,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        RequireResponseRoute(
            accountId,
            machineId,
            targetId,
            executionId,
            expectedRoute);
        var identity = SnapshotIdentity(workIdentity);
        if (!string.Equals(identity.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(
                identity.WorkerMachineId,
                machineId,
                StringComparison.Ordinal)
            || !string.Equals(
                identity.WorkerTargetId,
                targetId,
                StringComparison.Ordinal))
        {
            throw Invalid("work_identity_route_mismatch");
        }
    }

    /// <summary>
    /// Runs the shared identity policy and turns its exception into this class's exception with the
    /// same code.
    /// </summary>
    private static ValidatedExecutionWorkIdentitySnapshot SnapshotIdentity(
        ExecutionWorkIdentity identity)
    {
        if (identity is null)
            throw Invalid("missing_work_identity");
        try
        {
            return ExecutionWorkIdentityPolicy.Require(identity);
        }
        catch (ExecutionIdentityValidationException exception)
        {
            throw Invalid(exception.Code);
        }
    }

    /// <summary>
    /// Validates the caller-supplied route itself, using "expected" codes to tell it apart from a
    /// bad identifier in the message.
    /// </summary>
    private static void RequireRoute(ExecutionNativeWorkRouteBinding route)
    {
        RequireId(route.AccountId, "invalid_expected_account_id");
        RequireId(route.MachineId, "invalid_expected_machine_id");
        RequireId(route.TargetId, "invalid_expected_target_id");
        RequireId(route.ExecutionId, "invalid_expected_execution_id");
    }

    private static void RequireResponseRoute(
        string accountId,
        string machineId,
        string targetId,
        string executionId,
        ExecutionNativeWorkRouteBinding expectedRoute)
    {
        RequireId(accountId, "invalid_account_id");
        RequireId(machineId, "invalid_machine_id");
        RequireId(targetId, "invalid_target_id");
        RequireId(executionId, "invalid_execution_id");
        if (!string.Equals(accountId, expectedRoute.AccountId, StringComparison.Ordinal)
            || !string.Equals(machineId, expectedRoute.MachineId, StringComparison.Ordinal)
            || !string.Equals(targetId, expectedRoute.TargetId, StringComparison.Ordinal)
            || !string.Equals(executionId, expectedRoute.ExecutionId, StringComparison.Ordinal))
        {
            throw Invalid("route_mismatch");
        }
    }

    /// <summary>
    /// A missing source reference stays null. A present one must carry the contract version and
    /// valid profile and receipt identifiers.
    /// </summary>
    private static ExecutionNativeWorkSourceReference? SnapshotSourceReference(
        ExecutionNativeWorkSourceReference? source)
    {
        if (source is null)
            return null;
        RequireVersion(source.ContractVersion);
        RequireId(source.SourceProfileId, "invalid_source_profile_id");
        RequireId(source.SourceReceiptId, "invalid_source_receipt_id");
        return source with { };
    }

    /// <summary>
    /// Keeps bindings in their original order and checks only their structure and kind. Names,
    /// values and handles are passed on to ExecutionInputPolicy through ToInputEnvironment.
    /// </summary>
    private static ExecutionNativeWorkEnvironmentEntry[] SnapshotEnvironment(
        IReadOnlyList<ExecutionNativeWorkEnvironmentBinding>? bindings)
    {
        if (bindings is null)
            throw Invalid("missing_environment_bindings");
        if (bindings.Count > MaximumEnvironmentBindings)
            throw Invalid("too_many_environment_entries");
        var environment =
            new ExecutionNativeWorkEnvironmentEntry[bindings.Count];
        for (var index = 0; index < bindings.Count; index++)
        {
            var binding = bindings[index];
            if (binding is null)
                throw Invalid("invalid_environment_binding");
            RequireVersion(binding.ContractVersion);
            if (binding.Kind is null
                || binding.Name is null
                || binding.ValueOrHandle is null)
            {
                throw Invalid("invalid_environment_binding");
            }
            // The wire kind string becomes an enum. Any string other than the two constants fails,
            // and so does a change in case.
            environment[index] = binding.Kind switch
            {
                LiteralEnvironmentKind => new(
                    binding.Name,
                    ExecutionNativeWorkEnvironmentKind.Literal,
                    binding.ValueOrHandle),
                SecretHandleEnvironmentKind => new(
                    binding.Name,
                    ExecutionNativeWorkEnvironmentKind.SecretHandle,
                    binding.ValueOrHandle),
                _ => throw Invalid("invalid_environment_kind")
            };
        }
        return environment;
    }

    private static ExecutionEnvironmentEntry[] ToInputEnvironment(
        IReadOnlyList<ExecutionNativeWorkEnvironmentEntry> entries)
    {
        // Maps each internal entry to the input policy's literal or secret-handle factory.
        return entries.Select(entry => entry.Kind switch
        {
            ExecutionNativeWorkEnvironmentKind.Literal =>
                ExecutionEnvironmentEntry.Literal(entry.Name, entry.ValueOrHandle),
            ExecutionNativeWorkEnvironmentKind.SecretHandle =>
                ExecutionEnvironmentEntry.SecretHandle(entry.Name, entry.ValueOrHandle),
            _ => throw Invalid("invalid_environment_kind")
        }).ToArray();
    }

    private static string[] SnapshotToolchainDirectories(
        IReadOnlyList<string>? directories)
    {
        if (directories is null)
            throw Invalid("missing_toolchain_directories");
        if (directories.Count > MaximumToolchainDirectories)
            throw Invalid("too_many_toolchain_directories");
        var snapshot = new string[directories.Count];
        // Duplicates are found without regard to case, so "/opt/Tools" and "/opt/tools" in one
        // list fail as duplicate_toolchain_directory.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < directories.Count; index++)
        {
            var directory = directories[index];
            if (string.IsNullOrWhiteSpace(directory)
                || !IsSafeAbsolutePath(directory)
                || !seen.Add(directory))
            {
                // The path checks are run again only to choose between the invalid and duplicate
                // codes.
                throw Invalid(
                    string.IsNullOrWhiteSpace(directory)
                    || !IsSafeAbsolutePath(directory)
                    ? "invalid_toolchain_directory"
                    : "duplicate_toolchain_directory");
            }
            snapshot[index] = directory;
        }
        return snapshot;
    }

    private static void ValidateObservedClaim(
        string? claimId,
        long? leaseExpiresAt)
    {
        // The claim id and the lease expiry must be both present or both absent. When present, the
        // expiry must be positive, and a null expiry does not match `is <= 0`.
        if ((claimId is null) != leaseExpiresAt is null)
            throw Invalid("invalid_claim_lease_binding");
        if (claimId is not null)
            RequireOpaque(claimId, "invalid_claim_id");
        if (leaseExpiresAt is <= 0)
            throw Invalid("invalid_claim_lease_expiry");
    }

    /// <summary>
    /// Accepts at most 1024 characters with no control characters. The path must also be fully
    /// qualified on the host OS or look absolute in POSIX, drive-letter or UNC form, so Windows
    /// paths pass on Linux hosts and the reverse.
    /// </summary>
    private static bool IsSafeAbsolutePath(string path) =>
        path.Length <= MaximumPathLength
        && !path.Any(char.IsControl)
        && (Path.IsPathFullyQualified(path)
            || path.StartsWith("/", StringComparison.Ordinal)
            || WindowsDrivePathPattern.IsMatch(path)
            || WindowsUncPathPattern.IsMatch(path));

    private static void RequireVersion(string? version)
    {
        // A null or differently cased version fails.
        if (!string.Equals(version, ContractVersion, StringComparison.Ordinal))
            throw Invalid("unsupported_contract_version");
    }

    private static void RequireId(string? value, string code)
    {
        // Adds a 128-character cap and rejects floating names: "latest" and any value ending in
        // "-latest", in any case. "build-LATEST" fails, but "latest1" passes.
        if (value is null
            || value.Length > 128
            || !OpaqueIdPattern.IsMatch(value)
            || string.Equals(value, "latest", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("-latest", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid(code);
        }
    }

    private static void RequireOpaque(string? value, string code)
    {
        if (value is null || !OpaqueIdPattern.IsMatch(value))
            throw Invalid(code);
    }

    /// <summary>
    /// Only builds the exception. Each caller throws it, which lets switch arms and conditions use
    /// `throw Invalid(...)`.
    /// </summary>
    private static ExecutionNativeWorkProtocolException Invalid(string code) =>
        new() { Code = code };
}

/// <summary>
/// Internal form of an environment binding after its kind string has been checked.
/// </summary>
internal enum ExecutionNativeWorkEnvironmentKind { Literal, SecretHandle }

internal sealed record ExecutionNativeWorkEnvironmentEntry(
    string Name,
    ExecutionNativeWorkEnvironmentKind Kind,
    string ValueOrHandle);

/// <summary>
/// Carries the machine-readable failure code that every check in ExecutionNativeWorkProtocol sets.
/// </summary>
public sealed class ExecutionNativeWorkProtocolException : ArgumentException
{
    public string Code { get; init; }
}
