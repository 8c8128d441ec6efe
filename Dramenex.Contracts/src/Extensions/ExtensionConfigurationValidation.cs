/*
 * Validates and evaluates extension configuration against a bounded subset of JSON Schema, without
 * a general schema engine. Evaluate, EvaluateValue, PersistableValues, Diff and
 * PublicConfiguration first run ValidateBoundedSchema, which checks byte size, nesting depth and
 * keyword names, then walks each node's keyword values before any value is examined. ValidateField
 * then walks a value against an accepted schema and returns either an error code with a JSON
 * Pointer or a freshly built JsonNode. Evaluate combines these for a whole contract vector and
 * adds required-field, conditional, unknown-field and secret-slot handling. Diff and
 * ApplyCompatibleMigration compare schemas and carry values across versions, while the remaining
 * helpers bind declarations to contributions by scope, build redacted views and filter semantic
 * diagnostics.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Additive extension configuration helpers for JSON contract hosts.
/// </summary>
public static class ExtensionConfigurationValidation
{
    /// <summary>
    /// Keywords that FindUnsupportedCore rejects by name at any depth. This set is checked before
    /// the Allowed set and the x- prefix rule, so a keyword listed here is reported even if it were
    /// also added to Allowed.
    /// </summary>
    private static readonly HashSet<string> Unsupported = new(StringComparer.Ordinal)
    {
        "$ref", "$dynamicRef", "unevaluatedProperties", "unevaluatedItems", "allOf", "anyOf", "oneOf", "not", "dependentSchemas", "patternProperties",
    };

    /// <summary>
    /// The keywords a schema node may carry, besides $schema at the root. Any other name that does
    /// not start with x- is reported as unsupported. Being listed here only admits the keyword;
    /// ValidateSchemaNode separately checks the shape of its value.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "type", "properties", "required", "enum", "default", "minimum", "maximum", "minLength", "maxLength",
        "pattern", "format", "description", "if", "then", "additionalProperties", "const", "items", "minItems",
        "maxItems", "x-secret", "x-oauth", "x-ui",
    };

    private static readonly Regex Email = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);
    /// <summary>
    /// Both size limits count the UTF-8 bytes of the raw JSON text, so the limit is 65536 bytes.
    /// Text of exactly that size passes and one more byte fails.
    /// </summary>
    private const int MaxSchemaBytes = 1024 * 64;
    private const int MaxValueBytes = 1024 * 64;
    /// <summary>
    /// Depth bound shared by the schema nesting checks and value validation. Every comparison uses
    /// greater-than, so depth 16 passes and depth 17 fails.
    /// </summary>
    private const int MaxSchemaDepth = 16;
    /// <summary>
    /// Upper bound for minItems, maxItems and enum length. An array schema must declare a bounded
    /// maxItems, so no array value that passes ValidateField can hold more than 64 items.
    /// </summary>
    private const int MaxArrayItems = 64;
    /// <summary>
    /// Timeout for each match of a schema-supplied pattern in ValidateField. A timeout is treated
    /// as a failed match, not rethrown.
    /// </summary>
    private static readonly TimeSpan PatternMatchTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Checks a schema for standalone value evaluation. requireObject is false, so the root may
    /// have any type, but the root is then not marked as root, which means x-secret and x-oauth are
    /// rejected on its properties too. Any if or then reachable through properties or items is
    /// rejected, and a shape error takes precedence over that conditional check. The result never
    /// carries a node.
    /// </summary>
    public static ConfigurationValueEvaluation ValidateValueSchema(JsonElement schema)
    {
        var schemaError = ValidateBoundedSchema(schema, false);
        if (schemaError.code is null)
        {
            // Value evaluation must enforce selected branches with the candidate value. The configuration
            // contract's static approximation rejects all value-dependent conditionals until graph branching
            // semantics are intentionally standardized.
            var unsupportedConditional = FindValueConditional(schema, "");
            if (unsupportedConditional is not null)
            {
                return new ConfigurationValueEvaluation(false, "unsupported_value_condition", unsupportedConditional, null);
            }
        }
        // Reached either with a shape error or with no error at all, so Ok simply mirrors whether
        // schemaError.code is null.
        return new ConfigurationValueEvaluation(schemaError.code is null, schemaError.code, schemaError.pointer, null);
    }

    /// <summary>
    /// Depth-first search for the first node that carries if or then, following only properties and
    /// items. Both keywords are reported at pointer + /if, so a then-only node at /properties/a
    /// yields /properties/a/if. A non-object node ends its branch, and depth is not tracked because
    /// ValidateBoundedSchema has already bounded it.
    /// </summary>
    private static string? FindValueConditional(JsonElement schema, string pointer)
    {
        if (schema.ValueKind != JsonValueKind.Object) return null;
        if (schema.TryGetProperty("if", out _) || schema.TryGetProperty("then", out _)) return pointer + "/if";
        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                var child = FindValueConditional(property.Value, pointer + "/properties/" + EscapePointer(property.Name));
                if (child is not null) return child;
            }
        }
        // items is followed whatever its kind; a non-object items returns null at the next call.
        return schema.TryGetProperty("items", out var items) ? FindValueConditional(items, pointer + "/items") : null;
    }

    /// <summary>
    /// Validates one value against one schema in a fixed order: schema checks, then presence, then
    /// size, then ValidateField from an empty pointer at depth 0. Error pointers are relative to
    /// the value, e.g. /a/0 for the first item of property a. On success the node is deep-cloned
    /// into the result.
    /// </summary>
    public static ConfigurationValueEvaluation EvaluateValue(JsonElement schema, JsonElement value)
    {
        var schemaValidation = ValidateValueSchema(schema);
        if (!schemaValidation.Ok) return schemaValidation;
        // A default JsonElement, which is Undefined, means no value was supplied. A JSON null is a
        // value and goes on to the type checks.
        if (value.ValueKind == JsonValueKind.Undefined) return new ConfigurationValueEvaluation(false, "missing_value", "/", null);
        // Size is measured before the walk, so an oversized value is refused without any
        // recursion.
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > MaxValueBytes) return new ConfigurationValueEvaluation(false, "configuration_too_large", "/", null);
        var result = ValidateField(schema, value, "", 0);
        return new ConfigurationValueEvaluation(result.code is null, result.code, result.pointer, result.node?.DeepClone());
    }

    /// <summary>
    /// Checks a declaration's top-level fields in a fixed order and returns the first failure:
    /// object shape, id, scope and schema reference, then the optional schemaSubset, version and
    /// ui. The schema field is checked only as a non-blank reference string; nothing it names is
    /// loaded or validated here.
    /// </summary>
    public static ExtensionContractDiagnostic ValidateDeclaration(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return new ExtensionContractDiagnostic(false, "not_object", "/", "configuration declaration must be an object");
        }

        if (!document.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()))
        {
            return new ExtensionContractDiagnostic(false, "invalid_id", "/id", "configuration id is required");
        }

        // scope must be present, read as a string, and be contained in
        // ExtensionConfigurationScopes.All.
        if (!document.TryGetProperty("scope", out var scopeElement) ||
            scopeElement.GetString() is not { } scope ||
            !ExtensionConfigurationScopes.All.Contains(scope))
        {
            return new ExtensionContractDiagnostic(false, "invalid_scope", "/scope", "scope must be a named configuration scope");
        }

        // schema here is a reference, not an inline schema object; blank or whitespace-only text
        // fails.
        if (!document.TryGetProperty("schema", out var schema) || string.IsNullOrWhiteSpace(schema.GetString()))
        {
            return new ExtensionContractDiagnostic(false, "missing_schema", "/schema", "schema reference is required");
        }

        // schemaSubset is optional. A non-string value skips this check, and a string value passes
        // only if it is exactly the bounded-subset name.
        if (document.TryGetProperty("schemaSubset", out var subset)
            && subset.ValueKind == JsonValueKind.String
            && subset.GetString() is { } declaredSubset
            && declaredSubset != "json-schema-2020-12-bounded")
        {
            return new ExtensionContractDiagnostic(false, "unsupported_schema_subset", "/schemaSubset", "schemaSubset must be the bounded JSON Schema subset");
        }

        // version is optional. When present it must be a number that fits an Int32 and is at least
        // 1, so both 1.5 and 0 fail.
        if (document.TryGetProperty("version", out var version) &&
            (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var declarationVersion) || declarationVersion < 1))
        {
            return new ExtensionContractDiagnostic(false, "invalid_schema_version", "/version", "declaration version must be an integer >= 1");
        }

        // ui may be absent, null or a string; objects, arrays, numbers and booleans fail.
        if (document.TryGetProperty("ui", out var ui) &&
            ui.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null and not JsonValueKind.String)
        {
            return new ExtensionContractDiagnostic(false, "invalid_ui_hints", "/ui", "UI hints must be a schema reference string");
        }

        return new ExtensionContractDiagnostic(true);
    }

    /// <summary>
    /// Checks that the vector's contribution points at the declared configuration and that the
    /// scopes agree. The declaration is validated first, so the GetProperty calls on id and scope
    /// below rely on ValidateDeclaration having shown both exist as strings. A blank reference and
    /// a mismatched reference share the code dangling_configuration and differ only in their
    /// message.
    /// </summary>
    public static ConfigurationBindingEvaluation EvaluateBinding(JsonElement vector)
    {
        if (!vector.TryGetProperty("declaration", out var declaration))
        {
            return new ConfigurationBindingEvaluation(false, "missing_declaration", "/declaration", "configuration declaration is required");
        }

        var validation = ValidateDeclaration(declaration);
        if (!validation.Ok)
        {
            return new ConfigurationBindingEvaluation(false, validation.Code, validation.Pointer, validation.Message);
        }

        var id = declaration.GetProperty("id").GetString()!;
        var declarationScope = declaration.GetProperty("scope").GetString()!;
        if (!vector.TryGetProperty("contribution", out var contribution) || contribution.ValueKind != JsonValueKind.Object)
        {
            return new ConfigurationBindingEvaluation(false, "missing_contribution", "/contribution", "contribution binding is required");
        }

        var bound = contribution.TryGetProperty("configuration", out var configurationRef) && configurationRef.ValueKind == JsonValueKind.String ? configurationRef.GetString() : null;
        if (string.IsNullOrWhiteSpace(bound))
        {
            return new ConfigurationBindingEvaluation(false, "dangling_configuration", "/contribution/configuration", "contribution must reference a configuration id");
        }

        // Ids are compared ordinally, so a difference in case counts as a mismatch.
        if (!string.Equals(bound, id, StringComparison.Ordinal))
        {
            return new ConfigurationBindingEvaluation(false, "dangling_configuration", "/contribution/configuration", "contribution references missing configuration " + bound);
        }

        // ExpectedScope falls back to declarationScope when the contribution gives no recognized
        // kind, scope or context, so in that case this check passes. Example: a contribution kind
        // found in ProviderKinds resolves to account, so a declaration with any other scope fails
        // here.
        var expected = ExpectedScope(contribution, declarationScope);
        if (!string.Equals(expected, declarationScope, StringComparison.Ordinal))
        {
            return new ConfigurationBindingEvaluation(false, "incompatible_scope", "/contribution/configuration", "configuration scope " + declarationScope + " is incompatible with contribution scope " + expected);
        }

        return new ConfigurationBindingEvaluation(true);
    }

    /// <summary>
    /// The canonical contract-vector evaluator. It implements the hand-off subset of JSON Schema
    /// 2020-12 with explicit diagnostics for unsupported semantics and no runtime JSON Schema
    /// library dependency. Values are defaulted immutably while validating a candidate write.
    /// </summary>
    public static ConfigurationEvaluation Evaluate(JsonElement vector)
    {
        // Evaluation runs in stages. Vector and schema shape, the bounded-schema checks, the root
        // properties and x-ui hints, the write's shape and size, the required lists and the
        // advanced conditional each return at once on failure, with no normalized or secrets
        // output. After that, field problems are collected instead of returned, but only the first
        // collected code and pointer are reported.
        if (vector.ValueKind != JsonValueKind.Object)
        {
            return new ConfigurationEvaluation(false, "invalid_schema", "/", null, null);
        }

        if (!vector.TryGetProperty("schema", out var schema))
        {
            return new ConfigurationEvaluation(false, "missing_schema", "/schema", null, null);
        }

        if (schema.ValueKind != JsonValueKind.Object)
        {
            return new ConfigurationEvaluation(false, "invalid_schema", "/schema", null, null);
        }

        // Uses the default requireObject true, so a root whose type is anything other than object
        // is rejected here.
        var schemaShape = ValidateBoundedSchema(schema);
        if (schemaShape.code is not null)
        {
            return new ConfigurationEvaluation(false, schemaShape.code, schemaShape.pointer, null, null);
        }

        // Evaluate needs an explicit properties object at the root. A schema that declares only
        // type object fails here, although ValidateField would accept it.
        if (!schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object)
        {
            return new ConfigurationEvaluation(false, "missing_schema", "/schema/properties", null, null);
        }
        foreach (var property in properties.EnumerateObject())
        {
            // Pointers here are relative to the vector, so they sit under /schema/properties.
            var uiError = ValidateUiHint(property.Value, "/schema/properties/" + EscapePointer(property.Name) + "/x-ui");
            if (uiError is not null)
            {
                return new ConfigurationEvaluation(false, "invalid_ui_hints", uiError, null, null);
            }
        }

        // A missing write stays Undefined and is allowed, so defaults alone can satisfy the
        // schema. A write that is present must be an object.
        var write = vector.TryGetProperty("write", out var value) ? value : default;
        if (write.ValueKind != JsonValueKind.Undefined && write.ValueKind != JsonValueKind.Object)
        {
            return new ConfigurationEvaluation(false, "invalid_type", "/write", null, null);
        }

        if (write.ValueKind != JsonValueKind.Undefined && Encoding.UTF8.GetByteCount(write.GetRawText()) > MaxValueBytes)
        {
            return new ConfigurationEvaluation(false, "configuration_too_large", "/", null, null);
        }

        // The set drops duplicate required names, so each one is checked only once below.
        var required = new HashSet<string>(StringComparer.Ordinal);
        if (schema.TryGetProperty("required", out var requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
        {
            // requiredIndex advances only after a valid entry, so the error pointer names the
            // position of the first bad entry.
            var requiredIndex = 0;
            foreach (var item in requiredElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                {
                    return new ConfigurationEvaluation(false, "invalid_schema", $"/schema/required/{requiredIndex}", null, null);
                }
                required.Add(item.GetString()!);
                requiredIndex++;
            }
        }
        else if (schema.TryGetProperty("required", out _))
        {
            return new ConfigurationEvaluation(false, "invalid_schema", "/schema/required", null, null);
        }

        // Conditional schema support is deliberately narrow, deterministic, and constant-checked rather
        // than a generic predicate language. It is intended for an "advanced == true ⇒ required detail"
        // contract without widening Dramenex to full JSON Schema or client-side permissions.
        if (schema.TryGetProperty("if", out _) &&
            write.ValueKind == JsonValueKind.Object &&
            write.TryGetProperty("advanced", out var advanced) &&
            advanced.ValueKind == JsonValueKind.True &&
            schema.TryGetProperty("then", out var thenSchema))
        {
            // The content of the if subschema is never evaluated. This branch runs only when the
            // write itself sets advanced to JSON true and then exists, whatever if contains. A
            // default of true for advanced does not trigger it, because only the write is
            // inspected.
            if (thenSchema.ValueKind != JsonValueKind.Object)
            {
                return new ConfigurationEvaluation(false, "invalid_schema", "/schema/then", null, null);
            }
            if (thenSchema.TryGetProperty("required", out var thenRequired))
            {
                if (thenRequired.ValueKind != JsonValueKind.Array)
                {
                    return new ConfigurationEvaluation(false, "invalid_schema", "/schema/then/required", null, null);
                }
                // Names from then.required are merged into the same set, so a field required both
                // at the root and by then is checked once.
                var thenIndex = 0;
                foreach (var item in thenRequired.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        return new ConfigurationEvaluation(false, "invalid_schema", $"/schema/then/required/{thenIndex}", null, null);
                    }
                    required.Add(item.GetString()!);
                    thenIndex++;
                }
            }
        }

        // errors keeps field failures in order: missing required names first, then property
        // failures in schema order, then at most one unknown field.
        var errors = new List<(string code, string pointer)>();
        var normalized = new JsonObject();

        // A required field is satisfied when the write has the key, even with a null value, or
        // when its property spec declares a default. Example: required [name], name has default x,
        // empty write: no error here, and the default enters normalized in the loop below.
        foreach (var field in required)
        {
            if ((write.ValueKind != JsonValueKind.Object || !write.TryGetProperty(field, out _)) &&
                (!properties.TryGetProperty(field, out var envelope) || !envelope.TryGetProperty("default", out _)))
            {
                errors.Add(("missing_required", "/" + EscapePointer(field)));
            }
        }

        // Builds normalized in schema property order. A written value wins over the default, and a
        // property with neither is left out rather than set to null.
        foreach (var property in properties.EnumerateObject())
        {
            JsonElement candidate = default;
            // candidate is filled by whichever TryGetProperty succeeds; when the write lacks the
            // name, the spec's default is tried next.
            var present = write.ValueKind == JsonValueKind.Object && write.TryGetProperty(property.Name, out candidate);
            if (!present &&
                property.Value.TryGetProperty("default", out candidate))
            {
                present = true;
            }

            // A present JSON null counts as a value and is passed to ValidateField, where typed
            // specs such as string or number reject it with invalid_type.
            var hasValue = present && candidate.ValueKind != JsonValueKind.Undefined;
            if (!hasValue)
            {
                continue;
            }

            // Each root property starts at depth 0 with a pointer relative to the write, e.g.
            // /port.
            var validation = ValidateField(property.Value, candidate, "/" + EscapePointer(property.Name), 0);
            if (validation.code is not null)
            {
                errors.Add((validation.code, validation.pointer));
            }
            else
            {
                // Only fields that validate enter normalized, so a failed field is absent from the
                // partial output returned together with the error.
                normalized[property.Name] = validation.node?.DeepClone();
            }
        }

        // Only the root additionalProperties false is checked here, and the loop stops at the
        // first extra name, so at most one unknown_field entry is recorded.
        if (schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False && write.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in write.EnumerateObject())
            {
                if (!properties.TryGetProperty(property.Name, out _))
                {
                    errors.Add(("unknown_field", "/" + EscapePointer(property.Name)));
                    break;
                }
            }
        }

        // secrets is the outward view of the write. Each secret property becomes a {configured,
        // version} object, and each other property copies its normalized value. Non-secret
        // properties that failed or had no value are absent.
        var secrets = new JsonObject();
        foreach (var property in properties.EnumerateObject())
        {
            if (IsSecret(property.Value))
            {
                // A secret is configured only when the write holds a non-null value whose text is
                // not empty. An absent key, a null and an empty string all count as unconfigured;
                // defaults are never consulted because secrets cannot declare one.
                var configured = write.ValueKind == JsonValueKind.Object && write.TryGetProperty(property.Name, out var secretValue) && secretValue.ValueKind != JsonValueKind.Null && secretValue.ToString() != "";
                var version = 0;
                if (configured)
                {
                    // A configured secret reports version 1 unless secretVersions supplies a
                    // non-negative Int32 for that name. Example: secretVersions {token: 4} gives
                    // 4, while -1 or 2.5 leaves 1. An unconfigured secret always reports version
                    // 0.
                    version = 1;
                    if (vector.TryGetProperty("secretVersions", out var versions) && versions.ValueKind == JsonValueKind.Object && versions.TryGetProperty(property.Name, out var knownVersion) && knownVersion.ValueKind == JsonValueKind.Number && knownVersion.TryGetInt32(out var parsed) && parsed >= 0)
                    {
                        version = parsed;
                    }
                }

                secrets[property.Name] = new JsonObject
                {
                    ["configured"] = configured,
                    ["version"] = version,
                };
            }
            else if (normalized[property.Name] is { } existing)
            {
                // DeepClone is required because a JsonNode can have only one parent, and existing
                // already belongs to normalized.
                secrets[property.Name] = existing.DeepClone();
            }
        }

        // A read fails when any root secret property in it is an object with a value key. This
        // result overrides any field errors collected earlier and still carries both normalized
        // and secrets.
        if (vector.TryGetProperty("read", out var read) && HasSecretValue(read, properties))
        {
            return new ConfigurationEvaluation(false, "secret_on_read", "/read", normalized, secrets);
        }

        // Ok holds only when no errors were collected; otherwise the first error, in the order
        // described above, is reported.
        return new ConfigurationEvaluation(errors.Count == 0, errors.Count == 0 ? null : errors[0].code, errors.Count == 0 ? null : errors[0].pointer, normalized, secrets);
    }

    /// <summary>
    /// Returns normalized values with secret properties removed for storage. An invalid schema
    /// yields an empty object. A valid schema without a properties object returns normalized
    /// itself, not a copy, while the StripSecrets path returns a new object built from deep clones.
    /// </summary>
    public static JsonObject PersistableValues(JsonObject normalized, JsonElement schema)
    {
        if (ValidateBoundedSchema(schema).code is not null)
        {
            return new JsonObject();
        }

        if (!schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object)
        {
            return normalized;
        }

        return StripSecrets(normalized, properties);
    }

    /// <summary>
    /// Classifies property-level changes between two valid schemas. A property is changed when its
    /// Signature text differs in any way, including description or x-ui edits. Removals, changes
    /// and dropped secret markers make the diff incompatible; additions and newly introduced
    /// secrets do not.
    /// </summary>
    public static ConfigurationSchemaDiff Diff(JsonElement previousSchema, JsonElement nextSchema)
    {
        var previousShape = ValidateBoundedSchema(previousSchema);
        if (previousShape.code is not null) return FailDiff(previousShape.code);
        var nextShape = ValidateBoundedSchema(nextSchema);
        if (nextShape.code is not null) return FailDiff(nextShape.code);
        var previous = Properties(previousSchema);
        var next = Properties(nextSchema);
        var added = new List<string>();
        var removed = new List<string>();
        var changed = new List<string>();
        var secretIntroduced = new List<string>();
        var secretRemoved = new List<string>();

        foreach (var name in next.Keys)
        {
            if (!previous.ContainsKey(name))
            {
                added.Add(name);
                if (IsSecret(next[name])) secretIntroduced.Add(name);
            }
        }
        foreach (var name in previous.Keys)
        {
            if (!next.ContainsKey(name))
            {
                removed.Add(name);
                if (IsSecret(previous[name])) secretRemoved.Add(name);
                continue;
            }
            // Signatures are compared first; secret-marker flips on a surviving property are
            // tracked separately just below, in either direction.
            if (Signature(previous[name]) != Signature(next[name])) changed.Add(name);
            var oldSecret = IsSecret(previous[name]);
            var newSecret = IsSecret(next[name]);
            if (!oldSecret && newSecret) secretIntroduced.Add(name);
            if (oldSecret && !newSecret) secretRemoved.Add(name);
        }

        // Required reads only the root required lists. A name that was already required is skipped
        // even if its default was removed.
        var oldRequired = Required(previousSchema);
        var newRequired = Required(nextSchema);
        foreach (var name in newRequired)
        {
            if (oldRequired.Contains(name)) continue;
            // Example: next requires region and previous did not. The diff continues only if
            // next's region spec has a default; otherwise it stops here as incompatible, carrying
            // the lists already built by the loops above.
            if (!next.TryGetValue(name, out var spec) || !spec.TryGetProperty("default", out _))
            {
                return new ConfigurationSchemaDiff(false, "incompatible_schema", added, removed, changed, secretIntroduced, secretRemoved, false);
            }
        }

        var incompatible = removed.Count > 0 || changed.Count > 0 || secretRemoved.Count > 0;
        return new ConfigurationSchemaDiff(!incompatible, incompatible ? "incompatible_schema" : null, added, removed, changed, secretIntroduced, secretRemoved, false);
    }

    /// <summary>
    /// Builds values for nextSchema from previous values. Secret properties are skipped, a previous
    /// non-null value is copied, otherwise the new default is used, and properties with neither are
    /// left out. Only the names in next are visited, so values of removed properties are dropped.
    /// Neither the schema nor the copied values are validated here.
    /// </summary>
    public static JsonObject ApplyCompatibleMigration(JsonElement previousValues, JsonElement nextSchema)
    {
        var next = Properties(nextSchema);
        var migrated = new JsonObject();
        foreach (var (name, spec) in next)
        {
            if (IsSecret(spec)) continue;
            if (previousValues.ValueKind == JsonValueKind.Object &&
                previousValues.TryGetProperty(name, out var value) &&
                value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
            {
                // Reparsing the raw text gives a standalone node that is not tied to the source
                // document.
                migrated[name] = JsonNode.Parse(value.GetRawText());
            }
            else if (spec.TryGetProperty("default", out var defaultValue))
            {
                migrated[name] = JsonNode.Parse(defaultValue.GetRawText());
            }
        }
        return migrated;
    }

    /// <summary>
    /// Only a literal JSON true marks a secret; false, a string or a missing key do not.
    /// </summary>
    public static bool IsSecret(JsonElement spec) =>
        spec.ValueKind == JsonValueKind.Object && spec.TryGetProperty("x-secret", out var value) && value.ValueKind == JsonValueKind.True;

    public static bool IsOAuth(JsonElement spec) =>
        spec.ValueKind == JsonValueKind.Object && spec.TryGetProperty("x-oauth", out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// OAuth wins when both markers are true, so x-oauth true with x-secret true gives oauth.
    /// </summary>
    public static string SecretSlotKind(JsonElement spec) => IsOAuth(spec) ? "oauth" : IsSecret(spec) ? "secret" : "plain";

    /// <summary>
    /// Filters semantic diagnostics against the schema. Each kept diagnostic has a non-blank code
    /// that is not forbidden, a pointer that is the root or whose first segment names a root
    /// property, and a message that neither mentions permissions nor describes extra fields. Codes
    /// and pointers are trimmed, a blank pointer becomes /, and null entries are skipped.
    /// </summary>
    public static IReadOnlyList<SemanticConfigurationDiagnostic> SanitizeSemanticDiagnostics(
        JsonElement schema,
        IEnumerable<SemanticConfigurationDiagnostic> diagnostics,
        IEnumerable<string>? secretSentinels = null)
    {
        // With a non-object schema or no properties object, this set stays empty and only root
        // pointers pass.
        var allowedPointers = new HashSet<string>(StringComparer.Ordinal);
        if (schema.ValueKind == JsonValueKind.Object &&
            schema.TryGetProperty("properties", out var properties) &&
            properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                allowedPointers.Add(property.Name);
            }
        }

        // Blank sentinels are dropped and duplicates removed before any message is matched against
        // them.
        var sentinels = (secretSentinels ?? []).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).ToArray() ?? [];
        var output = new List<SemanticConfigurationDiagnostic>();
        foreach (var diagnostic in diagnostics)
        {
            if (diagnostic is null) continue;
            var code = (diagnostic.Code ?? "").Trim();
            if (code.Length == 0 || IsForbiddenSemanticCode(code)) continue;
            var pointer = string.IsNullOrWhiteSpace(diagnostic.Pointer) ? "/" : diagnostic.Pointer.Trim();
            if (!IsAllowedSemanticPointer(pointer, allowedPointers)) continue;
            // Redaction runs before the permission and field-addition checks, so a redacted
            // message reaches those checks as [redacted] rather than as its original text.
            var message = RedactSemanticMessage(diagnostic.Message, sentinels);
            if (LooksLikePermissionClaim(message) || LooksLikeFieldAddition(code, message)) continue;
            output.Add(new SemanticConfigurationDiagnostic(code, pointer, message));
        }
        return output;
    }

    /// <summary>
    /// Produces a view of a write in which every secret property becomes the text secret-ref: plus
    /// its name, whether or not the write set it; a secret named token becomes secret-ref:token.
    /// Other properties are copied when present and non-null, without ValidateField, and write keys
    /// that are not properties are ignored.
    /// </summary>
    public static JsonObject PublicConfiguration(JsonElement schema, JsonElement write)
    {
        var output = new JsonObject();
        if (ValidateBoundedSchema(schema).code is not null) return output;
        if (!schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object) return output;
        // Anything other than an object is treated as no write, which leaves only the secret
        // references in the output.
        var safeWrite = write.ValueKind == JsonValueKind.Object ? write : default;
        foreach (var property in properties.EnumerateObject())
        {
            if (IsSecret(property.Value))
            {
                output[property.Name] = "secret-ref:" + property.Name;
                continue;
            }
            if (safeWrite.ValueKind == JsonValueKind.Object &&
                safeWrite.TryGetProperty(property.Name, out var value) &&
                value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
            {
                output[property.Name] = JsonNode.Parse(value.GetRawText());
            }
        }
        return output;
    }

    /// <summary>
    /// Recursively reports whether a node tree holds secret-looking content: an object with a value
    /// key at any depth, or a string that contains sk- under ordinal comparison. Numbers and
    /// booleans never match, and a null node or a null child returns false.
    /// </summary>
    public static bool ContainsSecretValue(JsonNode? node)
    {
        switch (node)
        {
            case null:
                return false;
            case JsonObject obj:
                if (obj.TryGetPropertyValue("value", out _)) return true;
                foreach (var child in obj) if (ContainsSecretValue(child.Value)) return true;
                break;
            case JsonArray array:
                foreach (var child in array) if (ContainsSecretValue(child)) return true;
                break;
            case JsonValue value:
                if (value.TryGetValue<string>(out var text) && text.Contains("sk-", StringComparison.Ordinal)) return true;
                break;
        }
        return false;
    }

    public static string ExpectedScope(JsonElement contribution, string declarationScope)
    {
        // A missing key becomes null and simply skips its rule in the string overload.
        var kind = contribution.TryGetProperty("kind", out var kindElement) ? kindElement.GetString() : null;
        var owner = contribution.TryGetProperty("scope", out var scopeElement) ? scopeElement.GetString() : null;
        var context = contribution.TryGetProperty("context", out var contextElement) ? contextElement.GetString() : null;
        return ExpectedScope(kind, owner, context, declarationScope);
    }

    /// <summary>
    /// Resolves the scope a contribution expects by first match. A provider kind maps to account,
    /// then a recognized contribution scope is used, then a recognized context, and otherwise the
    /// declaration's own scope. Unrecognized values fall through; e.g. scope foo with no kind and
    /// no context returns declarationScope.
    /// </summary>
    public static string ExpectedScope(string? kind, string? contributionScope, string? context, string declarationScope)
    {
        if (kind is not null && ExtensionConfigurationScopes.ProviderKinds.Contains(kind))
        {
            return "account";
        }

        if (contributionScope is not null && ExtensionConfigurationScopes.All.Contains(contributionScope))
        {
            return contributionScope;
        }

        if (context is not null && ExtensionConfigurationScopes.All.Contains(context))
        {
            return context;
        }

        return declarationScope;
    }

    /// <summary>
    /// Whole-document checks run before the per-node walk, in the order object kind, byte size,
    /// depth and keyword names, so ValidateSchemaNode only sees schemas within those bounds.
    /// Returned pointers are relative to the schema root, with / for the root itself.
    /// </summary>
    private static (string? code, string? pointer) ValidateBoundedSchema(JsonElement schema, bool requireObject = true)
    {
        if (schema.ValueKind != JsonValueKind.Object) return ("invalid_schema", "/");
        if (Encoding.UTF8.GetByteCount(schema.GetRawText()) > MaxSchemaBytes) return ("schema_too_large", "/");
        // FindSchemaDepth counts each step into properties, items, if or then as one level.
        var depthPointer = FindSchemaDepth(schema, "", 0);
        if (depthPointer is not null) return ("schema_too_deep", depthPointer);
        var unsupported = FindUnsupported(schema, "");
        if (unsupported is not null) return ("unsupported_keyword", unsupported);
        return ValidateSchemaNode(schema, "", 0, false, requireObject);
    }

    /// <summary>
    /// Returns the pointer of the first node reached deeper than MaxSchemaDepth. Depth is tested
    /// before the object check, so even a non-object child at depth 17 is reported. Example:
    /// seventeen nested properties put the innermost at depth 17, which is reported.
    /// </summary>
    private static string? FindSchemaDepth(JsonElement schema, string pointer, int depth)
    {
        if (depth > MaxSchemaDepth) return pointer;
        if (schema.ValueKind != JsonValueKind.Object) return null;
        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                var child = FindSchemaDepth(property.Value, pointer + "/properties/" + EscapePointer(property.Name), depth + 1);
                if (child is not null) return child;
            }
        }
        foreach (var keyword in new[] { "items", "if", "then" })
        {
            if (schema.TryGetProperty(keyword, out var child) && child.ValueKind == JsonValueKind.Object)
            {
                var childDepth = FindSchemaDepth(child, pointer + "/" + keyword, depth + 1);
                if (childDepth is not null) return childDepth;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks one schema node's keyword values and recurses into if, then, properties and items,
    /// returning the first problem found. root is true only for the entry call when requireObject
    /// holds, and topLevelProperty is true only for direct properties of such a root, the one place
    /// x-secret and x-oauth may appear. Defaults are checked last by running ValidateField on them.
    /// </summary>
    private static (string? code, string? pointer) ValidateSchemaNode(JsonElement schema, string pointer, int depth, bool topLevelProperty, bool root = false)
    {
        if (depth > MaxSchemaDepth) return ("schema_too_deep", pointer.Length == 0 ? "/" : pointer);
        if (schema.ValueKind != JsonValueKind.Object) return ("invalid_schema", pointer.Length == 0 ? "/" : pointer);
        // The marker test uses presence only, so even x-secret false is rejected below the top
        // level.
        if (!topLevelProperty && (schema.TryGetProperty("x-secret", out _) || schema.TryGetProperty("x-oauth", out _))) return ("nested_secret_declaration", pointer.Length == 0 ? "/" : pointer);
        if (schema.TryGetProperty("type", out var typeElement) && typeElement.ValueKind != JsonValueKind.String) return ("invalid_schema", pointer + "/type");
        var type = schema.TryGetProperty("type", out typeElement) ? typeElement.GetString() : null;
        // At a root, only object or no type is accepted; e.g. type string at the root fails at
        // /type.
        if (root && type is not null && type != "object") return ("invalid_schema", pointer + "/type");
        if (type is not null and not ("object" or "array" or "string" or "number" or "integer" or "boolean"))
            return ("invalid_schema", pointer + "/type");
        if (schema.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind != JsonValueKind.Object)
            return ("invalid_schema", pointer + "/properties");
        // A node may declare at most 256 properties.
        if (propertiesElement.ValueKind == JsonValueKind.Object && propertiesElement.EnumerateObject().Count() > 256)
            return ("invalid_schema", pointer + "/properties");
        // required must be an array of at most 256 non-empty strings. IsNullOrEmpty is used, so a
        // whitespace-only name passes this step.
        if (schema.TryGetProperty("required", out var requiredElement))
        {
            if (requiredElement.ValueKind != JsonValueKind.Array || requiredElement.GetArrayLength() > 256)
                return ("invalid_schema", pointer + "/required");
            var required = 0;
            foreach (var item in requiredElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(item.GetString()))
                    return ("invalid_schema", pointer + "/required/" + required);
                // When the node has properties, has type object or is the root, every required
                // name must be one of its properties; e.g. required [b] with properties {a} fails
                // at /required/0. A node with none of these may list any names.
                if ((propertiesElement.ValueKind == JsonValueKind.Object || type == "object" || root) &&
                    (propertiesElement.ValueKind != JsonValueKind.Object || !propertiesElement.TryGetProperty(item.GetString()!, out _)))
                    return ("invalid_schema", pointer + "/required/" + required);
                required++;
            }
        }
        // An array schema needs an object items and a bounded maxItems. minItems, if given, may
        // not exceed it, so minItems 5 with maxItems 3 fails at /minItems.
        if (type == "array")
        {
            if (!schema.TryGetProperty("items", out var itemsSchema) || itemsSchema.ValueKind != JsonValueKind.Object) return ("invalid_schema", pointer + "/items");
            if (!schema.TryGetProperty("maxItems", out var maximum) || !IsBoundedCount(maximum)) return ("invalid_schema", pointer + "/maxItems");
            if (schema.TryGetProperty("minItems", out var minimum) && (!IsBoundedCount(minimum) || minimum.GetInt32() > maximum.GetInt32())) return ("invalid_schema", pointer + "/minItems");
        }
        // Counts are bounded on every node, including non-array nodes where ValidateField never
        // reads them.
        foreach (var keyword in new[] { "minItems", "maxItems" })
        {
            if (schema.TryGetProperty(keyword, out var count) && !IsBoundedCount(count)) return ("invalid_schema", pointer + "/" + keyword);
        }
        foreach (var keyword in new[] { "minLength", "maxLength" })
        {
            if (schema.TryGetProperty(keyword, out var length))
            {
                // Lengths must be Int32 values from 0 to 8192.
                if (length.ValueKind != JsonValueKind.Number || !length.TryGetInt32(out var value) || value < 0 || value > 8192) return ("invalid_schema", pointer + "/" + keyword);
            }
        }
        // GetInt32 cannot throw here because the loop above has already shown that both lengths
        // are Int32 values.
        if (schema.TryGetProperty("minLength", out var lowerLength) && schema.TryGetProperty("maxLength", out var upperLength) && lowerLength.GetInt32() > upperLength.GetInt32()) return ("invalid_schema", pointer + "/maxLength");
        foreach (var keyword in new[] { "minimum", "maximum" })
        {
            if (schema.TryGetProperty(keyword, out var number))
            {
                // Bounds must be finite doubles; an inverted pair is reported at /maximum by the
                // next check.
                if (number.ValueKind != JsonValueKind.Number || !number.TryGetDouble(out var value) || !double.IsFinite(value)) return ("invalid_schema", pointer + "/" + keyword);
            }
        }
        if (schema.TryGetProperty("minimum", out var lowerNumber) && schema.TryGetProperty("maximum", out var upperNumber) && lowerNumber.TryGetDouble(out var lower) && upperNumber.TryGetDouble(out var upper) && lower > upper) return ("invalid_schema", pointer + "/maximum");
        if (schema.TryGetProperty("enum", out var enumeration))
        {
            // enum may hold at most 64 entries. Its items may be any JSON value and are not
            // checked against the node's type.
            if (enumeration.ValueKind != JsonValueKind.Array || enumeration.GetArrayLength() > MaxArrayItems) return ("invalid_schema", pointer + "/enum");
            foreach (var _ in enumeration.EnumerateArray()) { }
        }
        // Secret and OAuth markers are deliberately root/property-level vault declarations. Type-specific
        // JSON Schema keywords remain permitted for the non-secret portion, while consumer-only keywords and
        // nested secret markers are rejected to preserve cross-port marker parity.
        foreach (var marker in new[] { "x-secret", "x-oauth" })
        {
            // Markers must be JSON booleans wherever they appear.
            if (schema.TryGetProperty(marker, out var markerValue) && markerValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return ("invalid_schema", pointer + "/" + marker);
        }
        // A secret or OAuth property may not carry a default, so no secret value can come from the
        // schema itself.
        if ((schema.TryGetProperty("x-secret", out var secretMarker) && secretMarker.ValueKind == JsonValueKind.True) ||
            (schema.TryGetProperty("x-oauth", out var oauthMarker) && oauthMarker.ValueKind == JsonValueKind.True))
        {
            if (schema.TryGetProperty("default", out _)) return ("invalid_schema", pointer + "/default");
        }
        if (schema.TryGetProperty("pattern", out var pattern))
        {
            // Patterns are limited to 256 characters and must compile. This compile uses no
            // timeout, while matching in ValidateField does.
            if (pattern.ValueKind != JsonValueKind.String || pattern.GetString()!.Length > 256) return ("invalid_schema", pointer + "/pattern");
            try { _ = new System.Text.RegularExpressions.Regex(pattern.GetString()!); }
            catch (ArgumentException) { return ("invalid_schema", pointer + "/pattern"); }
        }
        // Only uri and email are accepted as formats.
        if (schema.TryGetProperty("format", out var format) && (format.ValueKind != JsonValueKind.String || format.GetString() is not ("uri" or "email"))) return ("invalid_schema", pointer + "/format");
        if (schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind is not (JsonValueKind.False or JsonValueKind.True)) return ("invalid_schema", pointer + "/additionalProperties");
        // if and then are validated as ordinary nested nodes with topLevelProperty false; each
        // must be an object.
        foreach (var keyword in new[] { "if", "then" })
        {
            if (schema.TryGetProperty(keyword, out var child))
            {
                var nested = ValidateSchemaNode(child, pointer + "/" + keyword, depth + 1, false);
                if (nested.code is not null) return nested;
            }
        }
        if (propertiesElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in propertiesElement.EnumerateObject())
            {
                // Passing root as topLevelProperty means only direct properties of the root may
                // declare secret markers; deeper properties always get false.
                var nested = ValidateSchemaNode(property.Value, pointer + "/properties/" + EscapePointer(property.Name), depth + 1, root);
                if (nested.code is not null) return nested;
                // UI hint pointers get a /schema prefix, unlike the other pointers this method
                // returns.
                var ui = ValidateUiHint(property.Value, "/schema" + pointer + "/properties/" + EscapePointer(property.Name) + "/x-ui");
                if (ui is not null) return ("invalid_ui_hints", ui);
            }
        }
        if (schema.TryGetProperty("items", out var items))
        {
            var nested = ValidateSchemaNode(items, pointer + "/items", depth + 1, false);
            if (nested.code is not null) return nested;
        }
        // Defaults bypass normal input-against-schema admission, so they must be safe using the same
        // bounded value validator and secret invariants. Defaults are therefore validated after semantic
        // keywords and child schemas have compiled.
        if (schema.TryGetProperty("default", out var defaultValue) && ValidateField(schema, defaultValue, pointer + "/default", depth).code is not null)
            return ("invalid_schema", pointer + "/default");
        // A bare object with properties remains accepted for legacy fixtures; type=object is explicit metadata.
        return (null, null);
    }

    /// <summary>
    /// Structural equality used by enum and const. Numbers compare as doubles, so 1 and 1.0 are
    /// equal; strings compare ordinally; objects ignore key order; arrays compare in order.
    /// </summary>
    private static bool JsonValuesEqual(JsonElement left, JsonElement right)
    {
        if (left.ValueKind != right.ValueKind)
        {
            // true and false are different kinds, so a true never equals a false here.
            return left.ValueKind == JsonValueKind.Number && right.ValueKind == JsonValueKind.Number && left.GetDouble() == right.GetDouble();
        }
        return left.ValueKind switch
        {
            JsonValueKind.Object => ObjectsEqual(left, right),
            JsonValueKind.Array => ArraysEqual(left, right),
            JsonValueKind.String => string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal),
            JsonValueKind.Number => left.GetDouble() == right.GetDouble(),
            JsonValueKind.True or JsonValueKind.False => left.GetBoolean() == right.GetBoolean(),
            JsonValueKind.Null => true,
            _ => false,
        };
    }

    /// <summary>
    /// Objects are equal when they have the same number of properties and each left name maps to an
    /// equal right value.
    /// </summary>
    private static bool ObjectsEqual(JsonElement left, JsonElement right)
    {
        var leftProperties = left.EnumerateObject().ToArray();
        var rightProperties = right.EnumerateObject().ToArray();
        if (leftProperties.Length != rightProperties.Length) return false;
        foreach (var property in leftProperties)
        {
            if (!right.TryGetProperty(property.Name, out var other) || !JsonValuesEqual(property.Value, other)) return false;
        }
        return true;
    }

    private static bool ArraysEqual(JsonElement left, JsonElement right)
    {
        // Lengths are compared first, so the paired loop visits every item of both arrays.
        if (left.GetArrayLength() != right.GetArrayLength()) return false;
        using var leftEnumerator = left.EnumerateArray();
        using var rightEnumerator = right.EnumerateArray();
        while (leftEnumerator.MoveNext() && rightEnumerator.MoveNext())
        {
            if (!JsonValuesEqual(leftEnumerator.Current, rightEnumerator.Current)) return false;
        }
        return true;
    }

    /// <summary>
    /// A count is a JSON number that fits an Int32 and lies from 0 to 64 inclusive.
    /// </summary>
    private static bool IsBoundedCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count >= 0 && count <= MaxArrayItems;

    /// <summary>
    /// Starts the keyword scan at depth 0; the given pointer becomes the prefix of any reported
    /// pointer.
    /// </summary>
    public static string? FindUnsupported(JsonElement schema, string pointer) =>
        FindUnsupportedCore(schema, pointer, 0);

    /// <summary>
    /// Returns the pointer of the first keyword that is not allowed. All names at a node are
    /// checked before recursing into object-valued properties, items, if and then. $schema is
    /// skipped only at depth 0 and only with the exact 2020-12 draft meta-schema URI; anywhere else
    /// it is reported. Any name starting with x- passes at this step.
    /// </summary>
    private static string? FindUnsupportedCore(JsonElement schema, string pointer, int depth, bool isSchemaRoot = true)
    {
        if (schema.ValueKind != JsonValueKind.Object) return null;
        // Past MaxSchemaDepth the node's pointer is returned with a /depth suffix.
        if (depth > MaxSchemaDepth) return pointer + "/depth";
        foreach (var prop in schema.EnumerateObject())
        {
            if (prop.Name == "$schema" && depth == 0 && prop.Value.ValueKind == JsonValueKind.String && prop.Value.GetString() == "https://json-schema.org/draft/2020-12/schema")
            {
                continue;
            }
            if (Unsupported.Contains(prop.Name))
            {
                return pointer + "/" + prop.Name;
            }
            if (!Allowed.Contains(prop.Name) && !prop.Name.StartsWith("x-", StringComparison.Ordinal))
            {
                return pointer + "/" + prop.Name;
            }
        }

        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in properties.EnumerateObject())
            {
                var inner = FindUnsupportedCore(p.Value, pointer + "/properties/" + EscapePointer(p.Name), depth + 1, false);
                if (inner is not null)
                {
                    return inner;
                }
            }
        }

        if (schema.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
        {
            var inner = FindUnsupportedCore(items, pointer + "/items", depth + 1, false);
            if (inner is not null)
            {
                return inner;
            }
        }

        foreach (var conditional in new[] { "if", "then" })
        {
            if (schema.TryGetProperty(conditional, out var child) && child.ValueKind == JsonValueKind.Object)
            {
                var inner = FindUnsupportedCore(child, pointer + "/" + conditional, depth + 1, false);
                if (inner is not null) return inner;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks one value against one schema node and returns either an error code with its pointer
    /// or a freshly built node. enum and const run before the type checks, so a value outside the
    /// enum reports invalid_enum even when its type is also wrong. Depth rises by one per array
    /// item or nested property level.
    /// </summary>
    private static (string? code, string? pointer, JsonNode? node) ValidateField(JsonElement spec, JsonElement value, string pointer, int depth)
    {
        if (depth > MaxSchemaDepth) return ("configuration_too_deep", pointer, null);
        if (spec.TryGetProperty("enum", out var enumeration) && enumeration.ValueKind == JsonValueKind.Array)
        {
            var found = false;
            // The loop does not stop at the first match; a single equal entry is enough to set
            // found.
            foreach (var item in enumeration.EnumerateArray())
            {
                if (JsonValuesEqual(item, value))
                {
                    found = true;
                }
            }

            if (!found)
            {
                return ("invalid_enum", pointer, null);
            }
        }

        // A const mismatch reuses the invalid_enum code.
        if (spec.TryGetProperty("const", out var constant) && !JsonValuesEqual(constant, value))
        {
            return ("invalid_enum", pointer, null);
        }

        var type = spec.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
        if (type == "string")
        {
            if (value.ValueKind != JsonValueKind.String)
            {
                return ("invalid_type", pointer, null);
            }

            var text = value.GetString() ?? "";
            // Length counts UTF-16 code units, so a character outside the basic plane counts as 2.
            if (spec.TryGetProperty("minLength", out var minLength) && text.Length < minLength.GetInt32())
            {
                return ("invalid_format", pointer, null);
            }

            if (spec.TryGetProperty("maxLength", out var maxLength) && text.Length > maxLength.GetInt32())
            {
                return ("invalid_format", pointer, null);
            }

            if (spec.TryGetProperty("pattern", out var pattern))
            {
                var expression = pattern.GetString();
                if (expression is not null)
                {
                    bool matched;
                    try
                    {
                        // The pattern is matched unanchored as written, so abc matches xabcx
                        // unless the pattern itself uses ^ and $.
                        matched = Regex.IsMatch(text, expression, RegexOptions.None, PatternMatchTimeout);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        matched = false;
                    }
                    if (!matched)
                    {
                        return ("invalid_format", pointer, null);
                    }
                }
            }

            if (spec.TryGetProperty("format", out var format))
            {
                var formatName = format.GetString();
                if (formatName == "uri" && !text.StartsWith("http://", StringComparison.Ordinal) && !text.StartsWith("https://", StringComparison.Ordinal))
                {
                    return ("invalid_format", pointer, null);
                }

                if (formatName == "email" && !Email.IsMatch(text))
                {
                    return ("invalid_format", pointer, null);
                }
            }

            return (null, null, JsonValue.Create(text));
        }

        if (type is "integer" or "number")
        {
            if (value.ValueKind != JsonValueKind.Number)
            {
                return ("invalid_type", pointer, null);
            }
            // A number that does not yield a finite double is rejected as invalid_type.
            if (!value.TryGetDouble(out var number) || !double.IsFinite(number)) return ("invalid_type", pointer, null);
            // integer needs a value readable as Int64, so 2.5 fails, as do integers beyond the
            // Int64 range.
            if (type == "integer" && !value.TryGetInt64(out _)) return ("invalid_type", pointer, null);

            // Bounds are compared as doubles and are inclusive: minimum 1 accepts 1 and rejects
            // 0.5.
            if (spec.TryGetProperty("minimum", out var minimum) && number < minimum.GetDouble())
            {
                return ("out_of_range", pointer, null);
            }

            if (spec.TryGetProperty("maximum", out var maximum) && number > maximum.GetDouble())
            {
                return ("out_of_range", pointer, null);
            }

            return (null, null, JsonNode.Parse(value.GetRawText()));
        }

        // A valid boolean falls through to the raw copy at the end of the method.
        if (type == "boolean")
        {
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return ("invalid_type", pointer, null);
            }
        }

        if (type == "array")
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                return ("invalid_type", pointer, null);
            }

            var count = value.GetArrayLength();
            // Both item-count bounds are inclusive, e.g. maxItems 3 accepts 3 items and rejects 4.
            if (spec.TryGetProperty("minItems", out var minItems) && count < minItems.GetInt32()) return ("out_of_range", pointer, null);
            if (spec.TryGetProperty("maxItems", out var maxItems) && count > maxItems.GetInt32()) return ("out_of_range", pointer, null);
            var array = new JsonArray();
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                // Each item gets depth + 1 and an index pointer, so the third item of /tags is
                // /tags/2; the first failing item stops the walk.
                var itemValidation = ValidateField(spec.GetProperty("items"), item, $"{pointer}/{index}", depth + 1);
                if (itemValidation.code is not null) return itemValidation;
                array.Add(itemValidation.node?.DeepClone());
                index++;
            }
            return (null, null, array);
        }
        else if (type == "object" || spec.TryGetProperty("properties", out _))
        {
            // This branch also covers untyped nodes that declare properties.
            if (value.ValueKind != JsonValueKind.Object)
            {
                return ("invalid_type", pointer, null);
            }

            // When properties is absent the element stays default, so every required name fails
            // and additionalProperties false rejects every key.
            var properties = spec.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
            var required = Required(spec);
            var normalized = new JsonObject();
            // A missing required name is excused by a property default, just as in Evaluate's root
            // rule.
            foreach (var name in required)
            {
                if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out _))
                {
                    if (properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(name, out var defaultEnvelope) || !defaultEnvelope.TryGetProperty("default", out _))
                        return ("missing_required", pointer + "/" + EscapePointer(name), null);
                }
            }

            if (properties.ValueKind == JsonValueKind.Object)
            {
                // Unlike Evaluate at the root, nested properties return on the first error instead
                // of collecting them.
                foreach (var property in properties.EnumerateObject())
                {
                    JsonElement candidate = default;
                    var has = value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property.Name, out candidate);
                    if (!has && property.Value.TryGetProperty("default", out candidate))
                    {
                        has = true;
                    }

                    if (!has || candidate.ValueKind == JsonValueKind.Undefined) continue;
                    var inner = ValidateField(property.Value, candidate, pointer + "/" + EscapePointer(property.Name), depth + 1);
                    if (inner.code is not null)
                    {
                        return inner;
                    }
                    normalized[property.Name] = inner.node?.DeepClone();
                }
            }

            // A nested additionalProperties false fails on the first key that is not a property.
            if (spec.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False)
            {
                foreach (var property in value.EnumerateObject())
                {
                    if (properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(property.Name, out _))
                    {
                        return ("unknown_field", pointer + "/" + EscapePointer(property.Name), null);
                    }
                }
            }

            // normalized holds only schema properties, so extra keys are dropped from the output
            // even when additionalProperties allows them.
            return (null, null, normalized);
        }

        // Untyped nodes and booleans copy the raw value; a JSON null becomes a null node.
        return (null, null, JsonNode.Parse(value.GetRawText()));
    }

    /// <summary>
    /// Returns the pointer of the first invalid x-ui entry, or null when the property has no x-ui.
    /// Keys come from a fixed set: order must be an Int32, widget must be one of the listed names,
    /// visibleWhen must be an object with exactly a non-blank field string and a scalar equals, and
    /// every other key must be a string of 1 to 512 characters.
    /// </summary>
    private static string? ValidateUiHint(JsonElement property, string pointer)
    {
        if (property.ValueKind != JsonValueKind.Object || !property.TryGetProperty("x-ui", out var ui)) return null;
        if (ui.ValueKind != JsonValueKind.Object) return pointer;
        // The supported key set is rebuilt on every call.
        var supported = new HashSet<string>(StringComparer.Ordinal) { "order", "group", "label", "labelKey", "help", "helpKey", "widget", "placeholder", "placeholderKey", "visibleWhen" };
        foreach (var entry in ui.EnumerateObject())
        {
            var childPointer = pointer + "/" + EscapePointer(entry.Name);
            if (!supported.Contains(entry.Name)) return childPointer;
            if (entry.Name == "order" && (entry.Value.ValueKind != JsonValueKind.Number || !entry.Value.TryGetInt32(out _))) return childPointer;
            if (entry.Name == "widget" && (entry.Value.ValueKind != JsonValueKind.String || entry.Value.GetString() is not ("string" or "multiline" or "secret" or "number" or "integer" or "boolean" or "enum" or "oauth" or "select" or "resource-reference" or "provider-account"))) return childPointer;
            // equals may be a string, number or boolean; null, objects and arrays fail. The field
            // name is not checked against the schema's properties.
            if (entry.Name == "visibleWhen" &&
                (entry.Value.ValueKind != JsonValueKind.Object ||
                 entry.Value.EnumerateObject().Any(item => item.Name is not ("field" or "equals")) ||
                 !entry.Value.TryGetProperty("field", out var field) ||
                 field.ValueKind != JsonValueKind.String ||
                 string.IsNullOrWhiteSpace(field.GetString()) ||
                 !entry.Value.TryGetProperty("equals", out var equals) ||
                 equals.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)) return childPointer;
            if (entry.Name is not ("order" or "widget" or "visibleWhen"))
            {
                if (entry.Value.ValueKind != JsonValueKind.String || entry.Value.GetString() is not { Length: > 0 and <= 512 } _) return childPointer;
            }
        }
        return null;
    }

    /// <summary>
    /// Escapes a name as a JSON Pointer segment, replacing ~ first and then /, so a/b becomes a~1b
    /// and a~b becomes a~0b. In the other order, a/b would become a~1b and then a~01b.
    /// </summary>
    private static string EscapePointer(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// Only root secret properties are checked. A secret slot in read that is an object with a
    /// value key counts as a leak; a plain string in that slot does not.
    /// </summary>
    private static bool HasSecretValue(JsonElement read, JsonElement properties)
    {
        foreach (var property in properties.EnumerateObject())
        {
            if (IsSecret(property.Value) && read.TryGetProperty(property.Name, out var value) && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("value", out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Copies non-secret entries of normalized into a new object. Keys not found in properties are
    /// kept, and entries holding null are dropped.
    /// </summary>
    private static JsonObject StripSecrets(JsonObject normalized, JsonElement properties)
    {
        var output = new JsonObject();
        foreach (var pair in normalized)
        {
            if (!properties.TryGetProperty(pair.Key, out var spec) || !IsSecret(spec))
            {
                if (pair.Value is not null) output[pair.Key] = pair.Value.DeepClone();
            }
        }
        return output;
    }

    /// <summary>
    /// Maps root property names to their specs. A schema without a properties object yields an
    /// empty map, so callers treat every property as absent.
    /// </summary>
    private static Dictionary<string, JsonElement> Properties(JsonElement schema)
    {
        var output = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject()) output[property.Name] = property.Value;
        }
        return output;
    }

    /// <summary>
    /// Reads root required names into a set; a non-string entry becomes the empty string instead of
    /// failing.
    /// </summary>
    private static HashSet<string> Required(JsonElement schema)
    {
        var output = new HashSet<string>(StringComparer.Ordinal);
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
            foreach (var item in required.EnumerateArray()) output.Add(item.GetString() ?? "");
        return output;
    }

    /// <summary>
    /// Diff compares properties by this text, so any difference in the CanonicalJson output for the
    /// reparsed spec marks the property as changed.
    /// </summary>
    private static string Signature(JsonElement spec) => DramenexExtCli.CanonicalJson(JsonNode.Parse(spec.GetRawText()));
    /// <summary>
    /// A failed diff carries only the error code and empty lists.
    /// </summary>
    private static ConfigurationSchemaDiff FailDiff(string code) => new(false, code, [], [], [], [], [], false);
    private static bool IsForbiddenSemanticCode(string code)
    {
        // Codes are normalized by turning hyphens into underscores and lowering case, so Add-Field
        // and ADD_FIELD both match add_field. Matching is by substring, so a longer code that
        // contains add_field also matches.
        var normalized = code.Replace('-', '_').ToLowerInvariant();
        return normalized.Contains("add_field", StringComparison.Ordinal) ||
               normalized.Contains("add_permission", StringComparison.Ordinal) ||
               normalized.Contains("request_permission", StringComparison.Ordinal) ||
               normalized.Contains("grant_permission", StringComparison.Ordinal) ||
               normalized.Contains("extra_permission", StringComparison.Ordinal) ||
               normalized.Contains("new_field", StringComparison.Ordinal) ||
               normalized.Contains("additional_property", StringComparison.Ordinal);
    }

    private static bool IsAllowedSemanticPointer(string pointer, HashSet<string> allowed)
    {
        // Empty and / pointers are always allowed.
        if (pointer is "/" or "") return true;
        // Only the first segment is checked, so /port/extra is allowed when port is a root
        // property.
        var first = pointer.TrimStart('/').Split('/', 2)[0];
        return allowed.Contains(first);
    }

    private static bool LooksLikePermissionClaim(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        // Any mention of permission or capability, in any case, drops the diagnostic.
        return message.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("capability", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeFieldAddition(string code, string? message)
    {
        // Matches unknown_field in the code or additional field in the message, both ignoring
        // case.
        if (code.Contains("unknown_field", StringComparison.OrdinalIgnoreCase)) return true;
        return message is not null && message.Contains("additional field", StringComparison.OrdinalIgnoreCase);
    }

    private static string? RedactSemanticMessage(string? message, IReadOnlyList<string> sentinels)
    {
        // A blank message becomes null. A message containing sk-, a quoted value key or any
        // sentinel is replaced whole by [redacted], with no partial masking.
        if (string.IsNullOrWhiteSpace(message)) return null;
        if (message.Contains("sk-", StringComparison.Ordinal) ||
            message.Contains("\"value\"", StringComparison.Ordinal) ||
            sentinels.Any(item => !string.IsNullOrWhiteSpace(item) && message.Contains(item, StringComparison.Ordinal)))
        {
            return "[redacted]";
        }
        return message;
    }
}
