/*
 * Stores, checks and leases secret values that belong to workflow input fields marked as secret in
 * a graph's instance or run input schema. Each value is kept in the host secret service under a
 * key hashed from account, definition, version, moment, field and an opaque "wis_" handle, so a
 * handle only resolves inside the exact scope it was stored under. DeclaredScopes turns the
 * schemas into that list of scopes, and ValidateInputReferences and ScopedAuthority check supplied
 * handles against it. For HTTP nodes whose auth binding names a secret field,
 * TryDescribeDirectHttpInputBinding finds the binding and IssueHttpRunLease revalidates every
 * input, reveals the value and issues a two-minute lease.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Extensions;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextInputSecretService
{
    /// <summary>
    /// Field names after "$.instance." or "$.trigger." must start with a letter or underscore and
    /// use only letters, digits, underscores and hyphens, 128 characters at most. Dots and slashes
    /// are excluded, so "$.instance.a.b" does not match and only one path segment can be bound.
    /// </summary>
    private static readonly Regex DirectBindingFieldPattern = new("^[A-Za-z_][A-Za-z0-9_-]{0,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly "wis_" plus 48 lowercase hex digits, which is the form NewHandle produces from 24
    /// random bytes; uppercase hex is rejected.
    /// </summary>
    private static readonly Regex HandlePattern = new("^wis_[a-f0-9]{48}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly IHostSecretService _hostSecrets;
    /// <summary>
    /// The limit is checked on the UTF-8 byte count, not the character count: 8,193 two-byte
    /// characters are 16,386 bytes and fail, though far fewer than 16,384 characters.
    /// </summary>
    private const int MaximumSecretBytes = 16 * 1024;
    internal const string DirectHttpInputBindingMarker = "wf_input_binding";

    public WorkflowVNextInputSecretService(IHostSecretService hostSecrets)
    {
        _hostSecrets = hostSecrets;
    }

    /// <summary>
    /// With no existingHandle a fresh random handle is created. With one, the handle must be well
    /// formed and its current secret in this scope must be configured and not revoked, so an
    /// unknown or revoked handle cannot be refilled. The host Put result supplies the returned
    /// version and configured flag.
    /// </summary>
    public WorkflowVNextInputSecretReference Put(WorkflowVNextInputSecretScope scope, string? existingHandle, string value)
    {
        ValidateScope(scope);
        ArgumentNullException.ThrowIfNull(value);
        // Whitespace-only values are rejected along with oversized ones; null was already rejected
        // above with an ArgumentNullException.
        if (string.IsNullOrWhiteSpace(value) || Encoding.UTF8.GetByteCount(value) > MaximumSecretBytes)
        {
            throw new InvalidOperationException("workflow_input_secret_value_invalid");
        }

        var handle = string.IsNullOrWhiteSpace(existingHandle) ? NewHandle() : ValidateHandle(existingHandle);
        if (!string.IsNullOrWhiteSpace(existingHandle))
        {
            // The lookup uses the same scope as the write below, so a handle stored for another
            // field or definition reads as not configured here and is refused.
            var current = _hostSecrets.Metadata(SecretKey(scope, handle));
            if (!current.Configured || current.Revoked)
            {
                throw new InvalidOperationException("workflow_input_secret_reference_unavailable");
            }
        }

        var metadata = _hostSecrets.Put(SecretKey(scope, handle), value);
        return new WorkflowVNextInputSecretReference(handle, metadata.Version, metadata.Configured);
    }

    /// <summary>
    /// Unlike MetadataUnchecked, this validates scope and handle first and throws
    /// InvalidOperationException on a malformed handle instead of querying the host.
    /// </summary>
    public WorkflowVNextInputSecretMetadata Metadata(WorkflowVNextInputSecretScope scope, string handle)
    {
        ValidateScope(scope);
        var metadata = _hostSecrets.Metadata(SecretKey(scope, ValidateHandle(handle)));
        return new WorkflowVNextInputSecretMetadata(metadata.Configured, metadata.Version, metadata.Revoked);
    }

    public bool Revoke(WorkflowVNextInputSecretScope scope, string handle)
    {
        ValidateScope(scope);
        return _hostSecrets.Revoke(SecretKey(scope, ValidateHandle(handle)));
    }

    /// <summary>
    /// The scopes are computed once from the graph passed here; the returned authority keeps that
    /// list and does not see later schema changes.
    /// </summary>
    public IWorkflowVNextInputAuthority CreateAuthority(string accountId, string definitionId, string versionId, JsonElement graph)
    {
        ValidateIdentity(accountId, definitionId, versionId);
        var scopes = DeclaredScopes(accountId, definitionId, versionId, graph);
        return new ScopedAuthority(this, accountId, scopes);
    }

    /// <summary>
    /// Only well-formed handles reach the host lookup. Absent, null or non-object values, values
    /// without a string "handle" and handles not matching the pattern are skipped without a
    /// diagnostic. Forbidden defaults are reported for every checked scope whether or not a value
    /// was supplied.
    /// </summary>
    public IReadOnlyList<WorkflowDiagnostic> ValidateInputReferences(string accountId, string definitionId, string versionId, JsonElement graph, JsonElement? instanceValues, JsonElement? runValues, bool includeRunInputs = true)
    {
        ValidateIdentity(accountId, definitionId, versionId);
        var scopes = DeclaredScopes(accountId, definitionId, versionId, graph);
        var diagnostics = new List<WorkflowDiagnostic>();
        foreach (var scope in scopes)
        {
            // When run inputs are excluded, run scopes are skipped entirely, including the default
            // check.
            if (scope.Moment == "run" && !includeRunInputs)
            {
                continue;
            }
            var spec = InputSchema(graph, scope.Moment);
            // Any default other than null is an error. The pointer escapes "~" to "~0" before "/"
            // to "~1", following JSON Pointer; in the other order "a/b" would become "a~1b" and
            // then "a~01b", whereas this order gives "a~1b".
            if (spec is { ValueKind: JsonValueKind.Object } schema &&
                schema.TryGetProperty("properties", out var schemaProperties) &&
                schemaProperties.ValueKind == JsonValueKind.Object &&
                schemaProperties.TryGetProperty(scope.Field, out var fieldSchema) &&
                fieldSchema.TryGetProperty("default", out var inlineDefault) &&
                inlineDefault.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "secret_input_default_forbidden",
                    "Secret input defaults are not supported. Bind a configured handle through the host secret input service.",
                    "error",
                    $"/{(scope.Moment == "instance" ? "instanceInputSchema" : "runInputSchema")}/properties/{scope.Field.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal)}/default"));
            }
            // Run values may arrive wrapped as {"run": {...}}; UnwrapRunValues peels that layer so
            // field lookup works for both shapes.
            var values = scope.Moment == "instance" ? instanceValues : UnwrapRunValues(runValues);
            if (values is not { ValueKind: JsonValueKind.Object } valueObject || !valueObject.TryGetProperty(scope.Field, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                continue;
            }
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("handle", out var handleElement) || handleElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var handle = handleElement.GetString();
            if (string.IsNullOrWhiteSpace(handle) || !HandlePattern.IsMatch(handle))
            {
                continue;
            }
            // This goes through the validating Metadata, which cannot throw here because the
            // handle already matched the pattern and the scopes passed identity checks in
            // DeclaredScopes.
            var metadata = Metadata(scope, handle);
            var path = InputPath(scope.Moment, scope.Field);
            if (!metadata.Configured)
            {
                // Every other declared scope is probed with the same handle, one host lookup each.
                // A hit means the handle holds a secret for a different field or moment, reported
                // as foreign rather than missing.
                var belongsElsewhere = scopes.Where(other => other != scope).Any(other => Metadata(other, handle).Configured);
                diagnostics.Add(Error(belongsElsewhere ? "foreign_input_reference" : "missing_input_reference", path));
                continue;
            }
            // A configured but revoked secret is an error; configured and not revoked produces no
            // diagnostic.
            if (metadata.Revoked)
            {
                diagnostics.Add(Error("revoked_input_reference", path));
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// Scopes come out in a fixed order: all instance fields, then all run fields, each in schema
    /// property order. Property names that are empty, whitespace, longer than 128 characters or
    /// contain control characters are dropped without error, matching the limits ValidateScope
    /// enforces later.
    /// </summary>
    public IReadOnlyList<WorkflowVNextInputSecretScope> DeclaredScopes(string accountId, string definitionId, string versionId, JsonElement graph)
    {
        ValidateIdentity(accountId, definitionId, versionId);
        var result = new List<WorkflowVNextInputSecretScope>();
        foreach (var moment in new[] { "instance", "run" })
        {
            if (InputSchema(graph, moment) is not { ValueKind: JsonValueKind.Object } schema ||
                !schema.TryGetProperty("properties", out var properties) ||
                properties.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            foreach (var property in properties.EnumerateObject())
            {
                if (!IsSecretField(property.Value) || string.IsNullOrWhiteSpace(property.Name) || property.Name.Length > 128 || property.Name.Any(char.IsControl))
                {
                    continue;
                }
                result.Add(new WorkflowVNextInputSecretScope(accountId, definitionId, versionId, moment, property.Name));
            }
        }
        return result;
    }

    /// <summary>
    /// Applies the same name limits as DeclaredScopes, so a field this accepts is one
    /// DeclaredScopes also lists; the field must appear under the schema's "properties" and carry a
    /// secret marker.
    /// </summary>
    public static bool IsDeclaredSecretField(JsonElement graph, string moment, string field)
    {
        if (string.IsNullOrWhiteSpace(field) || field.Length > 128 || field.Any(char.IsControl))
        {
            return false;
        }

        if (InputSchema(graph, moment) is { ValueKind: JsonValueKind.Object } schema &&
            schema.TryGetProperty("properties", out var properties) &&
            properties.ValueKind == JsonValueKind.Object &&
            properties.TryGetProperty(field, out var declared))
        {
            return IsSecretField(declared);
        }
        return false;
    }

    /// <summary>
    /// A node qualifies if its kind is "http-request", or "sdk-action" with operation
    /// "http.request", and inputBindings.auth is a string. "$.instance.x" maps to the instance
    /// moment and "$.trigger.x" to the run moment; for example "$.trigger.apiKey" yields ("run",
    /// "apiKey") only when apiKey is a secret field of the run schema.
    /// </summary>
    public static bool TryDescribeDirectHttpInputBinding(JsonElement graph, JsonElement node, out WorkflowVNextDirectHttpInputSecretBinding? binding)
    {
        binding = null;
        var kind = node.ValueKind == JsonValueKind.Object && node.TryGetProperty("kind", out var kindValue) && kindValue.ValueKind == JsonValueKind.String
            ? kindValue.GetString()
            : null;
        // The "operation" lookup is reached only when kind was read from an object node, so
        // TryGetProperty is never called on a non-object.
        var isHttpNode = kind is "http-request" or "sdk-action" &&
                         (kind == "http-request" || (node.TryGetProperty("operation", out var operation) && operation.ValueKind == JsonValueKind.String && operation.GetString() == "http.request"));
        if (!isHttpNode || !node.TryGetProperty("inputBindings", out var inputBindings) || inputBindings.ValueKind != JsonValueKind.Object || !inputBindings.TryGetProperty("auth", out var auth) || auth.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var expression = auth.GetString();
        string moment;
        string field;
        if (expression?.StartsWith("$.instance.", StringComparison.Ordinal) == true)
        {
            moment = "instance";
            field = expression["$.instance.".Length..];
        }
        else if (expression?.StartsWith("$.trigger.", StringComparison.Ordinal) == true)
        {
            moment = "run";
            field = expression["$.trigger.".Length..];
        }
        else
        {
            return false;
        }
        if (!DirectBindingFieldPattern.IsMatch(field) || !IsDeclaredSecretField(graph, moment, field))
        {
            return false;
        }
        binding = new WorkflowVNextDirectHttpInputSecretBinding(moment, field);
        return true;
    }

    /// <summary>
    /// Every failure, from a bad binding to a malformed snapshot or a revoked handle, surfaces as
    /// the same WorkflowVNextHttpCredentialUnavailableException. The lease is issued only after all
    /// secret inputs validate, the bound value is a "secret-handle" reference, and the secret is
    /// configured and unrevoked both before and after it is revealed.
    /// </summary>
    public WorkflowVNextHttpCredentialLease IssueHttpRunLease(SecretLeaseStore leaseStore, string accountId, string definitionId, string versionId, JsonElement graph, WorkflowVNextDirectHttpInputSecretBinding binding, string? instanceInputSnapshotJson, string? runInputSnapshotJson, string host, string principalId, string runId, string invocationId)
    {
        ArgumentNullException.ThrowIfNull(leaseStore);
        ArgumentNullException.ThrowIfNull(binding);
        ValidateIdentity(accountId, definitionId, versionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(principalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        var canonicalHost = WorkflowVNextHttpCredentialService.CanonicalHost(host);
        // The binding is rechecked here rather than trusted from
        // TryDescribeDirectHttpInputBinding, since the caller may pass a binding built from a
        // different graph.
        if (binding.Moment is not ("instance" or "run") || !DirectBindingFieldPattern.IsMatch(binding.Field) || !IsDeclaredSecretField(graph, binding.Moment, binding.Field))
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }

        // Both documents are disposed when the method returns; instanceValues and runValues point
        // into them and are used only within this method.
        using var instanceSnapshot = ParseOptionalSnapshot(instanceInputSnapshotJson);
        using var runSnapshot = ParseOptionalSnapshot(runInputSnapshotJson);
        var instanceValues = instanceSnapshot?.RootElement;
        var runValues = runSnapshot?.RootElement;
        // Run inputs are always included here, so a problem in any declared secret field, not only
        // the bound one, blocks the lease.
        if (ValidateInputReferences(accountId, definitionId, versionId, graph, instanceValues, runValues).Count > 0)
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }
        var values = binding.Moment == "instance" ? instanceValues : UnwrapRunValues(runValues);
        if (values is not { ValueKind: JsonValueKind.Object } valueObject ||
            !valueObject.TryGetProperty(binding.Field, out var reference) ||
            reference.ValueKind != JsonValueKind.Object ||
            !reference.TryGetProperty("kind", out var kind) ||
            kind.ValueKind != JsonValueKind.String ||
            kind.GetString() != "secret-handle" ||
            !reference.TryGetProperty("handle", out var handle) ||
            handle.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(handle.GetString()) ||
            !HandlePattern.IsMatch(handle.GetString()!))
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }

        var scope = new WorkflowVNextInputSecretScope(accountId, definitionId, versionId, binding.Moment, binding.Field);
        var inputHandle = handle.GetString()!;
        var secretKey = SecretKey(scope, inputHandle);
        // The reveal is attempted only for a configured, unrevoked secret; an empty revealed value
        // counts as unavailable.
        var current = Metadata(scope, inputHandle);
        if (!current.Configured || current.Revoked || !_hostSecrets.TryReveal(secretKey, out var secret) || string.IsNullOrEmpty(secret))
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }
        // Metadata is read again after the reveal, so a revocation that lands between the first
        // check and the reveal still stops the lease.
        var revalidated = Metadata(scope, inputHandle);
        if (!revalidated.Configured || revalidated.Revoked)
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }

        try
        {
            // The audience combines the definition with the canonical host, tying the lease to
            // that host; the run id serves as session and the lease lives two minutes.
            var receipt = leaseStore.Issue(new SecretLeaseRequest
            {
                PackageId = WorkflowVNextSdkActionExecutor.HttpCredentialAudience(definitionId, canonicalHost),
                AccountId = accountId,
                SecretName = "Authorization",
                Value = secret,
                ApplicationId = "app.dramenex-workflow-runtime",
                PrincipalId = principalId,
                SessionId = runId,
                InvocationId = invocationId,
                Lifetime = TimeSpan.FromMinutes(2),
                UseMode = "http-injection"
            });
            return new WorkflowVNextHttpCredentialLease(leaseStore, receipt.Handle);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }
    }

    /// <summary>
    /// Null or whitespace JSON means no values were supplied and yields null; malformed JSON fails
    /// the lease. The caller owns and disposes the returned document.
    /// </summary>
    private static JsonDocument? ParseOptionalSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw new WorkflowVNextHttpCredentialUnavailableException();
        }
    }

    /// <summary>
    /// Skips scope and handle validation; ScopedAuthority calls it after checking the handle
    /// pattern itself, with scopes that DeclaredScopes already validated.
    /// </summary>
    private WorkflowVNextInputSecretMetadata MetadataUnchecked(WorkflowVNextInputSecretScope scope, string handle)
    {
        var metadata = _hostSecrets.Metadata(SecretKey(scope, handle));
        return new WorkflowVNextInputSecretMetadata(metadata.Configured, metadata.Version, metadata.Revoked);
    }

    private sealed class ScopedAuthority : IWorkflowVNextInputAuthority
    {
        private readonly WorkflowVNextInputSecretService _service;
        private readonly string _accountId;
        private readonly IReadOnlyList<WorkflowVNextInputSecretScope> _scopes;
        public ScopedAuthority(WorkflowVNextInputSecretService service, string accountId, IReadOnlyList<WorkflowVNextInputSecretScope> scopes)
        {
            _service = service; _accountId = accountId; _scopes = scopes;
        }
        /// <summary>
        /// The account must match exactly, else CrossAccount. The kind must be "secret-handle" with
        /// a well-formed id, else Missing. Scopes are scanned in order and the first configured,
        /// unrevoked one returns Active. Revoked is returned only when some scope holds the handle
        /// and every such scope has it revoked; for example, revoked under an instance field and
        /// absent under all others gives Revoked.
        /// </summary>
        public WorkflowVNextInputRefResolution Resolve(string requestedAccountId, string kind, string id)
        {
            if (!string.Equals(requestedAccountId, _accountId, StringComparison.Ordinal))
            {
                return new WorkflowVNextInputRefResolution(WorkflowVNextInputRefState.CrossAccount, _accountId);
            }
            if (!string.Equals(kind, "secret-handle", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(id) || !HandlePattern.IsMatch(id))
            {
                return new WorkflowVNextInputRefResolution(WorkflowVNextInputRefState.Missing, _accountId);
            }
            var sawRevoked = false;
            foreach (var scope in _scopes)
            {
                var metadata = _service.MetadataUnchecked(scope, id);
                if (!metadata.Configured)
                {
                    continue;
                }
                if (!metadata.Revoked)
                {
                    return new WorkflowVNextInputRefResolution(WorkflowVNextInputRefState.Active, _accountId);
                }
                sawRevoked = true;
            }
            return new WorkflowVNextInputRefResolution(sawRevoked ? WorkflowVNextInputRefState.Revoked : WorkflowVNextInputRefState.Missing, _accountId);
        }
    }

    /// <summary>
    /// A schema counts as secret if the extension validation helpers call it secret or OAuth, if
    /// x-ui.widget is "secret" or "secret-handle", or if the vendor extension object declares
    /// valueKind "secret-handle". Non-object schemas never count.
    /// </summary>
    private static bool IsSecretField(JsonElement spec)
    {
        if (spec.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (ExtensionConfigurationValidation.IsSecret(spec) || ExtensionConfigurationValidation.IsOAuth(spec))
        {
            return true;
        }
        var ui = spec.TryGetProperty("x-ui", out var uiElement) && uiElement.ValueKind == JsonValueKind.Object && uiElement.TryGetProperty("widget", out var widget) && widget.ValueKind == JsonValueKind.String && widget.GetString() is "secret" or "secret-handle";
        if (ui)
        {
            return true;
        }
        return spec.TryGetProperty("x-dramenex", out var dramenex) && dramenex.ValueKind == JsonValueKind.Object && dramenex.TryGetProperty("valueKind", out var valueKind) && valueKind.ValueKind == JsonValueKind.String && valueKind.GetString() == "secret-handle";
    }

    /// <summary>
    /// Returned elements are cloned so they outlive the graph document. Instance schemas come only
    /// from instanceInputSchema. Run schemas use runInputSchema when present and otherwise a schema
    /// migrated from the whole graph, which reparses the graph text on every call. Malformed
    /// migrated JSON and unknown moments yield null.
    /// </summary>
    private static JsonElement? InputSchema(JsonElement graph, string moment)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (moment == "instance")
        {
            return graph.TryGetProperty("instanceInputSchema", out var instance) && instance.ValueKind == JsonValueKind.Object
                ? instance.Clone()
                : null;
        }
        if (moment != "run")
        {
            return null;
        }
        if (graph.TryGetProperty("runInputSchema", out var run) && run.ValueKind == JsonValueKind.Object)
        {
            return run.Clone();
        }
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(graph.GetRawText()) as System.Text.Json.Nodes.JsonObject;
            if (node is null)
            {
                return null;
            }
            var migrated = global::Dramenex.Contracts.Workflow.WorkflowVNextInputs.MigratedRunInputSchemaJson(node);
            if (string.IsNullOrWhiteSpace(migrated))
            {
                return null;
            }
            using var document = JsonDocument.Parse(migrated);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Given {"run": {"token": {...}}} this returns {"token": {...}}; an object without a "run"
    /// object, a non-object and null all pass through unchanged.
    /// </summary>
    private static JsonElement? UnwrapRunValues(JsonElement? values)
    {
        if (values is not { ValueKind: JsonValueKind.Object } runValues)
        {
            return values;
        }
        return runValues.TryGetProperty("run", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : runValues;
    }

    /// <summary>
    /// Builds a JSON Pointer into instanceInputs or inputSnapshot, escaping the field the same way
    /// as the schema default path.
    /// </summary>
    private static string InputPath(string moment, string field) => $"/{(moment == "instance" ? "instanceInputs" : "inputSnapshot")}/{field.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal)}";
    /// <summary>
    /// Any code without its own entry, including "missing_input_reference", gets the
    /// missing-reference diagnostic.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string path) => code switch
    {
        "foreign_input_reference" => new WorkflowDiagnostic(code, "Input references cannot bind another secret input field.", "error", path),
        "revoked_input_reference" => new WorkflowDiagnostic(code, "Revoked secret inputs cannot start work.", "error", path),
        "secret_input_default_forbidden" => new WorkflowDiagnostic(code, "Secret input defaults are not supported.", "error", path),
        _ => new WorkflowDiagnostic("missing_input_reference", "Input secret reference is missing or unknown.", "error", path)
    };

    /// <summary>
    /// The parts are joined with NUL, which ValidateIdentity and the field checks exclude as a
    /// control character, so two different scopes cannot produce the same text. The SHA-256 digest
    /// gives a 64-character lowercase hex key under a fixed "v1" prefix. Any change to a part, such
    /// as renaming a field, gives a different key, so a secret stored under the old name is not
    /// found under the new one.
    /// </summary>
    private static string SecretKey(WorkflowVNextInputSecretScope scope, string handle)
    {
        var material = $"{scope.AccountId}\0{scope.DefinitionId}\0{scope.VersionId}\0{scope.Moment}\0{scope.Field}\0{handle}";
        var bytes = Encoding.UTF8.GetBytes(material);
        return "workflow-input-secret:v1:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
    /// <summary>
    /// 24 random bytes become 48 lowercase hex digits, exactly the form HandlePattern accepts.
    /// </summary>
    private static string NewHandle() => $"wis_{Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()}";
    private static string ValidateHandle(string handle)
    {
        if (string.IsNullOrWhiteSpace(handle) || !HandlePattern.IsMatch(handle)) throw new InvalidOperationException("workflow_input_secret_handle_invalid");
        return handle;
    }
    /// <summary>
    /// The moment must be "instance" or "run", and the field follows the same 128-character,
    /// no-control-character rule as the identity parts.
    /// </summary>
    private static void ValidateScope(WorkflowVNextInputSecretScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ValidateIdentity(scope.AccountId, scope.DefinitionId, scope.VersionId);
        if (scope.Moment is not ("instance" or "run") || string.IsNullOrWhiteSpace(scope.Field) || scope.Field.Length > 128 || scope.Field.Any(char.IsControl)) throw new InvalidOperationException("workflow_input_secret_scope_invalid");
    }
    private static void ValidateIdentity(string accountId, string definitionId, string versionId)
    {
        if (InvalidIdentity(accountId) || InvalidIdentity(definitionId) || InvalidIdentity(versionId)) throw new InvalidOperationException("workflow_input_secret_identity_invalid");
    }
    /// <summary>
    /// An identity part is invalid if it is null, empty, whitespace, longer than 128 characters or
    /// contains any control character.
    /// </summary>
    private static bool InvalidIdentity(string value) => string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Any(char.IsControl);
}
