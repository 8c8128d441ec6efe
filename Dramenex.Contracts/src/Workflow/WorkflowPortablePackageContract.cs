/*
 * Validates, canonicalizes and seals JSON workflow packages made of a definition (name,
 * description, graph), a set of interface descriptors and a SHA-256 integrity object. TryParse
 * checks the raw text in stages: size, JSON syntax, value budgets, then size again on the
 * canonical form, then package structure, graph and interface rules, and finally the digest. Each
 * stage returns as soon as errors are found. TryCreate turns a local definition into a portable
 * one by rewriting approved extension and sub-workflow nodes into portable-node references and
 * stripping runtime fields. It then hashes the canonical form and passes the sealed text back
 * through TryParse, so the same checks apply to both paths. Diagnostics collect in one list, and
 * only error-severity entries stop a stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowPortablePackageContract
{
    public const string Contract = "dramenex.workflow.portable-workflow-package";
    public const int ContractVersion = 1;
    /// <summary>
    /// Upper bound on UTF-8 size (256 KiB). BoundedByteLimit clamps any caller-supplied limit to
    /// this value.
    /// </summary>
    public const int MaximumBytes = 262144;
    /// <summary>
    /// Depth limit enforced by ValidateJsonTree. The parser is given 8 more levels than this, and
    /// WriteCanonical throws above MaximumDepth + 1.
    /// </summary>
    public const int MaximumDepth = 64;
    public const int MaximumNodes = 64;
    public const int MaximumEdges = 2048;
    /// <summary>
    /// Budget for the number of JSON values, containers included, visited in one ValidateJsonTree
    /// walk. The budget is shared through a single Counter.
    /// </summary>
    private const int MaximumValueItems = 20000;
    /// <summary>
    /// The order matters. GetIdentityKey joins the fields in this order, IdentitySortKey treats the
    /// fifth as a number, PickIdentity copies exactly these, and ValidateGraph allows only these
    /// keys in a portable-node identity.
    /// </summary>
    private static readonly string[] IdentityFields =
        ["packageId", "version", "digest", "exportName", "interfaceVersion"];
    /// <summary>
    /// Node ids start with a letter and are 1 to 128 characters long, with letters, digits and _ .
    /// : - after the first.
    /// </summary>
    private static readonly Regex NodeId = new("^[A-Za-z][A-Za-z0-9_.:-]{0,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A path prefix counts only at the start of the text or after whitespace, a quote, '=', '(' or
    /// ':'. Values under opaque code keys skip this check.
    /// </summary>
    private static readonly Regex HostPathLiteral = new(
        @"(?:^|[\s""'=(:])(?:[A-Za-z]:[\\/]|\\\\[^\\/\s]+[\\/]|file:///?|~/|/(?:home|Users|mnt|tmp|etc|root|private|opt|usr|var|workspace|workspaces|Volumes|run|srv|media|proc|sys|dev|data)(?:/|$))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied to every string in a scanned value, including values under opaque code keys and
    /// data-mode subtrees.
    /// </summary>
    private static readonly Regex SecretText = new(
        @"(?:\bBearer\s+[A-Za-z0-9._~+/\-]{8,}|\bsk[-_]live[-_][A-Za-z0-9_-]{8,}|\bgh[pousr]_[A-Za-z0-9]{20,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs on normalized keys (lowercased, '-' and '_' removed), so it needs no IgnoreCase. For
    /// example "db_Password" becomes "dbpassword" and matches.
    /// </summary>
    private static readonly Regex SecretKeySuffix = new(
        "(?:secret(?:value)?s?|token(?:value)?s?|password(?:value)?s?|credential(?:value)?s?|apikeys?|privatekeys?)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Normalized key names. StripRuntimeFields drops them and ScanPortableValues reports them,
    /// both only outside data mode. "authorization" is also a secret key, but StripRuntimeFields
    /// checks this set first.
    /// </summary>
    private static readonly HashSet<string> RuntimeKeys = new(StringComparer.Ordinal)
    {
        "accountid", "ownerid", "workspaceid", "tenantid", "runid", "instanceid", "sessionid",
        "provideraccountid", "credentialaccountid", "targetid", "graphid", "bindingid",
        "grant", "grants", "permission", "permissions", "capability", "capabilities", "toolscopes", "authorization"
    };
    /// <summary>
    /// Exact normalized secret key names. IsForbiddenSecretKey also accepts names matching
    /// SecretKeySuffix.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.Ordinal)
    {
        "secret", "secretvalue", "secretvalues", "token", "password", "credential", "credentials",
        "apikey", "privatekey", "authorization"
    };
    /// <summary>
    /// Normalized keys that point at local sub-workflows, contributions or pinned versions.
    /// TryCreate drops them only on nodes with an approved mapping.
    /// </summary>
    private static readonly HashSet<string> LocalReferenceKeys = new(StringComparer.Ordinal)
    {
        "subworkflow", "versionid", "contributionid", "pinneddigest", "pinnedversion"
    };
    /// <summary>
    /// Values under these keys are JSON Schemas. ScanPortableValues hands them to
    /// ScanPortableSchema, and StripRuntimeFields copies them unchanged.
    /// </summary>
    private static readonly HashSet<string> JsonSchemaFields = new(StringComparer.Ordinal)
    {
        "schema", "inputschema", "runinputschema", "instanceinputschema", "outputschema",
        "responseschema", "payloadschema"
    };
    /// <summary>
    /// Schema keywords whose object value maps names to subschemas. Only "properties" and
    /// "patternproperties" pass the child name on as a property name for risk checks.
    /// </summary>
    private static readonly HashSet<string> SchemaMapKeywords = new(StringComparer.Ordinal)
    {
        "properties", "patternproperties", "definitions", "$defs", "dependentschemas"
    };
    /// <summary>
    /// Keywords whose value is a subschema or an array of subschemas. The current property name is
    /// carried through them.
    /// </summary>
    private static readonly HashSet<string> SchemaNestedKeywords = new(StringComparer.Ordinal)
    {
        "items", "prefixitems", "additionalproperties", "unevaluatedproperties", "propertynames", "contains",
        "contentschema", "not", "if", "then", "else", "allof", "anyof", "oneof"
    };
    /// <summary>
    /// Keywords holding literal instance values. These are checked against the risk of the
    /// enclosing property name.
    /// </summary>
    private static readonly HashSet<string> SchemaLiteralKeywords = new(StringComparer.Ordinal)
    {
        "default", "const", "enum", "examples"
    };
    /// <summary>
    /// Once a key in this set is seen, everything below it skips the host-path check. The
    /// secret-text check still applies.
    /// </summary>
    private static readonly HashSet<string> OpaqueCodeKeys = new(StringComparer.Ordinal)
    {
        "code", "script", "source", "sourcecode", "customcode", "javascript", "typescript"
    };
    /// <summary>
    /// Allowed top-level package fields. CheckKeys compares them case-sensitively without
    /// normalization.
    /// </summary>
    private static readonly HashSet<string> PackageKeys = new(StringComparer.Ordinal)
    {
        "contract", "contractVersion", "definition", "interfaces", "integrity"
    };
    private static readonly HashSet<string> DefinitionKeys = new(StringComparer.Ordinal)
    {
        "name", "description", "graph"
    };
    private static readonly HashSet<string> IntegrityKeys = new(StringComparer.Ordinal)
    {
        "algorithm", "digest"
    };
    private static readonly HashSet<string> PortableNodeKeys = new(StringComparer.Ordinal)
    {
        "kind", "identity"
    };

    /// <summary>
    /// Parses and fully validates a package text. On success it returns clones of the canonical
    /// package, definition, graph and root descriptor, the root identity key and the canonical
    /// text. On any failure it returns only diagnostics.
    /// </summary>
    public static WorkflowPortablePackageResult TryParse(string json, int maxBytes = MaximumBytes)
    {
        // A maxBytes of zero or less means the default, and larger values are clamped down to
        // MaximumBytes.
        var byteLimit = BoundedByteLimit(maxBytes);
        if (json is null) return Failure("portable_package_parse", "Workflow package must be valid JSON text.", "/");
        // The size is checked before parsing, so oversized text is never parsed.
        if (Encoding.UTF8.GetByteCount(json) > byteLimit)
            return Failure("portable_package_size", $"Workflow package exceeds {byteLimit} UTF-8 bytes.", "/");
        JsonDocument document;
        // The parser allows a little more depth than MaximumDepth. Documents slightly deeper than
        // the limit still parse, and ValidateJsonTree then reports them as portable_value_budget
        // instead of a parse failure.
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaximumDepth + 8 }); }
        catch (JsonException) { return Failure("portable_package_parse", "Workflow package must be valid JSON.", "/"); }
        using (document)
        {
            var root = document.RootElement;
            List<WorkflowDiagnostic> diagnostics = [];
            // Checks depth, item count, finite numbers and duplicate keys before any structural
            // rule. Later stages can then rely on a bounded tree whose objects have unique keys.
            try { ValidateJsonTree(root, "/", 0, new Counter(), diagnostics); }
            catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
            { return Failure("portable_value_invalid", "Only bounded finite JSON values are portable.", "/"); }
            if (HasErrors(diagnostics))
                return new WorkflowPortablePackageResult(false, null, null, null, null, null, null, diagnostics);
            string canonicalInput;
            // The canonical text is what gets returned, hashed and re-parsed below. Its exceptions
            // are mapped to the same diagnostic as tree validation.
            try { canonicalInput = CanonicalJson(root); }
            catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
            { return Failure("portable_value_invalid", "Only bounded finite JSON values are portable.", "/"); }
            // The canonical form can differ in length from the input, for example once whitespace
            // is removed or numbers are rewritten. The limit is enforced on the text that is
            // actually returned.
            if (Encoding.UTF8.GetByteCount(canonicalInput) > byteLimit)
                return Failure("portable_package_size", $"Workflow package exceeds {byteLimit} UTF-8 bytes.", "/");
            ValidatePackage(root, diagnostics);
            if (HasErrors(diagnostics))
                return new WorkflowPortablePackageResult(false, null, null, null, null, null, null, diagnostics);
            string computedIntegrity;
            // The digest covers the canonical form without the top-level integrity member, so the
            // declared digest does not feed into its own hash.
            try { computedIntegrity = ComputeIntegrity(root); }
            catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
            { return Failure("portable_value_invalid", "Only bounded finite JSON values are portable.", "/"); }
            // A missing or non-string digest gives null here. ComputeIntegrity never returns null,
            // so such input fails as a mismatch.
            var declaredIntegrity = StringProperty(Property(root, "integrity"), "digest");
            if (!StringComparer.Ordinal.Equals(computedIntegrity, declaredIntegrity))
                return Failure("portable_package_integrity_mismatch", "Workflow package content does not match its SHA-256 integrity digest.", "/integrity/digest");
            JsonDocument canonicalDocument;
            // The returned elements come from the canonical text rather than the input. Callers
            // therefore see sorted keys and canonical number formats.
            try { canonicalDocument = JsonDocument.Parse(canonicalInput, new JsonDocumentOptions { MaxDepth = MaximumDepth + 8 }); }
            catch (JsonException) { return Failure("portable_package_canonicalization", "Workflow package could not be normalized to canonical JSON.", "/"); }
            using (canonicalDocument)
            {
                var canonicalRoot = canonicalDocument.RootElement;
                // ValidatePackage has already rejected packages without exactly one unreferenced
                // composite descriptor, so this lookup finds it.
                var descriptor = FindRootDescriptor(Property(canonicalRoot, "interfaces"));
                var definition = Property(canonicalRoot, "definition");
                var graph = Property(definition, "graph");
                // Clones are required because both documents are disposed when their using blocks
                // end, and elements from a disposed document cannot be read.
                return new WorkflowPortablePackageResult(true, canonicalRoot.Clone(), definition.Clone(), graph.Clone(),
                    descriptor.Clone(), GetIdentityKey(Property(descriptor, "identity")), canonicalInput, []);
            }
        }
    }

    /// <summary>
    /// Builds a sealed package from a local definition, a composite root descriptor, dependency
    /// descriptors and an optional object that maps node ids to approved identities. The result
    /// comes from parsing the produced text with TryParse.
    /// </summary>
    public static WorkflowPortablePackageResult TryCreate(
        JsonElement definition,
        JsonElement rootDescriptor,
        IReadOnlyList<JsonElement> dependencyDescriptors,
        JsonElement approvedMappings = default,
        int maxBytes = MaximumBytes)
    {
        ArgumentNullException.ThrowIfNull(dependencyDescriptors);
        List<WorkflowDiagnostic> diagnostics = [];
        // Each input is walked with its own Counter, so the item budget applies per input, not
        // across the whole call. The paths use /definition, /descriptor and /dependencies/N as
        // prefixes.
        ValidateJsonTree(definition, "/definition", 0, new Counter(), diagnostics);
        ValidateJsonTree(rootDescriptor, "/descriptor", 0, new Counter(), diagnostics);
        for (var index = 0; index < dependencyDescriptors.Count; index++)
            ValidateJsonTree(dependencyDescriptors[index], $"/dependencies/{index}", 0, new Counter(), diagnostics);
        // A default JsonElement has ValueKind Undefined, which here means no mappings were passed.
        if (approvedMappings.ValueKind is not JsonValueKind.Undefined)
            ValidateJsonTree(approvedMappings, "/approvedMappings", 0, new Counter(), diagnostics);
        if (HasErrors(diagnostics))
            return new WorkflowPortablePackageResult(false, null, null, null, null, null, null, diagnostics);

        JsonNode definitionNode, rootNode;
        try
        {
            // The inputs are copied into mutable JsonNode trees so that graph nodes can be
            // replaced without touching the caller's elements.
            definitionNode = JsonNode.Parse(definition.GetRawText())!;
            rootNode = JsonNode.Parse(rootDescriptor.GetRawText())!;
        }
        catch (JsonException)
        {
            return Failure("portable_workflow_source_invalid", "Definition and root descriptor must be JSON values.", "/");
        }

        if (definitionNode is not JsonObject definitionObject || rootNode is not JsonObject rootObject)
            return Failure("invalid_workflow_package_source", "Expected a definition object and a composite descriptor object.", "/");
        // The root descriptor goes first, so when identity keys collide it wins the TryAdd in
        // descriptorByIdentity.
        List<JsonObject> descriptors = [rootObject];
        foreach (var element in dependencyDescriptors)
        {
            // A dependency that is not a JSON object is reported and left out of the descriptor
            // set.
            if (JsonNode.Parse(element.GetRawText()) is JsonObject descriptor)
                descriptors.Add(descriptor);
            else diagnostics.Add(Error("portable_interface_invalid", "Dependency descriptor must be an object.", $"/dependencies/{descriptors.Count - 1}"));
        }
        // Same cap of 512 descriptors that ValidatePackage applies to the interfaces array.
        if (descriptors.Count > 512)
            diagnostics.Add(Error("portable_interface_set_size", "Workflow package contains too many interface descriptors.", "/interfaces"));
        // ValidateSet takes JsonElement values, so each object is serialized and parsed. It is
        // cloned so it outlives its disposed document.
        var descriptorElements = new List<JsonElement>(descriptors.Count);
        foreach (var descriptor in descriptors)
        {
            using var descriptorDocument = JsonDocument.Parse(descriptor.ToJsonString());
            descriptorElements.Add(descriptorDocument.RootElement.Clone());
        }
        diagnostics.AddRange(WorkflowVNextPortableNodeInterfaces.ValidateSet(descriptorElements, "/interfaces"));
        if (StringProperty(rootObject, "kind") != "composite")
            diagnostics.Add(Error("portable_root_must_be_composite", "Workflow package root must use a composite interface.", "/descriptor/kind"));
        ValidateCompositeContext(rootObject, diagnostics, "/descriptor/context");

        // Maps identity key to descriptor. Descriptors without a complete identity are skipped,
        // and for duplicate keys the first one is kept.
        var descriptorByIdentity = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var descriptor in descriptors)
        {
            var key = GetIdentityKey(descriptor["identity"]);
            if (key is not null) descriptorByIdentity.TryAdd(key, descriptor);
        }
        // Without a node array there is nothing to rewrite, so this is the only structural failure
        // that returns at once. The other errors are collected and reported after the package body
        // check.
        var graphNode = definitionObject["graph"] as JsonObject;
        if (graphNode?["nodes"] is not JsonArray nodes)
        {
            diagnostics.Add(Error("portable_graph_invalid", "Graph requires a node array.", "/definition/graph/nodes"));
            return new WorkflowPortablePackageResult(false, null, null, null, null, null, null, diagnostics);
        }
        // Expected to be an object keyed by node id, each entry holding "approved": true and an
        // "identity" object. Any other shape is treated as no approvals.
        var approvedRoot = approvedMappings.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(approvedMappings.GetRawText()) as JsonObject ?? []
            : [];
        JsonArray rewrittenNodes = [];
        for (var index = 0; index < nodes.Count; index++)
        {
            // A non-object entry is copied as is. ValidateGraph reports it later when the
            // candidate package is checked.
            if (nodes[index] is not JsonObject node) { rewrittenNodes.Add(nodes[index]?.DeepClone()); continue; }
            var kind = StringProperty(node, "kind");
            // A node needs a mapping when its kind is a local extension or sub-workflow kind, or
            // when it carries any local reference key at the top level. The keys are compared
            // exactly, so "InstanceId" would not match here.
            if ((kind is "workflow-extension-node" or "sub-workflow")
                || new[] { "bindingId", "subWorkflow", "versionId", "instanceId", "instanceID" }.Any(node.ContainsKey))
            {
                var nodeId = StringProperty(node, "id");
                // The approval must be a JSON boolean true and must come with an identity object.
                // A string "true" or a missing identity is rejected.
                var approval = nodeId is null ? null : approvedRoot[nodeId] as JsonObject;
                if (approval?["approved"] is not JsonValue approvedValue || !approvedValue.TryGetValue(out bool approved) || !approved
                    || approval?["identity"] is not JsonObject canonicalIdentity)
                {
                    diagnostics.Add(Error("portable_logical_mapping_required", "Installed extension and local sub-workflow identities require an explicitly approved logical interface mapping.", $"/definition/graph/nodes/{index}"));
                    // A null entry keeps later nodes at their original indexes, so error paths
                    // still point at the right input node.
                    rewrittenNodes.Add(null);
                    continue;
                }
                // Only the five identity fields are kept. A missing field becomes a null entry,
                // which makes GetIdentityKey return null and the mapping unresolved.
                var pickedIdentity = PickIdentity(canonicalIdentity);
                var key = GetIdentityKey(pickedIdentity);
                // The expected descriptor kind is "extension" only for kind
                // workflow-extension-node. Every other matched node, for example a "task" node
                // that merely has a subWorkflow key, must resolve to a composite descriptor.
                if (key is null || !descriptorByIdentity.TryGetValue(key, out var target)
                    || StringProperty(target, "kind") != (kind == "workflow-extension-node" ? "extension" : "composite"))
                {
                    diagnostics.Add(Error("portable_logical_mapping_unresolved", "Approved mapping must resolve to the exact included interface descriptor of the expected kind.", $"/definition/graph/nodes/{index}"));
                    rewrittenNodes.Add(null);
                    continue;
                }
                // With stripLocalReferences set, local reference keys and packageId are dropped at
                // every non-data level instead of being reported.
                var stripped = StripRuntimeFields(node, $"/definition/graph/nodes/{index}", diagnostics,
                    stripLocalReferences: true) as JsonObject ?? [];
                // Ensures none of these local keys survive on the node's top level, whatever the
                // stripping above kept.
                foreach (var local in new[] { "bindingId", "subWorkflow", "versionId", "instanceId", "instanceID", "packageId", "contributionId", "pinnedDigest", "pinnedVersion" })
                    stripped.Remove(local);
                // The node becomes a portable-node whose portableNode object holds only kind and
                // identity, which is exactly what ValidateGraph allows.
                stripped["kind"] = "portable-node";
                stripped["portableNode"] = new JsonObject { ["kind"] = kind == "workflow-extension-node" ? "extension" : "composite", ["identity"] = pickedIdentity };
                rewrittenNodes.Add(stripped);
                continue;
            }
            // Nodes without a mapping keep their shape. Any local reference key left in them is
            // reported as needing a logical mapping.
            rewrittenNodes.Add(StripRuntimeFields(node, $"/definition/graph/nodes/{index}", diagnostics));
        }
        // graphNode belongs to definitionObject, so assigning the rewritten array here changes the
        // definition that is cloned next.
        graphNode!["nodes"] = rewrittenNodes;
        // A JsonNode can have only one parent, so clones are attached to the new package instead
        // of the source nodes.
        var canonicalDefinition = definitionObject.DeepClone() as JsonObject ?? [];
        var package = new JsonObject
        {
            ["contract"] = Contract,
            ["contractVersion"] = ContractVersion,
            ["definition"] = canonicalDefinition,
            ["interfaces"] = new JsonArray(descriptors
                .OrderBy(item => IdentitySortKey(item["identity"]), StringComparer.Ordinal)
                .Select(item => (JsonNode?)item.DeepClone()).ToArray())
        };
        package["integrity"] = new JsonObject { ["algorithm"] = "sha256", ["digest"] = "sha256:" + new string('0', 64) };
        // The candidate, carrying an integrity object of the right shape, is run through the full
        // package checks. Its digest is never compared here, and the integrity object is removed
        // before hashing.
        using (var candidateDocument = JsonDocument.Parse(package.ToJsonString()))
            ValidatePackageBody(candidateDocument.RootElement, diagnostics);
        // Every diagnostic collected so far, including those from stripping and mapping, is
        // reported together at this point.
        if (HasErrors(diagnostics))
            return new WorkflowPortablePackageResult(false, null, null, null, null, null, null, diagnostics);
        package.Remove("integrity");
        var byteLimit = BoundedByteLimit(maxBytes);
        // This is the same text ComputeIntegrity hashes for the sealed package, because that
        // function leaves out the top-level integrity member. TryParse therefore recomputes the
        // same digest.
        var unsealed = CanonicalJson(package);
        if (Encoding.UTF8.GetByteCount(unsealed) > byteLimit)
            return Failure("portable_package_size", $"Workflow package exceeds {byteLimit} UTF-8 bytes.", "/");
        package["integrity"] = new JsonObject { ["algorithm"] = "sha256", ["digest"] = HashCanonical(unsealed) };
        var output = CanonicalJson(package);
        if (Encoding.UTF8.GetByteCount(output) > byteLimit)
            return Failure("portable_package_size", $"Workflow package exceeds {byteLimit} UTF-8 bytes.", "/");
        // The sealed text goes through TryParse, so a created package passes exactly the checks an
        // imported one would. It also returns the same result shape.
        return TryParse(output, byteLimit);
    }

    /// <summary>
    /// Convenience overload that validates the raw text of an element.
    /// </summary>
    public static WorkflowPortablePackageResult TryParse(JsonElement value, int maxBytes = MaximumBytes)
    {
        // GetRawText throws on a default element, so an Undefined value is reported as a parse
        // failure instead.
        if (value.ValueKind == JsonValueKind.Undefined)
            return Failure("portable_package_parse", "Workflow package must be valid JSON.", "/");
        return TryParse(value.GetRawText(), maxBytes);
    }

    /// <summary>
    /// Returns canonical JSON of any value, including any top-level integrity member. It throws
    /// ArgumentException with the first diagnostic message when tree validation fails.
    /// </summary>
    public static string SerializeCanonical(JsonElement value)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        ValidateJsonTree(value, "/", 0, new Counter(), diagnostics);
        if (HasErrors(diagnostics))
            throw new ArgumentException(diagnostics[0].Message, nameof(value));
        return CanonicalJson(value, false);
    }

    /// <summary>
    /// Gives "sha256:" plus 64 lowercase hex digits over the canonical text with the top-level
    /// "integrity" member left out.
    /// </summary>
    public static string ComputeIntegrity(JsonElement value) => HashCanonical(CanonicalJson(value, true));

    /// <summary>
    /// Runs every structural rule of a package and adds to diagnostics. It returns early only when
    /// the root is not an object, the interface set is out of range, or no single root descriptor
    /// exists.
    /// </summary>
    private static void ValidatePackage(JsonElement value, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_package_invalid", "Workflow package must be an object.", "/"));
            return;
        }
        CheckKeys(value, PackageKeys, "/", diagnostics);
        if (StringProperty(value, "contract") != Contract)
            diagnostics.Add(Error("portable_package_contract", $"contract must be {Contract}.", "/contract"));
        // IntProperty returns null for a missing value, a non-number, or a number outside Int32,
        // so all of these fail the version check.
        if (IntProperty(value, "contractVersion") != ContractVersion)
            diagnostics.Add(Error("portable_package_version", $"contractVersion must be {ContractVersion}.", "/contractVersion"));
        var integrity = Property(value, "integrity");
        if (integrity.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("portable_package_integrity", "integrity must be an object.", "/integrity"));
        else
        {
            CheckKeys(integrity, IntegrityKeys, "/integrity", diagnostics);
            if (StringProperty(integrity, "algorithm") != "sha256")
                diagnostics.Add(Error("portable_package_integrity_algorithm", "Only SHA-256 content integrity is supported.", "/integrity/algorithm"));
            var digest = StringProperty(integrity, "digest");
            // Only the format is checked here. Whether the digest matches the content is decided
            // by TryParse after all structural checks pass.
            if (digest is null || !Regex.IsMatch(digest, "^sha256:[a-f0-9]{64}$", RegexOptions.CultureInvariant))
                diagnostics.Add(Error("portable_package_integrity_digest", "digest must be a lowercase SHA-256 digest.", "/integrity/digest"));
        }
        ValidateDefinition(Property(value, "definition"), diagnostics);
        var interfaces = Property(value, "interfaces");
        // The array needs 1 to 512 entries. Without a valid set, the later steps have nothing to
        // resolve against, so the method returns.
        if (interfaces.ValueKind != JsonValueKind.Array || interfaces.GetArrayLength() is < 1 or > 512)
        {
            diagnostics.Add(Error("portable_interface_set_size", "Package interfaces must contain a bounded non-empty descriptor set.", "/interfaces"));
            return;
        }
        var interfaceArray = interfaces.EnumerateArray().Select(item => item.Clone()).ToArray();
        diagnostics.AddRange(WorkflowVNextPortableNodeInterfaces.ValidateSet(interfaceArray, "/interfaces"));
        // The root is the single composite descriptor whose identity no descriptor lists as a
        // dependency. Zero or several candidates give Undefined.
        var root = FindRootDescriptor(interfaces);
        if (root.ValueKind is JsonValueKind.Undefined)
        {
            diagnostics.Add(Error("portable_root_descriptor_ambiguous", "Package must contain exactly one composite root descriptor.", "/interfaces"));
            return;
        }
        // The path reported is "/descriptor/context" even though inside a package the root lives
        // in the interfaces array.
        ValidateCompositeContext(root, diagnostics, "/descriptor/context");
        ValidateInterfaceClosure(root, interfaceArray, diagnostics);
        var graph = Property(Property(value, "definition"), "graph");
        ValidatePortableGraphNodeReferences(graph, interfaceArray, diagnostics);
        var references = PortableGraphIdentities(graph);
        // The comparison ignores order and duplicates. For example, dependencies [A, B] match
        // nodes that reference A, A and B, but not nodes that reference only A.
        if (!SameIdentitySet(Property(root, "dependencies"), references))
            diagnostics.Add(Error("portable_dependency_refs_mismatch", "Root dependencies must exactly match portable node references.", "/interfaces"));
        ValidateResourcePlaceholders(Property(value, "definition"), Property(root, "resourceBindings"), diagnostics);
    }

    /// <summary>
    /// A non-object body is skipped silently. Otherwise the call is passed straight to
    /// ValidatePackage.
    /// </summary>
    private static void ValidatePackageBody(JsonElement value, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        ValidatePackage(value, diagnostics);
    }

    /// <summary>
    /// Checks the definition's allowed fields, name, description and graph, then scans the whole
    /// definition, graph included, for runtime, local, secret and host-path content.
    /// </summary>
    private static void ValidateDefinition(JsonElement definition, List<WorkflowDiagnostic> diagnostics)
    {
        if (definition.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("portable_definition_invalid", "definition must be an object.", "/definition"));
            return;
        }
        CheckKeys(definition, DefinitionKeys, "/definition", diagnostics);
        var name = StringProperty(definition, "name");
        // Whitespace-only names are rejected, and the 256 limit counts UTF-16 characters.
        if (name is null || string.IsNullOrWhiteSpace(name) || name.Length > 256)
            diagnostics.Add(Error("portable_definition_name", "definition.name must be a non-empty string of at most 256 characters.", "/definition/name"));
        var description = Property(definition, "description");
        // The description is optional. If present, it must be a string of at most 4096 characters.
        if (description.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.String
            || description.ValueKind == JsonValueKind.String && description.GetString()!.Length > 4096)
            diagnostics.Add(Error("portable_definition_description", "description must be a string of at most 4096 characters.", "/definition/description"));
        var graph = Property(definition, "graph");
        if (graph.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("portable_graph_invalid", "definition.graph must be an object.", "/definition/graph"));
        else ValidateGraph(graph, diagnostics);
        ScanPortableValues(definition, "/definition", diagnostics);
    }

    /// <summary>
    /// Checks node and edge budgets, node ids and kinds, and edge references. It then requires the
    /// graph to be acyclic and every node reachable from a node with no incoming edge.
    /// </summary>
    private static void ValidateGraph(JsonElement graph, List<WorkflowDiagnostic> diagnostics)
    {
        var nodes = Property(graph, "nodes");
        // A graph must have between 1 and MaximumNodes nodes. The edge and reachability checks
        // below need this, so the method returns when the check fails.
        if (nodes.ValueKind != JsonValueKind.Array || nodes.GetArrayLength() is > MaximumNodes or < 1)
        {
            diagnostics.Add(Error("portable_graph_node_budget", $"Graph nodes must contain 1-{MaximumNodes} entries.", "/definition/graph/nodes"));
            return;
        }
        var edges = Property(graph, "edges");
        // An empty edge array is allowed, but the "edges" member itself is required.
        if (edges.ValueKind != JsonValueKind.Array || edges.GetArrayLength() > MaximumEdges)
        {
            diagnostics.Add(Error("portable_graph_edge_budget", $"Graph edges must contain at most {MaximumEdges} entries.", "/definition/graph/edges"));
            return;
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var id = StringProperty(node, "id");
            // A non-object node has no id, so it is reported here. Only valid, unique ids join the
            // ids set used by the edge checks.
            if (node.ValueKind != JsonValueKind.Object || id is null || !NodeId.IsMatch(id))
                diagnostics.Add(Error("portable_graph_node_id", "Every graph node needs a bounded logical id.", $"/definition/graph/nodes/{index}/id"));
            else if (!ids.Add(id))
                diagnostics.Add(Error("portable_graph_duplicate_node_id", "Node IDs must be unique.", $"/definition/graph/nodes/{index}/id"));
            var kind = StringProperty(node, "kind");
            // Local node kinds must already have been rewritten by TryCreate, so a package
            // containing them is rejected.
            if (kind is "workflow-extension-node" or "sub-workflow")
                diagnostics.Add(Error("portable_local_node_kind", "Local installed-extension and sub-workflow node kinds must be converted to exact portable-node references before packaging.", $"/definition/graph/nodes/{index}/kind"));
            if (kind == "portable-node")
            {
                var portableNode = Property(node, "portableNode");
                var portableKind = StringProperty(portableNode, "kind");
                var portableIdentity = Property(portableNode, "identity");
                if (portableNode.ValueKind != JsonValueKind.Object || portableIdentity.ValueKind != JsonValueKind.Object
                    || portableKind is not "extension" and not "composite")
                    diagnostics.Add(Error("portable_node_reference", "portable-node requires an exact extension or composite identity.", $"/definition/graph/nodes/{index}/portableNode"));
                else
                {
                    CheckKeys(portableNode, PortableNodeKeys, $"/definition/graph/nodes/{index}/portableNode", diagnostics);
                    // Only the key names are restricted here. Missing or mistyped identity fields
                    // are caught when GetIdentityKey returns null in
                    // ValidatePortableGraphNodeReferences.
                    CheckKeys(portableIdentity, new HashSet<string>(IdentityFields, StringComparer.Ordinal),
                        $"/definition/graph/nodes/{index}/portableNode/identity", diagnostics);
                }
            }
            index++;
        }
        // Adjacency and in-degree cover only the valid ids, so rejected nodes take no part in the
        // cycle and reachability checks.
        var outgoing = ids.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var indegree = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        var edgeKeys = new HashSet<string>(StringComparer.Ordinal);
        var edgeIndex = 0;
        foreach (var edge in edges.EnumerateArray())
        {
            // An edge can be written as an array [from, to, port] or as an object with from, to
            // and port members.
            var from = edge.ValueKind == JsonValueKind.Array ? ArrayString(edge, 0) : StringProperty(edge, "from");
            var to = edge.ValueKind == JsonValueKind.Array ? ArrayString(edge, 1) : StringProperty(edge, "to");
            var port = edge.ValueKind == JsonValueKind.Array ? ArrayItem(edge, 2) : Property(edge, "port");
            // The port is compared through its text form. For example, port 1 and port "1" both
            // give "1", so two such edges between the same nodes count as duplicates.
            var portKey = port.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "" : ScalarText(port);
            // Edges to unknown nodes and self-loops are reported and left out of the adjacency
            // lists.
            if (from is null || to is null || !ids.Contains(from) || !ids.Contains(to) || StringComparer.Ordinal.Equals(from, to))
            { diagnostics.Add(Error("portable_graph_edge_reference", "Edges must reference two distinct nodes in this graph.", $"/definition/graph/edges/{edgeIndex}")); edgeIndex++; continue; }
            // U+001F separates the parts, so ids and port texts that contain other characters
            // cannot run into each other.
            var edgeKey = from + "\u001F" + to + "\u001F" + portKey;
            if (!edgeKeys.Add(edgeKey))
                diagnostics.Add(Error("portable_graph_duplicate_edge", "Graph edges must be unique.", $"/definition/graph/edges/{edgeIndex}"));
            // Duplicate edges are still added here. They raise in-degree twice and are decremented
            // twice below, which keeps the counts balanced.
            outgoing[from].Add(to);
            indegree[to]++;
            edgeIndex++;
        }
        // Kahn's topological sort, starting from the zero in-degree nodes in ordinal order. If
        // fewer nodes are processed than exist, a cycle holds the rest.
        var queue = new Queue<string>(ids.Where(id => indegree[id] == 0).OrderBy(id => id, StringComparer.Ordinal));
        var processed = 0;
        while (queue.Count > 0)
        {
            var id = queue.Dequeue(); processed++;
            foreach (var target in outgoing[id])
            {
                indegree[target]--;
                if (indegree[target] == 0) queue.Enqueue(target);
            }
        }
        if (processed != ids.Count)
            diagnostics.Add(Error("portable_graph_cycle", "Workflow graph cycles are not portable.", "/definition/graph/edges"));
        // Roots are found from the raw edge list, so an edge rejected above, such as one from an
        // unknown node, still keeps its target from being a root.
        var roots = ids.Where(id => edges.EnumerateArray().All(edge =>
        {
            var to = edge.ValueKind == JsonValueKind.Array ? ArrayString(edge, 1) : StringProperty(edge, "to");
            return !StringComparer.Ordinal.Equals(to, id);
        })).ToArray();
        // Depth-first walk over the accepted edges from every root. Nodes that sit only on a cycle
        // are never reached, so a cycle can also raise the unreachable-node error.
        HashSet<string> reachable = new(StringComparer.Ordinal);
        Stack<string> stack = new(roots);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            if (!reachable.Add(id)) continue;
            foreach (var target in outgoing[id]) stack.Push(target);
        }
        if (reachable.Count != ids.Count)
            diagnostics.Add(Error("portable_graph_unreachable_node", "Every graph node must be reachable from a graph root.", "/definition/graph/nodes"));
    }

    /// <summary>
    /// A composite context must be an object with kind "job", lifetime "finite" and owner
    /// "bound-instance" or "deployment-created".
    /// </summary>
    private static void ValidateCompositeContext(JsonElement descriptor, List<WorkflowDiagnostic> diagnostics, string path)
    {
        var context = Property(descriptor, "context");
        if (context.ValueKind != JsonValueKind.Object
            || StringProperty(context, "kind") != "job"
            || StringProperty(context, "lifetime") != "finite"
            || StringProperty(context, "owner") is not ("bound-instance" or "deployment-created"))
            diagnostics.Add(Error("portable_composite_context", "Composite context must be a finite job owned by a bound instance or created by deployment.", path));
    }

    /// <summary>
    /// Same rule as the JsonElement overload, applied to the mutable root descriptor inside
    /// TryCreate.
    /// </summary>
    private static void ValidateCompositeContext(JsonObject descriptor, List<WorkflowDiagnostic> diagnostics, string path)
    {
        var context = descriptor["context"] as JsonObject;
        var owner = context is null ? null : StringProperty(context, "owner");
        if (context is null || StringProperty(context, "kind") != "job"
            || StringProperty(context, "lifetime") != "finite"
            || owner is not ("bound-instance" or "deployment-created"))
            diagnostics.Add(Error("portable_composite_context", "Composite context must be a finite job owned by a bound instance or created by deployment.", path));
    }

    /// <summary>
    /// Each portable-node identity must resolve to an included descriptor of the same kind.
    /// Malformed portable nodes are skipped because ValidateGraph already reports them.
    /// </summary>
    private static void ValidatePortableGraphNodeReferences(
        JsonElement graph,
        IReadOnlyList<JsonElement> descriptors,
        List<WorkflowDiagnostic> diagnostics)
    {
        var nodes = Property(graph, "nodes");
        if (nodes.ValueKind != JsonValueKind.Array)
            return;
        // Keys are built with the same GetIdentityKey as the graph side, and for duplicate
        // identities the first descriptor is kept.
        var descriptorByIdentity = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var descriptor in descriptors)
        {
            var key = GetIdentityKey(Property(descriptor, "identity"));
            if (key is not null)
                descriptorByIdentity.TryAdd(key, descriptor);
        }

        var nodeIndex = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var portableNode = Property(node, "portableNode");
            var identity = Property(portableNode, "identity");
            if (StringProperty(node, "kind") != "portable-node"
                || portableNode.ValueKind != JsonValueKind.Object
                || identity.ValueKind != JsonValueKind.Object)
            {
                nodeIndex++;
                continue;
            }

            var key = GetIdentityKey(identity);
            if (key is null || !descriptorByIdentity.TryGetValue(key, out var target))
            {
                diagnostics.Add(Error(
                    "portable_node_reference_unresolved",
                    "Portable node identity must exactly match an included interface.",
                    $"/definition/graph/nodes/{nodeIndex}/portableNode/identity"));
                nodeIndex++;
                continue;
            }

            var expected = StringProperty(portableNode, "kind");
            if (StringProperty(target, "kind") != expected)
            {
                diagnostics.Add(Error(
                    "portable_node_kind_mismatch",
                    "Portable node kind must match its exact interface descriptor.",
                    $"/definition/graph/nodes/{nodeIndex}/portableNode/kind"));
            }
            nodeIndex++;
        }
    }

    /// <summary>
    /// Follows dependencies from the root and requires every included descriptor to be reached.
    /// Dependencies that resolve to no included descriptor are not followed.
    /// </summary>
    private static void ValidateInterfaceClosure(
        JsonElement root,
        IReadOnlyList<JsonElement> descriptors,
        List<WorkflowDiagnostic> diagnostics)
    {
        var byIdentity = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var descriptor in descriptors)
        {
            var key = GetIdentityKey(Property(descriptor, "identity"));
            // Descriptors without a complete identity never enter the map or the visited set, so
            // any such descriptor makes the counts below differ.
            if (key is not null) byIdentity.TryAdd(key, descriptor);
        }
        var visited = new HashSet<string>(StringComparer.Ordinal);
        Stack<JsonElement> stack = [];
        stack.Push(root);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            var key = GetIdentityKey(Property(item, "identity"));
            // The visited set stops repeated descriptors and dependency cycles from being
            // processed twice.
            if (key is null || !visited.Add(key)) continue;
            var dependencies = Property(item, "dependencies");
            if (dependencies.ValueKind == JsonValueKind.Array)
                foreach (var dependency in dependencies.EnumerateArray())
                {
                    var dependencyKey = GetIdentityKey(dependency);
                    if (dependencyKey is not null && byIdentity.TryGetValue(dependencyKey, out var resolved))
                        stack.Push(resolved);
                }
        }
        // For example, with three descriptors where the root depends only on A, B is never
        // visited. That gives 2 against 3, and the error is reported.
        if (visited.Count != descriptors.Count)
            diagnostics.Add(Error("portable_interface_unreferenced", "Every included interface must be reachable from the composite root dependency closure.", "/interfaces"));
    }

    /// <summary>
    /// Every dependency key of every descriptor counts as referenced. The root must be the one
    /// composite descriptor that is never referenced, and anything else returns default.
    /// </summary>
    private static JsonElement FindRootDescriptor(JsonElement interfaces)
    {
        if (interfaces.ValueKind != JsonValueKind.Array) return default;
        HashSet<string> referenced = new(StringComparer.Ordinal);
        foreach (var item in interfaces.EnumerateArray())
        {
            var dependencies = Property(item, "dependencies");
            if (dependencies.ValueKind == JsonValueKind.Array)
                foreach (var dependency in dependencies.EnumerateArray())
                    if (GetIdentityKey(dependency) is { } key) referenced.Add(key);
        }
        var roots = interfaces.EnumerateArray().Where(item =>
            StringProperty(item, "kind") == "composite"
            && !referenced.Contains(GetIdentityKey(Property(item, "identity")) ?? "")).ToArray();
        return roots.Length == 1 ? roots[0] : default;
    }

    /// <summary>
    /// Same root rule over mutable nodes, returning null instead of default. Non-object entries are
    /// ignored.
    /// </summary>
    private static JsonNode? FindRootDescriptor(JsonArray interfaces)
    {
        HashSet<string> referenced = new(StringComparer.Ordinal);
        foreach (var item in interfaces.OfType<JsonObject>())
            if (item["dependencies"] is JsonArray dependencies)
                foreach (var dependency in dependencies)
                    if (GetIdentityKey(dependency) is { } key) referenced.Add(key);
        var roots = interfaces.OfType<JsonObject>().Where(item =>
            StringProperty(item, "kind") == "composite"
            && !referenced.Contains(GetIdentityKey(item["identity"]) ?? "")).ToArray();
        return roots.Length == 1 ? roots[0] : null;
    }

    /// <summary>
    /// Lists identity keys of portable-node nodes in graph order. Duplicates are kept and nodes
    /// with incomplete identities are skipped.
    /// </summary>
    private static IReadOnlyList<string> PortableGraphIdentities(JsonElement graph)
    {
        List<string> identities = [];
        var nodes = Property(graph, "nodes");
        if (nodes.ValueKind != JsonValueKind.Array) return identities;
        foreach (var node in nodes.EnumerateArray())
            if (StringProperty(node, "kind") == "portable-node" && GetIdentityKey(Property(Property(node, "portableNode"), "identity")) is { } id)
                identities.Add(id);
        return identities;
    }

    /// <summary>
    /// A missing dependency array, or any dependency without a complete identity, makes the sets
    /// unequal. Otherwise the distinct keys are compared in sorted order.
    /// </summary>
    private static bool SameIdentitySet(JsonElement dependencies, IReadOnlyList<string> references)
    {
        if (dependencies.ValueKind != JsonValueKind.Array) return false;
        var keys = dependencies.EnumerateArray().Select(GetIdentityKey).ToArray();
        if (keys.Any(item => item is null)) return false;
        var a = keys.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal);
        var b = references.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal);
        return a.SequenceEqual(b, StringComparer.Ordinal);
    }

    /// <summary>
    /// Every resource-placeholder object in the definition must name a resource declared in the
    /// root's resourceBindings and repeat its resourceKind exactly.
    /// </summary>
    private static void ValidateResourcePlaceholders(JsonElement definition, JsonElement resources, List<WorkflowDiagnostic> diagnostics)
    {
        Dictionary<string, string?> declared = new(StringComparer.Ordinal);
        // Visit reads the declared map through its closure. That map is filled before the first
        // call, below.
        void Visit(JsonElement value, string path)
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var item in value.EnumerateArray()) Visit(item, $"{path}/{index++}");
                return;
            }
            if (value.ValueKind != JsonValueKind.Object) return;
            if (StringProperty(value, "kind") == "resource-placeholder")
            {
                // Placeholders may hold only kind, name and resourceKind.
                CheckKeys(value, new HashSet<string>(StringComparer.Ordinal) { "kind", "name", "resourceKind" }, path, diagnostics);
                var name = StringProperty(value, "name");
                if (name is null || !declared.TryGetValue(name, out var expectedKind))
                    diagnostics.Add(Error("portable_resource_placeholder_unbound", "Resource placeholder must be declared by the composite interface.", path + "/name"));
                else if (StringProperty(value, "resourceKind") != expectedKind)
                    diagnostics.Add(Error("portable_resource_placeholder_kind_mismatch", "Resource placeholder resourceKind must exactly match the composite interface declaration.", path + "/resourceKind"));
            }
            // The walk continues into a placeholder's own members as well as into every other
            // object.
            foreach (var property in value.EnumerateObject()) Visit(property.Value, path + "/" + EscapePointer(property.Name));
        }
        // For a name declared more than once, the last binding's resourceKind is the one used.
        if (resources.ValueKind == JsonValueKind.Array)
            foreach (var resource in resources.EnumerateArray())
                if (StringProperty(resource, "name") is { } name)
                    declared[name] = StringProperty(resource, "resourceKind");
        Visit(definition, "/definition");
    }

    /// <summary>
    /// Walks a value and reports host paths, credential-like text, runtime and local identity keys,
    /// and secret-bearing keys. opaqueCode and dataMode stay set for the whole subtree once
    /// switched on.
    /// </summary>
    private static void ScanPortableValues(
        JsonElement value,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool opaqueCode = false,
        bool dataMode = false)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = value.GetString() ?? "";
                // For example, a description containing "C:\data" or " /home/x" is reported unless
                // it sits under a code-like key such as "script".
                if (!opaqueCode && HostPathLiteral.IsMatch(text)) diagnostics.Add(Error("portable_host_path_denied", "Obvious absolute host path literals are not portable in workflow values or human-readable text.", path));
                if (SecretText.IsMatch(text)) diagnostics.Add(Error("portable_secret_value_denied", "Credential-like text is not portable.", path));
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray()) ScanPortableValues(item, $"{path}/{index++}", diagnostics, opaqueCode, dataMode);
                break;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    var normalized = NormalizeKey(property.Name);
                    var propertyPath = path + "/" + EscapePointer(property.Name);
                    // Schema-valued keys go to schema rules. Their contents are not checked
                    // against the runtime, local or secret key names directly.
                    if (JsonSchemaFields.Contains(normalized))
                    {
                        ScanPortableSchema(property.Value, propertyPath, diagnostics, opaqueCode);
                        continue;
                    }
                    // In data mode, under a "parameters" key, names like runId are ordinary user
                    // data and are not reported.
                    if (!dataMode && RuntimeKeys.Contains(normalized)) diagnostics.Add(Error("portable_runtime_identity_denied", "Runtime identity and authority fields are not portable.", propertyPath));
                    if (!dataMode && LocalReferenceKeys.Contains(normalized))
                        diagnostics.Add(Error("portable_local_identity_denied", "Local sub-workflow, extension contribution, or package-version references are not portable.", propertyPath));
                    // A secret key passes when its value is null, an empty string or a resource
                    // placeholder. For example, "apiKey": "" passes and "apiKey": "abc" is
                    // reported.
                    if (IsForbiddenSecretKey(normalized) && !IsResourcePlaceholder(property.Value)
                        && property.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                        && !(property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() == ""))
                        diagnostics.Add(Error("portable_secret_value_denied", "Secret values and handles cannot be included in a workflow package.", propertyPath));
                    // Data mode starts at any key that normalizes to "parameters" and applies to
                    // everything below it.
                    ScanPortableValues(property.Value, propertyPath, diagnostics, opaqueCode || OpaqueCodeKeys.Contains(normalized), dataMode || normalized == "parameters");
                }
                break;
        }
    }

    /// <summary>
    /// Walks a JSON Schema and tracks the name of the property being described. It reports literal
    /// defaults, constants, enums or examples given for secret or authority-named properties, and
    /// scans other keyword values as data.
    /// </summary>
    private static void ScanPortableSchema(
        JsonElement schema,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool opaqueCode,
        string? propertyName = null)
    {
        if (schema.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in schema.EnumerateArray())
                ScanPortableSchema(item, $"{path}/{index++}", diagnostics, opaqueCode, propertyName);
            return;
        }
        // Boolean schemas and other scalars carry nothing to scan.
        if (schema.ValueKind != JsonValueKind.Object)
            return;

        foreach (var property in schema.EnumerateObject())
        {
            var keyword = NormalizeKey(property.Name);
            var propertyPath = path + "/" + EscapePointer(property.Name);
            // Under "properties", each child name becomes the tracked property. Under "$defs" and
            // similar keywords, the tracked name is cleared.
            if (SchemaMapKeywords.Contains(keyword) && property.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (var child in property.Value.EnumerateObject())
                    ScanPortableSchema(
                        child.Value,
                        propertyPath + "/" + EscapePointer(child.Name),
                        diagnostics,
                        opaqueCode,
                        keyword is "properties" or "patternproperties" ? child.Name : null);
                continue;
            }
            if (SchemaNestedKeywords.Contains(keyword))
            {
                // The tracked name is kept, so "password": {"items": {"default": "x"}} is still
                // treated as a secret field.
                ScanPortableSchema(property.Value, propertyPath, diagnostics, opaqueCode, propertyName);
                continue;
            }
            if (SchemaLiteralKeywords.Contains(keyword))
            {
                var risk = SchemaPropertyRisk(propertyName);
                // For example, properties.password.default "x" is reported as a secret, while
                // default "" or an enum of only empty strings is not.
                if (risk is not null && HasNonEmptySchemaLiteral(property.Value))
                    diagnostics.Add(Error(
                        risk == "secret" ? "portable_secret_value_denied" : "portable_runtime_identity_denied",
                        risk == "secret"
                            ? "A secret field cannot contain a schema default, constant, enum value, or example."
                            : "An authority or runtime identity field cannot contain a schema default, constant, enum value, or example.",
                    propertyPath));
                // Literal values are scanned outside data mode, so runtime keys inside an object
                // default are still reported.
                ScanPortableValues(property.Value, propertyPath, diagnostics, opaqueCode);
                continue;
            }
            // Other keywords, such as title, description or format, are scanned in data mode.
            // Their strings still go through the host-path and secret-text checks.
            ScanPortableValues(property.Value, propertyPath, diagnostics, opaqueCode, dataMode: true);
        }
    }

    /// <summary>
    /// Returns "secret", "authority" or null for a schema property name. Secret names take
    /// priority, so "authorization" counts as "secret" even though it is also a runtime key.
    /// </summary>
    private static string? SchemaPropertyRisk(string? name)
    {
        if (name is null)
            return null;
        var normalized = NormalizeKey(name);
        if (IsForbiddenSecretKey(normalized))
            return "secret";
        if (RuntimeKeys.Contains(normalized) || LocalReferenceKeys.Contains(normalized))
            return "authority";
        return null;
    }

    /// <summary>
    /// Null and "" count as empty, and containers are empty when all their members are empty,
    /// including [] and {}. Numbers and booleans are always non-empty.
    /// </summary>
    private static bool HasNonEmptySchemaLiteral(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => false,
        JsonValueKind.String => value.GetString() != "",
        JsonValueKind.Array => value.EnumerateArray().Any(HasNonEmptySchemaLiteral),
        JsonValueKind.Object => value.EnumerateObject().Any(property => HasNonEmptySchemaLiteral(property.Value)),
        _ => true
    };

    /// <summary>
    /// Returns a new tree with runtime keys dropped and secret or local fields handled as described
    /// below, and adds errors to diagnostics. It never modifies the input.
    /// </summary>
    private static JsonNode? StripRuntimeFields(
        JsonNode? value,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool stripLocalReferences = false,
        bool dataMode = false)
    {
        if (value is JsonArray array)
        {
            JsonArray clone = [];
            for (var index = 0; index < array.Count; index++)
                clone.Add(StripRuntimeFields(array[index], $"{path}/{index}", diagnostics, stripLocalReferences, dataMode));
            return clone;
        }
        if (value is not JsonObject obj) return value?.DeepClone();
        JsonObject stripped = [];
        foreach (var property in obj)
        {
            var normalized = NormalizeKey(property.Key);
            var propertyPath = path + "/" + EscapePointer(property.Key);
            if (JsonSchemaFields.Contains(normalized))
            {
                // Schemas are copied without changes. ValidatePackage scans them later when the
                // candidate package is checked.
                stripped[property.Key] = property.Value?.DeepClone();
                continue;
            }
            // Runtime identity and authority keys are dropped silently instead of reported.
            if (!dataMode && RuntimeKeys.Contains(normalized)) continue;
            if (IsForbiddenSecretKey(normalized))
            {
                // Placeholders are kept and stripped with default flags. Non-empty secrets are
                // reported. Null or empty secret values are simply dropped, in data mode as well.
                if (IsResourcePlaceholder(property.Value)) stripped[property.Key] = StripRuntimeFields(property.Value, propertyPath, diagnostics);
                else if (IsNonEmpty(property.Value))
                    diagnostics.Add(Error("portable_secret_value_denied", "Secret values and handles cannot be exported; declare a resource placeholder on the interface instead.", propertyPath));
                continue;
            }
            // Only when mapping is approved are local reference keys and packageId removed.
            // Otherwise local keys are reported and left out of the copy.
            if (!dataMode && stripLocalReferences && (LocalReferenceKeys.Contains(normalized) || normalized == "packageid"))
                continue;
            if (!dataMode && !stripLocalReferences && LocalReferenceKeys.Contains(normalized))
                diagnostics.Add(Error("portable_logical_mapping_required", "Local package and version references require an approved logical mapping.", propertyPath));
            else stripped[property.Key] = StripRuntimeFields(property.Value, propertyPath, diagnostics, stripLocalReferences, dataMode || normalized == "parameters");
        }
        return stripped;
    }

    /// <summary>
    /// Copies exactly the five identity fields, using null for missing ones, so extra fields in an
    /// approved identity never reach the package.
    /// </summary>
    private static JsonObject PickIdentity(JsonObject source)
    {
        JsonObject result = [];
        foreach (var field in IdentityFields) result[field] = source[field]?.DeepClone();
        return result;
    }

    /// <summary>
    /// Name rule: a letter first, then up to 127 letters, digits or _ . -. Other members are
    /// checked in ValidateResourcePlaceholders.
    /// </summary>
    private static bool IsResourcePlaceholder(JsonElement value)
        => value.ValueKind == JsonValueKind.Object
           && StringProperty(value, "kind") == "resource-placeholder"
           && StringProperty(value, "name") is { } name
           && Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);

    private static bool IsResourcePlaceholder(JsonNode? value)
        => value is JsonObject obj && StringProperty(obj, "kind") == "resource-placeholder"
           && StringProperty(obj, "name") is { } name
           && Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null, meaning missing or JSON null, and "" are empty. Every other value, including numbers,
    /// booleans and empty containers, counts as non-empty.
    /// </summary>
    private static bool IsNonEmpty(JsonNode? node)
        => node is not null && (node is not JsonValue value || !value.TryGetValue(out string? text) || text.Length > 0);

    /// <summary>
    /// For example, "clientsecret" and "tokens" match through the suffix pattern, and
    /// "secretvalues" matches the fixed set.
    /// </summary>
    private static bool IsForbiddenSecretKey(string normalized) => SecretKeys.Contains(normalized) || SecretKeySuffix.IsMatch(normalized);

    /// <summary>
    /// A reference type lets every recursive call add to one shared count, so the item budget
    /// covers the whole tree.
    /// </summary>
    private sealed class Counter
    {
        public int Value;
    }

    /// <summary>
    /// Counts every value, containers included. A value deeper than MaximumDepth, or beyond the
    /// item budget, is reported and not descended into. Once the budget is used up, each further
    /// visited value reports too.
    /// </summary>
    private static void ValidateJsonTree(JsonElement value, string path, int depth, Counter counter, List<WorkflowDiagnostic> diagnostics)
    {
        counter.Value++;
        if (depth > MaximumDepth || counter.Value > MaximumValueItems)
        { diagnostics.Add(Error("portable_value_budget", "Portable value exceeds nesting or item limits.", path)); return; }
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                // Non-finite numbers and numbers that cannot be read as a double are rejected.
                // Canonical output writes every number from its double value.
                if (!value.TryGetDouble(out var number) || !double.IsFinite(number))
                { diagnostics.Add(Error("portable_value_invalid", "Only finite numbers are portable.", path)); break; }
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray()) ValidateJsonTree(item, $"{path}/{index++}", depth + 1, counter, diagnostics);
                break;
            case JsonValueKind.Object:
                HashSet<string> keys = new(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    var propertyPath = path + "/" + EscapePointer(property.Name);
                    // Duplicates must be rejected because WriteCanonical keeps only the last value
                    // for a key. Otherwise two texts that differ would hash the same.
                    if (!keys.Add(property.Name)) diagnostics.Add(Error("portable_value_duplicate_key", "Duplicate JSON object keys are not portable.", propertyPath));
                    ValidateJsonTree(property.Value, propertyPath, depth + 1, counter, diagnostics);
                }
                break;
        }
    }

    /// <summary>
    /// Reports each member name that is not in the allowed set. Names are case-sensitive and not
    /// normalized. Non-objects are ignored.
    /// </summary>
    private static void CheckKeys(JsonElement value, IReadOnlySet<string> allowed, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object) return;
        foreach (var property in value.EnumerateObject())
            if (!allowed.Contains(property.Name))
                diagnostics.Add(Error("portable_unknown_field", $"Unknown field '{property.Name}'.", path + "/" + EscapePointer(property.Name)));
    }

    /// <summary>
    /// Builds the exact identity key, or null if any field is missing or mistyped. interfaceVersion
    /// must be an Int32 and the rest strings. For example, p, 1.0.0, d, e and 2 give
    /// "p␟1.0.0␟d␟e␟2" with U+001F separators.
    /// </summary>
    private static string? GetIdentityKey(JsonNode? identity)
    {
        if (identity is not JsonObject item) return null;
        List<string> parts = [];
        foreach (var field in IdentityFields)
        {
            if (item[field] is not JsonValue value) return null;
            if (field == "interfaceVersion")
            {
                if (!value.TryGetValue(out int number)) return null;
                parts.Add(number.ToString(CultureInfo.InvariantCulture));
            }
            else if (value.TryGetValue(out string? text)) parts.Add(text ?? "");
            else return null;
        }
        return string.Join('\u001F', parts);
    }

    /// <summary>
    /// Must give the same key as the JsonNode overload for the same identity, because keys from the
    /// mutable and element forms are compared with each other.
    /// </summary>
    private static string? GetIdentityKey(JsonElement identity)
    {
        if (identity.ValueKind != JsonValueKind.Object) return null;
        List<string> parts = [];
        foreach (var field in IdentityFields)
        {
            var value = Property(identity, field);
            if (field == "interfaceVersion")
            {
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number)) return null;
                parts.Add(number.ToString(CultureInfo.InvariantCulture));
            }
            else if (value.ValueKind == JsonValueKind.String) parts.Add(value.GetString() ?? "");
            else return null;
        }
        return string.Join('\u001F', parts);
    }

    /// <summary>
    /// Sort text for descriptors that tolerates missing fields, using "" for strings and 0 for
    /// interfaceVersion. For example, it gives ["p","1.0.0","d","e",2] with the strings
    /// JSON-escaped and quoted.
    /// </summary>
    private static string IdentitySortKey(JsonNode? identity)
    {
        if (identity is not JsonObject item) return "";
        List<string> parts = [];
        foreach (var field in IdentityFields)
        {
            if (field == "interfaceVersion")
                parts.Add(item[field] is JsonValue number && number.TryGetValue(out int value) ? value.ToString(CultureInfo.InvariantCulture) : "0");
            else parts.Add(JsonString(item[field] is JsonValue text && text.TryGetValue(out string? value2) ? value2 : ""));
        }
        return "[" + string.Join(',', parts.Take(4)) + "," + parts[4] + "]";
    }

    /// <summary>
    /// For example, "API_Key" and "api-key" both become "apikey", so key sets match regardless of
    /// case, '-' and '_'.
    /// </summary>
    private static string NormalizeKey(string value) => value.ToLowerInvariant().Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal);
    /// <summary>
    /// JSON Pointer escaping. "~" is replaced first so the "~1" made for "/" is not escaped again,
    /// for example "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string EscapePointer(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
    private static bool HasErrors(IEnumerable<WorkflowDiagnostic> diagnostics) => diagnostics.Any(item => item.Severity == "error");
    /// <summary>
    /// For example, 0 or -5 gives 262144, 1000 stays 1000, and 500000 is clamped to 262144.
    /// </summary>
    private static int BoundedByteLimit(int value) => value <= 0 ? MaximumBytes : Math.Min(value, MaximumBytes);
    private static WorkflowPortablePackageResult Failure(string code, string message, string path)
        => new(false, null, null, null, null, null, null, [Error(code, message, path)]);
    /// <summary>
    /// The hash is taken over the UTF-8 bytes and hex-encoded in lowercase, which the digest regex
    /// requires.
    /// </summary>
    private static string HashCanonical(string canonical) => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();

    /// <summary>
    /// Returns default (Undefined) when the value is not an object or lacks the member, so calls
    /// can be chained safely on missing parts.
    /// </summary>
    private static JsonElement Property(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) ? item : default;
    private static string? StringProperty(JsonElement value, string name) => Property(value, name).ValueKind == JsonValueKind.String ? Property(value, name).GetString() : null;
    private static int? IntProperty(JsonElement value, string name) => Property(value, name).ValueKind == JsonValueKind.Number && Property(value, name).TryGetInt32(out var number) ? number : null;
    private static string? StringProperty(JsonObject value, string name) => value[name] is JsonValue item && item.TryGetValue(out string? text) ? text : null;
    private static JsonElement ArrayItem(JsonElement array, int index) => array.ValueKind == JsonValueKind.Array && index < array.GetArrayLength() ? array[index] : default;
    private static string? ArrayString(JsonElement array, int index) => ArrayItem(array, index).ValueKind == JsonValueKind.String ? ArrayItem(array, index).GetString() : null;
    /// <summary>
    /// Text used for port keys. Objects become "[object Object]" and arrays join their items' texts
    /// with commas, so [1, "a"] gives "1,a".
    /// </summary>
    private static string ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "", JsonValueKind.Number => FormatNumber(value),
        JsonValueKind.True => "true", JsonValueKind.False => "false", JsonValueKind.Object => "[object Object]",
        JsonValueKind.Array => string.Join(',', value.EnumerateArray().Select(ScalarText)), _ => ""
    };

    /// <summary>
    /// Writes sorted-key, whitespace-free JSON. With omitTopLevelIntegrity it leaves out only the
    /// root object's "integrity" member.
    /// </summary>
    private static string CanonicalJson(JsonElement value, bool omitTopLevelIntegrity = false)
    {
        StringBuilder builder = new();
        WriteCanonical(value, builder, omitTopLevelIntegrity, 0);
        return builder.ToString();
    }

    private static void WriteCanonical(JsonElement value, StringBuilder builder, bool omitTopLevelIntegrity, int depth)
    {
        // Throws ArgumentException, which TryParse turns into a portable_value_invalid diagnostic.
        if (depth > MaximumDepth + 1) throw new ArgumentException("JSON value exceeds the portable depth limit.");
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                Dictionary<string, JsonElement> object_ = new(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                    if (!(omitTopLevelIntegrity && depth == 0 && property.Name == "integrity")) object_[property.Name] = property.Value;
                builder.Append('{');
                var first = true;
                // Keys are sorted by ordinal UTF-16 order, so {"b":1,"a":[true]} is written as
                // {"a":[true],"b":1}.
                foreach (var property in object_.OrderBy(item => item.Key, StringComparer.Ordinal))
                {
                    if (!first) builder.Append(',');
                    first = false; AppendJsonString(builder, property.Key); builder.Append(':');
                    WriteCanonical(property.Value, builder, omitTopLevelIntegrity, depth + 1);
                }
                builder.Append('}');
                break;
            case JsonValueKind.Array:
                builder.Append('[');
                var firstItem = true;
                foreach (var item in value.EnumerateArray())
                { if (!firstItem) builder.Append(','); firstItem = false; WriteCanonical(item, builder, omitTopLevelIntegrity, depth + 1); }
                builder.Append(']');
                break;
            case JsonValueKind.String:
                AppendJsonString(builder, value.GetString() ?? "");
                break;
            case JsonValueKind.Number:
                if (!value.TryGetDouble(out var number) || !double.IsFinite(number)) throw new ArgumentException("Only finite numbers are portable.");
                builder.Append(FormatNumber(value));
                break;
            case JsonValueKind.True: builder.Append("true"); break;
            case JsonValueKind.False: builder.Append("false"); break;
            case JsonValueKind.Null: builder.Append("null"); break;
            // Undefined has no JSON form and is rejected.
            default: throw new ArgumentException("Only JSON values are portable.");
        }
    }

    /// <summary>
    /// Serializes the node and parses it again so the element writer handles it. A null node
    /// becomes the JSON literal null.
    /// </summary>
    private static string CanonicalJson(JsonNode? value, bool omitTopLevelIntegrity = false)
    {
        using var document = JsonDocument.Parse(value?.ToJsonString() ?? "null");
        return CanonicalJson(document.RootElement, omitTopLevelIntegrity);
    }

    private static void AppendJsonString(StringBuilder builder, string value)
    {
        builder.Append('"');
        for (var index = 0; index < value.Length; index++)
        {
            var c = value[index];
            switch (c)
            {
                case '"': builder.Append("\\\""); continue;
                case '\\': builder.Append("\\\\"); continue;
                case '\b': builder.Append("\\b"); continue;
                case '\f': builder.Append("\\f"); continue;
                case '\n': builder.Append("\\n"); continue;
                case '\r': builder.Append("\\r"); continue;
                case '\t': builder.Append("\\t"); continue;
            }
            if (c < 0x20 || char.IsLowSurrogate(c) || (char.IsHighSurrogate(c) && (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))))
                builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else
            {
                builder.Append(c);
                if (char.IsHighSurrogate(c) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                    builder.Append(value[++index]);
            }
        }
        builder.Append('"');
    }

    private static string JsonString(string value) { StringBuilder builder = new(); AppendJsonString(builder, value); return builder.ToString(); }

    /// <summary>
    /// Writes a finite double from its shortest round-trip digits. Plain decimal is used when the
    /// leading digit's power of ten is between -6 and 20, and exponent form otherwise, with -0
    /// written as "0".
    /// </summary>
    private static string FormatNumber(JsonElement value)
    {
        if (!value.TryGetDouble(out var number) || !double.IsFinite(number)) throw new ArgumentException("Only finite numbers are portable.");
        if (number == 0) return "0";
        var negative = number < 0;
        var text = number.ToString("R", CultureInfo.InvariantCulture);
        // The sign is removed and put back at the end, so the digit logic works only on
        // magnitudes.
        if (negative) text = text[1..];
        var exponentAt = text.IndexOfAny(['E', 'e']);
        var exponent = exponentAt < 0 ? 0 : int.Parse(text[(exponentAt + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var mantissa = exponentAt < 0 ? text : text[..exponentAt];
        var dot = mantissa.IndexOf('.');
        var fractional = dot < 0 ? 0 : mantissa.Length - dot - 1;
        // Leading zeros are dropped, so "0.5" gives digits "5", one fractional digit, and a
        // decimal exponent of -1.
        var digits = mantissa.Replace(".", "", StringComparison.Ordinal).TrimStart('0');
        if (digits.Length == 0) return "0";
        var decimalExponent = exponent - fractional;
        // The power of ten of the first digit. For 123.45, digits "12345" with exponent -2 give 5
        // - 2 - 1 = 2.
        var normalizedExponent = digits.Length + decimalExponent - 1;
        string result;
        // For 123.45, the point goes after 3 digits, giving "123.45". For 1e20, the single digit
        // is padded with 20 zeros.
        if (normalizedExponent >= 0 && normalizedExponent < 21)
        {
            var decimalPointAt = digits.Length + decimalExponent;
            result = decimalPointAt < digits.Length
                ? digits[..decimalPointAt] + "." + digits[decimalPointAt..]
                : digits + new string('0', decimalPointAt - digits.Length);
        }
        else if (normalizedExponent < 0 && normalizedExponent >= -6)
        {
            var decimalPointAt = digits.Length + decimalExponent;
            // For 1E-06, the point position is 1 - 6 = -5, so five zeros follow "0." and the
            // result is "0.000001".
            result = decimalPointAt <= 0 ? "0." + new string('0', -decimalPointAt) + digits : digits[..decimalPointAt] + "." + digits[decimalPointAt..];
        }
        else result = digits[..1] + (digits.Length == 1 ? "" : "." + digits[1..]) + "e" + (normalizedExponent >= 0 ? "+" : "") + normalizedExponent.ToString(CultureInfo.InvariantCulture);
        return negative ? "-" + result : result;
    }
}
