/*
 * Converts a validated worker invocation input to a compact canonical JSON snapshot and strictly
 * parses one back. Serialize rebuilds the environment from literal and secret-handle entries and
 * revalidates everything through ExecutionInputPolicy.Require. It checks the recomputed digest
 * against the stored one, then writes fields in a fixed order, with parameters and environment
 * sorted ordinally. Deserialize enforces size and UTF-8 limits, requires exact object shapes,
 * revalidates against the caller's allowed environment names and compares digests. It then
 * reserializes the result and requires text identical to its input. Format failures raised here
 * are ExecutionInvocationSnapshotException values carrying a code string.
 */
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Execution;

/// <summary>Stable machine-readable reason for invalid execution input.</summary>
public sealed class ExecutionInputValidationException(string code) : ArgumentException(code)
{
    /// <summary>
    /// Holds the same string that is passed to the base class as the exception message.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Versioned canonical wire encoding for worker invocation input.</summary>
public static class ExecutionInvocationSnapshot
{
    /// <summary>
    /// Written into every snapshot; Deserialize rejects any other value with unsupported_version.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// 1,048,576 is 1024 × 1024. Serialize checks it against the encoded byte length, and
    /// Deserialize checks it against both the character count and the UTF-8 byte count.
    /// </summary>
    public const int MaximumPayloadBytes = 1_048_576;
    /// <summary>
    /// The three count limits below are enforced only while reading a snapshot.
    /// </summary>
    private const int MaximumArguments = 256;
    private const int MaximumParameters = 256;
    private const int MaximumEnvironmentEntries = 128;

    public static string Serialize(ValidatedExecutionInvocationInput invocation)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // These entries are validated, and their names also form the allowed-names set, so every
        // name the invocation already carries counts as allowed on this path.
        var environment = ToEnvironmentEntries(invocation);
        var snapshotNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in environment) snapshotNames.Add(entry.Name);
        // Revalidates instead of trusting the input; everything written below comes from this
        // result, not from the invocation.
        var validated = ExecutionInputPolicy.Require(ToIdentityDto(invocation.Identity),
            invocation.Arguments, invocation.Parameters, environment, snapshotNames);
        // Ordinal comparison, so a digest that differs only in letter case still fails.
        if (!string.Equals(validated.InvocationDigest, invocation.InvocationDigest, StringComparison.Ordinal))
            throw Invalid("invocation_digest_mismatch");

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default, Indented = false, SkipValidation = false
        }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", CurrentVersion);
            writer.WritePropertyName("identity");
            // The identity is taken from the validated result, so the written values are exactly
            // what Require produced.
            WriteIdentity(writer, ToIdentityDto(validated.Identity));
            writer.WritePropertyName("arguments");
            writer.WriteStartArray();
            // Arguments keep their given order; unlike parameters and environment they are not
            // sorted.
            foreach (var argument in validated.Arguments) writer.WriteStringValue(argument);
            writer.WriteEndArray();
            writer.WritePropertyName("parameters");
            writer.WriteStartArray();
            // Sorting by ordinal name makes the output independent of input order. Deserialize
            // relies on this: parameters given as "b", "a" are written as "a", "b", so a snapshot
            // listing "b" first fails as noncanonical.
            foreach (var parameter in validated.Parameters.OrderBy(static value => value.Name, StringComparer.Ordinal))
                WriteParameter(writer, parameter);
            writer.WriteEndArray();
            writer.WritePropertyName("environment");
            writer.WriteStartArray();
            // Literal and secret entries are interleaved by name here, even though
            // ToEnvironmentEntries lists all literals before all secret handles.
            foreach (var entry in ToEnvironmentEntries(validated)
                .OrderBy(static value => value.Name, StringComparer.Ordinal))
                WriteEnvironmentEntry(writer, entry);
            writer.WriteEndArray();
            writer.WriteString("invocationDigest", validated.InvocationDigest);
            writer.WriteEndObject();
        }

        // Checked on the finished UTF-8 bytes, after writing, so the limit applies to the exact
        // text returned.
        if (stream.Length > MaximumPayloadBytes) throw Invalid("snapshot_too_large");
        // The strict decoder throws on invalid bytes; the writer's output is valid UTF-8, so this
        // is a straight conversion.
        return StrictUtf8.GetString(stream.ToArray());
    }

    public static ValidatedExecutionInvocationInput Deserialize(
        string serialized, IReadOnlySet<string> allowedEnvironmentNames)
    {
        ArgumentNullException.ThrowIfNull(serialized);
        ArgumentNullException.ThrowIfNull(allowedEnvironmentNames);
        // A cheap pre-check before encoding: every UTF-16 character yields at least one UTF-8
        // byte, so a string over the limit in characters is over it in bytes too.
        if (serialized.Length > MaximumPayloadBytes) throw Invalid("snapshot_too_large");
        byte[] utf8;
        // The throwing encoder turns lone surrogates into EncoderFallbackException, which is
        // reported as invalid_utf8.
        try { utf8 = StrictUtf8.GetBytes(serialized); }
        catch (EncoderFallbackException) { throw Invalid("invalid_utf8"); }
        // Multi-byte characters can push past the limit here; for example, 600,000 two-byte
        // characters become 1,200,000 bytes.
        if (utf8.Length > MaximumPayloadBytes) throw Invalid("snapshot_too_large");

        try
        {
            // Nesting deeper than 32 levels, trailing commas and comments all make parsing throw
            // JsonException.
            using var document = JsonDocument.Parse(utf8, new JsonDocumentOptions
            { MaxDepth = 32, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
            // The root must have exactly these six properties, no more and no fewer.
            var root = ReadObject(document.RootElement, "version", "identity", "arguments", "parameters",
                "environment", "invocationDigest");
            if (ReadInt32(root["version"], "invalid_version") != CurrentVersion) throw Invalid("unsupported_version");
            var identity = ReadIdentity(root["identity"]);
            var arguments = ReadArguments(root["arguments"]);
            var parameters = ReadParameters(root["parameters"]);
            var environment = ReadEnvironment(root["environment"]);
            var digest = ReadString(root["invocationDigest"], "invalid_invocation_digest");
            // Copies the caller's set into an ordinal set, so name matching stays ordinal whatever
            // comparer the caller used.
            var authorized = new HashSet<string>(allowedEnvironmentNames, StringComparer.Ordinal);
            // Unlike Serialize, this checks environment names against the caller's authorized set
            // rather than against the snapshot's own names.
            var validated = ExecutionInputPolicy.Require(identity, arguments, parameters, environment, authorized);
            if (!string.Equals(validated.InvocationDigest, digest, StringComparison.Ordinal))
                throw Invalid("invocation_digest_mismatch");
            // Reserializing and comparing text rejects any variation in whitespace, property
            // order, escaping or element order. For example, a pretty-printed copy of a valid
            // snapshot fails here as noncanonical_snapshot. This also reruns all of Serialize's
            // checks.
            if (!string.Equals(Serialize(validated), serialized, StringComparison.Ordinal))
                throw Invalid("noncanonical_snapshot");
            return validated;
        }
        catch (JsonException) { throw Invalid("invalid_json"); }
    }

    /// <summary>
    /// Copies every field of the validated snapshot into a plain identity object, both for writing
    /// and for feeding Require.
    /// </summary>
    private static ExecutionWorkIdentity ToIdentityDto(ValidatedExecutionWorkIdentitySnapshot identity) => new()
    {
        ContractVersion = identity.ContractVersion, AccountId = identity.AccountId, WorkId = identity.WorkId,
        SourceClosureDigest = identity.SourceClosureDigest, RecipeId = identity.RecipeId,
        RecipeVersion = identity.RecipeVersion, RecipeDigest = identity.RecipeDigest,
        GraphInterfaceId = identity.GraphInterfaceId, GraphInterfaceVersion = identity.GraphInterfaceVersion,
        GraphInterfaceDigest = identity.GraphInterfaceDigest, ParameterDigest = identity.ParameterDigest,
        EnvironmentDigest = identity.EnvironmentDigest, WorkerTargetId = identity.WorkerTargetId,
        WorkerMachineId = identity.WorkerMachineId, ToolchainId = identity.ToolchainId,
        ToolchainDigest = identity.ToolchainDigest, JobId = identity.JobId, StageId = identity.StageId,
        AttemptId = identity.AttemptId, AttemptNumber = identity.AttemptNumber,
        PreviousAttemptId = identity.PreviousAttemptId, RunId = identity.RunId, NodeId = identity.NodeId,
        OperationKey = identity.OperationKey, ResultId = identity.ResultId
    };

    /// <summary>
    /// Lists literal pairs first, then secret handles, each carrying its own kind so the writer can
    /// tell them apart.
    /// </summary>
    private static ExecutionEnvironmentEntry[] ToEnvironmentEntries(ValidatedExecutionInvocationInput invocation) =>
        invocation.Environment.Select(static pair => ExecutionEnvironmentEntry.Literal(pair.Key, pair.Value))
            .Concat(invocation.SecretHandles.Select(static entry =>
                ExecutionEnvironmentEntry.SecretHandle(entry.Name, entry.ValueOrHandle))).ToArray();

    /// <summary>
    /// The property order written here defines the canonical form. ReadObject accepts any order,
    /// but the final text comparison in Deserialize does not.
    /// </summary>
    private static void WriteIdentity(Utf8JsonWriter writer, ExecutionWorkIdentity identity)
    {
        writer.WriteStartObject();
        writer.WriteString("contractVersion", identity.ContractVersion);
        writer.WriteString("accountId", identity.AccountId);
        writer.WriteString("workId", identity.WorkId);
        writer.WriteString("sourceClosureDigest", identity.SourceClosureDigest);
        writer.WriteString("recipeId", identity.RecipeId);
        writer.WriteString("recipeVersion", identity.RecipeVersion);
        writer.WriteString("recipeDigest", identity.RecipeDigest);
        writer.WriteString("graphInterfaceId", identity.GraphInterfaceId);
        writer.WriteString("graphInterfaceVersion", identity.GraphInterfaceVersion);
        writer.WriteString("graphInterfaceDigest", identity.GraphInterfaceDigest);
        writer.WriteString("parameterDigest", identity.ParameterDigest);
        writer.WriteString("environmentDigest", identity.EnvironmentDigest);
        writer.WriteString("workerTargetId", identity.WorkerTargetId);
        writer.WriteString("workerMachineId", identity.WorkerMachineId);
        writer.WriteString("toolchainId", identity.ToolchainId);
        writer.WriteString("toolchainDigest", identity.ToolchainDigest);
        writer.WriteString("jobId", identity.JobId);
        writer.WriteString("stageId", identity.StageId);
        writer.WriteString("attemptId", identity.AttemptId);
        writer.WriteNumber("attemptNumber", identity.AttemptNumber);
        // Writes an explicit null so the property is always present, because ReadIdentity requires
        // all 25 fields.
        if (identity.PreviousAttemptId is null) writer.WriteNull("previousAttemptId");
        else writer.WriteString("previousAttemptId", identity.PreviousAttemptId);
        writer.WriteString("runId", identity.RunId);
        writer.WriteString("nodeId", identity.NodeId);
        writer.WriteString("operationKey", identity.OperationKey);
        writer.WriteString("resultId", identity.ResultId);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A secret handle is stored under "handle" and every other kind under "value". This matches
    /// the exact shapes ReadParameters demands.
    /// </summary>
    private static void WriteParameter(Utf8JsonWriter writer, ExecutionParameter parameter)
    {
        var isSecret = parameter.Kind == ExecutionParameterKind.SecretHandle;
        writer.WriteStartObject();
        writer.WriteString("name", parameter.Name);
        writer.WriteString("kind", ParameterKindName(parameter.Kind));
        writer.WriteString(isSecret ? "handle" : "value", parameter.Value);
        writer.WriteEndObject();
    }

    private static void WriteEnvironmentEntry(Utf8JsonWriter writer, ExecutionEnvironmentEntry entry)
    {
        // Uses the same value/handle split as parameters, with the wire kinds "secret" and
        // "literal".
        var isSecret = entry.Kind == ExecutionEnvironmentEntryKind.SecretHandle;
        writer.WriteStartObject();
        writer.WriteString("name", entry.Name);
        writer.WriteString("kind", isSecret ? "secret" : "literal");
        writer.WriteString(isSecret ? "handle" : "value", entry.ValueOrHandle);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The inverse of the kind switch in ReadParameters; an unknown enum value throws instead of
    /// writing an unreadable name.
    /// </summary>
    private static string ParameterKindName(ExecutionParameterKind kind) => kind switch
    {
        ExecutionParameterKind.String => "string",
        ExecutionParameterKind.Integer => "integer",
        ExecutionParameterKind.Decimal => "decimal",
        ExecutionParameterKind.Boolean => "boolean",
        ExecutionParameterKind.Json => "json",
        ExecutionParameterKind.SecretHandle => "secret",
        _ => throw Invalid("unsupported_parameter_kind")
    };

    /// <summary>
    /// All 25 fields are required. Every field is a string except attemptNumber, which must fit
    /// Int64, and previousAttemptId, which may be null.
    /// </summary>
    private static ExecutionWorkIdentity ReadIdentity(JsonElement element)
    {
        var fields = ReadObject(element, "contractVersion", "accountId", "workId", "sourceClosureDigest",
            "recipeId", "recipeVersion", "recipeDigest", "graphInterfaceId", "graphInterfaceVersion",
            "graphInterfaceDigest", "parameterDigest", "environmentDigest", "workerTargetId", "workerMachineId",
            "toolchainId", "toolchainDigest", "jobId", "stageId", "attemptId", "attemptNumber",
            "previousAttemptId", "runId", "nodeId", "operationKey", "resultId");
        return new ExecutionWorkIdentity
        {
            ContractVersion = ReadString(fields["contractVersion"], "invalid_identity"),
            AccountId = ReadString(fields["accountId"], "invalid_identity"),
            WorkId = ReadString(fields["workId"], "invalid_identity"),
            SourceClosureDigest = ReadString(fields["sourceClosureDigest"], "invalid_identity"),
            RecipeId = ReadString(fields["recipeId"], "invalid_identity"),
            RecipeVersion = ReadString(fields["recipeVersion"], "invalid_identity"),
            RecipeDigest = ReadString(fields["recipeDigest"], "invalid_identity"),
            GraphInterfaceId = ReadString(fields["graphInterfaceId"], "invalid_identity"),
            GraphInterfaceVersion = ReadString(fields["graphInterfaceVersion"], "invalid_identity"),
            GraphInterfaceDigest = ReadString(fields["graphInterfaceDigest"], "invalid_identity"),
            ParameterDigest = ReadString(fields["parameterDigest"], "invalid_identity"),
            EnvironmentDigest = ReadString(fields["environmentDigest"], "invalid_identity"),
            WorkerTargetId = ReadString(fields["workerTargetId"], "invalid_identity"),
            WorkerMachineId = ReadString(fields["workerMachineId"], "invalid_identity"),
            ToolchainId = ReadString(fields["toolchainId"], "invalid_identity"),
            ToolchainDigest = ReadString(fields["toolchainDigest"], "invalid_identity"),
            JobId = ReadString(fields["jobId"], "invalid_identity"),
            StageId = ReadString(fields["stageId"], "invalid_identity"),
            AttemptId = ReadString(fields["attemptId"], "invalid_identity"),
            AttemptNumber = ReadInt64(fields["attemptNumber"], "invalid_identity"),
            PreviousAttemptId = ReadNullableString(fields["previousAttemptId"], "invalid_identity"),
            RunId = ReadString(fields["runId"], "invalid_identity"),
            NodeId = ReadString(fields["nodeId"], "invalid_identity"),
            OperationKey = ReadString(fields["operationKey"], "invalid_identity"),
            ResultId = ReadString(fields["resultId"], "invalid_identity")
        };
    }

    private static string[] ReadArguments(JsonElement element)
    {
        RequireArray(element, "invalid_arguments");
        // The count is checked before any element is read; for example, 257 arguments fail with
        // too_many_arguments.
        if (element.GetArrayLength() > MaximumArguments) throw Invalid("too_many_arguments");
        return element.EnumerateArray().Select(static value => ReadString(value, "invalid_argument")).ToArray();
    }

    private static ExecutionParameter[] ReadParameters(JsonElement element)
    {
        RequireArray(element, "invalid_parameters");
        if (element.GetArrayLength() > MaximumParameters) throw Invalid("too_many_parameters");
        var parameters = new List<ExecutionParameter>(element.GetArrayLength());
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) throw Invalid("invalid_parameter");
            // Read as a subset first because the required shape depends on the kind, which is not
            // known yet.
            var fields = ReadSubsetObject(item, "name", "kind", "value", "handle");
            if (!fields.ContainsKey("name") || !fields.ContainsKey("kind"))
                throw Invalid("invalid_parameter");
            var kind = ReadString(fields["kind"], "invalid_parameter_kind");
            // The wire name "secret" maps to the SecretHandle kind.
            if (kind == "secret")
            {
                // Requires exactly name, kind and handle; a secret that also carries a "value"
                // property fails with invalid_field_shape.
                RequireExactShape(fields, "name", "kind", "handle");
                parameters.Add(new ExecutionParameter(
                    ReadString(fields["name"], "invalid_parameter"),
                    ExecutionParameterKind.SecretHandle,
                    ReadString(fields["handle"], "invalid_parameter")));
            }
            else
            {
                RequireExactShape(fields, "name", "kind", "value");
                // Kind names are case-sensitive; "String" is rejected as
                // unsupported_parameter_kind.
                var parameterKind = kind switch
                {
                    "string" => ExecutionParameterKind.String,
                    "integer" => ExecutionParameterKind.Integer,
                    "decimal" => ExecutionParameterKind.Decimal,
                    "boolean" => ExecutionParameterKind.Boolean,
                    "json" => ExecutionParameterKind.Json,
                    _ => throw Invalid("unsupported_parameter_kind")
                };
                parameters.Add(new ExecutionParameter(
                    ReadString(fields["name"], "invalid_parameter"),
                    parameterKind,
                    ReadString(fields["value"], "invalid_parameter")));
            }
        }
        return [.. parameters];
    }

    /// <summary>
    /// Uses the same two-step read as parameters, but accepts only the kinds "secret" and
    /// "literal".
    /// </summary>
    private static ExecutionEnvironmentEntry[] ReadEnvironment(JsonElement element)
    {
        RequireArray(element, "invalid_environment");
        if (element.GetArrayLength() > MaximumEnvironmentEntries)
            throw Invalid("too_many_environment_entries");
        var entries = new List<ExecutionEnvironmentEntry>(element.GetArrayLength());
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) throw Invalid("invalid_environment_entry");
            var fields = ReadSubsetObject(item, "name", "kind", "value", "handle");
            if (!fields.ContainsKey("name") || !fields.ContainsKey("kind"))
                throw Invalid("invalid_environment_entry");
            var kind = ReadString(fields["kind"], "invalid_environment_kind");
            if (kind == "secret")
            {
                RequireExactShape(fields, "name", "kind", "handle");
                entries.Add(ExecutionEnvironmentEntry.SecretHandle(
                    ReadString(fields["name"], "invalid_environment_entry"),
                    ReadString(fields["handle"], "invalid_environment_entry")));
            }
            else if (kind == "literal")
            {
                RequireExactShape(fields, "name", "kind", "value");
                entries.Add(ExecutionEnvironmentEntry.Literal(
                    ReadString(fields["name"], "invalid_environment_entry"),
                    ReadString(fields["value"], "invalid_environment_entry")));
            }
            else throw Invalid("unsupported_environment_kind");
        }
        return [.. entries];
    }

    /// <summary>
    /// Requires exactly the expected property names, in any order, compared ordinally. Duplicate
    /// names are rejected here because the parsed document itself keeps them.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadObject(JsonElement element, params string[] expectedProperties)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid("invalid_object");
        var expected = new HashSet<string>(expectedProperties, StringComparer.Ordinal);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!expected.Contains(property.Name)) throw Invalid("unknown_field");
            if (!fields.TryAdd(property.Name, property.Value)) throw Invalid("duplicate_field");
        }
        // Unknown and duplicate names have already been rejected, so a smaller count can only mean
        // a property is missing.
        if (fields.Count != expected.Count) throw Invalid("missing_field");
        return fields;
    }

    /// <summary>
    /// Unlike ReadObject, missing properties are allowed here; callers check the final shape with
    /// RequireExactShape.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadSubsetObject(
        JsonElement element, params string[] allowedProperties)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid("invalid_object");
        var allowed = new HashSet<string>(allowedProperties, StringComparer.Ordinal);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name)) throw Invalid("unknown_field");
            if (!fields.TryAdd(property.Name, property.Value)) throw Invalid("duplicate_field");
        }
        return fields;
    }

    private static void RequireExactShape(
        Dictionary<string, JsonElement> fields, params string[] expectedProperties)
    {
        // Equal counts plus every expected name being present together rule out extra properties.
        if (fields.Count != expectedProperties.Length
            || expectedProperties.Any(name => !fields.ContainsKey(name)))
            throw Invalid("invalid_field_shape");
    }

    private static void RequireArray(JsonElement element, string code)
    {
        if (element.ValueKind != JsonValueKind.Array) throw Invalid(code);
    }

    /// <summary>
    /// Rejects numbers, booleans and null, so a string field given as 5 fails rather than being
    /// converted.
    /// </summary>
    private static string ReadString(JsonElement element, string code) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() ?? throw Invalid(code) : throw Invalid(code);

    /// <summary>
    /// JSON null becomes C# null; any other non-string value fails.
    /// </summary>
    private static string? ReadNullableString(JsonElement element, string code) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? throw Invalid(code),
        JsonValueKind.Null => null,
        _ => throw Invalid(code)
    };

    /// <summary>
    /// Fails for non-numbers and for numbers that do not fit the target type; ReadInt64 below
    /// follows the same pattern.
    /// </summary>
    private static int ReadInt32(JsonElement element, string code) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value : throw Invalid(code);

    private static long ReadInt64(JsonElement element, string code) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value) ? value : throw Invalid(code);

    /// <summary>
    /// Failures raised by this class use this snapshot exception type, not
    /// ExecutionInputValidationException.
    /// </summary>
    private static ExecutionInvocationSnapshotException Invalid(string code) => new(code);
    /// <summary>
    /// Writes no byte-order mark and throws on invalid data instead of substituting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}

/// <summary>
/// Code holds the same string as the exception message, so callers can branch on it.
/// </summary>
public sealed class ExecutionInvocationSnapshotException(string code) : ArgumentException(code)
{
    public string Code { get; } = code;
}
