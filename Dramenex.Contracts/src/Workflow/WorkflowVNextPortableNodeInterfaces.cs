/*
 * Checks JSON descriptors of portable workflow nodes against a fixed contract and returns
 * diagnostics instead of throwing. Each diagnostic carries a code, a message, the "error" severity
 * and a path in JSON Pointer form. Validate checks one descriptor on its own. ValidateSet also
 * requires unique identities and resolves every dependency to an exact identity within the set;
 * only when no diagnostic was raised does it walk composite dependencies for cycles and expansion
 * depth. Per-descriptor checks cover identity, kind and context, ports with a bounded JSON Schema
 * subset, resource-binding placeholders and dependency references, and end with a recursive scan
 * for forbidden field names.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace Dramenex.Contracts.Workflow;

/// <summary>Validates portable external workflow-node contracts without granting authority or resolving bindings.</summary>
public static class WorkflowVNextPortableNodeInterfaces
{
    /// <summary>
    /// Both must match the descriptor's contract and contractVersion fields exactly; a
    /// contractVersion given as a non-integer number reads as null and fails.
    /// </summary>
    public const string Contract = "dramenex.workflow.portable-node-interface";
    public const int ContractVersion = 1;
    /// <summary>
    /// Caps both the number of descriptors in a set and the length of each descriptor's own
    /// dependencies array.
    /// </summary>
    public const int MaximumDescriptors = 512;
    /// <summary>
    /// Caps the inputs and outputs arrays, and is reused as the cap on the resourceBindings array.
    /// </summary>
    public const int MaximumPorts = 128;
    /// <summary>
    /// Longest allowed chain of composite descriptors, counting each composite as one level and
    /// each non-composite as zero.
    /// </summary>
    public const int MaximumExpansionDepth = 32;
    /// <summary>
    /// Measured on the re-serialized schema before any recursive walk, so an oversized schema is
    /// rejected without visiting its nodes.
    /// </summary>
    private const int MaximumSchemaBytes = 64 * 1024;
    /// <summary>
    /// The root schema node is depth 0, so nodes down to depth 16 are accepted and a node at depth
    /// 17 is reported.
    /// </summary>
    private const int MaximumSchemaDepth = 16;
    /// <summary>
    /// Upper bound for enum length and for the values of minItems and maxItems; array-typed schemas
    /// must declare maxItems within it.
    /// </summary>
    private const int MaximumSchemaArrayItems = 64;
    /// <summary>
    /// Caps the entries in properties and required, and is reused as the 256-character limit on
    /// pattern strings.
    /// </summary>
    private const int MaximumSchemaProperties = 256;
    /// <summary>
    /// $schema is accepted only on the root node, and only with exactly this string.
    /// </summary>
    private const string SchemaDialect = "https://json-schema.org/draft/2020-12/schema";
    /// <summary>
    /// Starts with a lowercase letter or digit and has 1 to 127 characters from lowercase letters,
    /// digits, dot, underscore and hyphen; uppercase is rejected.
    /// </summary>
    private static readonly Regex PackageId = new("^[a-z0-9][a-z0-9._-]{0,126}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Starts with an ASCII letter and has 1 to 128 characters; slashes never match. Used for port
    /// names, resource names and resourceKind.
    /// </summary>
    private static readonly Regex Identifier = new("^[A-Za-z][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Same shape as Identifier, applied only to the identity exportName, which therefore cannot
    /// contain a slash.
    /// </summary>
    private static readonly Regex ExportName = new("^[A-Za-z][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Exactly three numeric parts without leading zeros, so 1.2.0 passes while 1.02.0, 1.2 and
    /// 1.2.0-beta fail.
    /// </summary>
    private static readonly Regex SemVer = new("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// The literal sha256: prefix followed by exactly 64 lowercase hex characters; uppercase hex
    /// fails.
    /// </summary>
    private static readonly Regex Digest = new("^sha256:[a-f0-9]{64}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly HashSet<string> Cardinalities = new(StringComparer.Ordinal) { "item", "optional", "list" };
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal) { "primitive", "composite", "extension" };
    /// <summary>
    /// Schema keywords allowed without a diagnostic; ValidateSchemaNode also accepts any other key
    /// that begins with x-.
    /// </summary>
    private static readonly HashSet<string> SchemaKeywords = new(StringComparer.Ordinal)
    {
        "$schema", "type", "properties", "required", "enum", "default", "minimum", "maximum",
        "minLength", "maxLength", "pattern", "format", "description", "if", "then",
        "additionalProperties", "const", "items", "minItems", "maxItems", "x-secret", "x-oauth", "x-ui"
    };
    /// <summary>
    /// Only a single type string is accepted; an array of types fails the string-kind check.
    /// </summary>
    private static readonly HashSet<string> SchemaTypes = new(StringComparer.Ordinal)
    {
        "object", "array", "string", "number", "integer", "boolean", "null"
    };
    private static readonly JsonSerializerOptions SchemaSerializerOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Compared against property names after lowercasing and removing hyphens and underscores, so
    /// entries are stored in that normalized form; Private-Key and run_id match privatekey and
    /// runid.
    /// </summary>
    private static readonly HashSet<string> BlockedKeys = new(StringComparer.Ordinal)
    {
        "grant", "grants", "capability", "capabilities", "permission", "permissions", "secret", "secrets", "token",
        "password", "privatekey", "credential", "credentials", "runtimeid", "bindingid", "resourcebindingid", "instanceid",
        "runid", "nodeid", "localid", "path", "filepath", "hostpath"
    };
    /// <summary>
    /// Allowed top-level descriptor keys; context is listed, but ValidateDescriptor accepts it only
    /// on composite descriptors.
    /// </summary>
    private static readonly HashSet<string> DescriptorKeys = new(StringComparer.Ordinal)
    {
        "contract", "contractVersion", "identity", "kind", "context", "inputs", "outputs",
        "resourceBindings", "dependencies"
    };
    /// <summary>
    /// All five fields are required, and together they form the key built by GetIdentityKey.
    /// </summary>
    private static readonly HashSet<string> IdentityKeys = new(StringComparer.Ordinal)
    {
        "packageId", "version", "digest", "exportName", "interfaceVersion"
    };

    /// <summary>
    /// Checks one descriptor in isolation. Dependencies are validated as identity references but
    /// not resolved, and no cycle or depth check runs. An empty list means the descriptor passed.
    /// </summary>
    public static IReadOnlyList<WorkflowDiagnostic> Validate(JsonElement descriptor, string path = "/descriptor")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        ValidateDescriptor(descriptor, path, diagnostics);
        return diagnostics;
    }

    /// <summary>
    /// Duplicate and resolution checks use keys from GetIdentityKey, which is null for malformed
    /// identities. Such descriptors and references are reported only through ValidateIdentity,
    /// never as duplicates or as unresolved.
    /// </summary>
    public static IReadOnlyList<WorkflowDiagnostic> ValidateSet(IReadOnlyList<JsonElement> descriptors, string path = "/descriptors")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        // Set size is checked first; an empty or oversized set returns at once without validating
        // any descriptor.
        if (descriptors.Count is < 1 or > MaximumDescriptors)
        {
            diagnostics.Add(Error("portable_interface_set_size", $"Expected 1-{MaximumDescriptors} descriptors.", path));
            return diagnostics;
        }

        // Maps each valid identity key to the first descriptor that declared it; a later duplicate
        // is reported and not stored.
        var byIdentity = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        for (var index = 0; index < descriptors.Count; index++)
        {
            var descriptor = descriptors[index];
            var itemPath = $"{path}/{index}";
            ValidateDescriptor(descriptor, itemPath, diagnostics);
            var identity = GetIdentityKey(GetProperty(descriptor, "identity"));
            if (identity is not null && !byIdentity.TryAdd(identity, descriptor))
            {
                diagnostics.Add(Error("portable_interface_duplicate", "Descriptor identity must be unique.", $"{itemPath}/identity"));
            }
        }

        // Resolution runs as a second pass, so a dependency may refer to a descriptor that appears
        // later in the list.
        for (var index = 0; index < descriptors.Count; index++)
        {
            var dependencies = GetProperty(descriptors[index], "dependencies");
            if (dependencies.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var dependencyIndex = 0;
            foreach (var dependency in dependencies.EnumerateArray())
            {
                // A malformed reference gives a null key and is skipped here, because
                // ValidateDependencies has already reported it.
                var key = GetIdentityKey(dependency);
                if (key is not null && !byIdentity.ContainsKey(key))
                {
                    diagnostics.Add(Error("portable_interface_dependency_unresolved", "Dependency must resolve to an exact descriptor in this set.", $"{path}/{index}/dependencies/{dependencyIndex}"));
                }
                dependencyIndex++;
            }
        }

        // Every diagnostic in this class comes from Error, so any diagnostic at all skips the
        // expansion walk. The walk therefore only sees sets where identities are unique and every
        // dependency resolves.
        if (!diagnostics.Any(item => item.Severity == "error"))
        {
            ValidateExpansion(descriptors, byIdentity, diagnostics, path);
        }
        return diagnostics;
    }

    /// <summary>
    /// Runs every per-descriptor check and continues after most failures, so one call can report
    /// many problems; only a non-object descriptor stops early.
    /// </summary>
    private static void ValidateDescriptor(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_interface_invalid", "Descriptor must be an object.", path));
            return;
        }
        CheckKeys(value, DescriptorKeys, path, diagnostics);
        // String returns null for a missing or non-string field, so absence and wrong type both
        // fail this comparison.
        if (String(value, "contract") != Contract)
        {
            diagnostics.Add(Error("portable_interface_contract", $"contract must be {Contract}.", $"{path}/contract"));
        }
        if (Int(value, "contractVersion") != ContractVersion)
        {
            diagnostics.Add(Error("portable_interface_contract_version", $"contractVersion must be {ContractVersion}.", $"{path}/contractVersion"));
        }
        ValidateIdentity(GetProperty(value, "identity"), $"{path}/identity", diagnostics);

        var kind = String(value, "kind");
        if (kind is null || !Kinds.Contains(kind))
        {
            diagnostics.Add(Error("portable_interface_kind", "kind must be primitive, composite, or extension.", $"{path}/kind"));
        }

        // A missing context yields a default element whose ValueKind is Undefined, which is how
        // absence is told apart from an explicit null.
        var context = GetProperty(value, "context");
        if (kind == "composite")
        {
            var owner = String(context, "owner");
            // For example, {kind: job, lifetime: finite, owner: deployment-created} passes. Any
            // other kind, lifetime or owner, or a context that is not an object, fails with this
            // one diagnostic.
            if (context.ValueKind != JsonValueKind.Object || String(context, "kind") != "job" || String(context, "lifetime") != "finite"
                || owner is not ("bound-instance" or "deployment-created"))
            {
                diagnostics.Add(Error("portable_interface_context", "Composite context must be a finite job owned by a bound instance or created by deployment.", $"{path}/context"));
            }
            else
            {
                // Extra context keys are checked only once the three required values match, so a
                // wrong context gets a single context diagnostic and no unknown-field ones.
                CheckKeys(context, new HashSet<string>(StringComparer.Ordinal) { "kind", "lifetime", "owner" }, $"{path}/context", diagnostics);
            }
        }
        else if (context.ValueKind != JsonValueKind.Undefined)
        {
            // Non-composite descriptors, and descriptors with an invalid kind, must omit context
            // entirely; even context: null is rejected.
            diagnostics.Add(Error("portable_interface_context", "Only composite descriptors may declare a context.", $"{path}/context"));
        }

        // inputs, outputs, resourceBindings and dependencies are all required, because a missing
        // one fails the array check in its validator.
        ValidatePorts(GetProperty(value, "inputs"), $"{path}/inputs", diagnostics);
        ValidatePorts(GetProperty(value, "outputs"), $"{path}/outputs", diagnostics);
        ValidateResourceBindings(GetProperty(value, "resourceBindings"), $"{path}/resourceBindings", diagnostics);
        ValidateDependencies(GetProperty(value, "dependencies"), $"{path}/dependencies", diagnostics);
        // The scan covers the whole descriptor, including identity, ports and bindings, but not
        // the contents of port schema values.
        ScanBlockedKeys(value, path, diagnostics);
    }

    /// <summary>
    /// Used both for the descriptor's own identity and for each dependency reference, so both must
    /// carry all five fields in valid form.
    /// </summary>
    private static void ValidateIdentity(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_interface_identity", "identity must be an object.", path));
            return;
        }
        CheckKeys(value, IdentityKeys, path, diagnostics);
        var package = String(value, "packageId");
        var version = String(value, "version");
        var digest = String(value, "digest");
        var exportName = String(value, "exportName");
        // Int yields null for a non-integer or out-of-range number, so 1.5 fails the
        // positive-integer check just as a missing value does.
        var interfaceVersion = Int(value, "interfaceVersion");
        if (package is null || !PackageId.IsMatch(package))
        {
            diagnostics.Add(Error("portable_interface_package_id", "packageId must be a portable package identifier.", $"{path}/packageId"));
        }
        if (version is null || !SemVer.IsMatch(version))
        {
            diagnostics.Add(Error("portable_interface_version", "version must be an exact semantic version; mutable aliases are not allowed.", $"{path}/version"));
        }
        if (digest is null || !Digest.IsMatch(digest))
        {
            diagnostics.Add(Error("portable_interface_digest", "digest must be a lowercase sha256 digest.", $"{path}/digest"));
        }
        if (exportName is null || !ExportName.IsMatch(exportName))
        {
            diagnostics.Add(Error("portable_interface_export_name", "exportName must be a logical name, not a path.", $"{path}/exportName"));
        }
        if (interfaceVersion is null || interfaceVersion < 1)
        {
            diagnostics.Add(Error("portable_interface_version_number", "interfaceVersion must be a positive integer.", $"{path}/interfaceVersion"));
        }
    }

    /// <summary>
    /// Ports must be an array of at most 128 entries; a missing or invalid array adds one
    /// diagnostic and skips all item checks.
    /// </summary>
    private static void ValidatePorts(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaximumPorts)
        {
            diagnostics.Add(Error("portable_interface_ports", $"Expected an array with at most {MaximumPorts} ports.", path));
            return;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var port in value.EnumerateArray())
        {
            // index advances even for skipped items, so each path matches the item's position in
            // the array.
            var itemPath = $"{path}/{index++}";
            if (port.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("portable_interface_port", "Port must be an object.", itemPath));
                continue;
            }
            CheckKeys(port, new HashSet<string>(StringComparer.Ordinal) { "name", "valueType", "cardinality", "required", "schema" }, itemPath, diagnostics);
            var name = String(port, "name");
            var valueType = String(port, "valueType");
            var cardinality = String(port, "cardinality");
            // Uniqueness is tracked only for names that pass the identifier pattern, and the
            // comparison is ordinal, so In and in are distinct ports.
            if (name is null || !Identifier.IsMatch(name))
            {
                diagnostics.Add(Error("portable_interface_port_name", "Port name must be a logical identifier.", $"{itemPath}/name"));
            }
            else if (!names.Add(name))
            {
                diagnostics.Add(Error("portable_interface_port_duplicate", "Port names must be unique.", $"{itemPath}/name"));
            }
            // The allowed value types come from WorkflowValues.ValueTypes, so this check follows
            // whatever that set contains.
            if (valueType is null || !WorkflowValues.ValueTypes.Contains(valueType))
            {
                diagnostics.Add(Error("portable_interface_value_type", "valueType must use a WorkflowValues type.", $"{itemPath}/valueType"));
            }
            if (cardinality is null || !Cardinalities.Contains(cardinality))
            {
                diagnostics.Add(Error("portable_interface_cardinality", "cardinality must be item, optional, or list.", $"{itemPath}/cardinality"));
            }
            var required = GetProperty(port, "required");
            // Absence, true and false are accepted; any other kind, including null, is reported.
            if (required.ValueKind is not JsonValueKind.Undefined and not (JsonValueKind.True or JsonValueKind.False))
            {
                diagnostics.Add(Error("portable_interface_port_required", "required must be boolean when present.", $"{itemPath}/required"));
            }
            var schema = GetProperty(port, "schema");
            // Only the schema value type requires a schema. Other value types may still carry one,
            // and its root is then checked against that value type.
            if (valueType == "schema" && schema.ValueKind == JsonValueKind.Undefined)
            {
                diagnostics.Add(Error("portable_interface_schema_required", "schema is required when valueType is schema.", $"{itemPath}/schema"));
            }
            if (schema.ValueKind != JsonValueKind.Undefined)
            {
                ValidateValueSchema(schema, $"{itemPath}/schema", valueType, diagnostics);
            }
        }
    }

    /// <summary>
    /// The root node is checked against the port's valueType; nested nodes are given a null
    /// valueType and skip that comparison.
    /// </summary>
    private static void ValidateValueSchema(JsonElement schema, string path, string? valueType, List<WorkflowDiagnostic> diagnostics)
    {
        if (schema.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_interface_schema", "schema must be a bounded JSON Schema object.", path));
            return;
        }

        // Serializing the whole schema costs one extra pass but caps total size before the
        // recursive walk, which is otherwise bounded only by depth and per-keyword counts.
        var serializedBytes = System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(schema, SchemaSerializerOptions));
        if (serializedBytes > MaximumSchemaBytes)
        {
            diagnostics.Add(Error("portable_interface_schema_size", $"schema must serialize to at most {MaximumSchemaBytes} UTF-8 bytes.", path));
            return;
        }

        // Depth starts at 0 here, which is also the only depth where $schema is allowed.
        ValidateSchemaNode(schema, path, valueType, 0, diagnostics);
    }

    /// <summary>
    /// Checks run in a fixed order and each adds its own diagnostic, so one node can yield several.
    /// Recursion follows properties, items, if and then, each one level deeper.
    /// </summary>
    private static void ValidateSchemaNode(JsonElement schema, string path, string? valueType, int depth, List<WorkflowDiagnostic> diagnostics)
    {
        // For example, a root with properties.a.items.properties.b reaches depth 3 at b. Any
        // branch reaching depth 17 is reported there and not walked further.
        if (depth > MaximumSchemaDepth)
        {
            diagnostics.Add(Error("portable_interface_schema_depth", $"schema nesting exceeds {MaximumSchemaDepth}.", path));
            return;
        }
        if (schema.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_interface_schema", "Schema nodes must be objects.", path));
            return;
        }

        foreach (var keyword in schema.EnumerateObject())
        {
            // Unknown keywords are reported but do not stop the remaining checks on this node.
            if (!SchemaKeywords.Contains(keyword.Name) && !keyword.Name.StartsWith("x-", StringComparison.Ordinal))
            {
                diagnostics.Add(Error("portable_interface_schema_keyword", $"Unsupported schema keyword '{keyword.Name}'.", $"{path}/{EscapePointer(keyword.Name)}"));
            }
        }

        // Fails when $schema appears below the root, is not a string, or differs from
        // SchemaDialect; omitting it is allowed at every depth.
        var dialect = GetProperty(schema, "$schema");
        if (dialect.ValueKind != JsonValueKind.Undefined
            && (depth != 0 || dialect.ValueKind != JsonValueKind.String || dialect.GetString() != SchemaDialect))
        {
            diagnostics.Add(Error("portable_interface_schema_dialect", "Only the root JSON Schema 2020-12 dialect is supported.", $"{path}/$schema"));
        }

        var type = GetProperty(schema, "type");
        string? schemaType = null;
        if (type.ValueKind != JsonValueKind.Undefined)
        {
            // GetString is only called after the string-kind check succeeds, and the ?? fallback
            // keeps the set lookup non-null.
            if (type.ValueKind != JsonValueKind.String || !SchemaTypes.Contains(type.GetString() ?? ""))
            {
                diagnostics.Add(Error("portable_interface_schema_type", "Schema type must be a supported JSON Schema primitive.", $"{path}/type"));
            }
            else
            {
                schemaType = type.GetString();
                // Only the root is compared to the port valueType. schemaType stays null when type
                // is absent or invalid, which also turns off the array-only rules below.
                if (depth == 0 && !SchemaTypeMatchesValueType(schemaType, valueType))
                {
                    diagnostics.Add(Error("portable_interface_schema_type_mismatch", "Root schema type must match the port valueType.", $"{path}/type"));
                }
            }
        }

        var properties = GetProperty(schema, "properties");
        if (properties.ValueKind != JsonValueKind.Undefined)
        {
            // More than 256 entries reports this error and skips validating every property value.
            if (properties.ValueKind != JsonValueKind.Object || properties.EnumerateObject().Count() > MaximumSchemaProperties)
            {
                diagnostics.Add(Error("portable_interface_schema_properties", $"properties must be an object with at most {MaximumSchemaProperties} entries.", $"{path}/properties"));
            }
            else
            {
                foreach (var property in properties.EnumerateObject())
                {
                    ValidateSchemaNode(property.Value, $"{path}/properties/{EscapePointer(property.Name)}", null, depth + 1, diagnostics);
                }
            }
        }

        // For example, required ["a"] with properties {"a": {}} passes, while ["b"], [""], [1] or
        // a required list without a properties object fails. Only one diagnostic is added however
        // many names are bad.
        var required = GetProperty(schema, "required");
        if (required.ValueKind != JsonValueKind.Undefined)
        {
            var valid = required.ValueKind == JsonValueKind.Array && required.GetArrayLength() <= MaximumSchemaProperties;
            if (valid)
            {
                foreach (var name in required.EnumerateArray())
                {
                    // The loop stops at the first bad entry; the short-circuit order makes sure
                    // the name is a non-empty string before the property lookup.
                    if (name.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(name.GetString())
                        || properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(name.GetString()!, out _))
                    {
                        valid = false;
                        break;
                    }
                }
            }
            if (!valid)
            {
                diagnostics.Add(Error("portable_interface_schema_required", "required must list declared property names.", $"{path}/required"));
            }
        }

        var items = GetProperty(schema, "items");
        var minItems = GetProperty(schema, "minItems");
        var maxItems = GetProperty(schema, "maxItems");
        // For an array type, items must be an object schema and maxItems is mandatory. A missing
        // maxItems is reported only by this rule, because the general maxItems check below skips
        // absent values.
        if (schemaType is "array")
        {
            if (items.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("portable_interface_schema_items", "Array schemas require an items schema.", $"{path}/items"));
            }
            else
            {
                ValidateSchemaNode(items, $"{path}/items", null, depth + 1, diagnostics);
            }
            if (!IsBoundedSchemaCount(maxItems))
            {
                diagnostics.Add(Error("portable_interface_schema_array_bound", $"Array schemas require maxItems between 0 and {MaximumSchemaArrayItems}.", $"{path}/maxItems"));
            }
        }
        else if (items.ValueKind != JsonValueKind.Undefined)
        {
            // Types other than array may still declare items, which is then validated as a nested
            // schema.
            if (items.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("portable_interface_schema_items", "items must be a schema object.", $"{path}/items"));
            }
            else
            {
                ValidateSchemaNode(items, $"{path}/items", null, depth + 1, diagnostics);
            }
        }
        if (minItems.ValueKind != JsonValueKind.Undefined && !IsBoundedSchemaCount(minItems))
        {
            diagnostics.Add(Error("portable_interface_schema_array_bound", $"minItems must be an integer from 0 to {MaximumSchemaArrayItems}.", $"{path}/minItems"));
        }
        if (maxItems.ValueKind != JsonValueKind.Undefined && !IsBoundedSchemaCount(maxItems))
        {
            diagnostics.Add(Error("portable_interface_schema_array_bound", $"maxItems must be an integer from 0 to {MaximumSchemaArrayItems}.", $"{path}/maxItems"));
        }
        // Compared only when both values are in range, so GetInt32 cannot throw; minItems 5 with
        // maxItems 3 is reported at minItems.
        if (IsBoundedSchemaCount(minItems) && IsBoundedSchemaCount(maxItems) && minItems.GetInt32() > maxItems.GetInt32())
        {
            diagnostics.Add(Error("portable_interface_schema_array_bound", "minItems cannot exceed maxItems.", $"{path}/minItems"));
        }

        var enumeration = GetProperty(schema, "enum");
        // Only the length of enum is checked here; its values are inspected for credentials
        // further down.
        if (enumeration.ValueKind != JsonValueKind.Undefined
            && (enumeration.ValueKind != JsonValueKind.Array || enumeration.GetArrayLength() > MaximumSchemaArrayItems))
        {
            diagnostics.Add(Error("portable_interface_schema_enum", $"enum must be an array of at most {MaximumSchemaArrayItems} values.", $"{path}/enum"));
        }

        // Both lengths must be integers from 0 to 8192 when present; the same literal limit guards
        // the comparison below.
        ValidateSchemaIntegerBound(schema, "minLength", 8192, path, diagnostics);
        ValidateSchemaIntegerBound(schema, "maxLength", 8192, path, diagnostics);
        var minLength = GetProperty(schema, "minLength");
        var maxLength = GetProperty(schema, "maxLength");
        if (IsBoundedSchemaInteger(minLength, 8192) && IsBoundedSchemaInteger(maxLength, 8192)
            && minLength.GetInt32() > maxLength.GetInt32())
        {
            diagnostics.Add(Error("portable_interface_schema_length", "minLength cannot exceed maxLength.", $"{path}/minLength"));
        }

        ValidateSchemaNumberBound(schema, "minimum", path, diagnostics);
        ValidateSchemaNumberBound(schema, "maximum", path, diagnostics);
        var minimum = GetProperty(schema, "minimum");
        var maximum = GetProperty(schema, "maximum");
        // Each bound must read as a finite double before comparing, so a bound already reported as
        // invalid adds no second diagnostic; minimum 10 with maximum 2 fails.
        if (minimum.ValueKind == JsonValueKind.Number && maximum.ValueKind == JsonValueKind.Number
            && minimum.TryGetDouble(out var low) && double.IsFinite(low)
            && maximum.TryGetDouble(out var high) && double.IsFinite(high)
            && low > high)
        {
            diagnostics.Add(Error("portable_interface_schema_number_bound", "minimum cannot exceed maximum.", $"{path}/minimum"));
        }

        var pattern = GetProperty(schema, "pattern");
        // A non-string or overlong pattern is reported without being compiled. Otherwise the
        // pattern is parsed with .NET Regex, whose parse errors are ArgumentException, and the
        // built instance is discarded.
        if (pattern.ValueKind != JsonValueKind.Undefined
            && (pattern.ValueKind != JsonValueKind.String || pattern.GetString()!.Length > MaximumSchemaProperties))
        {
            diagnostics.Add(Error("portable_interface_schema_pattern", "pattern must be a string of at most 256 characters.", $"{path}/pattern"));
        }
        else if (pattern.ValueKind == JsonValueKind.String)
        {
            try
            {
                _ = new Regex(pattern.GetString()!, RegexOptions.CultureInvariant);
            }
            catch (ArgumentException)
            {
                diagnostics.Add(Error("portable_interface_schema_pattern", "pattern must be a valid regular expression.", $"{path}/pattern"));
            }
        }

        var format = GetProperty(schema, "format");
        // An absent format is allowed; any present value other than the strings uri and email,
        // including null, is reported.
        if (format.ValueKind != JsonValueKind.Undefined
            && (format.ValueKind != JsonValueKind.String || format.GetString() is not ("uri" or "email")))
        {
            diagnostics.Add(Error("portable_interface_schema_format", "format must be uri or email.", $"{path}/format"));
        }

        var additionalProperties = GetProperty(schema, "additionalProperties");
        // Only true or false is accepted; a schema object for additionalProperties is rejected.
        if (additionalProperties.ValueKind != JsonValueKind.Undefined
            && additionalProperties.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            diagnostics.Add(Error("portable_interface_schema_additional_properties", "additionalProperties must be boolean.", $"{path}/additionalProperties"));
        }
        // The markers are type-checked here, and only a literal true makes the node sensitive
        // below; x-ui has no check beyond being an allowed keyword.
        foreach (var marker in new[] { "x-secret", "x-oauth" })
        {
            var value = GetProperty(schema, marker);
            if (value.ValueKind != JsonValueKind.Undefined
                && value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                diagnostics.Add(Error("portable_interface_schema_sensitive_marker", $"{marker} must be boolean.", $"{path}/{marker}"));
            }
        }
        // For example, with x-secret true, default "" or null passes, while default "abc", 0,
        // false, [1] or {"k":1} is reported as a nonempty value.
        var sensitive = GetProperty(schema, "x-secret").ValueKind == JsonValueKind.True
            || GetProperty(schema, "x-oauth").ValueKind == JsonValueKind.True;
        // Each of default, const and enum gets at most one diagnostic: the credential check comes
        // first, and the sensitive-value check applies only when it passed.
        foreach (var keyword in new[] { "default", "const", "enum" })
        {
            var value = GetProperty(schema, keyword);
            if (value.ValueKind == JsonValueKind.Undefined)
            {
                continue;
            }
            if (ContainsPlaintextCredential(value))
            {
                diagnostics.Add(Error("portable_interface_schema_plaintext_secret", $"Schema {keyword} values cannot contain plaintext credentials.", $"{path}/{keyword}"));
            }
            else if (sensitive && HasNonEmptyJsonPayload(value))
            {
                diagnostics.Add(Error("portable_interface_schema_sensitive_value", $"Sensitive schema fields cannot declare nonempty {keyword} values.", $"{path}/{keyword}"));
            }
        }
        // if and then are walked as nested schemas with no type link to the port; else is not in
        // SchemaKeywords and is reported as unsupported.
        foreach (var conditional in new[] { "if", "then" })
        {
            var child = GetProperty(schema, conditional);
            if (child.ValueKind != JsonValueKind.Undefined)
            {
                ValidateSchemaNode(child, $"{path}/{conditional}", null, depth + 1, diagnostics);
            }
        }
    }

    /// <summary>
    /// Decides whether a root schema type fits the port valueType. schema accepts any type, json
    /// and object need object, number also accepts integer, and every other value type must equal
    /// the schema type by name. A null valueType falls to the last arm and never matches a non-null
    /// type.
    /// </summary>
    private static bool SchemaTypeMatchesValueType(string? schemaType, string? valueType) => valueType switch
    {
        "schema" => true,
        "json" or "object" => schemaType == "object",
        "number" => schemaType is "number" or "integer",
        _ => schemaType == valueType
    };

    /// <summary>
    /// Checks strings at any nesting depth of arrays and objects with
    /// WorkflowVNextInputs.LooksLikePlaintextSecret. Only object property values are checked, not
    /// property names.
    /// </summary>
    private static bool ContainsPlaintextCredential(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => WorkflowVNextInputs.LooksLikePlaintextSecret(value.GetString()),
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsPlaintextCredential),
        JsonValueKind.Object => value.EnumerateObject().Any(property => ContainsPlaintextCredential(property.Value)),
        _ => false
    };

    /// <summary>
    /// Null and undefined count as empty, as do empty strings, arrays and objects; any number or
    /// boolean, even 0 or false, counts as a payload.
    /// </summary>
    private static bool HasNonEmptyJsonPayload(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => !string.IsNullOrEmpty(value.GetString()),
        JsonValueKind.Array => value.GetArrayLength() > 0,
        JsonValueKind.Object => value.EnumerateObject().Any(),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => true,
        _ => false
    };

    /// <summary>
    /// Accepts only numbers that read as Int32 within 0 to 64, so 2.5, -1 or 65 fail.
    /// </summary>
    private static bool IsBoundedSchemaCount(JsonElement value) => value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var count) && count >= 0 && count <= MaximumSchemaArrayItems;

    private static bool IsBoundedSchemaInteger(JsonElement value, int maximum) => value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var count) && count >= 0 && count <= maximum;

    /// <summary>
    /// Reports a present value that is not an integer from 0 to maximum; absence is allowed.
    /// </summary>
    private static void ValidateSchemaIntegerBound(JsonElement schema, string name, int maximum, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var value = GetProperty(schema, name);
        if (value.ValueKind != JsonValueKind.Undefined && !IsBoundedSchemaInteger(value, maximum))
        {
            diagnostics.Add(Error("portable_interface_schema_length", $"{name} must be an integer from 0 to {maximum}.", $"{path}/{name}"));
        }
    }

    /// <summary>
    /// Present bounds must be JSON numbers that read as finite doubles; absence is allowed.
    /// </summary>
    private static void ValidateSchemaNumberBound(JsonElement schema, string name, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var value = GetProperty(schema, name);
        if (value.ValueKind != JsonValueKind.Undefined
            && (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number)))
        {
            diagnostics.Add(Error("portable_interface_schema_number_bound", $"{name} must be a finite number.", $"{path}/{name}"));
        }
    }

    /// <summary>
    /// Each binding is a placeholder limited to name, resourceKind and an optional required flag.
    /// The array is capped by MaximumPorts at 128 entries.
    /// </summary>
    private static void ValidateResourceBindings(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaximumPorts)
        {
            diagnostics.Add(Error("portable_interface_resource_bindings", $"Expected an array with at most {MaximumPorts} placeholders.", path));
            return;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var binding in value.EnumerateArray())
        {
            var itemPath = $"{path}/{index++}";
            if (binding.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("portable_interface_resource_binding", "Resource binding must be an object placeholder.", itemPath));
                continue;
            }
            CheckKeys(binding, new HashSet<string>(StringComparer.Ordinal) { "name", "resourceKind", "required" }, itemPath, diagnostics);
            var name = String(binding, "name");
            var resourceKind = String(binding, "resourceKind");
            if (name is null || !Identifier.IsMatch(name))
            {
                diagnostics.Add(Error("portable_interface_resource_name", "Resource name must be a logical identifier.", $"{itemPath}/name"));
            }
            else if (!names.Add(name))
            {
                diagnostics.Add(Error("portable_interface_resource_duplicate", "Resource placeholder names must be unique.", $"{itemPath}/name"));
            }
            if (resourceKind is null || !Identifier.IsMatch(resourceKind))
            {
                diagnostics.Add(Error("portable_interface_resource_kind", "resourceKind must be a logical identifier.", $"{itemPath}/resourceKind"));
            }
            var required = GetProperty(binding, "required");
            if (required.ValueKind is not JsonValueKind.Undefined and not (JsonValueKind.True or JsonValueKind.False))
            {
                diagnostics.Add(Error("portable_interface_resource_required", "required must be boolean when present.", $"{itemPath}/required"));
            }
        }
    }

    /// <summary>
    /// Each entry must be a full identity object, so a dependency is pinned by package, version,
    /// digest, export name and interface version; duplicates are found by comparing identity keys.
    /// </summary>
    private static void ValidateDependencies(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaximumDescriptors)
        {
            diagnostics.Add(Error("portable_interface_dependencies", $"Expected an array with at most {MaximumDescriptors} exact references.", path));
            return;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var dependency in value.EnumerateArray())
        {
            var itemPath = $"{path}/{index++}";
            ValidateIdentity(dependency, itemPath, diagnostics);
            var key = GetIdentityKey(dependency);
            // Malformed entries give a null key and are not compared, because ValidateIdentity has
            // already reported them.
            if (key is not null && !seen.Add(key))
            {
                diagnostics.Add(Error("portable_interface_dependency_duplicate", "Dependency references must be unique.", itemPath));
            }
        }
    }

    /// <summary>
    /// Depth-first walk that gives each composite 1 plus the longest chain of composite
    /// dependencies beneath it; non-composite descriptors count as 0. For example, composite A
    /// depends on composite B, which depends on primitive C: C gives 0, B gives 1 and A gives 2.
    /// </summary>
    private static void ValidateExpansion(IReadOnlyList<JsonElement> descriptors, IReadOnlyDictionary<string, JsonElement> byIdentity, List<WorkflowDiagnostic> diagnostics, string path)
    {
        // visiting holds the identities on the current walk path for cycle detection. memo holds
        // finished depths, so each composite is expanded once, even when it is shared or reached
        // again from the outer loop.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var memo = new Dictionary<string, int>(StringComparer.Ordinal);
        int Visit(JsonElement descriptor, string itemPath)
        {
            var identity = GetIdentityKey(GetProperty(descriptor, "identity"));
            if (identity is null || String(descriptor, "kind") != "composite")
            {
                return 0;
            }
            // Reaching an identity that is still on the path means a cycle. It is reported at the
            // path of the edge that closed it and counted as 0 so the walk can finish.
            if (visiting.Contains(identity))
            {
                diagnostics.Add(Error("portable_interface_cycle", "Composite dependency cycles are not portable.", itemPath));
                return 0;
            }
            if (memo.TryGetValue(identity, out var cached))
            {
                return cached;
            }
            visiting.Add(identity);
            var longest = 0;
            var dependencies = GetProperty(descriptor, "dependencies");
            if (dependencies.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var dependency in dependencies.EnumerateArray())
                {
                    var key = GetIdentityKey(dependency);
                    if (key is not null && byIdentity.TryGetValue(key, out var resolved))
                    {
                        longest = Math.Max(longest, Visit(resolved, $"{itemPath}/dependencies/{index}"));
                    }
                    index++;
                }
            }
            // Removed before memoizing, so a later route to this identity reads the cached depth
            // instead of being taken as a cycle.
            visiting.Remove(identity);
            var depth = longest + 1;
            memo[identity] = depth;
            // Because later visits read memo, each over-deep composite is reported once, at the
            // path where it was first reached.
            if (depth > MaximumExpansionDepth)
            {
                diagnostics.Add(Error("portable_interface_expansion_depth", $"Composite expansion exceeds {MaximumExpansionDepth}.", itemPath));
            }
            return depth;
        }
        // Every descriptor is tried as a root, so composites that no other descriptor depends on
        // are still checked.
        for (var index = 0; index < descriptors.Count; index++)
        {
            Visit(descriptors[index], $"{path}/{index}");
        }
    }

    /// <summary>
    /// Recurses through arrays and objects and checks every property name at every depth; path
    /// segments are escaped, so the paths stay valid JSON Pointers.
    /// </summary>
    private static void ScanBlockedKeys(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                ScanBlockedKeys(item, $"{path}/{index++}", diagnostics);
            }
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                // For example, Resource_Binding-Id normalizes to resourcebindingid and is blocked.
                // The match is on the whole normalized name, so apiToken is still allowed.
                var normalized = property.Name.ToLowerInvariant().Replace("-", string.Empty, StringComparison.Ordinal).Replace("_", string.Empty, StringComparison.Ordinal);
                if (BlockedKeys.Contains(normalized))
                {
                    diagnostics.Add(Error("portable_interface_forbidden_field", "Portable descriptors cannot contain authority, secret, runtime identity, or path fields.", $"{path}/{EscapePointer(property.Name)}"));
                }
                // JSON Schema defines its own schema/type keywords; they are validated by ValidateValueSchema.
                if (property.Name != "schema")
                {
                    ScanBlockedKeys(property.Value, $"{path}/{EscapePointer(property.Name)}", diagnostics);
                }
            }
        }
    }

    /// <summary>
    /// Reports every property name that is not in the allowed set. It needs an object, and each
    /// caller checks the kind first.
    /// </summary>
    private static void CheckKeys(JsonElement value, IReadOnlySet<string> allowed, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var property in value.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                diagnostics.Add(Error("portable_interface_unknown_field", "Unknown field '" + property.Name + "'.", path + "/" + EscapePointer(property.Name)));
            }
        }
    }

    /// <summary>
    /// Builds the key used for duplicate detection, dependency resolution and cycle tracking. It
    /// returns null unless all five fields pass the same checks as ValidateIdentity. The fields are
    /// joined with the unit-separator control character, which none of the patterns allow, so two
    /// different identities cannot produce the same key. Extra identity keys do not change the
    /// result.
    /// </summary>
    private static string? GetIdentityKey(JsonElement identity)
    {
        if (identity.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var package = String(identity, "packageId");
        var version = String(identity, "version");
        var digest = String(identity, "digest");
        var exportName = String(identity, "exportName");
        var interfaceVersion = Int(identity, "interfaceVersion");
        if (package is null || !PackageId.IsMatch(package) || version is null || !SemVer.IsMatch(version)
            || digest is null || !Digest.IsMatch(digest) || exportName is null || !ExportName.IsMatch(exportName) || interfaceVersion is null || interfaceVersion < 1)
        {
            return null;
        }
        return string.Create(CultureInfo.InvariantCulture, $"{package}\u001f{version}\u001f{digest}\u001f{exportName}\u001f{interfaceVersion}");
    }

    /// <summary>
    /// Returns default(JsonElement), whose ValueKind is Undefined, for a missing property or a
    /// non-object element, so callers can chain lookups through missing parents without throwing.
    /// </summary>
    private static JsonElement GetProperty(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property)
        ? property
        : default;

    /// <summary>
    /// Null for a missing or non-string value, including JSON null.
    /// </summary>
    private static string? String(JsonElement element, string name)
    {
        var property = GetProperty(element, name);
        return property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    }

    /// <summary>
    /// Null unless the value is a JSON number that fits Int32 exactly; fractional or too-large
    /// numbers give null.
    /// </summary>
    private static int? Int(JsonElement element, string name)
    {
        var property = GetProperty(element, name);
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value) ? value : null;
    }

    /// <summary>
    /// Escapes for JSON Pointer by replacing ~ first and then /, so a/b becomes a~1b and ~1 becomes
    /// ~01. Reversing the order would turn a/b into a~01b.
    /// </summary>
    private static string EscapePointer(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    /// <summary>
    /// Every diagnostic built here has severity error, which ValidateSet relies on when it decides
    /// whether to run the expansion walk.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
