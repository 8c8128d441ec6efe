/*
 * Validates, serializes, parses and hashes a fixed set of identifiers, digests and a start time
 * that describe one execution start. RequireShape checks the format of each field, and RequirePin
 * adds a match against an expected account, machine and target. SerializeCanonical writes the
 * fields in a fixed order as compact JSON. ParseCanonicalPin accepts only text that serializes
 * back to exactly the same string. ComputePinDigest hashes a domain-prefixed copy of that
 * canonical form. Validation failures throw ExecutionNativeAtStartCleanupContractException built
 * from a short code string, and null pins throw ArgumentNullException.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

public sealed partial record ExecutionNativeAtStartCleanupPin
{
    public required string ContractVersion { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string RunId { get; init; }
    public required string AttemptId { get; init; }
    public required string OperationId { get; init; }
    /// <summary>
    /// Must read "native-v1:&lt;sequence&gt;:sha256:&lt;64 lowercase hex&gt;", and that hex must
    /// equal GrantGeneration without its "sha256:" prefix.
    /// </summary>
    public required string Fence { get; init; }
    public required string ClaimId { get; init; }
    public required string AdmissionLeaseId { get; init; }
    public required string AdmissionReservationDigest { get; init; }
    public required string GrantId { get; init; }
    public required string GrantGeneration { get; init; }
    public required string MachineBindingGeneration { get; init; }
    public required string WorkIdentityDigest { get; init; }
    public required string PayloadHash { get; init; }
    public required string CanonicalWorkPlanDigest { get; init; }
    public required string InvocationDigest { get; init; }
    /// <summary>
    /// Must be greater than zero, and is serialized as a JSON number rather than a string.
    /// </summary>
    public required long StartedAtUnixMilliseconds { get; init; }
}

public static partial class ExecutionNativeAtStartCleanupPinProtocol
{
    public const string ContractVersion = "dramenex.native-at-start-cleanup-pin.v1";
    /// <summary>
    /// Caps both the serializer's output and the parser's input, counted in UTF-8 bytes.
    /// </summary>
    public const int MaximumCanonicalJsonBytes = 32 * 1024;
    /// <summary>
    /// Allows 1 to 512 characters with no C0 control character and no DEL; RequireSafe adds a
    /// tighter limit for each field.
    /// </summary>
    private static readonly Regex SafeValue = new(@"\A[^\x00-\x1f\x7f]{1,512}\z", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Requires lowercase hex only, so a digest written with uppercase A-F is rejected.
    /// </summary>
    private static readonly Regex Digest = new(@"\Asha256:[a-f0-9]{64}\z", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Takes bare hex with no "sha256:" prefix, unlike the Digest pattern.
    /// </summary>
    private static readonly Regex PayloadHash = new(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Holds the twenty JSON names that SerializeCanonical writes; parsed input must contain
    /// exactly this set.
    /// </summary>
    private static readonly IReadOnlySet<string> Properties = new HashSet<string>(StringComparer.Ordinal)
    {
        "contractVersion","accountId","machineId","targetId","executionId","runId","attemptId","operationId","fence",
        "claimId","admissionLeaseId","admissionReservationDigest","grantId","grantGeneration","machineBindingGeneration",
        "workIdentityDigest","payloadHash","canonicalWorkPlanDigest","invocationDigest","startedAtUnixMilliseconds",
    };
    /// <summary>
    /// Throws on unpaired surrogates instead of replacing them, which lets RequireSafe and
    /// ParseCanonicalPin reject such strings.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Checks the three expected values first, then the pin's shape, then compares the route
    /// ordinally.
    /// </summary>
    public static ExecutionNativeAtStartCleanupPin RequirePin(
        ExecutionNativeAtStartCleanupPin pin,
        string expectedAccountId,
        string expectedMachineId,
        string expectedTargetId)
    {
        ArgumentNullException.ThrowIfNull(pin);
        RequireSafe(expectedAccountId, 200, "expected_account_invalid");
        RequireSafe(expectedMachineId, 200, "expected_machine_invalid");
        RequireSafe(expectedTargetId, 200, "expected_target_invalid");
        RequireShape(pin);
        if (!string.Equals(pin.AccountId, expectedAccountId, StringComparison.Ordinal)
            || !string.Equals(pin.MachineId, expectedMachineId, StringComparison.Ordinal)
            || !string.Equals(pin.TargetId, expectedTargetId, StringComparison.Ordinal))
        {
            throw Invalid("pin_route_mismatch");
        }
        // The with expression returns a new record instance, so the caller never gets back the
        // object it passed in.
        return pin with { };
    }

    /// <summary>
    /// Runs RequireShape first, so any text this returns describes a pin that passes validation.
    /// </summary>
    public static string SerializeCanonical(ExecutionNativeAtStartCleanupPin pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        RequireShape(pin);
        var buffer = new ArrayBufferWriter<byte>();
        // A depth of 2 allows only the root object and its scalar values.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, MaxDepth = 2 }))
        {
            writer.WriteStartObject();
            writer.WriteString("contractVersion", pin.ContractVersion);
            writer.WriteString("accountId", pin.AccountId);
            writer.WriteString("machineId", pin.MachineId);
            writer.WriteString("targetId", pin.TargetId);
            writer.WriteString("executionId", pin.ExecutionId);
            writer.WriteString("runId", pin.RunId);
            writer.WriteString("attemptId", pin.AttemptId);
            writer.WriteString("operationId", pin.OperationId);
            writer.WriteString("fence", pin.Fence);
            writer.WriteString("claimId", pin.ClaimId);
            writer.WriteString("admissionLeaseId", pin.AdmissionLeaseId);
            writer.WriteString("admissionReservationDigest", pin.AdmissionReservationDigest);
            writer.WriteString("grantId", pin.GrantId);
            writer.WriteString("grantGeneration", pin.GrantGeneration);
            writer.WriteString("machineBindingGeneration", pin.MachineBindingGeneration);
            writer.WriteString("workIdentityDigest", pin.WorkIdentityDigest);
            writer.WriteString("payloadHash", pin.PayloadHash);
            writer.WriteString("canonicalWorkPlanDigest", pin.CanonicalWorkPlanDigest);
            writer.WriteString("invocationDigest", pin.InvocationDigest);
            writer.WriteNumber("startedAtUnixMilliseconds", pin.StartedAtUnixMilliseconds);
            writer.WriteEndObject();
        }
        // The size is checked after writing, because escaping can make the output longer than the
        // raw strings.
        if (buffer.WrittenCount > MaximumCanonicalJsonBytes)
        {
            throw Invalid("pin_json_too_large");
        }
        return StrictUtf8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Enforces encoding, size, JSON syntax, the exact property set, value types, shape, route, and
    /// finally the canonical form.
    /// </summary>
    public static ExecutionNativeAtStartCleanupPin ParseCanonicalPin(
        string json,
        string expectedAccountId,
        string expectedMachineId,
        string expectedTargetId)
    {
        if (json is null)
        {
            throw Invalid("pin_json_required");
        }
        byte[] bytes;
        try
        {
            bytes = StrictUtf8.GetBytes(json);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid("pin_json_invalid_utf8");
        }
        // An empty string fails here too and uses the same too-large code.
        if (bytes.Length is 0 || bytes.Length > MaximumCanonicalJsonBytes)
        {
            throw Invalid("pin_json_too_large");
        }
        JsonDocument document;
        try
        {
            // JsonDocument accepts duplicate property names, so the loop below checks for them.
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                MaxDepth = 2,
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            });
        }
        catch (JsonException)
        {
            throw Invalid("pin_json_invalid");
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("pin_json_object_required");
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Add returns false for a name seen before, so one pass catches both unknown and
            // duplicate names.
            foreach (var property in root.EnumerateObject())
            {
                if (!Properties.Contains(property.Name) || !seen.Add(property.Name))
                {
                    throw Invalid("pin_json_properties_invalid");
                }
            }
            // Catches missing names: a document with only 19 of the known properties passes the
            // loop but fails here.
            if (!seen.SetEquals(Properties))
            {
                throw Invalid("pin_json_properties_invalid");
            }
            // RequirePin performs the shape and route checks, so ReadString and ReadInt64 only
            // need to check JSON types.
            var result = RequirePin(new ExecutionNativeAtStartCleanupPin
            {
                ContractVersion = ReadString(root, "contractVersion"),
                AccountId = ReadString(root, "accountId"),
                MachineId = ReadString(root, "machineId"),
                TargetId = ReadString(root, "targetId"),
                ExecutionId = ReadString(root, "executionId"),
                RunId = ReadString(root, "runId"),
                AttemptId = ReadString(root, "attemptId"),
                OperationId = ReadString(root, "operationId"),
                Fence = ReadString(root, "fence"),
                ClaimId = ReadString(root, "claimId"),
                AdmissionLeaseId = ReadString(root, "admissionLeaseId"),
                AdmissionReservationDigest = ReadString(root, "admissionReservationDigest"),
                GrantId = ReadString(root, "grantId"),
                GrantGeneration = ReadString(root, "grantGeneration"),
                MachineBindingGeneration = ReadString(root, "machineBindingGeneration"),
                WorkIdentityDigest = ReadString(root, "workIdentityDigest"),
                PayloadHash = ReadString(root, "payloadHash"),
                CanonicalWorkPlanDigest = ReadString(root, "canonicalWorkPlanDigest"),
                InvocationDigest = ReadString(root, "invocationDigest"),
                StartedAtUnixMilliseconds = ReadInt64(root, "startedAtUnixMilliseconds"),
            }, expectedAccountId, expectedMachineId, expectedTargetId);
            if (!string.Equals(SerializeCanonical(result), json, StringComparison.Ordinal))
            {
                throw Invalid("pin_json_not_canonical");
            }
            return result;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 label, including its trailing NUL, followed by the canonical JSON. The
    /// result has the same "sha256:"-prefixed lowercase form that the Digest pattern accepts.
    /// </summary>
    public static string ComputePinDigest(ExecutionNativeAtStartCleanupPin pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        var payload = StrictUtf8.GetBytes(SerializeCanonical(pin));
        var domain = StrictUtf8.GetBytes("dramenex.native-at-start-cleanup-pin/digest/v1\0");
        var input = new byte[domain.Length + payload.Length];
        domain.CopyTo(input, 0);
        payload.CopyTo(input, domain.Length);
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private static void RequireShape(ExecutionNativeAtStartCleanupPin pin)
    {
        // The contract version is checked first, so a pin from another version is reported as such
        // before any field error.
        if (!string.Equals(pin.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            throw Invalid("pin_contract_version_invalid");
        }
        // Free-form identifiers are limited to 200 or 512 UTF-16 characters, and each one has its
        // own error code.
        foreach (var (value, maximum, code) in new[]
        {
            (pin.AccountId, 200, "account_id_invalid"),
            (pin.MachineId, 200, "machine_id_invalid"),
            (pin.TargetId, 200, "target_id_invalid"),
            (pin.ExecutionId, 200, "execution_id_invalid"),
            (pin.RunId, 200, "run_id_invalid"),
            (pin.AttemptId, 200, "attempt_id_invalid"),
            (pin.OperationId, 512, "operation_id_invalid"),
            (pin.Fence, 512, "fence_invalid"),
            (pin.ClaimId, 512, "claim_id_invalid"),
            (pin.AdmissionLeaseId, 200, "admission_lease_id_invalid"),
            (pin.GrantId, 200, "grant_id_invalid"),
            (pin.MachineBindingGeneration, 512, "machine_binding_generation_invalid"),
        })
        {
            RequireSafe(value, maximum, code);
        }
        RequireDigest(pin.AdmissionReservationDigest, "admission_reservation_digest_invalid");
        RequireDigest(pin.GrantGeneration, "grant_generation_invalid");
        RequireDigest(pin.WorkIdentityDigest, "work_identity_digest_invalid");
        RequireDigest(pin.CanonicalWorkPlanDigest, "work_plan_digest_invalid");
        RequireDigest(pin.InvocationDigest, "invocation_digest_invalid");
        if (pin.PayloadHash is null || !PayloadHash.IsMatch(pin.PayloadHash))
        {
            throw Invalid("payload_hash_invalid");
        }
        if (pin.StartedAtUnixMilliseconds <= 0)
        {
            throw Invalid("started_at_invalid");
        }
        // For example, "native-v1:7:sha256:<h>" passes when GrantGeneration is "sha256:<h>".
        // "native-v1:07:…" fails because 7 formats back as "7", and NumberStyles.None rejects
        // signs and whitespace.
        var parts = pin.Fence.Split(':');
        if (parts.Length != 4
            || !string.Equals(parts[0], "native-v1", StringComparison.Ordinal)
            || !long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var fenceSequence)
            || fenceSequence < 1
            || !string.Equals(fenceSequence.ToString(System.Globalization.CultureInfo.InvariantCulture), parts[1], StringComparison.Ordinal)
            || !string.Equals(parts[2], "sha256", StringComparison.Ordinal)
            || parts[3].Length != 64
            || parts[3].Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            || !string.Equals(pin.GrantGeneration, "sha256:" + parts[3], StringComparison.Ordinal))
        {
            throw Invalid("native_fence_invalid");
        }
    }

    private static string ReadString(JsonElement root, string property)
    {
        // A JSON null has kind Null rather than String, so it is rejected here.
        if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw Invalid("pin_json_value_invalid");
        }
        // With the kind already checked as String, this fallback only keeps the return type
        // non-null.
        return value.GetString() ?? throw Invalid("pin_json_value_invalid");
    }

    /// <summary>
    /// TryGetInt64 fails for numbers outside the long range or with a fractional part.
    /// </summary>
    private static long ReadInt64(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var number))
        {
            throw Invalid("pin_json_value_invalid");
        }
        return number;
    }

    /// <summary>
    /// The regex alone allows unpaired surrogates, so the strict encoder is run as well and its
    /// exception is mapped to the same code.
    /// </summary>
    private static void RequireSafe(string value, int maximumLength, string code)
    {
        // The length limit counts UTF-16 characters, and text made only of whitespace fails even
        // when it matches the regex.
        if (value is null || value.Length > maximumLength || string.IsNullOrWhiteSpace(value) || !SafeValue.IsMatch(value))
        {
            throw Invalid(code);
        }
        try
        {
            _ = StrictUtf8.GetByteCount(value);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid(code);
        }
    }

    private static void RequireDigest(string value, string code)
    {
        if (value is null || !Digest.IsMatch(value))
        {
            throw Invalid(code);
        }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each call site reads "throw Invalid(...)".
    /// </summary>
    private static ExecutionNativeAtStartCleanupContractException Invalid(string code) => new(code);
}
