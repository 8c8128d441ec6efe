/*
 * Validates workflow test specification and suite JSON, adding error diagnostics to a
 * caller-supplied list instead of throwing. It also provides helpers that read typed properties,
 * detect secret-like strings, canonicalize JSON and hash it. ValidateTestSpec is the entry point:
 * it unwraps an optional "spec" envelope and hands suites to ValidateSuite, which calls
 * ValidateTestSpec again for each listed test. For anything else it runs field checks, then the
 * fixture, clock and environment validators. Canonicalize followed by Sha256 gives the same digest
 * for JSON values that differ only in property order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextTests
{
    public const string SpecKind = "workflow-test-spec";
    public const string RunKind = "workflow-test-run";
    public const string SuiteKind = "workflow-test-suite";
    public const string EventType = "dramenex.workflow.vnext.test.updated";
    public const string SecretCanary = "sk_live_dramenex2512canaryNEVER";
    public static readonly IReadOnlyList<string> Surfaces = ["headless", "designer"];
    /// <summary>
    /// Allowed values for a spec's optional "kind" property; ValidateTestSpec matches them
    /// case-sensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = ["unit", "integration"];
    public static readonly IReadOnlyList<string> DefaultForbiddenEffects = [
        "wouldSend",
        "live-http",
        "live-secrets",
        "production",
    ];
    public static readonly IReadOnlyList<string> IntegrationRequirements = [
        "isolated",
        "fake-clock",
        "mocked-capabilities",
        "no-live-http",
        "no-live-secrets",
    ];
    public const string IdPrefix = "wtest_";
    public const string RunPrefix = "wtestrun_";
    public const string TestEnvironment = "test";
    public const string NonProductionBanner = "non-production";
    /// <summary>
    /// Used two ways: LooksLikeSecret searches string contents for these as case-insensitive
    /// substrings, and ContainsSecretValue compares each object property name, lowercased, against
    /// them exactly.
    /// </summary>
    private static readonly string[] SecretKeys = new[] {
        "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey",
        "accesstoken", "refreshtoken", "clientsecret", "pat", "rawresponse", "rawbody",
    };

    /// <summary>
    /// Exact, case-sensitive property names. ContainsSecretValue does not flag a property whose
    /// lowercased name is in SecretKeys if its exact name appears here. Every property value is
    /// still scanned either way.
    /// </summary>
    private static readonly HashSet<string> SchemaFields = new(StringComparer.Ordinal)
    {
        "recordKind", "id", "accountId", "profile", "applicationId", "surface",
        "spec", "graph", "grants", "config", "resources", "fixtures", "inputs", "events",
        "clock", "now", "fake", "mockedCapabilities", "expect", "nodes", "outputs", "logs", "state",
        "forbiddenEffects", "environment", "requirements", "isolated", "liveHttp",
        "liveSecrets", "required", "kind", "workflowVersionId", "versionId",
        "production", "banner", "fingerprint", "diffs", "path", "expected", "actual",
        "publish", "blocked", "decision", "reason", "ok", "outcome", "wouldSend", "source",
        "supported", "response", "message", "level", "status", "body", "from", "to",
        "name", "scope", "configured", "handle", "targetId", "method", "url",
        "simulate", "mode", "executionProfile", "trigger", "estimate", "idempotency",
        "policy", "key", "header", "report", "error", "category", "code", "retryable",
        "redaction", "steps", "output", "nodeId", "tests", "suite", "pin",
        "capabilities", "assertion", "assertions", "payload", "type", "fakeResponses",
        "recordedResponses", "recorded", "fake", "secretHandle", "liveSecret",
        "secretRef", "accessLiveSecrets", "usesLiveSecrets",
    };

    /// <summary>
    /// A missing account id falls back to "acc_demo". The application id and profile are passed
    /// through unchanged, even when null, along with the supplied clock value.
    /// </summary>
    public static WorkflowVNextTestStore CreateStore(string? accountId = null, string? applicationId = null, string? profile = null, long now = 2512000L)
        => new(accountId ?? "acc_demo", applicationId, profile, now);

    /// <summary>
    /// Any of the three record kinds counts; null or any other string does not.
    /// </summary>
    public static bool IsKind(string? kind) => kind == SpecKind || kind == RunKind || kind == SuiteKind;
    /// <summary>
    /// Decides on a single string. For example, "Authorization: Bearer x" passes because it
    /// contains "authorization" and "bearer ", and "pat_123" passes because "pat" is a key and
    /// "pat_" is a marker. A lone "my token" matches only if the canary or the inputs heuristic
    /// catches it.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        // Null, empty or whitespace-only strings are never treated as secrets.
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value!.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(value)) return true;
        // A key word alone is not enough; one of the "sk-", "pat_" or "bearer " markers must also
        // appear somewhere in the same string.
        return SecretKeys.Any(part => value.Contains(part, StringComparison.OrdinalIgnoreCase)
            && (value.Contains("sk-", StringComparison.OrdinalIgnoreCase) || value.Contains("pat_", StringComparison.OrdinalIgnoreCase) || value.Contains("bearer ", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first one. Only a non-object document, or
    /// a suite, ends the checks early.
    /// </summary>
    public static void ValidateTestSpec(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_test_spec", "Test specification must be an object.", path)); return; }

        JsonElement body = document;
        string bodyPath = path;
        // A document wrapping its body in an object-valued "spec" property is validated on that
        // inner object, and diagnostic paths gain the "/spec" segment.
        if (document.TryGetProperty("spec", out JsonElement spec) && spec.ValueKind == JsonValueKind.Object) { body = spec; bodyPath = path + "/spec"; }
        // Suites skip all single-test checks below; their entries are validated one by one through
        // ValidateSuite.
        if (StringProp(body, "recordKind") == SuiteKind) { ValidateSuite(body, bodyPath, diagnostics); return; }

        string? declaredKind = StringProp(body, "recordKind");
        // A missing recordKind is accepted. A present one passes if it names any of the three
        // kinds.
        if (declaredKind is not null && !IsKind(declaredKind)) diagnostics.Add(Error("unknown_record_kind", "recordKind must be workflow-test-spec.", bodyPath + "/recordKind"));
        // Scans the whole body, so a secret nested at any depth in fixtures, mocks or expectations
        // is reported once, at the body path.
        if (LooksLikeSecret(StringProp(body, "accountId")) || ContainsSecretValue(body)) diagnostics.Add(Error("secret_in_test", "Test specifications cannot contain secrets.", bodyPath));
        if (BoolProp(body, "production") == true) diagnostics.Add(Error("production_test_forbidden", "Tests cannot be marked production.", bodyPath + "/production"));

        if (string.IsNullOrWhiteSpace(StringProp(body, "id"))) diagnostics.Add(Error("missing_test_id", "Each test specification requires an id.", bodyPath + "/id"));
        if (string.IsNullOrWhiteSpace(StringProp(body, "workflowVersionId"))) diagnostics.Add(Error("missing_version_pin", "Each test specification must pin a workflow version.", bodyPath + "/workflowVersionId"));
        string? kind = StringProp(body, "kind");
        if (kind is not null && !Kinds.Contains(kind)) diagnostics.Add(Error("unknown_test_kind", "kind must be unit or integration.", bodyPath + "/kind"));
        // Unlike mockedCapabilities and forbiddenEffects, an explicit null here is an error; only
        // true or false pass.
        if (body.TryGetProperty("required", out JsonElement required) && required.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            diagnostics.Add(Error("invalid_required_flag", "required must be a boolean.", bodyPath + "/required"));

        // The presence flag is needed because ObjectOrNull returns null both when the property is
        // missing and when it is not an object. For example, "fixtures": 5 or "fixtures": null is
        // reported, while leaving fixtures out is not.
        ValidateFixtures(ObjectOrNull(body, "fixtures"), bodyPath + "/fixtures", diagnostics, body.TryGetProperty("fixtures", out _));
        ValidateClock(ObjectOrNull(body, "clock"), bodyPath + "/clock", diagnostics, body.TryGetProperty("clock", out _));
        // Missing or null mockedCapabilities is accepted; any other non-object value is an error.
        if (body.TryGetProperty("mockedCapabilities", out JsonElement mocks) && mocks.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            && mocks.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("invalid_mocked_capabilities", "mockedCapabilities must be an object.", bodyPath + "/mockedCapabilities"));
        // This is the one nested object the spec must have; a missing or non-object "expect" is
        // always reported.
        if (!body.TryGetProperty("expect", out JsonElement expect) || expect.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("missing_expect", "Test specifications require expected node/output/log/state assertions.", bodyPath + "/expect"));
        if (body.TryGetProperty("forbiddenEffects", out JsonElement forbidden) && forbidden.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            && forbidden.ValueKind != JsonValueKind.Array) diagnostics.Add(Error("invalid_forbidden_effects", "forbiddenEffects must be an array.", bodyPath + "/forbiddenEffects"));
        ValidateEnvironment(ObjectOrNull(body, "environment"), bodyPath + "/environment", diagnostics, body.TryGetProperty("environment", out _));
    }

    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
    /// <summary>
    /// Only the three codes listed first map to "authorization", and only the six listed next map
    /// to "configuration". Every other code, such as production_test_forbidden or invalid_clock,
    /// falls to "validation".
    /// </summary>
    internal static string CategoryFor(string code) => code is "unauthorized_application_profile" or "broad_client_profile" or "live_secret_unauthorized" ? "authorization"
        : code is "undeclared_simulate" or "unsupported_simulate" or "missing_mocked_capability" or "isolation_required" or "real_clock_forbidden" or "live_http_forbidden" ? "configuration" : "validation";
    /// <summary>
    /// Builds a small error object from a diagnostic code. Its category comes from CategoryFor, and
    /// retryable is always written as false.
    /// </summary>
    internal static JsonElement TypedError(string code) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("category", CategoryFor(code));
        writer.WriteString("code", code);
        writer.WriteBoolean("retryable", false);
        writer.WriteString("source", "runtime");
        writer.WriteString("redaction", "none-required");
        writer.WriteEndObject();
    });
    /// <summary>
    /// Walks the value recursively. An object is flagged when any property name is a secret key not
    /// exempted by SchemaFields, or when any nested value is flagged; strings go through
    /// LooksLikeSecret.
    /// </summary>
    internal static bool ContainsSecretValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => LooksLikeSecret(value.GetString()),
            JsonValueKind.Array => value.EnumerateArray().Any(ContainsSecretValue),
            JsonValueKind.Object => value.EnumerateObject().Any(item => (SecretKeys.Contains(item.Name.ToLowerInvariant()) && !SchemaFields.Contains(item.Name)) || ContainsSecretValue(item.Value)),
            _ => false,
        };
    }
    /// <summary>
    /// Object keys are sorted ordinally and array order is kept, so {"b":1,"a":2} becomes
    /// {"a":2,"b":1}. Numbers keep their raw text, so 1 and 1.0 canonicalize differently. Strings
    /// are re-serialized, which normalizes their escaping.
    /// </summary>
    internal static string Canonicalize(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => "null",
            JsonValueKind.String => JsonSerializer.Serialize(value.GetString()),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(Canonicalize)) + "]",
            JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal)
                .Select(item => JsonSerializer.Serialize(item.Name) + ":" + Canonicalize(item.Value))) + "}",
            _ => "null",
        };
    }
    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    internal static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    internal static string? StringProp(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Returns null when the document is not an object, the property is missing, or the value is
    /// not a JSON boolean. Callers compare with == true or == false so that a missing value
    /// triggers neither check.
    /// </summary>
    internal static bool? BoolProp(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value)
        ? value.ValueKind == JsonValueKind.True ? true : value.ValueKind == JsonValueKind.False ? false : null
        : null;
    /// <summary>
    /// A missing, fractional, out-of-range or negative value yields the fallback; for example -5
    /// returns 0 by default.
    /// </summary>
    internal static long LongProp(JsonElement document, string name, long fallback = 0)
    {
        return document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long parsed) && parsed >= 0
                ? parsed
                : fallback;
    }
    internal static JsonElement? ObjectOrNull(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Object ? value : null;

    /// <summary>
    /// Suites get their own secret scan over the whole body. Entries are then validated recursively
    /// with index-based paths such as "/tests/0", and an entry that is itself a suite recurses
    /// further.
    /// </summary>
    private static void ValidateSuite(JsonElement body, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (ContainsSecretValue(body)) diagnostics.Add(Error("secret_in_test", "Test suites cannot contain secrets.", path));
        if (!body.TryGetProperty("tests", out JsonElement tests) || tests.ValueKind != JsonValueKind.Array)
        { diagnostics.Add(Error("invalid_test_spec", "Test suite requires a tests array.", path + "/tests")); return; }
        int index = 0;
        foreach (JsonElement item in tests.EnumerateArray()) ValidateTestSpec(item, $"{path}/tests/{index++}", diagnostics);
    }

    /// <summary>
    /// A missing fixtures property is fine. A present one must be an object whose optional inputs
    /// is an object and optional events is an array.
    /// </summary>
    private static void ValidateFixtures(JsonElement? fixtures, string path, List<WorkflowDiagnostic> diagnostics, bool present)
    {
        if (!present) return;
        if (fixtures is null || fixtures.Value.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_fixtures", "fixtures must be an object of inputs and events.", path)); return; }
        if (fixtures.Value.TryGetProperty("inputs", out JsonElement inputs) && inputs.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && inputs.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("invalid_fixtures", "fixtures.inputs must be an object.", path + "/inputs"));
        if (fixtures.Value.TryGetProperty("events", out JsonElement events) && events.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && events.ValueKind != JsonValueKind.Array)
            diagnostics.Add(Error("invalid_fixtures", "fixtures.events must be an array.", path + "/events"));
    }

    private static void ValidateClock(JsonElement? clock, string path, List<WorkflowDiagnostic> diagnostics, bool present)
    {
        if (!present) return;
        if (clock is null || clock.Value.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_clock", "clock must be an object.", path)); return; }
        // An omitted "fake" flag is accepted; only an explicit false is rejected.
        if (BoolProp(clock.Value, "fake") == false) diagnostics.Add(Error("real_clock_forbidden", "Tests must use a fake clock.", path + "/fake"));
        // Only whole numbers in the Int64 range and at least zero pass, so 1.5, -1 or "100" are
        // reported.
        if (clock.Value.TryGetProperty("now", out JsonElement now) && (now.ValueKind != JsonValueKind.Number || !now.TryGetInt64(out long parsed) || parsed < 0))
            diagnostics.Add(Error("invalid_clock", "clock.now must be a non-negative integer.", path + "/now"));
    }

    /// <summary>
    /// Each flag is checked only when explicitly set to the disallowed boolean. Omitted flags, or
    /// flags set to non-boolean values, produce no diagnostic here.
    /// </summary>
    private static void ValidateEnvironment(JsonElement? env, string path, List<WorkflowDiagnostic> diagnostics, bool present)
    {
        if (!present) return;
        if (env is null || env.Value.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_environment", "environment must be an object.", path)); return; }
        if (BoolProp(env.Value, "isolated") == false) diagnostics.Add(Error("isolation_required", "Tests are isolated by default.", path + "/isolated"));
        if (BoolProp(env.Value, "liveHttp") == true) diagnostics.Add(Error("live_http_forbidden", "Tests cannot use live HTTP.", path + "/liveHttp"));
        if (BoolProp(env.Value, "liveSecrets") == true) diagnostics.Add(Error("live_secret_unauthorized", "Tests cannot use live secrets.", path + "/liveSecrets"));
        if (BoolProp(env.Value, "production") == true) diagnostics.Add(Error("production_test_forbidden", "Tests cannot be marked production.", path + "/production"));
    }
}
