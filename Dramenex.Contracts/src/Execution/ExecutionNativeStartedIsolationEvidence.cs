/*
 * Defines the isolation binding and the started-isolation evidence records, plus a policy that
 * builds, checks and canonically serializes that evidence. FromProof derives evidence by sending a
 * proof through the proof protocol's own canonical serialize-then-parse step. Require validates
 * the expected values and re-derives evidence from the proof. It then demands exact record
 * equality with the supplied evidence. SerializeCanonical writes one fixed compact JSON shape.
 * ParseCanonical accepts a string only if re-serializing the parsed evidence reproduces it
 * exactly, character for character. Most failures throw
 * ExecutionNativeStartedIsolationProofProtocolException, but binding failures inside
 * SerializeCanonical and ParseCanonical surface as ExecutionNativeIsolationPolicyException.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

public sealed class ExecutionNativeStartedIsolationProofProtocolException(string code) : ArgumentException(code)
{
    public string Code { get; } = code;
}

/// <summary>
/// Record value equality compares all three strings ordinally, which the mismatch checks in Require
/// depend on.
/// </summary>
public sealed record ExecutionNativeIsolationBinding(string IsolationProfile, string IsolationPolicyRevision,
    string IsolationCapabilityDigest);

/// <summary>
/// Contract-local, canonical-bounded copy of the host's started isolation evidence.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeStartedIsolationEvidence(
    ExecutionNativeIsolationBinding IsolationBinding,
    string StartPinDigest,
    string CanonicalWorkPlanDigest,
    string StartedIsolationProofDigest);

public static class ExecutionNativeStartedIsolationEvidencePolicy
{
    /// <summary>
    /// This is a UTF-8 byte limit, enforced both after writing and before parsing.
    /// </summary>
    public const int MaximumCanonicalJsonBytes = 4096;

    /// <summary>
    /// The round trip means that a proof the protocol cannot serialize and re-parse throws here.
    /// The proof's ProofDigest becomes StartedIsolationProofDigest.
    /// </summary>
    public static ExecutionNativeStartedIsolationEvidence FromProof(ExecutionNativeStartedIsolationProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        var parsed = ExecutionNativeStartedIsolationProofProtocol.ParseCanonical(
            ExecutionNativeStartedIsolationProofProtocol.SerializeCanonical(proof));
        return new ExecutionNativeStartedIsolationEvidence(parsed.IsolationBinding with { },
            parsed.StartPinDigest, parsed.CanonicalWorkPlanDigest, parsed.ProofDigest);
    }

    public static ExecutionNativeStartedIsolationEvidence Require(
        ExecutionNativeStartedIsolationEvidence evidence,
        ExecutionNativeStartedIsolationProof proof,
        ExecutionNativeIsolationBinding expectedIsolationBinding,
        string expectedCanonicalWorkPlanDigest,
        string expectedStartPinDigest,
        string? targetOperatingSystem = null)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(expectedIsolationBinding);
        // Null evidence is reported with a protocol code, while a null proof or binding throws
        // ArgumentNullException.
        if (evidence is null
            || !ExecutionWorkIdentityPolicy.IsDigest(expectedCanonicalWorkPlanDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(expectedStartPinDigest))
            throw Invalid("started_isolation_evidence_invalid");

        ExecutionNativeIsolationBinding expected;
        try
        {
            // Re-raises policy failures under this class's exception type.
            expected = ExecutionNativeIsolationPolicy.Require(expectedIsolationBinding, targetOperatingSystem);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            throw Invalid("started_isolation_evidence_binding_invalid");
        }

        var startedEvidence = FromProof(proof);
        // The first three checks tie the evidence to the caller's expectations. The last check
        // also covers the proof digest. For example, evidence with matching pins but a different
        // StartedIsolationProofDigest fails only there.
        if (evidence.IsolationBinding != expected
            || evidence.StartPinDigest != expectedStartPinDigest
            || evidence.CanonicalWorkPlanDigest != expectedCanonicalWorkPlanDigest
            || evidence != startedEvidence)
            throw Invalid("started_isolation_evidence_mismatch");
        // Returns a copy with a fresh binding record.
        return evidence with { IsolationBinding = evidence.IsolationBinding with { } };
    }

    public static string SerializeCanonical(ExecutionNativeStartedIsolationEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (!ExecutionWorkIdentityPolicy.IsDigest(evidence.StartPinDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(evidence.CanonicalWorkPlanDigest)
            || !ExecutionWorkIdentityPolicy.IsDigest(evidence.StartedIsolationProofDigest))
            throw Invalid("started_isolation_evidence_invalid");
        // Not caught here, so an invalid binding throws ExecutionNativeIsolationPolicyException.
        ExecutionNativeIsolationPolicy.Require(evidence.IsolationBinding);

        var buffer = new ArrayBufferWriter<byte>();
        // Fixed property order with no indentation makes the output canonical. The actual nesting
        // is two levels, within MaxDepth 3.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, MaxDepth = 3 }))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("isolationBinding");
            writer.WriteStartObject();
            writer.WriteString("isolationProfile", evidence.IsolationBinding.IsolationProfile);
            writer.WriteString("isolationPolicyRevision", evidence.IsolationBinding.IsolationPolicyRevision);
            writer.WriteString("isolationCapabilityDigest", evidence.IsolationBinding.IsolationCapabilityDigest);
            writer.WriteEndObject();
            writer.WriteString("startPinDigest", evidence.StartPinDigest);
            writer.WriteString("canonicalWorkPlanDigest", evidence.CanonicalWorkPlanDigest);
            writer.WriteString("startedIsolationProofDigest", evidence.StartedIsolationProofDigest);
            writer.WriteEndObject();
        }
        // Size is checked only after writing, since it depends on the encoded length.
        if (buffer.WrittenCount > MaximumCanonicalJsonBytes) throw Invalid("started_isolation_evidence_too_large");
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public static ExecutionNativeStartedIsolationEvidence ParseCanonical(string canonicalJson)
    {
        ArgumentNullException.ThrowIfNull(canonicalJson);
        // With throwOnInvalidBytes, a string containing unpaired surrogates throws during encoding
        // instead of being silently replaced.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetBytes(canonicalJson);
        // An empty string is rejected, and size is measured in bytes, not chars.
        if (bytes.Length is 0 or > MaximumCanonicalJsonBytes)
            throw Invalid("started_isolation_evidence_size_invalid");
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 3 });
            // Duplicates are rejected here so the serializer never gets to pick one of the
            // repeated values.
            if (document.RootElement.ValueKind != JsonValueKind.Object || ContainsDuplicateProperties(document.RootElement))
                throw Invalid("started_isolation_evidence_shape_invalid");

            // Web defaults give camelCase names. With case-insensitivity off and unmapped members
            // disallowed, "StartPinDigest" or any extra field fails.
            var evidence = JsonSerializer.Deserialize<ExecutionNativeStartedIsolationEvidence>(
                bytes,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)
                {
                    PropertyNameCaseInsensitive = false,
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                    MaxDepth = 3
                }) ?? throw Invalid("started_isolation_evidence_shape_invalid");
            // Rejects valid but non-canonical JSON. For example, whitespace, reordered properties
            // or different escaping all parse, yet fail this string comparison.
            if (!string.Equals(SerializeCanonical(evidence), canonicalJson, StringComparison.Ordinal))
                throw Invalid("started_isolation_evidence_not_canonical");
            return evidence with { IsolationBinding = evidence.IsolationBinding with { } };
        }
        catch (JsonException)
        {
            // Only JsonException is mapped to a code. Exceptions from SerializeCanonical propagate
            // unchanged.
            throw Invalid("started_isolation_evidence_json_invalid");
        }
    }

    /// <summary>
    /// Recurses through nested objects and arrays, comparing names ordinally within each object.
    /// </summary>
    private static bool ContainsDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
                if (!names.Add(property.Name) || ContainsDuplicateProperties(property.Value)) return true;
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) if (ContainsDuplicateProperties(item)) return true;
        }

        return false;
    }

    private static ExecutionNativeStartedIsolationProofProtocolException Invalid(string code) => new(code);
}
