/*
 * Checks, writes and reads a descriptor that pairs an at-start cleanup pin with a
 * started-isolation proof. Require and RequireForResponse both pass through RequireCore.
 * RequireCore normalizes the pins against an authenticated route, compares them as canonical JSON,
 * and validates the proof against an identity built from the expected pin. SerializeCanonical
 * writes compact JSON with a fixed property order and embeds each sub-protocol's canonical text.
 * ParseCanonical enforces strict UTF-8, a size limit and an exact property set, and accepts input
 * only if serializing the result gives back the same string. Sub-protocol exceptions are rethrown
 * as this protocol's exception with the same code.
 */
namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeColdCleanupRecoveryDescriptorProtocol
{
    public const string ContractVersion = "dramenex.native-cold-cleanup-recovery.v1";
    /// <summary>
    /// Byte limit of 48 * 1024 = 49152 UTF-8 bytes, applied to serializer output and to parser
    /// input.
    /// </summary>
    public const int MaximumCanonicalJsonBytes = 48 * 1024;
    /// <summary>
    /// The exact top-level names ParseCanonical requires, compared ordinally, so "Pin" or "PIN"
    /// counts as an unknown property.
    /// </summary>
    private static readonly IReadOnlySet<string> Properties = new HashSet<string>(StringComparer.Ordinal)
    {
        "contractVersion",
        "pin",
        "startedIsolationProof"
    };
    /// <summary>
    /// No BOM, and throwOnInvalid is true, so lone surrogates throw instead of being replaced; both
    /// paths report this as descriptor_invalid_utf8.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Returns the normalized descriptor built by RequireCore, not the instance passed in, so
    /// callers should keep the return value.
    /// </summary>
    public static ExecutionNativeColdCleanupRecoveryDescriptor Require(
        ExecutionNativeColdCleanupRecoveryDescriptor descriptor,
        ExecutionNativeAtStartCleanupPin expectedPin,
        ExecutionNativeWorkRouteBinding authenticatedRoute,
        string expectedOperatingSystem)
        => RequireCore(descriptor, expectedPin, authenticatedRoute, expectedOperatingSystem);

    public static string SerializeCanonical(ExecutionNativeColdCleanupRecoveryDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!string.Equals(descriptor.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            throw Invalid("contract_version_invalid");
        }
        // The nested objects come from each sub-protocol's own canonical serializer, which
        // validates them; their codes are rewrapped so callers catch a single exception type.
        string pin;
        string proof;
        try
        {
            pin = ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(descriptor.Pin);
            proof = ExecutionNativeStartedIsolationProofProtocol.SerializeCanonical(descriptor.StartedIsolationProof);
        }
        catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
        catch (ExecutionNativeStartedIsolationProofProtocolException exception) { throw Invalid(exception.Code); }
        var output = new System.Buffers.ArrayBufferWriter<byte>();
        // Compact output with the order contractVersion, pin, startedIsolationProof;
        // ParseCanonical's round-trip comparison depends on this exact order.
        using (var writer = new System.Text.Json.Utf8JsonWriter(output, new System.Text.Json.JsonWriterOptions
        {
            Indented = false,
            MaxDepth = 8
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("contractVersion", descriptor.ContractVersion);
            writer.WritePropertyName("pin");
            // With skipInputValidation false, the raw pin text is checked as JSON before it is
            // written.
            writer.WriteRawValue(pin, false);
            writer.WritePropertyName("startedIsolationProof");
            writer.WriteRawValue(proof, false);
            writer.WriteEndObject();
        }
        // The limit is checked after writing and counts encoded bytes, not string characters.
        if (output.WrittenCount > MaximumCanonicalJsonBytes) throw Invalid("descriptor_too_large");
        try
        {
            return StrictUtf8.GetString(output.WrittenSpan);
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw Invalid("descriptor_invalid_utf8");
        }
    }

    public static ExecutionNativeColdCleanupRecoveryDescriptor ParseCanonical(string canonicalJson)
    {
        ArgumentNullException.ThrowIfNull(canonicalJson);
        byte[] bytes;
        try
        {
            // Strict encoding makes unpaired surrogates fail here, before any JSON parsing.
            bytes = StrictUtf8.GetBytes(canonicalJson);
        }
        catch (System.Text.EncoderFallbackException)
        {
            throw Invalid("descriptor_invalid_utf8");
        }
        // Rejects input that is empty or larger than 49152 bytes.
        if (bytes.Length is > MaximumCanonicalJsonBytes or 0) throw Invalid("descriptor_size_invalid");
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(bytes, new System.Text.Json.JsonDocumentOptions
            {
                MaxDepth = 8,
                AllowTrailingCommas = false,
                CommentHandling = System.Text.Json.JsonCommentHandling.Disallow
            });
            var root = document.RootElement;
            // JsonDocument does not reject repeated names, so this recursive check looks through
            // nested objects and arrays as well as the root.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || ContainsDuplicateProperties(root)) throw Invalid("descriptor_shape_invalid");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // An unknown or repeated name fails here, and the SetEquals below catches a
                // missing one, so exactly the three names must appear.
                if (!Properties.Contains(property.Name) || !names.Add(property.Name)) throw Invalid("descriptor_properties_invalid");
            }
            if (!names.SetEquals(Properties)) throw Invalid("descriptor_properties_invalid");
            var contractVersion = ReadString(root, "contractVersion");
            if (!string.Equals(contractVersion, ContractVersion, StringComparison.Ordinal))
            {
                throw Invalid("contract_version_invalid");
            }
            var pinElement = root.GetProperty("pin");
            if (pinElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                throw Invalid("descriptor_pin_invalid");
            }
            // The account, machine and target ids passed to the pin parser are read from the pin
            // element itself. Parsing alone therefore ties the pin to no route; Require or
            // RequireForResponse does that.
            var pinJson = pinElement.GetRawText();
            ExecutionNativeAtStartCleanupPin pin;
            try
            {
                pin = ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(
                    pinJson,
                    ReadString(pinElement, "accountId"),
                    ReadString(pinElement, "machineId"),
                    ReadString(pinElement, "targetId"));
            }
            catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
            var proofElement = root.GetProperty("startedIsolationProof");
            if (proofElement.ValueKind != System.Text.Json.JsonValueKind.Object) throw Invalid("descriptor_started_proof_invalid");
            ExecutionNativeStartedIsolationProof proof;
            try
            {
                proof = ExecutionNativeStartedIsolationProofProtocol.ParseCanonical(proofElement.GetRawText());
            }
            catch (ExecutionNativeStartedIsolationProofProtocolException exception) { throw Invalid(exception.Code); }
            var descriptor = new ExecutionNativeColdCleanupRecoveryDescriptor
            {
                ContractVersion = contractVersion,
                Pin = pin,
                StartedIsolationProof = proof
            };
            // Re-serializing and comparing ordinally rejects any non-canonical input; for example,
            // a space after a colon or a reordered property gives descriptor_not_canonical.
            if (!string.Equals(SerializeCanonical(descriptor), canonicalJson, StringComparison.Ordinal))
            {
                throw Invalid("descriptor_not_canonical");
            }
            return descriptor;
        }
        catch (System.Text.Json.JsonException)
        {
            throw Invalid("descriptor_json_invalid");
        }
    }

    /// <summary>
    /// Copies the outer record, the pin and the proof with with-expressions, one level per nested
    /// record, so assigning properties on the copy leaves the original's records untouched.
    /// </summary>
    internal static ExecutionNativeColdCleanupRecoveryDescriptor Snapshot(ExecutionNativeColdCleanupRecoveryDescriptor descriptor)
        => descriptor with
        {
            Pin = descriptor.Pin with { },
            StartedIsolationProof = SnapshotProof(descriptor.StartedIsolationProof)
        };

    /// <summary>
    /// The route takes the given ids plus the descriptor's own execution id, and the descriptor's
    /// pin serves as the expected pin. This checks route ownership and self-consistency, with no
    /// operating-system expectation, and then checks the binding generation.
    /// </summary>
    internal static ExecutionNativeColdCleanupRecoveryDescriptor RequireForResponse(
        ExecutionNativeColdCleanupRecoveryDescriptor descriptor,
        string accountId,
        string machineId,
        string targetId,
        string bindingGeneration)
    {
        // Checked here because the route below reads Pin.ExecutionId before RequireCore runs.
        if (descriptor?.Pin is null) throw Invalid("descriptor_pin_required");
        var route = new ExecutionNativeWorkRouteBinding(accountId, machineId, targetId, descriptor.Pin.ExecutionId);
        var result = RequireCore(descriptor, descriptor.Pin, route, null);
        if (!string.Equals(result.Pin.MachineBindingGeneration, bindingGeneration, StringComparison.Ordinal))
        {
            throw Invalid("binding_generation_mismatch");
        }
        return result;
    }

    private static ExecutionNativeColdCleanupRecoveryDescriptor RequireCore(
        ExecutionNativeColdCleanupRecoveryDescriptor descriptor,
        ExecutionNativeAtStartCleanupPin expectedPin,
        ExecutionNativeWorkRouteBinding authenticatedRoute,
        string expectedOperatingSystem)
    {
        // A missing caller expectation is a plain argument error, while a faulty descriptor gets
        // coded protocol errors.
        ArgumentNullException.ThrowIfNull(expectedPin);
        ArgumentNullException.ThrowIfNull(authenticatedRoute);
        if (descriptor is null) throw Invalid("descriptor_required");
        if (descriptor.Pin is null || descriptor.StartedIsolationProof is null) throw Invalid("descriptor_fields_required");
        if (!string.Equals(descriptor.ContractVersion, ContractVersion, StringComparison.Ordinal)) throw Invalid("contract_version_invalid");
        ExecutionNativeAtStartCleanupPin canonicalExpected, canonicalDescriptor;
        try
        {
            // Both pins are normalized against the same route, and only these canonical forms are
            // compared and used from here on.
            canonicalExpected = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                expectedPin,
                authenticatedRoute.AccountId,
                authenticatedRoute.MachineId,
                authenticatedRoute.TargetId);
            canonicalDescriptor = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                descriptor.Pin,
                authenticatedRoute.AccountId,
                authenticatedRoute.MachineId,
                authenticatedRoute.TargetId);
        }
        catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
        // Both pins must carry the route's execution id, even though the pin protocol checked only
        // account, machine and target.
        if (!string.Equals(canonicalExpected.ExecutionId, authenticatedRoute.ExecutionId, StringComparison.Ordinal) ||
            !string.Equals(canonicalDescriptor.ExecutionId, authenticatedRoute.ExecutionId, StringComparison.Ordinal))
        {
            throw Invalid("authenticated_route_mismatch");
        }
        string expectedPinJson, descriptorPinJson;
        try
        {
            expectedPinJson = ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(canonicalExpected);
            descriptorPinJson = ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(canonicalDescriptor);
        }
        catch (ExecutionNativeAtStartCleanupContractException exception) { throw Invalid(exception.Code); }
        // Comparing canonical JSON compares every pin field in one step.
        if (!string.Equals(descriptorPinJson, expectedPinJson, StringComparison.Ordinal))
        {
            throw Invalid("pin_mismatch");
        }
        // The proof protocol validates the proof against this identity, which is built from the
        // expected pin.
        var identity = new ExecutionNativeMachineIdentity
        {
            ContractVersion = "dramenex.native-work.v1",
            AccountId = canonicalExpected.AccountId,
            MachineId = canonicalExpected.MachineId,
            TargetId = canonicalExpected.TargetId,
            RunId = canonicalExpected.RunId,
            AttemptId = canonicalExpected.AttemptId,
            OperationId = canonicalExpected.OperationId,
            ExecutionId = canonicalExpected.ExecutionId,
            Fence = canonicalExpected.Fence
        };
        ExecutionNativeStartedIsolationProof proof;
        try
        {
            // The process scope id comes from the proof itself; claim id and binding generation
            // come from the expected pin.
            proof = ExecutionNativeStartedIsolationProofProtocol.RequireProof(
                descriptor.StartedIsolationProof,
                identity,
                canonicalExpected.ClaimId,
                canonicalExpected.MachineBindingGeneration,
                descriptor.StartedIsolationProof?.ProcessScopeId ?? string.Empty,
                expectedOperatingSystem);
        }
        catch (ExecutionNativeStartedIsolationProofProtocolException exception) { throw Invalid(exception.Code); }
        // Ties the proof to this exact pin: its recorded digest must equal the digest computed
        // from the canonical expected pin.
        if (!string.Equals(proof.StartPinDigest, ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(canonicalExpected), StringComparison.Ordinal))
        {
            throw Invalid("started_proof_pin_digest_mismatch");
        }
        if (!string.Equals(proof.CanonicalWorkPlanDigest, canonicalExpected.CanonicalWorkPlanDigest, StringComparison.Ordinal))
        {
            throw Invalid("started_proof_work_plan_digest_mismatch");
        }
        // The result holds a copy of the canonical descriptor pin and the proof object returned by
        // RequireProof.
        return new ExecutionNativeColdCleanupRecoveryDescriptor
        {
            ContractVersion = descriptor.ContractVersion,
            Pin = canonicalDescriptor with { },
            StartedIsolationProof = proof
        };
    }

    /// <summary>
    /// The optional container and evidence records are copied only when present, and null stays
    /// null.
    /// </summary>
    private static ExecutionNativeStartedIsolationProof SnapshotProof(ExecutionNativeStartedIsolationProof proof)
        => proof with
        {
            Identity = proof.Identity with { },
            IsolationBinding = proof.IsolationBinding with { },
            ContainerScopeEvidence = proof.ContainerScopeEvidence is null ? null : proof.ContainerScopeEvidence with { },
            MxcScopeEvidence = proof.MxcScopeEvidence is null ? null : proof.MxcScopeEvidence with { }
        };

    /// <summary>
    /// A missing property, a non-string value or a null value all give
    /// descriptor_json_value_invalid.
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            throw Invalid("descriptor_json_value_invalid");
        }
        return value.GetString() ?? throw Invalid("descriptor_json_value_invalid");
    }

    /// <summary>
    /// Recursion depth stays within the parser's MaxDepth of 8.
    /// </summary>
    private static bool ContainsDuplicateProperties(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || ContainsDuplicateProperties(property.Value)) return true;
            }
        }
        else if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) if (ContainsDuplicateProperties(item)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so each call site throws and the compiler sees
    /// the branch end.
    /// </summary>
    private static ExecutionNativeColdCleanupRecoveryDescriptorProtocolException Invalid(string code)
        => new(code);
}

public sealed partial class ExecutionNativeColdCleanupRecoveryDescriptorProtocolException : ArgumentException
{
    /// <summary>
    /// The code doubles as the ArgumentException message.
    /// </summary>
    public ExecutionNativeColdCleanupRecoveryDescriptorProtocolException(string code) : base(code) => Code = code;

    public string Code { get; }
}
