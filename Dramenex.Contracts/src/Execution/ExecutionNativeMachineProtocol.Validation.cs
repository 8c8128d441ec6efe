/*
 * Checks replies from remote machines, and the descriptors sent to them, against one contract
 * version, and turns each accepted reply into a detached copy. RequireBindingResponse and
 * RequireResponse first match a reply's account, machine and target against what the caller
 * expects; RequireResponse also matches the binding generation. They then walk the nested parts
 * through the private Require helpers, and the first failed check ends validation. Cleanup pins,
 * recovery descriptors and isolation settings are checked by their own protocol classes, whose
 * exceptions are caught and rethrown with this class's codes. The Snapshot helpers run only after
 * every check has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Validates messages exchanged with remote machines under the contract version
/// "dramenex.native-work.v1". Every check throws an ExecutionNativeMachineProtocolException
/// carrying a snake_case code. Accepted values are returned as copies whose lists are fresh
/// read-only arrays, so later changes to the caller's lists are not seen.
/// </summary>
public static partial class ExecutionNativeMachineProtocol
{
    /// <summary>
    /// Sizes are byte counts, measured in UTF-8 wherever text is counted, and durations are in
    /// milliseconds; 900000 ms is 15 minutes.
    /// </summary>
    public const int MaximumRequestBytes = 65536;
    public const int MaximumLeaseMilliseconds = 900000;
    public const int MaximumOutputChunkBytes = 32768;
    /// <summary>
    /// 262144 is exactly eight full 32768-byte chunks; RequireTargetPolicy also uses it as the
    /// upper bound for MaximumOutputBytesPerStream.
    /// </summary>
    public const int MaximumOutputPageBytes = 262144;
    public const int MaximumOutputPageChunks = 128;
    public const int MaximumArguments = 256;
    public const int MaximumToolchainDirectories = 64;
    public const int MaximumEnvironmentBindings = 128;
    public const int MaximumTextFieldBytes = 32 * 1024;
    /// <summary>
    /// Agrees with OpaqueId, which allows one leading character plus at most 255 more.
    /// </summary>
    public const int MaximumIdLength = 256;
    /// <summary>
    /// The L suffix keeps the multiplication in long; 256 GiB is 274877906944, well above
    /// int.MaxValue.
    /// </summary>
    public const long MinimumProcessMemoryLimitBytes = 64L * 1024 * 1024;
    public const long MaximumProcessMemoryLimitBytes = 256L * 1024 * 1024 * 1024;

    /// <summary>
    /// For example "run-1.a@b" matches, but "-run" and "" do not; \z is used instead of $ so a
    /// trailing newline is not accepted.
    /// </summary>
    private static readonly Regex OpaqueId = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._:@+_-]{0,255}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// For example "disk_full" matches, but "Disk_full" and "1x" do not; the whole code is at most
    /// 128 characters.
    /// </summary>
    private static readonly Regex ErrorCode = new(
        "\\A[a-z][a-z0-9_]{0,127}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// For example "PATH" and "_X1" match, but "1X" and "A-B" do not.
    /// </summary>
    private static readonly Regex EnvironmentName = new(
        "\\A[A-Za-z_][A-Za-z0-9_]{0,127}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly 64 characters, and only lowercase hex, so an uppercase digest is rejected.
    /// </summary>
    private static readonly Regex DigestHex = new(
        "\\A[a-f0-9]{64}\\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The expected ids are checked with RequireId before the scope comparison, so a malformed
    /// expectation is reported with its own code and is not reported as a mismatch.
    /// </summary>
    public static ExecutionNativeMachineBindingResponse RequireBindingResponse(
        ExecutionNativeMachineBindingResponse? response,
        string accountId,
        string machineId,
        string targetId)
    {
        if (response is null)
            throw Invalid("binding_response_required");

        RequireVersion(response.ContractVersion);
        RequireId(accountId, "expected_account_invalid");
        RequireId(machineId, "expected_machine_invalid");
        RequireId(targetId, "expected_target_invalid");
        // Comparisons are ordinal, so "M1" and "m1" count as different machines.
        if (!string.Equals(response.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(response.MachineId, machineId, StringComparison.Ordinal)
            || !string.Equals(response.TargetId, targetId, StringComparison.Ordinal))
        {
            throw Invalid("binding_scope_mismatch");
        }

        // A ready binding needs a generation id and a target policy, and it must not carry a
        // reason. A binding that is not ready must have neither a generation nor a policy, and its
        // UnavailableReason must match ErrorCode.
        if (response.Ready)
        {
            RequireId(response.BindingGeneration, "binding_generation_invalid");
            if (response.UnavailableReason is not null || response.TargetPolicy is null)
                throw Invalid("ready_binding_incomplete");

            RequireTargetPolicy(response.TargetPolicy, targetId);
        }
        else if (response.BindingGeneration is not null
            || response.TargetPolicy is not null
            || response.UnavailableReason is null
            || !ErrorCode.IsMatch(response.UnavailableReason))
        {
            throw Invalid("unavailable_binding_invalid");
        }

        // Only the target policy is replaced, by a copy whose lists are fresh arrays; when the
        // binding is not ready, it stays null.
        return response with
        {
            TargetPolicy = response.TargetPolicy is null
                ? null
                : SnapshotTargetPolicy(response.TargetPolicy)
        };
    }

    /// <summary>
    /// Unlike RequireBindingResponse, the expected ids are compared here but not run through
    /// RequireId. Each optional part is checked only when present, and the last two parts must be
    /// the only payload of an accepted reply.
    /// </summary>
    public static ExecutionNativeMachineResponse RequireResponse(
        ExecutionNativeMachineResponse? response,
        string accountId,
        string machineId,
        string targetId,
        string bindingGeneration)
    {
        if (response is null)
            throw Invalid("response_required");

        RequireVersion(response.ContractVersion);
        if (!string.Equals(response.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(response.MachineId, machineId, StringComparison.Ordinal)
            || !string.Equals(response.TargetId, targetId, StringComparison.Ordinal))
        {
            throw Invalid("response_scope_mismatch");
        }

        // A missing generation is allowed only on a rejection with a reason. For example,
        // Accepted=false with reason "machine_offline" and no generation passes, but Accepted=true
        // with no generation fails.
        if (response.BindingGeneration is null)
        {
            if (response.Accepted || response.UnavailableReason is null)
                throw Invalid("response_binding_generation_missing");
        }
        else if (!string.Equals(
            response.BindingGeneration,
            bindingGeneration,
            StringComparison.Ordinal))
        {
            throw Invalid("response_binding_generation_mismatch");
        }

        // Accepted replies carry no reason, and rejected replies need one that matches ErrorCode.
        if (response.Accepted)
        {
            if (response.UnavailableReason is not null)
                throw Invalid("accepted_response_has_reason");
        }
        else if (response.UnavailableReason is null
            || !ErrorCode.IsMatch(response.UnavailableReason))
        {
            throw Invalid("rejected_response_reason_invalid");
        }

        // A record, and the record inside a claim, must belong to the same account, machine and
        // target as the reply.
        if (response.Record is not null)
            RequireRecord(response.Record, accountId, machineId, targetId);

        if (response.Claim is not null)
        {
            RequireVersion(response.Claim.ContractVersion);
            RequireId(response.Claim.ClaimId, "claim_id_invalid");
            // Only a positive lease expiry is accepted; zero is rejected as well as negatives.
            if (response.Claim.LeaseExpiresAtUnixMilliseconds <= 0)
                throw Invalid("claim_lease_invalid");

            RequireRecord(response.Claim.Record, accountId, machineId, targetId);
        }

        if (response.OutputPage is not null)
            RequireOutputPage(response.OutputPage);

        // An authorization answer must not be sent together with a record.
        if (response.Authorized.HasValue)
        {
            if (response.Record is not null)
                throw Invalid("response_authorization_shape_invalid");
        }

        // A cleanup pin must be the only payload of an accepted reply.
        if (response.AtStartCleanupPin is not null)
        {
            if (!response.Accepted
                || response.Record is not null
                || response.Claim is not null
                || response.OutputPage is not null
                || response.Authorized.HasValue)
            {
                throw Invalid("response_start_pin_shape_invalid");
            }
            // Any pin contract failure becomes the single code response_start_pin_invalid, and the
            // inner code is dropped; RequireRecoveryPin forwards it instead.
            try
            {
                ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                    response.AtStartCleanupPin, accountId, machineId, targetId);
            }
            catch (ExecutionNativeAtStartCleanupContractException)
            {
                throw Invalid("response_start_pin_invalid");
            }
            // The pin must also name the binding generation the caller expects, which RequirePin
            // is not given.
            if (!string.Equals(
                response.AtStartCleanupPin.MachineBindingGeneration,
                bindingGeneration, StringComparison.Ordinal))
            {
                throw Invalid("response_start_pin_generation_mismatch");
            }
        }

        if (response.RecoveryDescriptor is not null)
        {
            // The recovery descriptor excludes every other payload, including a cleanup pin.
            if (!response.Accepted
                || response.Record is not null
                || response.Claim is not null
                || response.OutputPage is not null
                || response.Authorized.HasValue
                || response.AtStartCleanupPin is not null)
            {
                throw Invalid("response_recovery_descriptor_shape_invalid");
            }
            ExecutionNativeColdCleanupRecoveryDescriptor descriptor;
            try
            {
                descriptor = ExecutionNativeColdCleanupRecoveryDescriptorProtocol
                    .RequireForResponse(
                        response.RecoveryDescriptor,
                        accountId,
                        machineId,
                        targetId,
                        bindingGeneration);
            }
            catch (ExecutionNativeColdCleanupRecoveryDescriptorProtocolException)
            {
                throw Invalid("response_recovery_descriptor_invalid");
            }

            // The descriptor returned by RequireForResponse replaces the supplied one before the
            // final snapshot, so the copy is made from the checked value.
            response = response with { RecoveryDescriptor = descriptor };
        }

        return SnapshotResponse(response);
    }

    /// <summary>
    /// `with { }` makes a shallow record copy; no nested lists are copied here.
    /// </summary>
    internal static ExecutionNativeMachineIdentity SnapshotIdentity(
        ExecutionNativeMachineIdentity identity)
    {
        return identity with { };
    }

    /// <summary>
    /// Each list is copied into a new array, and each environment binding record is copied too.
    /// ToArray throws on a null list, so this needs the non-null lists that RequireProcess
    /// enforces.
    /// </summary>
    internal static ExecutionNativeMachineProcessDescriptor SnapshotProcess(
        ExecutionNativeMachineProcessDescriptor process)
    {
        return process with
        {
            Arguments = Array.AsReadOnly(process.Arguments.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(process.ToolchainDirectories.ToArray()),
            EnvironmentBindings = Array.AsReadOnly(process.EnvironmentBindings
                .Select(item => item with { })
                .ToArray())
        };
    }

    /// <summary>
    /// Each nested record is copied, including the record inside a claim, and the output chunks go
    /// into a new read-only array. The recovery descriptor is copied by its own protocol's
    /// Snapshot.
    /// </summary>
    private static ExecutionNativeMachineResponse SnapshotResponse(
        ExecutionNativeMachineResponse response)
    {
        return response with
        {
            AtStartCleanupPin = response.AtStartCleanupPin is null
                ? null
                : response.AtStartCleanupPin with { },
            RecoveryDescriptor = response.RecoveryDescriptor is null
                ? null
                : ExecutionNativeColdCleanupRecoveryDescriptorProtocol
                    .Snapshot(response.RecoveryDescriptor),
            Record = response.Record is null
                ? null
                : response.Record with { },
            Claim = response.Claim is null
                ? null
                : response.Claim with { Record = response.Claim.Record with { } },
            OutputPage = response.OutputPage is null
                ? null
                : response.OutputPage with
                {
                    Chunks = Array.AsReadOnly(response.OutputPage.Chunks
                        .Select(chunk => chunk with { })
                        .ToArray())
                }
        };
    }

    /// <summary>
    /// RequireId runs before DigestHex so that a null hash is reported by RequireId; DigestHex then
    /// narrows the hash to 64 lowercase hex characters.
    /// </summary>
    private static void RequireRecord(
        ExecutionNativeMachineRecord record,
        string accountId,
        string machineId,
        string targetId)
    {
        RequireVersion(record.ContractVersion);
        RequireId(record.ExecutionId, "record_execution_id_invalid");
        RequireId(record.PayloadHash, "record_payload_hash_invalid");
        // For nullable fields, `is < 0` is false when the value is null, so a missing lease expiry
        // or start time passes, while -1 fails.
        if (!DigestHex.IsMatch(record.PayloadHash)
            || !string.Equals(record.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(record.MachineId, machineId, StringComparison.Ordinal)
            || !string.Equals(record.TargetId, targetId, StringComparison.Ordinal)
            || record.AttemptCount < 0
            || (record.ClaimLeaseExpiresAtUnixMilliseconds is < 0)
            || (record.StartedAtUnixMilliseconds is < 0)
            || (record.ErrorCode is not null && !ErrorCode.IsMatch(record.ErrorCode)))
        {
            throw Invalid("record_shape_invalid");
        }

        // The state must be one of eight exact lowercase names; the string patterns compare
        // ordinally, so "Running" is rejected.
        if (record.State is not ("queued" or "failed" or "dispatched" or "running"
            or "succeeded" or "timed_out" or "cancelled" or "transport_lost"))
        {
            throw Invalid("record_state_invalid");
        }

        if (record.ClaimId is not null)
            RequireId(record.ClaimId, "record_claim_id_invalid");
    }

    /// <summary>
    /// Checks the page bounds first, then walks the chunks in order, keeping the last cursor and a
    /// running byte total.
    /// </summary>
    private static void RequireOutputPage(ExecutionNativeMachineOutputPage page)
    {
        RequireVersion(page.ContractVersion);
        // The null check comes before Count thanks to short-circuiting, so a missing list gives
        // the protocol code and not a NullReferenceException.
        if (page.NextCursor < 0
            || page.Chunks is null
            || page.Chunks.Count > MaximumOutputPageChunks)
        {
            throw Invalid("output_page_shape_invalid");
        }

        // Starting at -1 means the first chunk's cursor can be 0. After that, each cursor must be
        // strictly greater than the one before, so cursors 3, 5, 9 pass and 3, 3 fail.
        var previousCursor = -1;
        var totalBytes = 0;
        foreach (var chunk in page.Chunks)
        {
            RequireVersion(chunk.ContractVersion);
            if (chunk.Cursor < 0
                || chunk.Cursor <= previousCursor
                || chunk.Stream is not ("stdout" or "stderr")
                || chunk.Text is null)
            {
                throw Invalid("output_chunk_shape_invalid");
            }

            // Sizes are counted as UTF-8 bytes and not as characters, so "é" counts as 2.
            var bytes = Encoding.UTF8.GetByteCount(chunk.Text);
            if (bytes > MaximumOutputChunkBytes)
                throw Invalid("output_chunk_too_large");

            // Eight chunks of 32768 bytes reach exactly 262144 and pass, and one more byte gives
            // output_page_too_large. The checked addition would throw OverflowException rather
            // than a protocol code.
            totalBytes = checked(totalBytes + bytes);
            if (totalBytes > MaximumOutputPageBytes)
                throw Invalid("output_page_too_large");

            previousCursor = chunk.Cursor;
        }

        // On a non-empty page, the next cursor must lie past the last chunk, so after cursor 9 it
        // must be at least 10. On an empty page, any non-negative NextCursor passes.
        if (page.Chunks.Count > 0 && page.NextCursor <= previousCursor)
            throw Invalid("output_next_cursor_invalid");
    }

    /// <summary>
    /// The checks run in three stages: general fields, the isolation policy with its
    /// operating-system pairing, and the container fields that each profile requires.
    /// </summary>
    private static void RequireTargetPolicy(
        ExecutionNativeMachineTargetPolicy policy,
        string targetId)
    {
        RequireVersion(policy.ContractVersion);
        // The target must be of kind "host", and its execution environment id must equal the
        // target id itself. Null lists are tested before they are used, thanks to
        // short-circuiting.
        if (!string.Equals(policy.TargetId, targetId, StringComparison.Ordinal)
            || !string.Equals(policy.TargetKind, "host", StringComparison.Ordinal)
            || !string.Equals(policy.ExecutionEnvironmentId, targetId, StringComparison.Ordinal)
            || !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(policy.TargetOperatingSystem)
            || policy.ProcessMemoryLimitBytes is < MinimumProcessMemoryLimitBytes
                or > MaximumProcessMemoryLimitBytes
            || policy.ClaimLeaseMilliseconds is < 1000 or > MaximumLeaseMilliseconds
            || policy.HeartbeatIntervalMilliseconds <= 0
            || policy.HeartbeatIntervalMilliseconds >= policy.ClaimLeaseMilliseconds
            || policy.MaximumOutputBytesPerStream is < 0 or > MaximumOutputPageBytes
            || policy.AllowedEnvironmentNames is null
            || policy.AllowedEnvironmentNames.Count > 128
            || policy.AllowedEnvironmentNames.Any(name =>
                name is null || !EnvironmentName.IsMatch(name))
            || policy.AllowedEnvironmentNames.Distinct(StringComparer.Ordinal).Count()
                != policy.AllowedEnvironmentNames.Count
            || policy.ToolchainDirectories is null
            || policy.ToolchainDirectories.Count is < 1 or > MaximumToolchainDirectories
            || policy.ToolchainDirectories.Any(directory =>
                directory is null
                || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                    directory, policy.TargetOperatingSystem))
            || !policy.AllowsHostProcess
            || !policy.AdmissionEnforced
            || !ExecutionWorkIdentityPolicy.IsDigest(policy.ExpectedToolchainDigest))
        {
            throw Invalid("target_policy_invalid");
        }

        // The policy's operating system is passed to the isolation check; RequireProcess calls it
        // without one.
        try
        {
            ExecutionNativeIsolationPolicy.Require(
                policy.IsolationProfile,
                policy.IsolationPolicyRevision,
                policy.IsolationCapabilityDigest,
                policy.TargetOperatingSystem);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            throw Invalid("target_policy_isolation_invalid");
        }
        // Each of the four known profiles is tied to one operating system, and any other profile
        // name falls through to true and is rejected.
        if (policy.IsolationProfile == "trusted-host-v1"
            ? !string.Equals(
                policy.TargetOperatingSystem, "windows", StringComparison.Ordinal)
            : policy.IsolationProfile == "linux-podman-v1"
                ? !string.Equals(
                    policy.TargetOperatingSystem, "linux", StringComparison.Ordinal)
                : policy.IsolationProfile == "linux-mxc-bwrap-v1"
                    ? !string.Equals(
                        policy.TargetOperatingSystem, "linux", StringComparison.Ordinal)
                    : policy.IsolationProfile == "windows-lpac-v1"
                        ? !string.Equals(
                            policy.TargetOperatingSystem, "windows", StringComparison.Ordinal)
                        : true)
        {
            throw Invalid("target_policy_isolation_invalid");
        }
        // Both Linux profiles need the same fixed process and CPU limits and differ in runtime id:
        // the podman profile needs a valid image digest and "runsc", while the bwrap profile needs
        // no image and "mxc-bwrap".
        if (string.Equals(policy.IsolationProfile, "linux-podman-v1", StringComparison.Ordinal))
        {
            if (!string.Equals(policy.TargetOperatingSystem, "linux", StringComparison.Ordinal)
                || !ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(
                    policy.ContainerImageDigest)
                || !string.Equals(policy.ContainerRuntimeId, "runsc", StringComparison.Ordinal)
                || policy.ProcessLimit != 128
                || policy.CpuLimitMillicores != 2000)
            {
                throw Invalid("target_policy_container_isolation_invalid");
            }
        }
        else if (string.Equals(policy.IsolationProfile, "linux-mxc-bwrap-v1", StringComparison.Ordinal))
        {
            if (!string.Equals(policy.TargetOperatingSystem, "linux", StringComparison.Ordinal)
                || policy.ContainerImageDigest is not null
                || !string.Equals(policy.ContainerRuntimeId, "mxc-bwrap", StringComparison.Ordinal)
                || policy.ProcessLimit != 128
                || policy.CpuLimitMillicores != 2000)
            {
                throw Invalid("target_policy_container_isolation_invalid");
            }
        }
        else if (string.Equals(policy.IsolationProfile, "windows-lpac-v1", StringComparison.Ordinal))
        {
            if (!string.Equals(policy.TargetOperatingSystem, "windows", StringComparison.Ordinal)
                || policy.ContainerImageDigest is not null
                || policy.ContainerRuntimeId is not null
                || policy.ProcessLimit != 128
                || policy.CpuLimitMillicores != 2000)
            {
                throw Invalid("target_policy_windows_lpac_isolation_invalid");
            }
        }
        else if (policy.ContainerImageDigest is not null
            || policy.ContainerRuntimeId is not null
            || policy.ProcessLimit is not null
            || policy.CpuLimitMillicores is not null)
        {
            // Only trusted-host-v1 reaches this branch after the pairing check, and it must leave
            // all four container fields null.
            throw Invalid("target_policy_container_isolation_invalid");
        }
    }

    /// <summary>
    /// Needs non-null lists, which RequireTargetPolicy has already enforced.
    /// </summary>
    private static ExecutionNativeMachineTargetPolicy SnapshotTargetPolicy(
        ExecutionNativeMachineTargetPolicy policy)
    {
        return policy with
        {
            AllowedEnvironmentNames = Array.AsReadOnly(policy.AllowedEnvironmentNames.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(policy.ToolchainDirectories.ToArray())
        };
    }

    /// <summary>
    /// Paths must be canonical absolute paths in either Windows or Linux form, because this
    /// descriptor carries no operating system.
    /// </summary>
    private static void RequireProcess(ExecutionNativeMachineProcessDescriptor? process)
    {
        if (process is null)
            throw Invalid("process_descriptor_required");
        RequireVersion(process.ContractVersion);
        if (process.PayloadHash is null || !DigestHex.IsMatch(process.PayloadHash))
            throw Invalid("process_payload_hash_invalid");

        if (!IsAbsolutePath(process.Executable)
            || !IsAbsolutePath(process.WorkingDirectory))
        {
            throw Invalid("process_path_invalid");
        }

        // The timeout must be between 1 ms and 86400000 ms, which is 24 hours, inclusive.
        if (process.TimeoutMs is < 1 or > 86_400_000)
            throw Invalid("process_timeout_invalid");

        // Each argument may take up to 16 KiB of UTF-8, and there may be up to 256 of them.
        if (process.Arguments is null
            || process.Arguments.Count > MaximumArguments
            || process.Arguments.Any(argument => argument is null
                || Encoding.UTF8.GetByteCount(argument) > 16 * 1024))
        {
            throw Invalid("process_arguments_invalid");
        }

        // An empty toolchain list passes here, unlike in RequireTargetPolicy, which needs at least
        // one directory.
        if (process.ToolchainDirectories is null
            || process.ToolchainDirectories.Count > MaximumToolchainDirectories
            || process.ToolchainDirectories.Any(directory =>
                directory is null || !IsAbsolutePath(directory)))
        {
            throw Invalid("process_toolchain_directories_invalid");
        }

        if (process.EnvironmentBindings is null
            || process.EnvironmentBindings.Count > MaximumEnvironmentBindings)
        {
            throw Invalid("process_environment_bindings_invalid");
        }

        // HashSet.Add returns false for a name already seen, so a repeated name, compared
        // case-sensitively, fails with the same code as a malformed name.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in process.EnvironmentBindings)
        {
            if (binding is null)
                throw Invalid("process_environment_binding_invalid");
            RequireVersion(binding.ContractVersion);
            if (!EnvironmentName.IsMatch(binding.Name) || !names.Add(binding.Name))
                throw Invalid("process_environment_name_invalid");

            var hasLiteral = binding.LiteralValue is not null;
            var hasOpaque = binding.OpaqueHandle is not null;
            // hasLiteral == hasOpaque catches both cases: a binding with both values set and a
            // binding with neither. Exactly one of them must be present.
            if (hasLiteral == hasOpaque
                || (binding.LiteralValue is not null
                    && Encoding.UTF8.GetByteCount(binding.LiteralValue) > MaximumTextFieldBytes)
                || (binding.OpaqueHandle is not null && !OpaqueId.IsMatch(binding.OpaqueHandle)))
            {
                throw Invalid("process_environment_value_invalid");
            }
        }

        try
        {
            ExecutionNativeIsolationPolicy.Require(
                process.IsolationProfile,
                process.IsolationPolicyRevision,
                process.IsolationCapabilityDigest);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            throw Invalid("process_isolation_binding_invalid");
        }
    }

    /// <summary>
    /// Every one of the fourteen operation-specific fields must be null; setting any one fails with
    /// a single shared code.
    /// </summary>
    private static void RequireNoOperationFields(ExecutionNativeMachineRequest request)
    {
        if (request.ClaimId is not null
            || request.ObservedClaimId is not null
            || request.ObservedClaimLeaseExpiresAtUnixMilliseconds is not null
            || request.LeaseMilliseconds is not null
            || request.Stream is not null
            || request.Text is not null
            || request.Truncated is not null
            || request.State is not null
            || request.ExitCode is not null
            || request.ErrorCode is not null
            || request.Cursor is not null
            || request.AuthorizationOperation is not null
            || request.ControllerOwner is not null
            || request.Process is not null)
        {
            throw Invalid("operation_fields_invalid");
        }
    }

    /// <summary>
    /// The validated pin returned by RequirePin is then matched field by field against the identity
    /// and the expected binding generation.
    /// </summary>
    private static void RequireRecoveryPin(
        ExecutionNativeAtStartCleanupPin? supplied,
        ExecutionNativeMachineIdentity identity,
        string bindingGeneration)
    {
        if (supplied is null)
            throw Invalid("recovery_pin_required");
        ExecutionNativeAtStartCleanupPin pin;
        try
        {
            pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                supplied, identity.AccountId, identity.MachineId, identity.TargetId);
        }
        catch (ExecutionNativeAtStartCleanupContractException exception)
        {
            // Unlike RequireResponse, this keeps the pin contract's own code and passes it
            // straight through.
            throw Invalid(exception.Code);
        }
        // All five identity fields must match ordinally; which one differs is not reported.
        if (!string.Equals(pin.ExecutionId, identity.ExecutionId, StringComparison.Ordinal)
            || !string.Equals(pin.RunId, identity.RunId, StringComparison.Ordinal)
            || !string.Equals(pin.AttemptId, identity.AttemptId, StringComparison.Ordinal)
            || !string.Equals(pin.OperationId, identity.OperationId, StringComparison.Ordinal)
            || !string.Equals(pin.Fence, identity.Fence, StringComparison.Ordinal))
        {
            throw Invalid("recovery_pin_identity_mismatch");
        }
        if (!string.Equals(
            pin.MachineBindingGeneration, bindingGeneration, StringComparison.Ordinal))
        {
            throw Invalid("recovery_pin_generation_mismatch");
        }
    }

    /// <summary>
    /// The ids are checked in a fixed order, and the first bad one decides the code; a bad account
    /// id hides a bad fence.
    /// </summary>
    internal static void RequireIdentity(ExecutionNativeMachineIdentity identity)
    {
        RequireVersion(identity.ContractVersion);
        RequireId(identity.AccountId, "identity_account_invalid");
        RequireId(identity.MachineId, "identity_machine_invalid");
        RequireId(identity.TargetId, "identity_target_invalid");
        RequireId(identity.RunId, "identity_run_invalid");
        RequireId(identity.AttemptId, "identity_attempt_invalid");
        RequireId(identity.OperationId, "identity_operation_invalid");
        RequireId(identity.ExecutionId, "identity_execution_invalid");
        RequireId(identity.Fence, "identity_fence_invalid");
    }


    /// <summary>
    /// Only operations listed in ExecutionNativeMachineAuthorizationOperations.All are accepted;
    /// null is rejected.
    /// </summary>
    private static void RequireAuthorizationOperation(string? operation)
    {
        if (operation is null
            || !ExecutionNativeMachineAuthorizationOperations.All.Contains(operation))
        {
            throw Invalid("authorization_operation_invalid");
        }
    }

    /// <summary>
    /// A missing lease is rejected; otherwise it must be between 1000 and 900000 inclusive, so 999
    /// fails and 1000 passes.
    /// </summary>
    private static void RequireLease(int? milliseconds)
    {
        if (milliseconds is null or < 1000 or > MaximumLeaseMilliseconds)
            throw Invalid("lease_milliseconds_invalid");
    }

    /// <summary>
    /// Null fails, and the limit is in UTF-8 bytes, so "ü" counts as 2 toward maximumBytes.
    /// </summary>
    private static void RequireText(string? value, int maximumBytes, string code)
    {
        if (value is null || Encoding.UTF8.GetByteCount(value) > maximumBytes)
            throw Invalid(code);
    }

    /// <summary>
    /// The 1024 limit counts UTF-16 characters and not bytes; a path is accepted if it is canonical
    /// in either operating system's form.
    /// </summary>
    private static bool IsAbsolutePath(string? path)
    {
        return path is not null
            && path.Length <= 1024
            && (ExecutionNativeRemotePaths.IsCanonicalAbsolute(path, "windows")
                || ExecutionNativeRemotePaths.IsCanonicalAbsolute(path, "linux"));
    }

    /// <summary>
    /// A null version fails too, because string.Equals with one null side returns false.
    /// </summary>
    private static void RequireVersion(string? value)
    {
        if (!string.Equals(
            value,
            "dramenex.native-work.v1",
            StringComparison.Ordinal))
        {
            throw Invalid("contract_version_mismatch");
        }
    }

    /// <summary>
    /// A string longer than 256 characters is rejected before the regex runs; null is rejected
    /// first, so IsMatch never receives it.
    /// </summary>
    private static void RequireId(string? value, string code)
    {
        if (value is null || value.Length > MaximumIdLength || !OpaqueId.IsMatch(value))
            throw Invalid(code);
    }

    /// <summary>
    /// Both conditions must hold; either one failing gives the same code.
    /// </summary>
    private static void RequireOnly(
        bool requiredFieldsPresent,
        bool noUnexpectedFields,
        string code)
    {
        if (!requiredFieldsPresent || !noUnexpectedFields)
            throw Invalid(code);
    }

    /// <summary>
    /// Returning the exception instead of throwing it lets callers write `throw Invalid(...)`, so
    /// the compiler sees that those paths end. The definite assignment of descriptor and pin after
    /// their try blocks depends on this.
    /// </summary>
    private static ExecutionNativeMachineProtocolException Invalid(string code)
    {
        return new(code);
    }
}
