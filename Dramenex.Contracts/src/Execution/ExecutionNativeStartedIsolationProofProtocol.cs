/*
 * Builds, checks and canonically serializes a proof that a native work process was started under
 * an isolation profile, sealed with a SHA-256 digest, and computes the per-profile configuration
 * digests the proof carries. Create fills every field, hashes the WriteCore JSON written without
 * proofDigest, and stores that hash as ProofDigest; SerializeCanonical then emits the same JSON
 * with the digest appended. ParseProofJson and ParseCanonical run the reverse path: a size limit,
 * a strict JSON parse with a duplicate-key scan, deserialization, RequireProof's field, policy,
 * scope-evidence and digest checks, and finally an exact comparison against SerializeCanonical's
 * output. RequirePlanBinding separately ties an accepted proof to the plan's expected binding and
 * resource limits. Most rejections raise a protocol exception that carries a short code string.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Stateless, so every method can be called from any thread; the only shared data are the two
/// constants and the fixed literals used in the checks.
/// </summary>
public static class ExecutionNativeStartedIsolationProofProtocol
{
    /// <summary>
    /// Written into each proof by Create and required verbatim by RequireProof, so a proof stamped
    /// with any other string is rejected before any other field is looked at.
    /// </summary>
    public const string ContractVersion = "dramenex.native-started-isolation-proof.v3";
    /// <summary>
    /// Limit of 8192 UTF-8 bytes. It applies to parser input and to the digest and canonical
    /// writers, so a proof that Create can seal is never too large to parse back.
    /// </summary>
    public const int MaximumCanonicalJsonBytes = 8 * 1024;

    /// <summary>
    /// Performs no validation of its inputs. The only error that can come from here is the size
    /// check inside SerializeCore; callers that need an accepted proof should pass the result
    /// through RequireProof or SerializeCanonical.
    /// </summary>
    public static ExecutionNativeStartedIsolationProof Create(
        ExecutionNativeMachineIdentity identity,
        string claimId,
        string machineBindingGeneration,
        string startPinDigest,
        string canonicalWorkPlanDigest,
        ExecutionNativeIsolationBinding isolationBinding,
        string processScopeId,
        int processId,
        long processStartedAtUnixMilliseconds,
        ExecutionNativeStartedContainerScopeEvidence? containerScopeEvidence = null,
        ExecutionNativeStartedMxcScopeEvidence? mxcScopeEvidence = null,
        ExecutionNativeStartedWindowsLpacScopeEvidence? windowsLpacScopeEvidence = null)
    {
        // ProofDigest is left empty for now. This is harmless because SerializeCore leaves the
        // proofDigest key out, so the digest never covers its own value.
        var provisional = new ExecutionNativeStartedIsolationProof
        {
            ContractVersion = ContractVersion,
            Identity = identity,
            ClaimId = claimId,
            MachineBindingGeneration = machineBindingGeneration,
            StartPinDigest = startPinDigest,
            CanonicalWorkPlanDigest = canonicalWorkPlanDigest,
            IsolationBinding = isolationBinding,
            ContainerScopeEvidence = containerScopeEvidence,
            MxcScopeEvidence = mxcScopeEvidence,
            WindowsLpacScopeEvidence = windowsLpacScopeEvidence,
            ProcessScopeId = processScopeId,
            ProcessId = processId,
            ProcessStartedAtUnixMilliseconds = processStartedAtUnixMilliseconds,
            ProofDigest = string.Empty,
        };
        // The with-expression copies the provisional record and sets only the digest, so the
        // hashed fields and the returned fields are the same values.
        return provisional with { ProofDigest = ComputeProofDigest(provisional) };
    }

    /// <summary>
    /// Checks a deserialized proof against the caller's expected identity, claim, binding
    /// generation and process scope, then against the isolation policy, then against its own
    /// digest. The checks run in that order, so the cheap field checks reject bad input before any
    /// hashing. On success it returns a copy of the proof.
    /// </summary>
    public static ExecutionNativeStartedIsolationProof RequireProof(
        ExecutionNativeStartedIsolationProof? proof,
        ExecutionNativeMachineIdentity expectedIdentity,
        string expectedClaimId,
        string expectedBindingGeneration,
        string expectedProcessScopeId,
        string? targetOperatingSystem = null)
    {
        // Only the expected identity is checked for null here. A null proof or a null expected
        // string is turned into the generic invalid code by the condition below instead.
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        // Each field is first checked for format and then compared ordinally with the expected
        // value. ProcessStartedAtUnixMilliseconds must lie between 1 and the Unix-millisecond
        // value of DateTimeOffset.MaxValue, so it can always be turned back into a DateTimeOffset.
        // The check ends with ProofDigest, which must have valid digest syntax before the
        // recomputation further down.
        if (proof is null
            || proof.ContractVersion != ContractVersion
            || proof.Identity is null
            || !IsValidIdentity(proof.Identity)
            || !SameIdentity(proof.Identity, expectedIdentity)
            || !IsSafeId(proof.ClaimId)
            || proof.ClaimId != expectedClaimId
            || !IsSafeId(proof.MachineBindingGeneration)
            || proof.MachineBindingGeneration != expectedBindingGeneration
            || !ExecutionWorkIdentityPolicy.IsDigest(proof.StartPinDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(proof.CanonicalWorkPlanDigest)
            || !IsProcessScopeId(proof.ProcessScopeId)
            || proof.ProcessScopeId != expectedProcessScopeId
            || proof.ProcessId <= 0
            || proof.ProcessStartedAtUnixMilliseconds <= 0
            || proof.ProcessStartedAtUnixMilliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            || !ExecutionWorkIdentityPolicy.IsDigest(proof.ProofDigest))
        {
            // One code covers every field failure above, so the caller cannot tell which field
            // failed.
            throw Invalid("started_isolation_proof_invalid");
        }

        // The isolation policy must accept the binding before ValidateScopeEvidence runs, because
        // the scope checks choose their branch by the profile name the binding carries.
        try
        {
            // A null targetOperatingSystem is passed through unchanged; what the policy does with
            // it is decided inside ExecutionNativeIsolationPolicy.
            ExecutionNativeIsolationPolicy.Require(proof.IsolationBinding, targetOperatingSystem);
            // Scope-evidence failures throw their own codes through Invalid. The catch below maps
            // only ExecutionNativeIsolationPolicyException, from either of these two calls, to the
            // binding code.
            ValidateScopeEvidence(proof);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            throw Invalid("started_isolation_binding_invalid");
        }

        // Recomputes the hash over every field except proofDigest. Any change to a field after
        // sealing, even one that still passes the checks above, gives a different hash and ends
        // here.
        if (!string.Equals(
            ComputeProofDigest(proof),
            proof.ProofDigest,
            StringComparison.Ordinal))
        {
            throw Invalid("started_isolation_proof_digest_mismatch");
        }

        // Each nested record is rebuilt with an empty with-expression, so the returned proof does
        // not share its top-level or nested record instances with the input.
        return proof with
        {
            Identity = proof.Identity with { },
            IsolationBinding = proof.IsolationBinding with { },
            ContainerScopeEvidence = proof.ContainerScopeEvidence is null
                ? null
                : proof.ContainerScopeEvidence with { },
            MxcScopeEvidence = proof.MxcScopeEvidence is null
                ? null
                : proof.MxcScopeEvidence with { },
            WindowsLpacScopeEvidence = proof.WindowsLpacScopeEvidence is null
                ? null
                : proof.WindowsLpacScopeEvidence with { },
        };
    }

    /// <summary>
    /// Accepts raw UTF-8 bytes only when they are exactly the canonical form SerializeCanonical
    /// would write for the same proof. Key order, spacing and number formatting must therefore
    /// match WriteCore's compact output, not just the field values.
    /// </summary>
    public static ExecutionNativeStartedIsolationProof ParseProofJson(
        ReadOnlySpan<byte> json,
        ExecutionNativeMachineIdentity expectedIdentity,
        string expectedClaimId,
        string expectedBindingGeneration,
        string expectedProcessScopeId,
        string? targetOperatingSystem = null)
    {
        // An empty span is rejected here before parsing, and so is anything over 8192 bytes, so
        // the parse and the ToArray copy below are bounded.
        if (json.IsEmpty || json.Length > MaximumCanonicalJsonBytes)
        {
            throw Invalid("started_isolation_proof_size_invalid");
        }

        try
        {
            // A depth of 4 is enough for the root object and its single level of nested objects.
            // Comments and trailing commas are refused, so no input outside strict JSON gets as
            // far as the canonical comparison.
            using var document = JsonDocument.Parse(
                json.ToArray(),
                new JsonDocumentOptions
                {
                    MaxDepth = 4,
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                });
            // The root must be an object. A key repeated at any depth is rejected, because the
            // deserializer would otherwise settle on a single value.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || ContainsDuplicateProperties(document.RootElement))
            {
                throw Invalid("started_isolation_proof_shape_invalid");
            }

            // Web defaults give camelCase names that match WriteCore's keys. Case-sensitive
            // matching and disallowed unmapped members reject, for example, "ClaimId" or an extra
            // property, instead of silently dropping them.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = false,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                MaxDepth = 4,
            };
            // A JSON literal null deserializes to a null proof, which RequireProof rejects through
            // its null check.
            var proof = RequireProof(
                JsonSerializer.Deserialize<ExecutionNativeStartedIsolationProof>(json, options),
                expectedIdentity,
                expectedClaimId,
                expectedBindingGeneration,
                expectedProcessScopeId,
                targetOperatingSystem);
            // Re-serializing the accepted proof and comparing it with the input text closes the
            // gap the deserializer leaves. For example, an input carrying
            // "windowsLpacScopeEvidence": null deserializes fine, but WriteCore omits that key
            // when the value is null, so the strings differ and the proof is rejected.
            if (!string.Equals(
                SerializeCanonical(proof),
                Encoding.UTF8.GetString(json),
                StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_proof_not_canonical");
            }

            return proof;
        }
        catch (JsonException)
        {
            // JsonException from parsing or deserialization becomes a protocol code. Codes thrown
            // through Invalid inside the try leave with their own codes.
            throw Invalid("started_isolation_proof_json_invalid");
        }
    }

    /// <summary>
    /// The digest hashes the compact WriteCore output without proofDigest and is written as
    /// "sha256:" followed by 64 lowercase hex characters.
    /// </summary>
    public static string ComputeProofDigest(ExecutionNativeStartedIsolationProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);

        return
            "sha256:" + Convert.ToHexStringLower(
                SHA256.HashData(
                    SerializeCore(proof)));
    }

    /// <summary>
    /// Returns exactly the same value as ComputeProofDigest.
    /// </summary>
    public static string ComputeDigest(ExecutionNativeStartedIsolationProof proof)
    {
        return ComputeProofDigest(proof);
    }

    /// <summary>
    /// Refuses to write a proof whose stored digest is malformed or stale. Anything this method
    /// returns therefore passes the digest step of RequireProof.
    /// </summary>
    public static string SerializeCanonical(ExecutionNativeStartedIsolationProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        // The format check runs first, so a proof still holding Create's empty placeholder digest
        // is rejected without being hashed.
        if (!ExecutionWorkIdentityPolicy.IsDigest(proof.ProofDigest)
            || !string.Equals(
                ComputeProofDigest(proof),
                proof.ProofDigest,
                StringComparison.Ordinal))
        {
            throw Invalid("started_isolation_proof_digest_mismatch");
        }

        // Uses the same writer settings as SerializeCore. The canonical text is therefore the
        // digest input plus the trailing proofDigest property.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = false,
            MaxDepth = 4,
        }))
        {
            // The using block disposes the writer, which flushes its pending bytes into the buffer
            // before WrittenCount is read.
            WriteCore(writer, proof, includeProofDigest: true);
        }

        // Adding proofDigest makes this output longer than the hashed form. A proof whose hashed
        // form fits can still fail here if the digest pushes it past 8192 bytes.
        if (buffer.WrittenCount > MaximumCanonicalJsonBytes)
        {
            throw Invalid("started_isolation_proof_too_large");
        }

        // The writer produces valid UTF-8, so this decoding is exact, and ParseCanonical can
        // compare its input with the result ordinally.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Parses a canonical string that carries its own expectations: identity, claim, generation and
    /// scope are taken from the proof itself. This checks format, policy, scope evidence and digest
    /// consistency, but not whether the proof belongs to any particular run.
    /// </summary>
    public static ExecutionNativeStartedIsolationProof ParseCanonical(string canonicalJson)
    {
        ArgumentNullException.ThrowIfNull(canonicalJson);
        byte[] utf8;
        try
        {
            // The strict encoder throws on unpaired surrogates instead of replacing them. A string
            // that cannot be encoded exactly is therefore rejected rather than altered before the
            // canonical comparison.
            utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true).GetBytes(canonicalJson);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid("started_isolation_proof_json_invalid");
        }

        // Also rejects the empty string, because it encodes to zero bytes.
        if (utf8.Length == 0 || utf8.Length > MaximumCanonicalJsonBytes)
        {
            throw Invalid("started_isolation_proof_size_invalid");
        }

        try
        {
            using var document = JsonDocument.Parse(
                utf8,
                new JsonDocumentOptions
                {
                    MaxDepth = 4,
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || ContainsDuplicateProperties(document.RootElement))
            {
                throw Invalid("started_isolation_proof_shape_invalid");
            }

            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = false,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                MaxDepth = 4,
            };
            // Deserializes from the encoded bytes. The comparison further down is made against the
            // original string, so both forms of the input are checked.
            var proof = JsonSerializer
                .Deserialize<ExecutionNativeStartedIsolationProof>(utf8, options);
            // RequireProof dereferences the expected identity, so a missing proof or identity is
            // rejected here with the shape code before it is used as its own expectation.
            if (proof?.Identity is null)
            {
                throw Invalid("started_isolation_proof_shape_invalid");
            }

            // No target operating system is passed, so RequireProof hands the policy a null
            // target.
            var accepted = RequireProof(
                proof,
                proof.Identity,
                proof.ClaimId,
                proof.MachineBindingGeneration,
                proof.ProcessScopeId);
            // Same canonical round trip as ParseProofJson, compared with the caller's string
            // instead of decoded bytes.
            if (!string.Equals(
                SerializeCanonical(accepted),
                canonicalJson,
                StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_proof_not_canonical");
            }

            return accepted;
        }
        catch (JsonException)
        {
            throw Invalid("started_isolation_proof_json_invalid");
        }
    }

    /// <summary>
    /// Produces the bytes that ComputeProofDigest hashes; it is the only caller that writes the
    /// proof without proofDigest.
    /// </summary>
    private static byte[] SerializeCore(
        ExecutionNativeStartedIsolationProof proof)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = false,
            MaxDepth = 4,
        }))
        {
            // Leaving out the digest keeps the hash independent of whatever value ProofDigest
            // holds, including Create's empty placeholder.
            WriteCore(writer, proof, includeProofDigest: false);
        }

        if (buffer.WrittenCount > MaximumCanonicalJsonBytes)
        {
            throw Invalid("started_isolation_proof_too_large");
        }

        // Copies the written bytes into an array of exactly WrittenCount bytes for
        // SHA256.HashData.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Fixes both the property order and the set of keys for the proof digest and the canonical
    /// text. Reordering, renaming or adding a write here changes every proof digest and makes
    /// existing canonical strings fail the round-trip comparison.
    /// </summary>
    private static void WriteCore(
        Utf8JsonWriter writer,
        ExecutionNativeStartedIsolationProof proof,
        bool includeProofDigest)
    {
        // Nested objects are written inline in order: root, identity, isolation binding, then the
        // scope evidence objects. This stays within the depth of 4 used by the writers and
        // parsers.
        writer.WriteStartObject();
        writer.WriteString("contractVersion", proof.ContractVersion);
        writer.WritePropertyName("identity");
        writer.WriteStartObject();
        writer.WriteString("contractVersion", proof.Identity.ContractVersion);
        writer.WriteString("accountId", proof.Identity.AccountId);
        writer.WriteString("machineId", proof.Identity.MachineId);
        writer.WriteString("targetId", proof.Identity.TargetId);
        writer.WriteString("runId", proof.Identity.RunId);
        writer.WriteString("attemptId", proof.Identity.AttemptId);
        writer.WriteString("operationId", proof.Identity.OperationId);
        writer.WriteString("executionId", proof.Identity.ExecutionId);
        writer.WriteString("fence", proof.Identity.Fence);
        writer.WriteEndObject();
        writer.WriteString("claimId", proof.ClaimId);
        writer.WriteString(
            "machineBindingGeneration",
            proof.MachineBindingGeneration);
        writer.WriteString("startPinDigest", proof.StartPinDigest);
        writer.WriteString(
            "canonicalWorkPlanDigest",
            proof.CanonicalWorkPlanDigest);
        writer.WritePropertyName("isolationBinding");
        writer.WriteStartObject();
        writer.WriteString(
            "isolationProfile",
            proof.IsolationBinding.IsolationProfile);
        writer.WriteString(
            "isolationPolicyRevision",
            proof.IsolationBinding.IsolationPolicyRevision);
        writer.WriteString(
            "isolationCapabilityDigest",
            proof.IsolationBinding.IsolationCapabilityDigest);
        writer.WriteEndObject();
        // The container and MXC evidence keys are always written, as null when absent, so
        // canonical JSON must contain both keys even for profiles that use neither.
        writer.WritePropertyName("containerScopeEvidence");
        if (proof.ContainerScopeEvidence is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            var evidence = proof.ContainerScopeEvidence;
            writer.WriteStartObject();
            writer.WriteString("containerId", evidence.ContainerId);
            writer.WriteString("imageDigest", evidence.ImageDigest);
            writer.WriteString("runtimeId", evidence.RuntimeId);
            writer.WriteString("processIdNamespace", evidence.ProcessIdNamespace);
            writer.WriteNumber("userId", evidence.UserId);
            writer.WriteNumber("groupId", evidence.GroupId);
            writer.WriteBoolean("rootReadOnly", evidence.RootReadOnly);
            writer.WriteBoolean("noNewPrivileges", evidence.NoNewPrivileges);
            writer.WriteBoolean(
                "allCapabilitiesDropped",
                evidence.AllCapabilitiesDropped);
            writer.WriteString("networkMode", evidence.NetworkMode);
            writer.WriteNumber("memoryLimitBytes", evidence.MemoryLimitBytes);
            writer.WriteNumber("processLimit", evidence.ProcessLimit);
            writer.WriteNumber("cpuLimitMillicores", evidence.CpuLimitMillicores);
            writer.WriteString("configurationDigest", evidence.ConfigurationDigest);
            writer.WriteEndObject();
        }

        // Field order here matches ComputeMxcConfigurationDigest with configurationDigest added
        // last, though the two are written by separate code and must be kept in step by hand.
        writer.WritePropertyName("mxcScopeEvidence");
        if (proof.MxcScopeEvidence is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            var evidence = proof.MxcScopeEvidence;
            writer.WriteStartObject();
            writer.WriteString("runtimeId", evidence.RuntimeId);
            writer.WriteString("sdkVersion", evidence.SdkVersion);
            writer.WriteString("runtimeDigest", evidence.RuntimeDigest);
            writer.WriteString("bridgeDigest", evidence.BridgeDigest);
            writer.WriteString("unitName", evidence.UnitName);
            writer.WriteString("unitInvocationId", evidence.UnitInvocationId);
            writer.WriteString("controlGroupPath", evidence.ControlGroupPath);
            writer.WriteNumber("cgroupDeviceMajor", evidence.CgroupDeviceMajor);
            writer.WriteNumber("cgroupDeviceMinor", evidence.CgroupDeviceMinor);
            writer.WriteNumber("cgroupInode", evidence.CgroupInode);
            writer.WriteNumber(
                "workloadHostProcessId",
                evidence.WorkloadHostProcessId);
            writer.WriteNumber("mountNamespaceId", evidence.MountNamespaceId);
            writer.WriteNumber("pidNamespaceId", evidence.PidNamespaceId);
            writer.WriteNumber("userNamespaceId", evidence.UserNamespaceId);
            writer.WriteNumber("networkNamespaceId", evidence.NetworkNamespaceId);
            writer.WriteBoolean(
                "userNamespaceVerified",
                evidence.UserNamespaceVerified);
            writer.WriteBoolean(
                "readOnlyHostBaseline",
                evidence.ReadOnlyHostBaseline);
            writer.WriteBoolean(
                "filesystemGrantsVerified",
                evidence.FilesystemGrantsVerified);
            writer.WriteBoolean("noNewPrivileges", evidence.NoNewPrivileges);
            writer.WriteBoolean(
                "allCapabilitiesDropped",
                evidence.AllCapabilitiesDropped);
            writer.WriteBoolean("networkIsolated", evidence.NetworkIsolated);
            writer.WriteNumber("memoryLimitBytes", evidence.MemoryLimitBytes);
            writer.WriteNumber("processLimit", evidence.ProcessLimit);
            writer.WriteNumber("cpuLimitMillicores", evidence.CpuLimitMillicores);
            writer.WriteString("configurationDigest", evidence.ConfigurationDigest);
            writer.WriteEndObject();
        }

        // Unlike the container and MXC evidence, the Windows evidence key is left out entirely
        // when null. Canonical JSON for the other profiles has no windowsLpacScopeEvidence key,
        // and an explicit null for it fails the round trip.
        var windowsLpacScopeEvidence = proof.WindowsLpacScopeEvidence;
        if (windowsLpacScopeEvidence is not null)
        {
            writer.WritePropertyName("windowsLpacScopeEvidence");
            writer.WriteStartObject();
            WriteWindowsLpacScopeEvidence(
                writer,
                windowsLpacScopeEvidence,
                includeConfigurationDigest: true);
            writer.WriteEndObject();
        }

        // The process fields and the digest come last, after all evidence, in every proof.
        writer.WriteString("processScopeId", proof.ProcessScopeId);
        writer.WriteNumber("processId", proof.ProcessId);
        writer.WriteNumber(
            "processStartedAtUnixMilliseconds",
            proof.ProcessStartedAtUnixMilliseconds);
        // True only when SerializeCanonical writes; when SerializeCore writes for hashing it is
        // false.
        if (includeProofDigest)
        {
            writer.WriteString("proofDigest", proof.ProofDigest);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Compares all nine identity fields with ordinal string equality, so IDs differing only in
    /// case count as different identities.
    /// </summary>
    private static bool SameIdentity(
        ExecutionNativeMachineIdentity left,
        ExecutionNativeMachineIdentity right)
    {
        return left.ContractVersion == right.ContractVersion
            && left.AccountId == right.AccountId
            && left.MachineId == right.MachineId
            && left.TargetId == right.TargetId
            && left.RunId == right.RunId
            && left.AttemptId == right.AttemptId
            && left.OperationId == right.OperationId
            && left.ExecutionId == right.ExecutionId
            && left.Fence == right.Fence;
    }

    /// <summary>
    /// Accepts 1 to 256 characters, beginning with an ASCII letter or digit and continuing with
    /// ASCII letters, digits or the listed punctuation. For example "run-01" passes, "-run" fails
    /// on its first character, and "run 01" fails on the space.
    /// </summary>
    private static bool IsSafeId(string? value)
    {
        return value is { Length: >= 1 and <= 256 }
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character) || "._:@+_-".IndexOf(character) >= 0);
    }

    /// <summary>
    /// A scope ID is "scope_" followed by exactly 32 lowercase hex digits, 6 + 32 = 38 characters
    /// in total. Uppercase hex is rejected, so each scope has only one accepted spelling.
    /// </summary>
    private static bool IsProcessScopeId(string? value)
    {
        if (value is null
            || value.Length != 38
            || !value.StartsWith("scope_", StringComparison.Ordinal))
        {
            return false;
        }

        // The range slice drops the 6-character prefix, leaving the 32 characters that the job,
        // profile and unit names below are built from.
        return value["scope_".Length..].All(character =>
            character is >= 'a' and <= 'f' or >= '0' and <= '9');
    }


    /// <summary>
    /// Pins the identity's own contract version, which differs from this proof's ContractVersion,
    /// and requires each of the eight ID fields to pass IsSafeId.
    /// </summary>
    private static bool IsValidIdentity(ExecutionNativeMachineIdentity identity)
    {
        return identity.ContractVersion == "dramenex.native-work.v1"
            && IsSafeId(identity.AccountId)
            && IsSafeId(identity.MachineId)
            && IsSafeId(identity.TargetId)
            && IsSafeId(identity.RunId)
            && IsSafeId(identity.AttemptId)
            && IsSafeId(identity.OperationId)
            && IsSafeId(identity.ExecutionId)
            && IsSafeId(identity.Fence);
    }

    /// <summary>
    /// Dispatches on the binding's profile name. Each known profile requires exactly its own
    /// evidence object and rejects the other two. Any other profile must carry no evidence at all.
    /// </summary>
    private static void ValidateScopeEvidence(ExecutionNativeStartedIsolationProof proof)
    {
        var isolationProfile = proof.IsolationBinding.IsolationProfile;
        // Podman evidence must report process ID 1 and fixed runtime, user, group, network and
        // limit values. Memory must lie between 64 MiB (67,108,864 bytes) and 256 GiB
        // (274,877,906,944 bytes) inclusive.
        if (isolationProfile == "linux-podman-v1")
        {
            var evidence = proof.ContainerScopeEvidence;
            if (proof.ProcessId != 1
                || evidence is null
                || proof.MxcScopeEvidence is not null
                || proof.WindowsLpacScopeEvidence is not null
                || !IsContainerId(evidence.ContainerId)
                || !ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(evidence.ImageDigest)
                || !string.Equals(evidence.RuntimeId, "runsc", StringComparison.Ordinal)
                || !string.Equals(evidence.ProcessIdNamespace, "container", StringComparison.Ordinal)
                || evidence.UserId != 65534
                || evidence.GroupId != 65534
                || !evidence.RootReadOnly
                || !evidence.NoNewPrivileges
                || !evidence.AllCapabilitiesDropped
                || !string.Equals(evidence.NetworkMode, "none", StringComparison.Ordinal)
                || evidence.MemoryLimitBytes < 64L * 1024L * 1024L
                || evidence.MemoryLimitBytes > 256L * 1024L * 1024L * 1024L
                || evidence.ProcessLimit != 128
                || evidence.CpuLimitMillicores != 2000
                || !ExecutionWorkIdentityPolicy.IsDigest(evidence.ConfigurationDigest))
            {
                throw Invalid("started_isolation_container_scope_invalid");
            }

            // The stored configuration digest must equal one recomputed from the evidence's own
            // fields. ContainerId and ProcessIdNamespace are not part of that digest, so they are
            // checked only by the format rules above.
            if (!string.Equals(
                ComputeContainerConfigurationDigest(
                    evidence.ImageDigest,
                    evidence.RuntimeId,
                    evidence.UserId,
                    evidence.GroupId,
                    evidence.RootReadOnly,
                    evidence.NoNewPrivileges,
                    evidence.AllCapabilitiesDropped,
                    evidence.NetworkMode,
                    evidence.MemoryLimitBytes,
                    evidence.ProcessLimit,
                    evidence.CpuLimitMillicores),
                evidence.ConfigurationDigest,
                StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_container_configuration_digest_mismatch");
            }

            return;
        }

        // MXC evidence must name the proof's own process as its workload host process. Its runtime
        // and bridge digests must also hash to the capability digest recorded in the isolation
        // binding, which ties the evidence to the approved runtime build.
        if (isolationProfile == "linux-mxc-bwrap-v1")
        {
            var evidence = proof.MxcScopeEvidence;
            // IsMxcScopeEvidenceValid runs before ComputeMxcCapabilityDigest, and the || chain
            // stops at the first failure. By the time the capability digest is computed, both
            // component digests are known to be well formed, so that call cannot throw its own
            // code here.
            if (proof.ContainerScopeEvidence is not null
                || proof.WindowsLpacScopeEvidence is not null
                || evidence is null
                || proof.ProcessId <= 0
                || evidence.WorkloadHostProcessId != proof.ProcessId
                || !IsMxcScopeEvidenceValid(evidence, proof.ProcessScopeId)
                || !string.Equals(
                    ComputeMxcCapabilityDigest(
                        evidence.RuntimeDigest,
                        evidence.BridgeDigest),
                    proof.IsolationBinding.IsolationCapabilityDigest,
                    StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_mxc_scope_invalid");
            }

            // Recomputes over every MXC field except configurationDigest, so any single changed
            // field, a namespace ID for example, shows up as a mismatch.
            if (!string.Equals(
                ComputeMxcConfigurationDigest(evidence),
                evidence.ConfigurationDigest,
                StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_mxc_configuration_digest_mismatch");
            }

            return;
        }

        // The Windows checks take the proof's scope ID and process ID, because the job name,
        // AppContainer profile name, writable scope and workload process must all match the proof
        // itself.
        if (isolationProfile == "windows-lpac-v1")
        {
            var evidence = proof.WindowsLpacScopeEvidence;
            if (proof.ContainerScopeEvidence is not null
                || proof.MxcScopeEvidence is not null
                || evidence is null
                || !IsWindowsLpacScopeEvidenceValid(
                    evidence,
                    proof.ProcessScopeId,
                    proof.ProcessId)
                || !string.Equals(
                    ComputeWindowsLpacConfigurationDigest(evidence),
                    evidence.ConfigurationDigest,
                    StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_windows_lpac_scope_invalid");
            }

            return;
        }

        // Reached for any profile other than the three named ones. Such a proof is accepted only
        // with no scope evidence at all.
        if (proof.ContainerScopeEvidence is not null
            || proof.MxcScopeEvidence is not null
            || proof.WindowsLpacScopeEvidence is not null)
        {
            throw Invalid("started_isolation_container_scope_unexpected");
        }
    }

    /// <summary>
    /// All fields must match fixed runtime values, names derived from the scope, positive namespace
    /// and process IDs, every verification flag set, and the same memory, process and CPU limits as
    /// the other profiles.
    /// </summary>
    private static bool IsMxcScopeEvidenceValid(
        ExecutionNativeStartedMxcScopeEvidence evidence,
        string processScopeId)
    {
        // When called from RequireProof, the scope ID has already passed IsProcessScopeId, so the
        // expected unit name is the 56-character service name and never null.
        return evidence.RuntimeId == "mxc-bwrap"
            && evidence.SdkVersion == "1.0.0"
            && ExecutionWorkIdentityPolicy.IsDigest(evidence.RuntimeDigest)
            && ExecutionWorkIdentityPolicy.IsDigest(evidence.BridgeDigest)
            && evidence.UnitName == GetExpectedMxcUnitName(processScopeId)
            && IsLowerHex32(evidence.UnitInvocationId)
            && IsCanonicalMxcControlGroupPath(
                evidence.ControlGroupPath,
                evidence.UnitName)
            && evidence.CgroupInode > 0
            && evidence.WorkloadHostProcessId > 0
            && evidence.MountNamespaceId > 0
            && evidence.PidNamespaceId > 0
            && evidence.UserNamespaceId > 0
            && evidence.NetworkNamespaceId > 0
            && evidence.UserNamespaceVerified
            && evidence.ReadOnlyHostBaseline
            && evidence.FilesystemGrantsVerified
            && evidence.NoNewPrivileges
            && evidence.AllCapabilitiesDropped
            && evidence.NetworkIsolated
            && evidence.MemoryLimitBytes is >= 64L * 1024L * 1024L
                and <= 256L * 1024L * 1024L * 1024L
            && evidence.ProcessLimit == 128
            && evidence.CpuLimitMillicores == 2000
            && ExecutionWorkIdentityPolicy.IsDigest(evidence.ConfigurationDigest);
    }

    /// <summary>
    /// Checks Windows job and AppContainer evidence against names derived from the scope ID,
    /// requires zero capabilities, no network, read-only source and toolchains, and a suspended
    /// primary thread in exactly the named job, and bounds the job's CPU rate.
    /// </summary>
    private static bool IsWindowsLpacScopeEvidenceValid(
        ExecutionNativeStartedWindowsLpacScopeEvidence evidence,
        string processScopeId,
        int proofProcessId)
    {
        // The locals are read once so that the arithmetic at the end of the expression uses the
        // same values as its range checks.
        var logicalProcessorCount = evidence.LogicalProcessorCount;
        var cpuRateBasisPoints = evidence.JobCpuRateBasisPoints;
        var cpuLimitMillicores = evidence.CpuLimitMillicores;
        // The last product bounds the job's total CPU share: basis points × processors × 1000 must
        // not exceed millicores × 10,000. With 4 processors at 5000 basis points, 5000 × 4 × 1000
        // = 20,000,000, which equals 2000 × 10,000, so it passes; 8 processors at the same rate
        // give 40,000,000 and fail. The casts and earlier range checks keep the product within
        // ulong.
        return evidence.JobObjectName == GetExpectedWindowsJobObjectName(processScopeId)
            && evidence.WorkloadProcessId == proofProcessId
            && evidence.WorkloadProcessId > 0
            && evidence.WorkloadProcessCreationTimeFileTime > 0
            && evidence.WorkloadProcessCreationTimeFileTime
               <= long.MaxValue
            && evidence.AppContainerProfileName
               == GetExpectedWindowsAppContainerProfileName(processScopeId)
            && IsCanonicalWindowsAppContainerSid(evidence.AppContainerSid)
            && evidence.AppContainerTokenVerified
            && evidence.LessPrivilegedAppContainerVerified
            && evidence.CapabilityCount == 0
            && string.Equals(
                evidence.NetworkMode,
                "none",
                StringComparison.Ordinal)
            && ExecutionWorkIdentityPolicy.IsDigest(
                evidence.SourceRootIdentityDigest)
            && ExecutionWorkIdentityPolicy.IsDigest(
                evidence.FilesystemGrantDigest)
            && evidence.SourceReadOnly
            && evidence.ToolchainsReadOnly
            && evidence.PerOperationWritableGrantVerified
            && evidence.PerOperationWritableScopeId == processScopeId
            && evidence.PrimaryThreadSuspended
            && evidence.IsInExactJob
            && evidence.MemoryLimitEnabled
            && evidence.ActiveProcessLimitEnabled
            && evidence.CpuHardCapEnabled
            && evidence.KillOnJobCloseEnabled
            && !evidence.BreakawayAllowed
            && evidence.MemoryLimitBytes is >= 64L * 1024L * 1024L
                and <= 256L * 1024L * 1024L * 1024L
            && evidence.ProcessLimit
               == 128
            && cpuLimitMillicores
               == 2000
            && logicalProcessorCount is > 0 and <= 4096
            && cpuRateBasisPoints is > 0 and <= 10_000
            && (ulong)cpuRateBasisPoints
               * (uint)logicalProcessorCount
               * 1_000UL
               <= (ulong)(cpuLimitMillicores * 10_000)
            && ExecutionWorkIdentityPolicy.IsDigest(
                evidence.ConfigurationDigest);
    }

    /// <summary>
    /// Gives a 52-character "dramenex-native-&lt;hex&gt;.job". Null for a malformed scope ID.
    /// </summary>
    private static string? GetExpectedWindowsJobObjectName(string processScopeId)
    {
        if (!IsProcessScopeId(processScopeId))
        {
            return null;
        }

        return "dramenex-native-" + processScopeId["scope_".Length..] + ".job";
    }

    /// <summary>
    /// Gives a 44-character "DramenexRun-&lt;hex&gt;". Null for a malformed scope ID.
    /// </summary>
    private static string? GetExpectedWindowsAppContainerProfileName(
        string processScopeId)
    {
        if (!IsProcessScopeId(processScopeId))
        {
            return null;
        }

        return "DramenexRun-" + processScopeId["scope_".Length..];
    }

    /// <summary>
    /// A valid SID here is "S-1-15-2-" followed by exactly seven decimal components that each fit
    /// in uint. The 85-character limit equals the 9-character prefix plus seven 10-digit components
    /// and six dashes.
    /// </summary>
    private static bool IsCanonicalWindowsAppContainerSid(string? value)
    {
        if (value is not { Length: > 10 and <= 85 }
            || !value.StartsWith("S-1-15-2-", StringComparison.Ordinal))
        {
            return false;
        }

        // The range slice removes the prefix, so the first component is the one after "S-1-15-2-".
        var components = value["S-1-15-2-".Length..]
            .Split('-');
        // A trailing or doubled dash produces an empty component, so it is caught either here or
        // by the empty check below.
        if (components.Length != 7)
        {
            return false;
        }

        foreach (var component in components)
        {
            // "0" is accepted but "007" is not, so each numeric value has only one spelling.
            // NumberStyles.None also rejects signs and whitespace, and TryParse fails above
            // 4294967295.
            if (component.Length == 0
                || (component.Length > 1 && component[0] == '0')
                || !uint.TryParse(
                    component,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Derived from the scope ID's hex part, giving a 56-character
    /// "dramenex-native-&lt;hex&gt;.service". Null for a malformed scope ID.
    /// </summary>
    private static string? GetExpectedMxcUnitName(string processScopeId)
    {
        if (!IsProcessScopeId(processScopeId))
        {
            return null;
        }

        return "dramenex-native-" + processScopeId["scope_".Length..] + ".service";
    }

    /// <summary>
    /// Requires exactly 32 lowercase hex characters, so an uppercase or hyphenated value is
    /// rejected.
    /// </summary>
    private static bool IsLowerHex32(string? value)
    {
        return value is { Length: 32 }
            && value.All(character => character is
                >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// Accepts only a slash-separated path under /user.slice/ whose last segment is the expected
    /// unit name. For example "/user.slice/app.slice/dramenex-native-&lt;hex&gt;.service" passes,
    /// while a path with "..", a backslash or an empty segment does not.
    /// </summary>
    private static bool IsCanonicalMxcControlGroupPath(
        string? value,
        string? expectedUnitName)
    {
        // EndsWith requires the slash before the unit name, so a final segment that merely ends
        // with the same characters does not match. Rejecting "//" here means the split below
        // yields no empty inner segments.
        if (value is not { Length: > 0 and <= 1024 }
            || !value.StartsWith("/user.slice/", StringComparison.Ordinal)
            || !value.EndsWith("/" + expectedUnitName, StringComparison.Ordinal)
            || value.Contains('\\')
            || value.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        // The leading slash makes the first element empty. "/user.slice/x" splits into "",
        // "user.slice" and "x", which is the minimum of three segments.
        var segments = value.Split('/');
        if (segments.Length < 3 || segments[0].Length != 0 || segments[1] != "user.slice")
        {
            return false;
        }

        // Starts at 1 to skip the empty element before the leading slash. Every later segment, the
        // unit name included, must use only the allowed characters and may not be "." or "..".
        for (var index = 1; index < segments.Length; index++)
        {
            var segment = segments[index];
            if (segment.Length == 0
                || segment == "."
                || segment == ".."
                || segment.Any(character =>
                    !char.IsAsciiLetterOrDigit(character)
                    && character is not ('.' or '_' or ':' or '@' or '-')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters; a shortened or uppercase ID fails.
    /// </summary>
    private static bool IsContainerId(string? value)
    {
        return value is { Length: 64 }
            && value.All(character => character is
                >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// Run after a proof has been accepted, to confirm it matches what the plan asked for. The
    /// expected binding must pass the policy and equal the proof's binding. The plan's image,
    /// runtime, limits and Windows digests must match the profile's evidence, and profiles without
    /// evidence must receive no such values.
    /// </summary>
    public static void RequirePlanBinding(
        ExecutionNativeStartedIsolationProof proof,
        ExecutionNativeIsolationBinding expectedIsolationBinding,
        string targetOperatingSystem,
        string? containerImageDigest,
        string? containerRuntimeId,
        int? processLimit,
        int? cpuLimitMillicores,
        long processMemoryLimitBytes,
        string? expectedSourceRootIdentityDigest = null,
        string? expectedFilesystemGrantDigest = null)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(expectedIsolationBinding);
        ExecutionNativeIsolationBinding canonicalBinding;
        try
        {
            // Require returns the canonical form of the expected binding, and that returned value,
            // not the raw argument, is compared with the proof's binding below.
            canonicalBinding = ExecutionNativeIsolationPolicy
                .Require(expectedIsolationBinding, targetOperatingSystem);
            ExecutionNativeIsolationPolicy.Require(
                proof.IsolationBinding,
                targetOperatingSystem);
            ValidateScopeEvidence(proof);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            throw Invalid("started_isolation_plan_binding_invalid");
        }

        // Compared with the binding type's == operator. The plan's memory limit must also fall
        // within the same 64 MiB to 256 GiB range that the evidence checks enforce.
        if (proof.IsolationBinding != canonicalBinding
            || processMemoryLimitBytes
               is < 64L * 1024L * 1024L
               or > 256L * 1024L * 1024L * 1024L)
        {
            throw Invalid("started_isolation_plan_binding_mismatch");
        }

        // For Podman the plan must give the same image digest and the runtime "runsc", a process
        // limit of 128 and 2000 millicores, all matching the evidence, and must not send any
        // Windows digests.
        if (canonicalBinding.IsolationProfile
            == "linux-podman-v1")
        {
            var evidence = proof.ContainerScopeEvidence;
            // If processLimit or cpuLimitMillicores is null, the != 128 and != 2000 tests are true
            // and the method throws here. That makes the .Value reads in the digest call below
            // non-null.
            if (evidence is null
                || !ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(
                    containerImageDigest)
                || !string.Equals(
                    containerImageDigest,
                    evidence.ImageDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    containerRuntimeId,
                    "runsc",
                    StringComparison.Ordinal)
                || !string.Equals(
                    containerRuntimeId,
                    evidence.RuntimeId,
                    StringComparison.Ordinal)
                || expectedSourceRootIdentityDigest is not null
                || expectedFilesystemGrantDigest is not null
                || processLimit != 128
                || evidence.ProcessLimit != processLimit
                || cpuLimitMillicores != 2000
                || evidence.CpuLimitMillicores != cpuLimitMillicores
                || evidence.MemoryLimitBytes != processMemoryLimitBytes)
            {
                throw Invalid("started_isolation_plan_container_mismatch");
            }

            // Rebuilds the digest from the plan's values and fixed settings rather than from the
            // evidence. Evidence that passed its own digest check still fails here if it differs
            // from what the plan requires.
            var expectedConfigurationDigest =
                ComputeContainerConfigurationDigest(
                    containerImageDigest,
                    containerRuntimeId,
                    userId: 65534,
                    groupId: 65534,
                    rootReadOnly: true,
                    noNewPrivileges: true,
                    allCapabilitiesDropped: true,
                    networkMode: "none",
                    processMemoryLimitBytes,
                    processLimit.Value,
                    cpuLimitMillicores.Value);
            if (!string.Equals(
                evidence.ConfigurationDigest,
                expectedConfigurationDigest,
                StringComparison.Ordinal))
            {
                throw Invalid(
                    "started_isolation_plan_container_configuration_mismatch");
            }
        }
        else if (canonicalBinding.IsolationProfile
            == "linux-mxc-bwrap-v1")
        {
            // MXC plans send no image digest and use the runtime ID "mxc-bwrap". The capability
            // digest is recomputed against the canonical binding, so the evidence's runtime and
            // bridge digests must match what the plan approved.
            var evidence = proof.MxcScopeEvidence;
            if (evidence is null
                || containerImageDigest is not null
                || expectedSourceRootIdentityDigest is not null
                || expectedFilesystemGrantDigest is not null
                || !string.Equals(
                    containerRuntimeId,
                    "mxc-bwrap",
                    StringComparison.Ordinal)
                || processLimit != 128
                || evidence.ProcessLimit != processLimit
                || cpuLimitMillicores != 2000
                || evidence.CpuLimitMillicores != cpuLimitMillicores
                || evidence.MemoryLimitBytes != processMemoryLimitBytes
                || !string.Equals(
                    ComputeMxcCapabilityDigest(
                        evidence.RuntimeDigest,
                        evidence.BridgeDigest),
                    canonicalBinding.IsolationCapabilityDigest,
                    StringComparison.Ordinal))
            {
                throw Invalid("started_isolation_plan_mxc_mismatch");
            }
        }
        else if (canonicalBinding.IsolationProfile
            == "windows-lpac-v1")
        {
            // Windows plans carry no container image or runtime but must supply both digests. The
            // evidence must hold identical source-root and filesystem-grant digests along with the
            // same limits.
            var evidence = proof.WindowsLpacScopeEvidence;
            if (evidence is null
                || containerImageDigest is not null
                || containerRuntimeId is not null
                || !ExecutionWorkIdentityPolicy.IsDigest(
                    expectedSourceRootIdentityDigest)
                || !ExecutionWorkIdentityPolicy.IsDigest(
                    expectedFilesystemGrantDigest)
                || !string.Equals(
                    evidence.SourceRootIdentityDigest,
                    expectedSourceRootIdentityDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    evidence.FilesystemGrantDigest,
                    expectedFilesystemGrantDigest,
                    StringComparison.Ordinal)
                || evidence.MemoryLimitBytes != processMemoryLimitBytes
                || processLimit != 128
                || evidence.ProcessLimit != processLimit
                || cpuLimitMillicores != 2000
                || evidence.CpuLimitMillicores != cpuLimitMillicores)
            {
                throw Invalid("started_isolation_plan_windows_lpac_mismatch");
            }
        }
        else if (proof.ContainerScopeEvidence is not null
            || proof.MxcScopeEvidence is not null
            || proof.WindowsLpacScopeEvidence is not null
            || expectedSourceRootIdentityDigest is not null
            || expectedFilesystemGrantDigest is not null
            || containerImageDigest is not null
            || containerRuntimeId is not null
            || processLimit is not null
            || cpuLimitMillicores is not null)
        {
            // Reached when the profile has no scope evidence but the proof carries some, or the
            // plan passed a profile-specific value.
            throw Invalid("started_isolation_plan_container_unexpected");
        }
    }

    /// <summary>
    /// Validates its inputs, writes them as compact JSON in a fixed key order and hashes the
    /// result. Both ValidateScopeEvidence and RequirePlanBinding call it, so a change to the key
    /// order or names changes every container configuration digest.
    /// </summary>
    public static string ComputeContainerConfigurationDigest(
        string imageDigest,
        string runtimeId,
        int userId,
        int groupId,
        bool rootReadOnly,
        bool noNewPrivileges,
        bool allCapabilitiesDropped,
        string networkMode,
        long memoryLimitBytes,
        int processLimit,
        int cpuLimitMillicores)
    {
        // Only "runsc" is accepted as the runtime, and the memory limit must lie in the usual 64
        // MiB to 256 GiB range. Network mode only has to be non-blank here, because callers check
        // its exact value.
        if (!ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(imageDigest)
            || runtimeId != "runsc"
            || userId < 0
            || groupId < 0
            || string.IsNullOrWhiteSpace(networkMode)
            || memoryLimitBytes < 64L * 1024L * 1024L
            || memoryLimitBytes > 256L * 1024L * 1024L * 1024L
            || processLimit <= 0
            || cpuLimitMillicores <= 0)
        {
            throw Invalid("started_isolation_container_configuration_invalid");
        }

        // Depth 2 leaves room for the single flat object written here.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(
            buffer,
            new JsonWriterOptions
            {
                Indented = false,
                MaxDepth = 2,
            }))
        {
            writer.WriteStartObject();
            writer.WriteString("imageDigest", imageDigest);
            writer.WriteString("runtimeId", runtimeId);
            writer.WriteNumber("userId", userId);
            writer.WriteNumber("groupId", groupId);
            writer.WriteBoolean("rootReadOnly", rootReadOnly);
            writer.WriteBoolean("noNewPrivileges", noNewPrivileges);
            writer.WriteBoolean("allCapabilitiesDropped", allCapabilitiesDropped);
            writer.WriteString("networkMode", networkMode);
            writer.WriteNumber("memoryLimitBytes", memoryLimitBytes);
            writer.WriteNumber("processLimit", processLimit);
            writer.WriteNumber("cpuLimitMillicores", cpuLimitMillicores);
            writer.WriteEndObject();
        }

        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Hashes the fixed profile name, policy version and SDK version together with the two
    /// component digests. The result is compared with IsolationCapabilityDigest, so changing any of
    /// the three literals changes every expected capability digest.
    /// </summary>
    public static string ComputeMxcCapabilityDigest(
        string runtimeDigest,
        string bridgeDigest)
    {
        if (!ExecutionWorkIdentityPolicy.IsDigest(runtimeDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(bridgeDigest))
        {
            throw Invalid("started_isolation_mxc_component_digest_invalid");
        }

        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(
            buffer,
            new JsonWriterOptions
            {
                Indented = false,
                MaxDepth = 2,
            }))
        {
            // The literals here are written into the hashed JSON and are not taken from the
            // evidence, so an evidence SdkVersion value has no effect on this digest.
            writer.WriteStartObject();
            writer.WriteString(
                "isolationProfile",
                "linux-mxc-bwrap-v1");
            writer.WriteString(
                "policyVersion",
                "1.0.0");
            writer.WriteString(
                "sdkVersion",
                "1.0.0");
            writer.WriteString("runtimeDigest", runtimeDigest);
            writer.WriteString("bridgeDigest", bridgeDigest);
            writer.WriteEndObject();
        }

        return "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Does no field validation. It hashes whatever the evidence holds, with configurationDigest
    /// excluded, and leaves it to IsMxcScopeEvidenceValid to reject bad values.
    /// </summary>
    public static string ComputeMxcConfigurationDigest(
        ExecutionNativeStartedMxcScopeEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(
            buffer,
            new JsonWriterOptions
            {
                Indented = false,
                MaxDepth = 2,
            }))
        {
            writer.WriteStartObject();
            writer.WriteString("runtimeId", evidence.RuntimeId);
            writer.WriteString("sdkVersion", evidence.SdkVersion);
            writer.WriteString("runtimeDigest", evidence.RuntimeDigest);
            writer.WriteString("bridgeDigest", evidence.BridgeDigest);
            writer.WriteString("unitName", evidence.UnitName);
            writer.WriteString("unitInvocationId", evidence.UnitInvocationId);
            writer.WriteString("controlGroupPath", evidence.ControlGroupPath);
            writer.WriteNumber(
                "cgroupDeviceMajor",
                evidence.CgroupDeviceMajor);
            writer.WriteNumber(
                "cgroupDeviceMinor",
                evidence.CgroupDeviceMinor);
            writer.WriteNumber("cgroupInode", evidence.CgroupInode);
            writer.WriteNumber(
                "workloadHostProcessId",
                evidence.WorkloadHostProcessId);
            writer.WriteNumber("mountNamespaceId", evidence.MountNamespaceId);
            writer.WriteNumber("pidNamespaceId", evidence.PidNamespaceId);
            writer.WriteNumber("userNamespaceId", evidence.UserNamespaceId);
            writer.WriteNumber("networkNamespaceId", evidence.NetworkNamespaceId);
            writer.WriteBoolean(
                "userNamespaceVerified",
                evidence.UserNamespaceVerified);
            writer.WriteBoolean(
                "readOnlyHostBaseline",
                evidence.ReadOnlyHostBaseline);
            writer.WriteBoolean(
                "filesystemGrantsVerified",
                evidence.FilesystemGrantsVerified);
            writer.WriteBoolean("noNewPrivileges", evidence.NoNewPrivileges);
            writer.WriteBoolean(
                "allCapabilitiesDropped",
                evidence.AllCapabilitiesDropped);
            writer.WriteBoolean("networkIsolated", evidence.NetworkIsolated);
            writer.WriteNumber("memoryLimitBytes", evidence.MemoryLimitBytes);
            writer.WriteNumber("processLimit", evidence.ProcessLimit);
            writer.WriteNumber("cpuLimitMillicores", evidence.CpuLimitMillicores);
            writer.WriteEndObject();
        }

        return "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Shares WriteWindowsLpacScopeEvidence with WriteCore. The digest input and the proof's
    /// Windows evidence object therefore always list the same fields in the same order, minus
    /// configurationDigest.
    /// </summary>
    public static string ComputeWindowsLpacConfigurationDigest(
        ExecutionNativeStartedWindowsLpacScopeEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(
            buffer,
            new JsonWriterOptions
            {
                Indented = false,
                MaxDepth = 2,
            }))
        {
            writer.WriteStartObject();
            // Excluding configurationDigest keeps the digest from covering itself.
            WriteWindowsLpacScopeEvidence(
                writer,
                evidence,
                includeConfigurationDigest: false);
            writer.WriteEndObject();
        }

        return "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Writes only properties. Each caller opens and closes the surrounding object so that the same
    /// field list can sit nested inside a proof or stand alone for hashing.
    /// </summary>
    private static void WriteWindowsLpacScopeEvidence(
        Utf8JsonWriter writer,
        ExecutionNativeStartedWindowsLpacScopeEvidence evidence,
        bool includeConfigurationDigest)
    {
        writer.WriteString("jobObjectName", evidence.JobObjectName);
        writer.WriteNumber(
            "workloadProcessId",
            evidence.WorkloadProcessId);
        writer.WriteNumber(
            "workloadProcessCreationTimeFileTime",
            evidence.WorkloadProcessCreationTimeFileTime);
        writer.WriteString(
            "appContainerProfileName",
            evidence.AppContainerProfileName);
        writer.WriteString(
            "appContainerSid",
            evidence.AppContainerSid);
        writer.WriteBoolean(
            "appContainerTokenVerified",
            evidence.AppContainerTokenVerified);
        writer.WriteBoolean(
            "lessPrivilegedAppContainerVerified",
            evidence.LessPrivilegedAppContainerVerified);
        writer.WriteNumber(
            "capabilityCount",
            evidence.CapabilityCount);
        writer.WriteString(
            "networkMode",
            evidence.NetworkMode);
        writer.WriteString(
            "sourceRootIdentityDigest",
            evidence.SourceRootIdentityDigest);
        writer.WriteString(
            "filesystemGrantDigest",
            evidence.FilesystemGrantDigest);
        writer.WriteBoolean(
            "sourceReadOnly",
            evidence.SourceReadOnly);
        writer.WriteBoolean(
            "toolchainsReadOnly",
            evidence.ToolchainsReadOnly);
        writer.WriteBoolean(
            "perOperationWritableGrantVerified",
            evidence.PerOperationWritableGrantVerified);
        writer.WriteString(
            "perOperationWritableScopeId",
            evidence.PerOperationWritableScopeId);
        writer.WriteBoolean(
            "primaryThreadSuspended",
            evidence.PrimaryThreadSuspended);
        writer.WriteBoolean(
            "isInExactJob",
            evidence.IsInExactJob);
        writer.WriteBoolean(
            "memoryLimitEnabled",
            evidence.MemoryLimitEnabled);
        writer.WriteBoolean(
            "activeProcessLimitEnabled",
            evidence.ActiveProcessLimitEnabled);
        writer.WriteBoolean(
            "cpuHardCapEnabled",
            evidence.CpuHardCapEnabled);
        writer.WriteBoolean(
            "killOnJobCloseEnabled",
            evidence.KillOnJobCloseEnabled);
        writer.WriteBoolean(
            "breakawayAllowed",
            evidence.BreakawayAllowed);
        writer.WriteNumber(
            "memoryLimitBytes",
            evidence.MemoryLimitBytes);
        writer.WriteNumber(
            "processLimit",
            evidence.ProcessLimit);
        writer.WriteNumber(
            "cpuLimitMillicores",
            evidence.CpuLimitMillicores);
        writer.WriteNumber(
            "logicalProcessorCount",
            evidence.LogicalProcessorCount);
        writer.WriteNumber(
            "jobCpuRateBasisPoints",
            evidence.JobCpuRateBasisPoints);
        // False when writing for hashing and true when writing inside a proof.
        if (includeConfigurationDigest)
        {
            writer.WriteString(
                "configurationDigest",
                evidence.ConfigurationDigest);
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively and reports true on the first repeated name. Names are
    /// compared ordinally, so "a" and "A" count as distinct keys.
    /// </summary>
    private static bool ContainsDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // A fresh set per object, so the same key appearing in two sibling objects is not
            // treated as a duplicate.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)
                    || ContainsDuplicateProperties(property.Value))
                {
                    return true;
                }
            }

            return false;
        }

        // Arrays hold no names of their own, but objects inside them are still scanned.
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                if (ContainsDuplicateProperties(item))
                {
                    return true;
                }
            }
        }

        return false;
    }
    /// <summary>
    /// Only creates the exception; each caller throws it, which keeps the throw visible to flow
    /// analysis at every call site.
    /// </summary>
    private static ExecutionNativeStartedIsolationProofProtocolException Invalid(
        string code)
        => new ExecutionNativeStartedIsolationProofProtocolException(code);
}
