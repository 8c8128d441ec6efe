/*
 * Validates and binds workflow input schemas and values held as JSON. ValidateGraph, ValidateNode
 * and the private declaration checks report problems on a graph before any values exist.
 * EvaluateInstance, EvaluateRun and the record validators send a schema and the supplied values
 * through Bind, which passes each declared property to BindField. BindField hands selector values
 * to the secret, provider-account and resource binders, which turn them into fixed reference
 * objects and, unless told to skip, ask an IWorkflowVNextInputAuthority to resolve them for an
 * account. Problems are added as WorkflowDiagnostic errors rather than thrown, and results are
 * rebuilt as detached JsonElement values through a MemoryStream round trip.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Structured workflow input schemas, secret/resource
/// selectors, immutable instance/run bindings, and deterministic business
/// validation.
/// </summary>
public static class WorkflowVNextInputs
{
    /// <summary>
    /// The two input moments: instance inputs bound when an instance is configured, and run inputs
    /// bound for each run. Bind and ValidateDeclaration take the moment as a plain string and use
    /// it only inside diagnostic messages.
    /// </summary>
    public static readonly IReadOnlySet<string> Moments = new HashSet<string>(StringComparer.Ordinal)
        { "instance", "run" };

    /// <summary>
    /// Closed vocabulary for x-dramenex.valueKind. ValidateFieldSpec reports
    /// unknown_input_value_kind for any other value. An absent valueKind is accepted, and BindField
    /// then treats the field as a string kind.
    /// </summary>
    public static readonly IReadOnlySet<string> ValueKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "string", "number", "integer", "boolean", "enum", "secret-handle", "provider-account", "resource",
    };

    /// <summary>
    /// The value kinds that are selectors rather than literal values. BindField sends secret-handle
    /// to BindSecret, provider-account to BindProvider and resource to BindResource.
    /// </summary>
    public static readonly IReadOnlySet<string> SelectorKinds = new HashSet<string>(StringComparer.Ordinal)
        { "secret-handle", "provider-account", "resource" };

    /// <summary>
    /// Allowed resourceKind values. They are checked at declaration time in ValidateFieldSpec and
    /// again at bind time in BindResource, where a kind supplied inside the value itself is checked
    /// as well.
    /// </summary>
    public static readonly IReadOnlySet<string> ResourceKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "folder", "project", "workspace", "session", "machine", "device", "target",
        "provider-account", "workflow", "notification-target",
    };

    /// <summary>
    /// Accepted validation.kind values for business-validation nodes. ExecuteBusinessValidation
    /// only enforces the schema kind; predicate and expression pass the payload through unchanged.
    /// </summary>
    public static readonly IReadOnlySet<string> BusinessValidationKinds = new HashSet<string>(StringComparer.Ordinal)
        { "schema", "predicate", "expression" };

    /// <summary>
    /// desiredState values that count as a live start. RequiresInstanceInputs compares ordinally,
    /// so "Running", "draft" or a null state do not require instance bindings.
    /// </summary>
    public static readonly IReadOnlySet<string> ActivationStates = new HashSet<string>(StringComparer.Ordinal)
        { "starting", "running" };

    /// <summary>
    /// Shape required for secret handles, provider-account ids and resource ids: one or more ASCII
    /// letters, digits, dots, underscores, colons or hyphens, anchored at both ends. An id such as
    /// "a/b" or one containing a space is rejected.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Canary value that is always treated as a plaintext secret.
    /// </summary>
    public const string SecretCanary = "github_pat_20_03_NEVER";

    /// <summary>
    /// Node kind that ValidateGraph passes to ValidateNode and that ExecuteBusinessValidation
    /// requires before it does anything.
    /// </summary>
    public const string NodeKind = "business-validation";

    /// <summary>
    /// Case-insensitive pattern of credential-shaped substrings, used as the last test in
    /// LooksLikePlaintextSecret after the cheaper literal checks. IsMatch searches anywhere in the
    /// value, so a token inside a longer sentence still matches.
    /// </summary>
    private static readonly Regex SecretShape = new(
        "github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|gho_[A-Za-z0-9]+|ghu_[A-Za-z0-9]+|ghs_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|sk-[A-Za-z0-9]+|xox[baprs]-[A-Za-z0-9-]+|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Property names on a validation object that would let a business check stand in for
    /// structural or preflight checks. ValidateNode reports each one that is present, matched
    /// case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenBusinessFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "replacesPreflight", "skipPreflight", "skipStructural", "replaceValidation", "bypassInputs",
    };

    /// <summary>
    /// A workflow only receives the secret, provider-account, resource, and
    /// run-input authorities it needs once it is allowed to run. Draft
    /// definitions and unavailable records keep their structural state but do
    /// not require a live input binding yet. Callers therefore pass this
    /// semantic bit rather than treating every instance like a live start.
    /// </summary>
    public static bool RequiresInstanceInputs(string? desiredState)
        => desiredState is not null && ActivationStates.Contains(desiredState);

    /// <summary>
    /// Heuristic used throughout to decide whether a string must not be kept as an ordinary value.
    /// Null, empty or whitespace input is never a secret. Otherwise the canary, the "sk-"
    /// substring, "pat_" in any case, and SecretShape are tried in that order, and the first hit
    /// returns true.
    /// </summary>
    public static bool LooksLikePlaintextSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (value.Contains(SecretCanary, StringComparison.Ordinal))
        {
            return true;
        }

        if (value.Contains("sk-", StringComparison.Ordinal))
        {
            return true;
        }

        // The "pat_" rule needs more than 8 characters. Example: "xPAT_1234" has 9 characters and
        // contains PAT_ ignoring case, so it is flagged here. "pat_1" has 5 characters and falls
        // through to SecretShape.
        if (value.Contains("pat_", StringComparison.OrdinalIgnoreCase) && value.Length > 8)
        {
            return true;
        }

        return SecretShape.IsMatch(value);
    }

    /// <summary>
    /// Reads the run input schema from runInputSchema or, for manual triggers
    /// persisted before structured input schemas, from trigger.inputSchema.
    /// </summary>
    public static JsonElement? MigrateManualInputSchema(JsonElement graph)
    {
        // Non-object graphs have no schema. runInputSchema is used only when it is an object, and
        // a non-object runInputSchema does not block the fallback to trigger.inputSchema. Clone
        // detaches the result from the caller's JsonDocument, so it stays valid after that
        // document is disposed.
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (graph.TryGetProperty("runInputSchema", out var current) && current.ValueKind == JsonValueKind.Object)
        {
            return current.Clone();
        }

        if (graph.TryGetProperty("trigger", out var trigger)
            && trigger.ValueKind == JsonValueKind.Object
            && trigger.TryGetProperty("inputSchema", out var inputSchema)
            && inputSchema.ValueKind == JsonValueKind.Object)
        {
            return inputSchema.Clone();
        }

        return null;
    }

    /// <summary>
    /// Migration-back for upgraded manual triggers. This does not
    /// upgrade arbitrary historical graphs. It reads the V2 run input schema,
    /// preferring emitted runInputSchema and otherwise the legacy manual
    /// trigger slot, so the upgrade chain can place it under trigger.
    /// </summary>
    public static string? MigratedRunInputSchemaJson(JsonObject graph)
    {
        // Unlike MigrateManualInputSchema, the trigger fallback accepts any non-null node, so a
        // trigger.inputSchema holding a string or an array is returned as its JSON text.
        // runInputSchema itself must still be a JsonObject to be picked.
        if (graph["runInputSchema"] is JsonObject current)
        {
            return current.ToJsonString();
        }

        if (graph["trigger"] is JsonObject trigger && trigger["inputSchema"] is { } inputSchema)
        {
            return inputSchema.ToJsonString();
        }

        return null;
    }

    /// <summary>
    /// Validate the definition-owned halves. These are intentionally available
    /// before an instance or run exists, because authors must be able to inspect
    /// a graph without inventing private secret/resource values.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A graph that is not an object produces no diagnostics here.
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A present instanceInputSchema of any JSON kind is validated, so a non-object value is
        // reported by ValidateDeclaration as invalid_input_schema. Run schemas below are validated
        // only when they are objects, because MigrateManualInputSchema returns nothing else.
        if (graph.TryGetProperty("instanceInputSchema", out var instance) && instance.ValueKind != JsonValueKind.Undefined)
        {
            ValidateDeclaration(instance, path + "/instanceInputSchema", "instance", diagnostics);
        }

        var runSchema = MigrateManualInputSchema(graph);
        // When runInputSchema is an object it is validated at its own path. Otherwise any schema
        // found came from trigger.inputSchema, and the reported location depends only on whether a
        // runInputSchema key exists at all.
        if (runSchema is not null && graph.TryGetProperty("runInputSchema", out var runDeclaration) && runDeclaration.ValueKind == JsonValueKind.Object)
        {
            ValidateDeclaration(runDeclaration, path + "/runInputSchema", "run", diagnostics);
        }
        else if (runSchema is { ValueKind: JsonValueKind.Object } migrated)
        {
            var location = graph.TryGetProperty("runInputSchema", out _)
                ? path + "/runInputSchema"
                : path + "/trigger/inputSchema";
            ValidateDeclaration(migrated, location, "run", diagnostics);
        }

        if (graph.TryGetProperty("outputSchema", out var output) && output.ValueKind == JsonValueKind.Object)
        {
            ValidateOutputSchema(output, path + "/outputSchema", diagnostics);
        }

        // A graph without a nodes array stops here, after the schema checks.
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The index advances for every entry, including skipped non-object or non-validation
            // nodes, so /nodes/{index} always matches the node's array position.
            var location = $"{path}/nodes/{index}";
            index++;
            if (node.ValueKind == JsonValueKind.Object && StringProp(node, "kind") == NodeKind)
            {
                ValidateNode(node, location, diagnostics);
            }
        }
    }

    /// <summary>Validate the closed semantics of one business-validation node.</summary>
    public static void ValidateNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // An absent, undefined or JSON null validation is reported as missing_validation and ends
        // the checks, since every later read depends on an object.
        var absent = !node.TryGetProperty("validation", out var validation)
            || validation.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        if (absent)
        {
            diagnostics.Add(Error("missing_validation", "business-validation nodes require a validation object.",
                path + "/validation"));
            return;
        }

        if (validation.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_business_validation", "validation must be an object.",
                path + "/validation"));
            return;
        }

        // Forbidden fields are reported without returning. Every later check still runs, so one
        // pass lists all problems on the node.
        foreach (var property in validation.EnumerateObject())
        {
            if (ForbiddenBusinessFields.Contains(property.Name))
            {
                diagnostics.Add(Error("business_validation_not_preflight",
                    "Business validation cannot replace structural or preflight input checks.",
                    path + "/validation/" + property.Name));
            }
        }

        // Kind problems are reported without returning. With a missing or unknown kind, the schema
        // and expression checks below match no branch and add nothing.
        var kind = StringProp(validation, "kind");
        if (kind is null)
        {
            diagnostics.Add(Error("missing_validation_kind", "validation.kind is required.",
                path + "/validation/kind"));
        }
        else if (!BusinessValidationKinds.Contains(kind))
        {
            diagnostics.Add(Error("unknown_business_validation_kind",
                "validation.kind must be schema, predicate, or expression.", path + "/validation/kind"));
        }

        // Failure messages are author-visible but cannot carry secret material.
        var message = StringProp(validation, "message");
        // A missing message and a secret-looking message are both errors. The secret test combines
        // the plaintext heuristic with WorkflowVNextOutcomes.IsForbiddenErrorField applied to the
        // whole message text.
        if (string.IsNullOrWhiteSpace(message))
        {
            diagnostics.Add(Error("missing_validation_message",
                "validation.message is required so authors cannot hide a failed business check.",
                path + "/validation/message"));
        }
        else if (LooksLikePlaintextSecret(message) || WorkflowVNextOutcomes.IsForbiddenErrorField(message))
        {
            diagnostics.Add(Error("secret_in_input", "Business validation messages cannot contain secrets.",
                path + "/validation/message"));
        }

        // For the schema kind, a missing or non-object schema gives one error. Otherwise the
        // schema goes through the bounded-subset check with secrets disallowed, so a validation
        // schema cannot declare secret fields.
        if (kind == "schema"
            && (!validation.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Object))
        {
            diagnostics.Add(Error("missing_validation_schema",
                "schema business-validation requires validation.schema.", path + "/validation/schema"));
        }
        else if (kind == "schema" && validation.TryGetProperty("schema", out var boundedSchema))
        {
            ValidateBoundedSchema(boundedSchema, path + "/validation/schema", diagnostics, allowSecrets: false);
        }

        // predicate and expression both need a non-blank string expression. Its content is not
        // parsed or evaluated here.
        if ((kind == "predicate" || kind == "expression")
            && string.IsNullOrWhiteSpace(StringProp(validation, "expression")))
        {
            diagnostics.Add(Error("missing_validation_expression",
                kind + " business-validation requires validation.expression.",
                path + "/validation/expression"));
        }
    }

    /// <summary>
    /// Stored-record check that only scans instanceInputs for plaintext credentials and forbidden
    /// string fields. A missing instanceInputs is not an error, and schema conformance is left to
    /// ValidateInstanceAgainstVersion.
    /// </summary>
    public static void ValidateInstanceRecord(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.TryGetProperty("instanceInputs", out var values))
        {
            RejectPlaintext(values, path + "/instanceInputs", diagnostics);
        }
    }

    /// <summary>
    /// Run counterpart of the instance scan. It walks inputSnapshot recursively, so nested run and
    /// instance objects inside the snapshot are scanned too.
    /// </summary>
    public static void ValidateRunRecord(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.TryGetProperty("inputSnapshot", out var values))
        {
            RejectPlaintext(values, path + "/inputSnapshot", diagnostics);
        }
    }

    /// <summary>
    /// Blocks only stored bindings that cannot be preserved losslessly without
    /// knowing the current schema/value pair. Optional absent fields remain a
    /// valid draft state; required/secret/resource fields must already be the
    /// immutable reference shape.
    /// </summary>
    public static void ValidateInstanceAgainstVersion(
        JsonElement instance,
        IReadOnlyDictionary<string, JsonElement> byId,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // An unknown or missing versionId, a version without an object graph, or a graph without
        // an object instanceInputSchema each end the check with no diagnostics.
        var versionId = StringProp(instance, "versionId");
        if (versionId is null || !byId.TryGetValue(versionId, out var version))
        {
            return;
        }

        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!graph.TryGetProperty("instanceInputSchema", out var schema) || schema.ValueKind != JsonValueKind.Object)
        {
            // Legacy instances remain readable. Structured inputs do not infer new
            // authority state for them from arbitrary graph documents.
            return;
        }

        // Only starting and running instances must supply required inputs. A draft passes with
        // missing fields, but every field it does supply is still type-checked by Bind.
        var desiredState = StringProp(instance, "desiredState");
        var required = RequiresInstanceInputs(desiredState);
        // A missing or non-object owner leaves a default JsonElement. StringProp returns null for
        // it, so the account id becomes an empty string.
        var owner = instance.TryGetProperty("owner", out var ownerValue) && ownerValue.ValueKind == JsonValueKind.Object
            ? ownerValue
            : default;
        // skipAuthority is true, so references are checked for shape but never resolved against an
        // account here.
        var result = Bind(
            schema,
            instance.TryGetProperty("instanceInputs", out var values) ? values : default(JsonElement?),
            path + "/instanceInputs",
            "instance",
            required,
            ClosedWorkflowVNextInputAuthority.Instance,
            StringProp(owner, "accountId") ?? "",
            skipAuthority: true);
        // The three reference-resolution codes are removed, so only shape, type, constraint and
        // plaintext diagnostics reach the caller's list.
        diagnostics.AddRange(result.Diagnostics.Where(item =>
            item.Code is not ("missing_input_reference" or "revoked_input_reference" or "foreign_input_reference")));
    }

    public static void ValidateRunAgainstVersion(
        JsonElement run,
        IReadOnlyDictionary<string, JsonElement> byId,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Run records are checked against the migrated run schema, so a legacy manual trigger's
        // inputSchema is enforced as well. Without any object schema, nothing is checked.
        var versionId = StringProp(run, "versionId");
        if (versionId is null || !byId.TryGetValue(versionId, out var version))
        {
            return;
        }

        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var schema = MigrateManualInputSchema(graph);
        if (schema is not { ValueKind: JsonValueKind.Object })
        {
            return;
        }

        // The snapshot is unwrapped first: a stored {run:{...}} envelope is checked by its run
        // object, and a flat object is checked as it is. Required inputs are always enforced for
        // runs.
        var result = Bind(
            schema.Value,
            run.TryGetProperty("inputSnapshot", out var snapshot) ? UnwrapRunValues(snapshot) : default(JsonElement?),
            path + "/inputSnapshot",
            "run",
            required: true,
            ClosedWorkflowVNextInputAuthority.Instance,
            accountId: "",
            skipAuthority: true);
        diagnostics.AddRange(result.Diagnostics.Where(item =>
            item.Code is not ("missing_input_reference" or "revoked_input_reference" or "foreign_input_reference")));
    }

    /// <summary>
    /// Binds instance values for a live or draft instance. A missing instanceInputSchema leaves
    /// schema as a default element, which Bind treats as schema-less, copying supplied values with
    /// secret-looking top-level entries dropped. A null authority becomes
    /// ClosedWorkflowVNextInputAuthority.Instance.
    /// </summary>
    public static WorkflowVNextInputEvaluation EvaluateInstance(
        JsonElement graph,
        JsonElement? values,
        string? desiredState,
        string accountId,
        IWorkflowVNextInputAuthority? authority)
    {
        JsonElement schema = default;
        if (graph.ValueKind == JsonValueKind.Object && graph.TryGetProperty("instanceInputSchema", out var declaration))
        {
            schema = declaration;
        }

        var required = RequiresInstanceInputs(desiredState);
        return Bind(schema, values, "/instanceInputs", "instance", required, authority ?? ClosedWorkflowVNextInputAuthority.Instance, accountId, skipAuthority: false);
    }

    /// <summary>True when an exact graph has typed input material, even when
    /// the instance itself has no start-time bindings.</summary>
    public static bool HasTypedInputSchemas(JsonElement graph)
    {
        // True for an object instanceInputSchema, or for any object run schema found through
        // MigrateManualInputSchema, so a legacy manual trigger schema alone is enough.
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (graph.TryGetProperty("instanceInputSchema", out var instance) && instance.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        var run = MigrateManualInputSchema(graph);
        return run is { ValueKind: JsonValueKind.Object };
    }

    /// <summary>
    /// Binds instance and run values together and returns a single immutable snapshot. It succeeds
    /// only when both halves bind with no diagnostics.
    /// </summary>
    public static WorkflowVNextInputEvaluation EvaluateRun(
        JsonElement graph,
        JsonElement? instanceValues,
        JsonElement? runValues,
        string accountId,
        IWorkflowVNextInputAuthority? authority)
    {
        // Compatibility path for callers and fixtures that do not have an
        // exact structured-input typed graph. A structured run snapshot may be
        // resolved at start/approval time against this adapter, but the kernel
        // does not infer new required inputs from arbitrary older graphs.
        if (!HasTypedInputSchemas(graph))
        {
            // The legacy branch binds only the run values, schema-less, and returns Bind's result
            // as it is. Instance values are ignored here and no BuildSnapshot envelope is
            // produced.
            var legacy = Bind(
                default,
                UnwrapRunValues(runValues),
                "/inputSnapshot",
                "run",
                required: false,
                authority ?? ClosedWorkflowVNextInputAuthority.Instance,
                accountId,
                skipAuthority: false);
            return legacy;
        }

        var diagnostics = new List<WorkflowDiagnostic>();
        JsonElement instanceSchema = default;
        if (graph.ValueKind == JsonValueKind.Object
            && graph.TryGetProperty("instanceInputSchema", out var instanceDeclaration))
        {
            instanceSchema = instanceDeclaration;
        }

        // Instance inputs are bound with required set to true whatever the instance's
        // desiredState, unlike EvaluateInstance.
        var instance = Bind(
            instanceSchema,
            instanceValues,
            "/instanceInputs",
            "instance",
            required: true,
            authority ?? ClosedWorkflowVNextInputAuthority.Instance,
            accountId,
            skipAuthority: false);
        diagnostics.AddRange(instance.Diagnostics);

        // A null run declaration becomes a default element, so the run values then bind
        // schema-less, with secret-looking top-level entries dropped.
        var runDeclaration = graph.ValueKind == JsonValueKind.Object
            ? MigrateManualInputSchema(graph)
            : null;

        var run = Bind(
            runDeclaration ?? default(JsonElement),
            UnwrapRunValues(runValues),
            "/inputSnapshot",
            "run",
            required: true,
            authority ?? ClosedWorkflowVNextInputAuthority.Instance,
            accountId,
            skipAuthority: false);
        diagnostics.AddRange(run.Diagnostics);

        // Any diagnostic from either half withholds the whole result: Ok is false, the snapshot is
        // null and the redaction state is reported as withheld.
        if (diagnostics.Count > 0)
        {
            return new WorkflowVNextInputEvaluation(false, diagnostics, null, "withheld");
        }

        // The snapshot is marked redacted when either Bind call reported redacted, for example
        // after binding a secret handle or a provider account; otherwise it is none-required.
        var redaction = "none-required";
        if (instance.Redaction == "redacted" || run.Redaction == "redacted")
        {
            redaction = "redacted";
        }

        // Example: instance {repo:"x"} and run {count:2} give {immutable:true,
        // redaction:"none-required", instance:{repo:"x"}, run:{count:2}}.
        var snapshot = BuildSnapshot(instance.Redacted, run.Redacted, redaction);
        return new WorkflowVNextInputEvaluation(true, diagnostics, snapshot, redaction);
    }

    /// <summary>
    /// Validate/default/bind a schema object against an optional value object.
    /// This is fail-closed for required inputs, unknown fields, strange value
    /// kinds, and credential-shaped strings.
    /// </summary>
    public static WorkflowVNextInputEvaluation Bind(
        JsonElement schema,
        JsonElement? values,
        string path,
        string moment,
        bool required,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority)
    {
        // Each call collects into its own list. The result carries these diagnostics, and no
        // caller list is touched.
        var diagnostics = new List<WorkflowDiagnostic>();
        // Every string in the supplied values, at any depth, is scanned for plaintext credentials
        // before the schema work, so undeclared and nested fields are checked too.
        if (values is { ValueKind: JsonValueKind.Object } rawValues)
        {
            RejectPlaintext(rawValues, path, diagnostics);
        }

        // Without an object schema nothing is declared. Object values are copied with
        // secret-looking top-level names or string values dropped; absent or non-object values
        // give a null payload. Ok then depends only on the plaintext scan.
        if (schema.ValueKind != JsonValueKind.Object)
        {
            if (values is { ValueKind: JsonValueKind.Object } rawObject)
            {
                var shape = RedactObject(rawObject, out var status);
                return new WorkflowVNextInputEvaluation(
                    diagnostics.Count == 0,
                    diagnostics,
                    shape,
                    status);
            }

            return new WorkflowVNextInputEvaluation(diagnostics.Count == 0, diagnostics, null, "none-required");
        }

        // The declaration is validated on every bind, so schema errors also fail evaluation, not
        // only authoring.
        ValidateDeclaration(schema, path, moment, diagnostics);

        var properties = schema.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object ? props : default(JsonElement?);
        var requiredNames = new HashSet<string>(StringComparer.Ordinal);
        // At this top level, required entries that are not non-blank strings are skipped without a
        // diagnostic; nested objects report them.
        if (schema.TryGetProperty("required", out var reqNames) && reqNames.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in reqNames.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    requiredNames.Add(item.GetString()!);
                }
            }
        }

        // ids holds the supplied object or null. A non-object value such as an array binds as if
        // nothing had been supplied.
        var ids = values is { ValueKind: JsonValueKind.Object } supplied
            ? supplied
            : default(JsonElement?);
        var redactionState = "none-required";
        var bound = new JsonObject();

        // Only names from "required" are checked. A required name with a non-secret schema default
        // counts as satisfied even when absent.
        foreach (var name in requiredNames)
        {
            var present = ids is { ValueKind: JsonValueKind.Object } v && v.TryGetProperty(name, out _);
            var hasDefault = properties is { ValueKind: JsonValueKind.Object } p
                && p.TryGetProperty(name, out var spec)
                && spec.TryGetProperty("default", out _)
                && !IsSecretKind(spec);
            // Missing inputs are reported only when the caller asks for them. Example: required
            // ["region"] with spec {type:"string", default:"eu"} passes when region is absent. If
            // the spec is a secret kind, its default does not count.
            if (required && !present && !hasDefault)
            {
                diagnostics.Add(Error("missing_required_input",
                    $"Required {moment} input '{name}' is missing.", path + "/" + name));
            }
        }

        if (properties is { ValueKind: JsonValueKind.Object } declared)
        {
            foreach (var prop in declared.EnumerateObject())
            {
                // A supplied value, including JSON null, takes precedence over a default. A
                // default is used only for non-secret specs, so secret defaults never reach the
                // snapshot.
                JsonElement? selected = default;
                JsonElement candidate = default;
                var selectedOk = ids is { ValueKind: JsonValueKind.Object } v && v.TryGetProperty(prop.Name, out candidate);
                if (selectedOk)
                {
                    selected = candidate;
                }
                else if (prop.Value.TryGetProperty("default", out var defaultValue) && !IsSecretKind(prop.Value))
                {
                    selected = defaultValue;
                    selectedOk = true;
                }

                if (!selectedOk || selected is null)
                {
                    continue;
                }

                // The count is recorded so the null branch below can tell whether BindField added
                // an error for this field.
                var diagnosticsBefore = diagnostics.Count;
                var fieldBinding = BindField(prop.Name, prop.Value, selected.Value, path + "/" + prop.Name, authority, accountId, skipAuthority, diagnostics);
                // For plain values BindField returns a fresh parse of the raw text. Parsing the
                // text null yields a null reference, so an accepted JSON null reaches the else-if
                // branch below rather than this one.
                if (fieldBinding.Value is not null)
                {
                    bound[prop.Name] = fieldBinding.Value;
                }
                else if (selected.Value.ValueKind == JsonValueKind.Null && !fieldBinding.Redacted && diagnostics.Count == diagnosticsBefore)
                {
                    // JSON null means "present, with no authorized value".
                    // Preserve that explicit shape in the immutable snapshot;
                    // absent JSON cannot carry this distinction in a JsonObject.
                    bound[prop.Name] = null;
                }

                // Redaction is flagged for secret and provider-account bindings and for rejected
                // plaintext strings, even when the same field also produced an error.
                if (fieldBinding.Redacted)
                {
                    redactionState = "redacted";
                }
            }
        }
        else if (ids is { ValueKind: JsonValueKind.Object } unknown)
        {
            // With no properties object, each supplied field is copied unless its name looks like
            // a secret or a forbidden field, or its string value looks like a secret. Such a field
            // is reported, marked as redacted and left out.
            foreach (var field in unknown.EnumerateObject())
            {
                if (!LooksLikePlaintextSecret(field.Name) && !WorkflowVNextOutcomes.IsForbiddenErrorField(field.Name)
                    && !(field.Value.ValueKind == JsonValueKind.String
                         && LooksLikePlaintextSecret(field.Value.GetString())))
                {
                    bound[field.Name] = JsonNode.Parse(field.Value.GetRawText());
                    continue;
                }

                diagnostics.Add(Error("secret_in_input",
                    "Input values cannot contain plaintext secrets. Use a secret handle or provider-account ref.",
                    path + "/" + field.Name));
                redactionState = "redacted";
            }
        }

        // Unknown raw fields are rejected only when they are not part of the
        // declared contract and additionalProperties is false.
        if (schema.TryGetProperty("additionalProperties", out var additional)
            && additional.ValueKind == JsonValueKind.False
            && ids is { ValueKind: JsonValueKind.Object } unknownFields)
        {
            // This runs after binding, so with no properties object an undeclared field may
            // already sit in bound. It is still reported here, which makes Ok false.
            foreach (var field in unknownFields.EnumerateObject())
            {
                if (properties is not { ValueKind: JsonValueKind.Object } || !properties.Value.TryGetProperty(field.Name, out _))
                {
                    diagnostics.Add(Error("unknown_input_field",
                        $"Unknown {moment} input '{field.Name}'.", path + "/" + field.Name));
                }
            }
        }

        // The bound JsonObject is serialized and parsed again so that the returned element is a
        // detached clone. The writer is disposed first so its bytes are flushed before ToArray.
        var materialized = new MemoryStream();
        try
        {
            using (var writer = new Utf8JsonWriter(materialized))
            {
                bound.WriteTo(writer);
            }
            using var parsedDocument = JsonDocument.Parse(materialized.ToArray());
            // The payload is returned even when diagnostics exist. Ok tells whether the bind
            // passed.
            return new WorkflowVNextInputEvaluation(
                diagnostics.Count == 0,
                diagnostics,
                parsedDocument.RootElement.Clone(),
                redactionState);
        }
        finally
        {
            materialized.Dispose();
        }
    }

    /// <summary>
    /// Business-validation executor. A failed schema check returns
    /// no payload; predicate and expression kinds pass the payload through.
    /// </summary>
    public static JsonElement? ExecuteBusinessValidation(JsonElement node, JsonElement payload)
    {
        // Nodes of another kind, or nodes without an object validation, give null, the same result
        // as a failed schema check.
        if (StringProp(node, "kind") != NodeKind)
        {
            return null;
        }

        if (!node.TryGetProperty("validation", out var validation)
            || validation.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var kind = StringProp(validation, "kind");
        // Any kind other than schema, including a missing or unknown kind, returns a clone of the
        // payload unchanged. A schema kind without an object schema does the same.
        if (kind != "schema")
        {
            return payload.Clone();
        }

        if (!validation.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Object)
        {
            return payload.Clone();
        }

        // The payload is bound as run values with required set to true and authority skipped.
        // Example: schema {required:["amount"]} with payload {} gives missing_required_input, so
        // null is returned. A non-object payload is treated as supplying no values.
        var result = Bind(schema, payload, "/business-validation", "run", required: true,
            ClosedWorkflowVNextInputAuthority.Instance, "", skipAuthority: true);
        return result.Ok ? payload.Clone() : null;
    }

    /// <summary>
    /// Declaration-time checks use the existing JSON Schema subset plus
    /// closed selector/value vocabularies; they do not claim to become a full
    /// JSON Schema implementation.
    /// </summary>
    private static void ValidateDeclaration(JsonElement schema, string path, string moment, List<WorkflowDiagnostic> diagnostics)
    {
        // A non-object schema gets one error and no further checks. Input declarations allow
        // secret specs, unlike output and business-validation schemas, and each top-level property
        // spec then gets its own field checks.
        if (schema.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_input_schema", moment + " input schema must be an object.", path));
            return;
        }

        ValidateBoundedSchema(schema, path, diagnostics, allowSecrets: true);

        if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                ValidateFieldSpec(prop.Name, prop.Value, path + "/properties/" + prop.Name, diagnostics);
            }
        }
    }

    /// <summary>
    /// Output schemas reject secret kinds on the schema itself and on its direct properties. Deeper
    /// properties are not walked here.
    /// </summary>
    private static void ValidateOutputSchema(JsonElement schema, string path, List<WorkflowDiagnostic> diagnostics)
    {
        ValidateBoundedSchema(schema, path, diagnostics, allowSecrets: false);
        if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                if (IsSecretKind(prop.Value))
                {
                    diagnostics.Add(Error("secret_in_output_schema",
                        "Output schema cannot declare secret or credential fields.", path + "/properties/" + prop.Name));
                }
            }
        }
    }

    private static void ValidateBoundedSchema(JsonElement schema, string path, List<WorkflowDiagnostic> diagnostics, bool allowSecrets)
    {
        // ExtensionConfigurationValidation.FindUnsupported returns a location string for a
        // disallowed keyword, or null. That location becomes the diagnostic path, and allowSecrets
        // set to false adds the secret-spec rejection.
        var unsupported = ExtensionConfigurationValidation.FindUnsupported(schema, path);
        if (unsupported is not null)
        {
            diagnostics.Add(Error("unsupported_input_schema_keyword",
                "Input schemas reuse the 10-07 bounded JSON Schema subset.", unsupported));
        }

        if (!allowSecrets && schema.ValueKind == JsonValueKind.Object)
        {
            RejectSecretSpecs(schema, path, diagnostics);
        }
    }

    private static void RejectSecretSpecs(JsonElement schema, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Checks the schema and its direct properties with IsSecretKind. It reports under the code
        // secret_in_output_schema, including when it is called for business-validation schemas.
        if (IsSecretKind(schema))
        {
            diagnostics.Add(Error("secret_in_output_schema", "Secrets cannot appear here.", path));
        }

        if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                if (IsSecretKind(prop.Value))
                {
                    diagnostics.Add(Error("secret_in_output_schema", "Secrets cannot appear here.", path + "/properties/" + prop.Name));
                }
            }
        }
    }

    private static void ValidateFieldSpec(string name, JsonElement spec, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Non-object specs are skipped entirely. Every other check runs on its own, so one spec
        // can produce several diagnostics.
        if (spec.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var valueKind = ValueKind(spec);
        if (valueKind is not null && !ValueKinds.Contains(valueKind))
        {
            diagnostics.Add(Error("unknown_input_value_kind",
                "Unknown input value kind '" + valueKind + "'.", path + "/x-dramenex/valueKind"));
        }

        // type may be one supported name or a non-empty array of them. An empty array, or an array
        // with a single non-string entry, fails.
        if (spec.TryGetProperty("type", out var type) && !IsSupportedDeclaredType(type))
        {
            diagnostics.Add(Error(
                "invalid_input_schema_type",
                "Input type must be a supported JSON Schema type or a non-empty array of supported types.",
                path + "/type"));
        }

        // Widget values come from x-ui.widget. Anything outside this closed list, including a
        // different case such as "Secret", is reported.
        var widget = Widget(spec);
        if (widget is not null && widget is not ("secret" or "folder" or "string" or "number" or "secret-handle" or "provider-account"
            or "workspace-folder" or "resource-reference" or "resource" or "boolean" or "integer" or "enum" or "multiline"))
        {
            diagnostics.Add(Error("unknown_input_selector", "Unknown authorized selector '" + widget + "'.",
                path + "/x-ui/widget"));
        }

        // A workspace-folder widget needs type to be exactly the string "string" and a valueKind
        // that is absent or "string". Example: type ["string"] fails, because only a string-valued
        // type is accepted.
        if (widget == "workspace-folder"
            && (!(spec.TryGetProperty("type", out var workspaceFolderType)
                  && workspaceFolderType.ValueKind == JsonValueKind.String
                  && workspaceFolderType.GetString() == "string")
                || valueKind is not null and not "string"))
        {
            diagnostics.Add(Error("workspace_folder_requires_string",
                "Workspace folder selectors must use a string schema, not an opaque resource reference.",
                path + "/type"));
        }

        // A secret spec may declare a default only when it does not look like a credential. Bind
        // never applies secret defaults in any case.
        if (IsSecretKind(spec) && spec.TryGetProperty("default", out var defaultValue)
            && defaultValue.ValueKind == JsonValueKind.String && LooksLikePlaintextSecret(defaultValue.GetString()))
        {
            diagnostics.Add(Error("plaintext_secret_rejected",
                "Secret fields cannot default to a plaintext credential. Bind a handle or provider-account ref.",
                path + "/default"));
        }

        // Resource kinds are checked only when an object x-dramenex block is present. A spec-level
        // resourceKind without x-dramenex is not checked here.
        if (valueKind == "resource" || widget is "folder" or "resource-reference" or "resource")
        {
            if (spec.TryGetProperty("x-dramenex", out var binding) && binding.ValueKind == JsonValueKind.Object)
            {
                // Declaration checks read resourceKind from x-dramenex first, then from the spec
                // itself.
                var resourceKind = StringProp(binding, "resourceKind") ?? StringProp(spec, "resourceKind");
                if (resourceKind is not null && !ResourceKinds.Contains(resourceKind))
                {
                    diagnostics.Add(Error("unknown_input_resource_kind",
                        "Unknown resource kind '" + resourceKind + "'.", path + "/x-dramenex/resourceKind"));
                }
            }
        }

        // Properties and items below this spec are scanned recursively, so selectors can be
        // declared only at the top level.
        ValidateNestedAuthoritySelectors(spec, path, diagnostics);
    }

    /// <summary>
    /// Binds one value against one property spec, adds any diagnostics, and returns the normalized
    /// node plus whether it counts as redacted. Selector kinds are dispatched first; other values
    /// go through the plaintext, enum, type and constraint checks and come back as a copy of their
    /// raw JSON.
    /// </summary>
    private static (JsonNode? Value, bool Redacted) BindField(
        string name,
        JsonElement spec,
        JsonElement value,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics,
        bool nested = false,
        int depth = 0)
    {
        // Depth grows by two for each nested level, since ValidateNestedObject or
        // ValidateNestedArray and the BindField call inside it each add one. A top-level field is
        // depth 0 and its child is depth 2. BindField at depth 16 still runs, but descending
        // further from it fails.
        if (depth > 16)
        {
            diagnostics.Add(Error("input_schema_too_deep", "Nested input values exceed the supported schema depth.", path));
            return (null, false);
        }

        // A spec without x-dramenex.valueKind counts as a string kind, which matters only for the
        // selector dispatch below.
        var valueKind = ValueKind(spec) ?? "string";
        // Nested selectors are refused at bind time as well as at declaration time.
        if (nested && IsAuthorityBoundInput(spec))
        {
            diagnostics.Add(Error("nested_input_selector_unsupported",
                "Secret, provider-account, and resource selectors are supported only as top-level inputs.", path));
            return (null, false);
        }

        // Dispatch order matters: a secret spec goes to BindSecret even if it also names a
        // provider-account widget, and the provider-account check comes before the resource check.
        if (valueKind == "secret-handle" || IsSecretKind(spec))
        {
            return BindSecret(value, path, authority, accountId, skipAuthority, diagnostics);
        }

        if (valueKind == "provider-account" || Widget(spec) == "provider-account")
        {
            return BindProvider(value, path, authority, accountId, skipAuthority, diagnostics);
        }

        if (valueKind == "resource" || Widget(spec) is "folder" or "resource-reference" or "resource")
        {
            return BindResource(value, spec, path, authority, accountId, skipAuthority, diagnostics);
        }

        // Only non-selector values reach this check. On failure it returns a null value marked as
        // redacted, so Bind records redaction without copying the text.
        if (value.ValueKind == JsonValueKind.String && LooksLikePlaintextSecret(value.GetString()))
        {
            diagnostics.Add(Error("plaintext_secret_rejected",
                "PAT-style credentials cannot be ordinary strings. Use a secret handle or provider-account ref.", path));
            return (null, true);
        }

        // enum compares raw JSON text ordinally, so 1 and 1.0 do not match, and neither do objects
        // with different spacing or key order.
        if (spec.TryGetProperty("enum", out var options) && options.ValueKind == JsonValueKind.Array)
        {
            var matched = options.EnumerateArray().Any(item => JsonEquals(item, value));
            if (!matched)
            {
                diagnostics.Add(Error("invalid_input_enum",
                    "Input '" + name + "' is not an allowed value.", path));
            }
        }

        // The first declared type that matches decides which constraints apply. With type
        // ["integer","string"] and the value "abc", the string constraints run and the numeric
        // bounds do not.
        if (spec.TryGetProperty("type", out var declaredType))
        {
            var matchedType = DeclaredTypes(declaredType)
                .FirstOrDefault(candidate => MatchesType(candidate, value));
            if (matchedType is null)
            {
                diagnostics.Add(Error(
                    "invalid_input_type",
                    "Input '" + name + "' does not match its declared type.",
                    path));
            }

            if (matchedType == "string" && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString() ?? "";
                // These checks run only when the value matched the string type. minLength and
                // maxLength count UTF-16 code units and accept only integer limits.
                if (Widget(spec) == "workspace-folder" && !IsValidWorkspaceFolderPath(text))
                {
                    diagnostics.Add(Error("invalid_workspace_folder_path",
                        "Workspace folder inputs must be '.' or a safe workspace-relative path.", path));
                }
                if (spec.TryGetProperty("minLength", out var minLength) && minLength.ValueKind == JsonValueKind.Number && minLength.TryGetInt32(out var minLen) && text.Length < minLen)
                {
                    diagnostics.Add(Error("invalid_input_constraint",
                        "Input '" + name + "' is shorter than minLength.", path));
                }
                if (spec.TryGetProperty("maxLength", out var maxLength) && maxLength.ValueKind == JsonValueKind.Number && maxLength.TryGetInt32(out var maxLen) && text.Length > maxLen)
                {
                    diagnostics.Add(Error("invalid_input_constraint",
                        "Input '" + name + "' is longer than maxLength.", path));
                }
                // pattern is an unanchored search, so the pattern "abc" accepts "xabcx". An
                // invalid regex is reported under /pattern instead of throwing.
                if (spec.TryGetProperty("pattern", out var pattern) && pattern.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        if (!Regex.IsMatch(text, pattern.GetString() ?? "", RegexOptions.CultureInvariant))
                        {
                            diagnostics.Add(Error("invalid_input_constraint",
                                "Input '" + name + "' does not match pattern.", path));
                        }
                    }
                    catch (ArgumentException)
                    {
                        diagnostics.Add(Error("invalid_input_constraint", "Input pattern is invalid.", path + "/pattern"));
                    }
                }
            }

            // Bounds are compared as doubles and apply to both number and integer types. A
            // non-numeric minimum or maximum is ignored.
            if ((matchedType == "number" || matchedType == "integer") && value.TryGetDouble(out var number))
            {
                if (spec.TryGetProperty("minimum", out var minimum) && TryGetNumber(minimum, out var min) && number < min)
                {
                    diagnostics.Add(Error("invalid_input_constraint", "Input '" + name + "' is below minimum.", path));
                }
                if (spec.TryGetProperty("maximum", out var maximum) && TryGetNumber(maximum, out var max) && number > max)
                {
                    diagnostics.Add(Error("invalid_input_constraint", "Input '" + name + "' is above maximum.", path));
                }
            }

            // Nested objects and arrays are validated only for their diagnostics. The normalized
            // results of their children are discarded, and the raw value is returned below.
            if ((matchedType == "object" && value.ValueKind == JsonValueKind.Object)
                || (matchedType == "array" && value.ValueKind == JsonValueKind.Array))
            {
                if (matchedType == "object" && value.ValueKind == JsonValueKind.Object)
                {
                    ValidateNestedObject(spec, value, path, authority, accountId, skipAuthority, diagnostics, depth + 1);
                }
                else if (matchedType == "array" && value.ValueKind == JsonValueKind.Array)
                {
                    ValidateNestedArray(spec, value, path, authority, accountId, skipAuthority, diagnostics, depth + 1);
                }
            }
        }
        else if (spec.TryGetProperty("properties", out _) && value.ValueKind == JsonValueKind.Object)
        {
            // Without type, a properties or items keyword still starts nested validation when the
            // value has the matching shape.
            ValidateNestedObject(spec, value, path, authority, accountId, skipAuthority, diagnostics, depth + 1);
        }
        else if (spec.TryGetProperty("items", out _) && value.ValueKind == JsonValueKind.Array)
        {
            ValidateNestedArray(spec, value, path, authority, accountId, skipAuthority, diagnostics, depth + 1);
        }

        // The result is a fresh parse of the value's raw text, so later edits to the bound object
        // do not reach the caller's document.
        return (JsonNode.Parse(value.GetRawText())!, false);
    }

    private static void ValidateNestedObject(
        JsonElement schema,
        JsonElement value,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics,
        int depth)
    {
        if (depth > 16)
        {
            diagnostics.Add(Error("input_schema_too_deep", "Nested input values exceed the supported schema depth.", path));
            return;
        }

        // A missing or non-object properties gives a default element, so the loops below skip the
        // declared children.
        var properties = schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object
            ? props
            : default;
        // Unlike top-level Bind, nested required lists are always enforced, whatever the caller's
        // required flag, and malformed entries are reported with their index. Nested defaults are
        // never applied.
        if (schema.TryGetProperty("required", out var required))
        {
            if (required.ValueKind != JsonValueKind.Array)
            {
                diagnostics.Add(Error("invalid_input_schema", "Nested object required must be an array.", path + "/required"));
            }
            else
            {
                var index = 0;
                foreach (var item in required.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        diagnostics.Add(Error("invalid_input_schema", "Nested required entries must be non-empty strings.", $"{path}/required/{index}"));
                    }
                    else if (!value.TryGetProperty(item.GetString()!, out _))
                    {
                        diagnostics.Add(Error("missing_required_input",
                            "Required nested input '" + item.GetString() + "' is missing.", path + "/" + item.GetString()));
                    }
                    index++;
                }
            }
        }

        // A deliberately tiny recursive walk: all generic schema keywords stay
        // in the JSON Schema subset, while selectors remain typed and immutable.
        if (properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                // Only children that are present get bound. nested set to true makes any selector
                // spec an error.
                if (value.TryGetProperty(prop.Name, out var child))
                {
                    BindField(prop.Name, prop.Value, child, path + "/" + prop.Name, authority, accountId, skipAuthority, diagnostics, nested: true, depth + 1);
                }
            }
        }

        // additionalProperties set to false reports every field not declared in properties,
        // including every field when properties is absent.
        if (schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False)
        {
            foreach (var field in value.EnumerateObject())
            {
                if (properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(field.Name, out _))
                {
                    diagnostics.Add(Error("unknown_input_field",
                        "Unknown nested input '" + field.Name + "'.", path + "/" + field.Name));
                }
            }
        }
    }

    private static void ValidateNestedArray(
        JsonElement schema,
        JsonElement value,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics,
        int depth)
    {
        if (depth > 16)
        {
            diagnostics.Add(Error("input_schema_too_deep", "Nested input values exceed the supported schema depth.", path));
            return;
        }

        // Item-count bounds accept only integer limits, and one diagnostic covers both. Example:
        // minItems 2 with [1] is reported once.
        var length = value.GetArrayLength();
        if ((schema.TryGetProperty("minItems", out var minItems) && minItems.ValueKind == JsonValueKind.Number && minItems.TryGetInt32(out var min) && length < min)
            || (schema.TryGetProperty("maxItems", out var maxItems) && maxItems.ValueKind == JsonValueKind.Number && maxItems.TryGetInt32(out var max) && length > max))
        {
            diagnostics.Add(Error("invalid_input_constraint", "Input array violates its declared item-count bounds.", path));
        }
        // Without an object items schema, items are not checked one by one. Otherwise each item is
        // bound with its index as both name and path segment.
        if (!schema.TryGetProperty("items", out var itemSchema) || itemSchema.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var itemIndex = 0;
        foreach (var item in value.EnumerateArray())
        {
            BindField(itemIndex.ToString(CultureInfo.InvariantCulture), itemSchema, item, $"{path}/{itemIndex}",
                authority, accountId, skipAuthority, diagnostics, nested: true, depth: depth + 1);
            itemIndex++;
        }
    }

    /// <summary>
    /// Authority-bound resources are intentionally top-level only. This keeps
    /// later UI/service wiring from silently deferring a secret, account, or
    /// folder resolution inside an opaque nested object.
    /// </summary>
    private static void ValidateNestedAuthoritySelectors(JsonElement spec, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Only children are tested, never the spec passed in, so a top-level selector spec is
        // allowed while any selector below it is reported. Recursion follows properties and object
        // items with no depth bound.
        if (spec.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                var propPath = path + "/properties/" + prop.Name;
                if (IsAuthorityBoundInput(prop.Value))
                {
                    diagnostics.Add(Error(
                        "nested_input_selector_unsupported",
                        "Secret, provider-account, and resource selectors are supported only as top-level inputs.",
                        propPath));
                }

                ValidateNestedAuthoritySelectors(prop.Value, propPath, diagnostics);
            }
        }

        if (spec.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
        {
            var itemsPath = path + "/items";
            if (IsAuthorityBoundInput(items))
            {
                diagnostics.Add(Error(
                    "nested_input_selector_unsupported",
                    "Secret, provider-account, and resource selectors are supported only as top-level inputs.",
                    itemsPath));
            }

            ValidateNestedAuthoritySelectors(items, itemsPath, diagnostics);
        }
    }

    /// <summary>
    /// A workspace-folder widget counts as authority-bound here even though BindField binds it as a
    /// plain string, so it is accepted only at the top level.
    /// </summary>
    private static bool IsAuthorityBoundInput(JsonElement spec)
    {
        return IsSecretKind(spec)
               || ValueKind(spec) is "provider-account" or "resource"
               || Widget(spec) is "provider-account" or "folder" or "resource-reference" or "resource" or "workspace-folder";
    }

    private static bool IsSupportedDeclaredType(JsonElement type)
    {
        if (type.ValueKind == JsonValueKind.String)
        {
            return IsSupportedTypeName(type.GetString());
        }

        return type.ValueKind == JsonValueKind.Array
               && type.GetArrayLength() > 0
               && type.EnumerateArray().All(item =>
                   item.ValueKind == JsonValueKind.String && IsSupportedTypeName(item.GetString()));
    }

    private static IEnumerable<string> DeclaredTypes(JsonElement type)
    {
        // Non-string array entries are dropped without a report. A type that is neither string nor
        // array yields no candidates, so BindField reports invalid_input_type.
        return type.ValueKind switch
        {
            JsonValueKind.String when type.GetString() is { } single => [single],
            JsonValueKind.Array => type.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .ToArray(),
            _ => [],
        };
    }

    private static bool IsSupportedTypeName(string? type)
    {
        // The seven accepted type names, matched case-sensitively.
        return type is "object" or "string" or "number" or "array" or "boolean" or "integer" or "null";
    }

    private static bool MatchesType(string type, JsonElement value)
    {
        // integer accepts a Number whose text parses as a 64-bit integer, for example 42 but not
        // 42.5. Unknown type names never match.
        return type switch
        {
            "object" => value.ValueKind == JsonValueKind.Object,
            "array" => value.ValueKind == JsonValueKind.Array,
            "string" => value.ValueKind == JsonValueKind.String,
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "number" => value.ValueKind == JsonValueKind.Number,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "null" => value.ValueKind == JsonValueKind.Null,
            _ => false,
        };
    }

    private static (JsonNode? Value, bool Redacted) BindSecret(
        JsonElement value,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics)
    {
        // A bare string is rejected even when it would pass as a handle; only objects can bind as
        // secrets.
        if (value.ValueKind == JsonValueKind.String)
        {
            diagnostics.Add(Error("plaintext_secret_rejected",
                "Secret inputs must be handles or account refs, never ordinary strings.", path));
            return (null, true);
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_secret_handle",
                "Secret inputs must be {kind:secret-handle,handle}.", path));
            return (null, true);
        }

        // Forbidden field names are reported without stopping the bind. The normalized object
        // below never copies them, and their diagnostics still fail the evaluation.
        foreach (var field in value.EnumerateObject())
        {
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(field.Name)
                || field.Name == "value" || field.Name == "token" || field.Name == "secret")
            {
                diagnostics.Add(Error("secret_in_input",
                    "'" + field.Name + "' cannot appear on a secret handle binding.",
                    path + "/" + field.Name));
            }
        }

        var kind = StringProp(value, "kind");
        // An absent kind is accepted and "secret" is taken as an alias. The bound object always
        // records secret-handle.
        if (kind is not null and not ("secret-handle" or "secret"))
        {
            diagnostics.Add(Error("invalid_secret_handle", "Secret handle kind must be secret-handle.", path + "/kind"));
        }

        var handle = StringProp(value, "handle");
        // Invalid handles return a null value marked as redacted, so nothing from the supplied
        // object is kept.
        if (string.IsNullOrWhiteSpace(handle) || !HandlePattern.IsMatch(handle) || LooksLikePlaintextSecret(handle))
        {
            diagnostics.Add(Error("invalid_secret_handle",
                "handle must be an opaque host secret handle, not a PAT string.", path + "/handle"));
            return (null, true);
        }

        // Authority resolution runs before the result is built, and its diagnostics do not stop
        // the normalized reference from being returned.
        DemandRef(authority, accountId, "secret-handle", handle, path, skipAuthority, diagnostics);

        var bound = new JsonObject
        {
            ["kind"] = "secret-handle",
            ["handle"] = handle,
            ["configured"] = true,
        };
        // version is kept only as an int of 1 or more. Zero, negatives, fractions and strings are
        // dropped without a diagnostic.
        if (value.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var n) && n >= 1)
        {
            bound["version"] = n;
        }

        return (bound, true);
    }

    private static (JsonNode? Value, bool Redacted) BindProvider(
        JsonElement value,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Accepts a bare id string, or an object with providerAccountId and then id as a fallback.
        // Any other value kind gives a null id and is rejected.
        var providerId = value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ValueKind == JsonValueKind.Object
                ? StringProp(value, "providerAccountId") ?? StringProp(value, "id")
                : null;
        if (string.IsNullOrWhiteSpace(providerId) || !HandlePattern.IsMatch(providerId) || LooksLikePlaintextSecret(providerId))
        {
            diagnostics.Add(Error("invalid_provider_account_ref",
                "provider-account inputs must reference an authorized provider account id.", path));
            return (null, true);
        }

        DemandRef(authority, accountId, "provider-account", providerId, path, skipAuthority, diagnostics);
        // The result keeps only kind and providerAccountId and is always marked as redacted.
        return (new JsonObject { ["kind"] = "provider-account", ["providerAccountId"] = providerId }, true);
    }

    private static (JsonNode? Value, bool Redacted) BindResource(
        JsonElement value,
        JsonElement spec,
        string path,
        IWorkflowVNextInputAuthority authority,
        string accountId,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics)
    {
        string? resourceId = null;
        // resourceKind precedence is the value's own resourceKind, then x-dramenex.resourceKind,
        // then "folder" for a folder widget. A caller-supplied kind therefore overrides the
        // declaration, but is still checked against ResourceKinds.
        var resourceKind = Widget(spec) == "folder" ? "folder" : null;
        if (spec.TryGetProperty("x-dramenex", out var binding) && binding.ValueKind == JsonValueKind.Object)
        {
            resourceKind = StringProp(binding, "resourceKind") ?? resourceKind;
        }

        // A string value is taken as the id itself. An object supplies resourceId, then handle,
        // then id.
        if (value.ValueKind == JsonValueKind.String)
        {
            resourceId = value.GetString();
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            resourceId = StringProp(value, "resourceId") ?? StringProp(value, "handle") ?? StringProp(value, "id");
            resourceKind = StringProp(value, "resourceKind") ?? resourceKind;
        }

        // Invalid ids return null without the redaction flag. Resource bindings are never marked
        // as redacted.
        if (string.IsNullOrWhiteSpace(resourceId) || !HandlePattern.IsMatch(resourceId) || LooksLikePlaintextSecret(resourceId))
        {
            diagnostics.Add(Error("invalid_resource_ref",
                "Resource inputs must use an authorized selector id.", path));
            return (null, false);
        }

        // The kind check does not stop the bind, so an unknown kind is reported and also written
        // into the result.
        if (resourceKind is not null && !ResourceKinds.Contains(resourceKind))
        {
            diagnostics.Add(Error("unknown_input_resource_kind", "Unknown resource kind '" + resourceKind + "'.", path + "/resourceKind"));
        }

        DemandRef(authority, accountId, "resource", resourceId, path, skipAuthority, diagnostics);
        var bound = new JsonObject
        {
            ["kind"] = "resource",
            ["resourceId"] = resourceId,
        };
        if (!string.IsNullOrWhiteSpace(resourceKind))
        {
            bound["resourceKind"] = resourceKind;
        }

        return (bound, false);
    }

    private static void DemandRef(
        IWorkflowVNextInputAuthority authority,
        string accountId,
        string kind,
        string id,
        string path,
        bool skipAuthority,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Resolution is skipped when requested or when no account id is given, so an empty
        // accountId binds references by shape alone.
        if (skipAuthority || string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        // Only Authorized passes. Foreign and Revoked each get their own code, and any other state
        // is reported as missing_input_reference.
        var resolution = authority.Resolve(accountId, kind, id);
        if (resolution.State == WorkflowVNextInputRefState.Authorized)
        {
            return;
        }

        if (resolution.State == WorkflowVNextInputRefState.Foreign)
        {
            diagnostics.Add(Error("foreign_input_reference",
                "Input references cannot bind another account's secret, provider, or resource.", path));
            return;
        }

        if (resolution.State == WorkflowVNextInputRefState.Revoked)
        {
            diagnostics.Add(Error("revoked_input_reference",
                "Revoked secret, provider, or resource references cannot start work.", path));
            return;
        }

        diagnostics.Add(Error("missing_input_reference",
            "Input reference is missing or unknown.", path));
    }

    private static JsonElement UnwrapRunValues(JsonElement? snapshot)
    {
        // Non-object or absent snapshots become a default element, which Bind treats as no values.
        // Example: {run:{a:1}, instance:{}} yields {a:1}, while {a:1} is used as it is.
        if (snapshot is not { ValueKind: JsonValueKind.Object } value)
        {
            return default;
        }

        return value.TryGetProperty("run", out var run) && run.ValueKind == JsonValueKind.Object
            ? run
            : value;
    }

    private static JsonElement BuildSnapshot(JsonElement? instance, JsonElement? run, string redaction)
    {
        // immutable is always true. instance and run are added only when their bound payloads are
        // objects.
        var bound = new JsonObject
        {
            ["immutable"] = true,
            ["redaction"] = redaction,
        };

        if (instance is { ValueKind: JsonValueKind.Object } instanceValue)
        {
            bound["instance"] = JsonNode.Parse(instanceValue.GetRawText());
        }

        if (run is { ValueKind: JsonValueKind.Object } runValue)
        {
            bound["run"] = JsonNode.Parse(runValue.GetRawText());
        }

        // Same serialize-and-parse round trip as in Bind, giving an element that outlives the
        // temporary JsonDocument.
        var snapshot = new MemoryStream();
        try
        {
            using (var writer = new Utf8JsonWriter(snapshot))
            {
                bound.WriteTo(writer);
            }

            using var document = JsonDocument.Parse(snapshot.ToArray());
            return document.RootElement.Clone();
        }
        finally
        {
            snapshot.Dispose();
        }
    }

    private static JsonElement RedactObject(JsonElement value, out string status)
    {
        // Only top-level entries are examined. A matching entry is dropped entirely rather than
        // masked, and status becomes redacted; nested strings are copied as they are.
        status = "none-required";
        var bound = new JsonObject();
        foreach (var property in value.EnumerateObject())
        {
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)
                || LooksLikePlaintextSecret(property.Name)
                || (property.Value.ValueKind == JsonValueKind.String
                    && LooksLikePlaintextSecret(property.Value.GetString())))
            {
                status = "redacted";
                continue;
            }

            bound[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }

        var snapshot = new MemoryStream();
        try
        {
            using (var writer = new Utf8JsonWriter(snapshot))
            {
                bound.WriteTo(writer);
            }

            using var document = JsonDocument.Parse(snapshot.ToArray());
            return document.RootElement.Clone();
        }
        finally
        {
            snapshot.Dispose();
        }
    }

    private static void RejectPlaintext(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Walks strings, objects and arrays recursively. Numbers, booleans and nulls are ignored.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                if (LooksLikePlaintextSecret(value.GetString()))
                {
                    diagnostics.Add(Error("plaintext_secret_rejected",
                        "PAT-style credentials cannot be stored as ordinary strings.", path));
                }
                break;

            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // A forbidden name is flagged only when its value is a string. That value is
                    // also scanned by the recursive call below.
                    if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)
                        && property.Value.ValueKind == JsonValueKind.String)
                    {
                        diagnostics.Add(Error("secret_in_input",
                            "'" + property.Name + "' cannot appear on an input snapshot.",
                            path + "/" + property.Name));
                    }

                    RejectPlaintext(property.Value, path + "/" + property.Name, diagnostics);
                }
                break;

            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    RejectPlaintext(item, $"{path}/{index}", diagnostics);
                    index++;
                }
                break;
        }
    }

    private static bool IsValidWorkspaceFolderPath(string value)
    {
        // "." is the single form allowed for the workspace root.
        if (value == ".")
        {
            return true;
        }

        // Absolute and home-relative paths are refused, and length is capped at 1024 characters.
        if (value.Length is < 1 or > 1024
            || value.StartsWith("/", StringComparison.Ordinal)
            || value == "~"
            || value.StartsWith("~/", StringComparison.Ordinal))
        {
            return false;
        }

        // Empty, "." and ".." segments fail, so "a//b", "a/", "./a" and "a/../b" are rejected
        // while "src/app" passes.
        if (value.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            return false;
        }

        // Control characters and characters such as ':' and '\' are refused, which also rules out
        // drive-letter paths like "C:".
        return !value.Any(character =>
            char.IsControl(character)
            || character is '<' or '>' or ':' or '"' or '|' or '?' or '*' or '\\');
    }

    /// <summary>
    /// A spec is a secret when either ExtensionConfigurationValidation check says so, or when its
    /// widget or valueKind names a secret selector.
    /// </summary>
    private static bool IsSecretKind(JsonElement spec)
        => ExtensionConfigurationValidation.IsSecret(spec)
           || ExtensionConfigurationValidation.IsOAuth(spec)
           || Widget(spec) is "secret" or "secret-handle"
           || ValueKind(spec) == "secret-handle";

    private static string? ValueKind(JsonElement spec)
    {
        // valueKind is read only from an object x-dramenex block and must be a JSON string.
        return spec.TryGetProperty("x-dramenex", out var binding) && binding.ValueKind == JsonValueKind.Object
            ? StringProp(binding, "valueKind")
            : null;
    }

    private static string? Widget(JsonElement spec)
    {
        // The widget is read only from an object x-ui block and must be a JSON string.
        if (!spec.TryGetProperty("x-ui", out var ui) || ui.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return StringProp(ui, "widget");
    }

    private static bool JsonEquals(JsonElement left, JsonElement right)
        => string.Equals(left.GetRawText(), right.GetRawText(), StringComparison.Ordinal);

    private static string? StringProp(JsonElement document, string name)
    {
        // Returns null for non-object documents, missing properties and non-string values, so
        // callers can pass default elements without checking their kind first.
        return document.ValueKind == JsonValueKind.Object
               && document.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Every diagnostic built in this class has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string? path = null)
        => new(code, message, "error", path);

    /// <summary>Reads a JSON number as a double; other value kinds yield false.</summary>
    internal static bool TryGetNumber(JsonElement element, out double number)
    {
        // number stays 0 whenever the result is false.
        number = 0;
        return element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out number);
    }
}
