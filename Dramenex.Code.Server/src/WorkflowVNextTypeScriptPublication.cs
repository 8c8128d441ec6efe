/*
 * Publishes a workflow's TypeScript custom-code nodes by compiling each one through the injected
 * compiler and storing the compiled component bytes in the artifact store. It then writes a digest
 * manifest into the runtime object under a reserved property. PrepareAsync runs at publish time on
 * mutable JsonNode trees, and ResolveBinding later reads the same manifest back from a JsonElement
 * runtime with strict structural checks. Both sides share the same id rules and SHA-256 source
 * digest, so a node binds only when its current code hashes to the recorded sourceDigest. Client
 * input errors become WorkflowVNextValidationException diagnostics with a path, while compiler,
 * store and manifest errors become WorkflowVNextTypeScriptPublicationException carrying a code
 * from Codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Contracts.Workflow;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextTypeScriptPublication
{
    /// <summary>
    /// Clients may not supply this runtime property in any letter casing; CloneClientRuntime and
    /// ReadManifest both reject case variants, so only the server-built manifest can occupy it.
    /// </summary>
    public const string ManifestProperty = "workflowTypeScript";
    public const string LanguageProperty = "codeLanguage";
    public const string TypeScriptLanguage = "typescript";
    public const string ExpressionLanguage = "expression";
    public const string ContractVersion = "dramenex-workflow-transform-v1";
    public const int ManifestSchemaVersion = 1;
    /// <summary>
    /// Compared first against the UTF-16 length as a cheap early rejection, because a string always
    /// encodes to at least as many UTF-8 bytes as it has chars. The exact check happens after
    /// encoding.
    /// </summary>
    public const int MaxSourceBytes = 64 * 1024;
    public const int MaxTypeScriptNodes = 16;
    public const int MaxNodeIdLength = 128;

    private const string CustomCodeKind = "custom-code";
    /// <summary>
    /// Length of a lowercase hex SHA-256 value, the same shape TryDigestSource produces. Every
    /// digest in the manifest must match it.
    /// </summary>
    private const int DigestLength = 64;
    private const int MaxComponentBytes = 32 * 1024 * 1024;
    /// <summary>
    /// No BOM, and throwOnInvalidBytes makes encoding a lone surrogate throw
    /// EncoderFallbackException instead of silently substituting a replacement character. Source
    /// and id validation rely on that exception.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly IWorkflowVNextTypeScriptCompiler _compiler;
    private readonly WorkflowVNextCodeArtifactStore _artifacts;

    public WorkflowVNextTypeScriptPublication(
        IWorkflowVNextTypeScriptCompiler compiler,
        WorkflowVNextCodeArtifactStore artifacts)
    {
        ArgumentNullException.ThrowIfNull(compiler);
        ArgumentNullException.ThrowIfNull(artifacts);
        _compiler = compiler;
        _artifacts = artifacts;
    }

    /// <summary>
    /// Returns a deep copy of the client runtime, or null when the runtime was null and no
    /// TypeScript nodes exist. Otherwise it returns a runtime object carrying the manifest. The
    /// caller's runtime and graph are never modified. Any validation failure throws before
    /// compilation starts, because CollectTypeScriptNodes checks every node first.
    /// </summary>
    public async Task<JsonNode?> PrepareAsync(
        string accountId,
        JsonObject graph,
        JsonNode? runtime,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(graph);
        cancellationToken.ThrowIfCancellationRequested();

        // Runs before node collection so a reserved or malformed runtime fails without any compile
        // or store work.
        var preparedRuntime = CloneClientRuntime(runtime);
        var nodes = CollectTypeScriptNodes(graph);
        if (nodes.Count == 0)
        {
            return preparedRuntime;
        }

        var manifestNodes = new JsonObject();
        // Ordinal ordering by id makes the compile order and the manifest's property order
        // deterministic for the same graph.
        foreach (var node in nodes.OrderBy(
            candidate => candidate.Id,
            StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The compiler gets fresh clones, so anything it changes cannot leak into the graph
            // used for later nodes or into the caller's objects.
            var compiled = await _compiler.CompileAsync(
                graph.DeepClone().AsObject(),
                node.Node.DeepClone().AsObject(),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            ValidateCompiled(compiled);

            var componentDigest = await _artifacts
                .PutAsync(accountId, compiled.ComponentBytes, cancellationToken)
                .ConfigureAwait(false);
            // ReadEntry requires every manifest value to be a digest, so an unexpected store
            // result is rejected here rather than producing a manifest that ResolveBinding would
            // later refuse.
            if (!IsDigest(componentDigest))
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ComponentDigestInvalid);
            }

            manifestNodes[node.Id] = new JsonObject
            {
                ["componentDigest"] = componentDigest,
                ["sourceDigest"] = node.SourceDigest,
                ["artifactDigest"] = compiled.ArtifactDigest,
                ["contextDigest"] = compiled.ContextDigest,
                ["toolchainDigest"] = compiled.ToolchainDigest
            };
        }

        cancellationToken.ThrowIfCancellationRequested();
        // When the client sent no runtime but TypeScript nodes exist, a new object is created to
        // hold the manifest.
        var clientRuntime = preparedRuntime ?? new JsonObject();
        clientRuntime[ManifestProperty] = new JsonObject
        {
            ["schemaVersion"] = ManifestSchemaVersion,
            ["contractVersion"] = ContractVersion,
            ["nodes"] = manifestNodes
        };
        return clientRuntime;
    }

    /// <summary>
    /// Validates the node first, then parses the whole manifest, then looks up the node id.
    /// Example: a node whose code was edited after publishing still has a manifest entry under its
    /// id, but its recomputed digest differs from sourceDigest, so SourceMismatch is thrown. The
    /// returned binding is never null despite the nullable signature.
    /// </summary>
    public static WorkflowVNextTypeScriptBinding? ResolveBinding(
        JsonElement? runtime,
        JsonElement node)
    {
        var (id, sourceDigest) = ReadBindingNode(node);
        var manifest = ReadManifest(runtime);
        if (!manifest.TryGetValue(id, out var binding))
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestNodeMissing);
        }
        if (!string.Equals(binding.SourceDigest, sourceDigest, StringComparison.Ordinal))
        {
            throw new WorkflowVNextTypeScriptPublicationException(Codes.SourceMismatch);
        }
        return binding;
    }

    /// <summary>
    /// A null runtime passes through as null. Any other non-object value, such as an array or
    /// string, is rejected with a /runtime diagnostic.
    /// </summary>
    private static JsonObject? CloneClientRuntime(JsonNode? runtime)
    {
        if (runtime is null)
        {
            return null;
        }
        if (runtime is not JsonObject runtimeObject)
        {
            throw Invalid(
                Codes.RuntimeInvalid,
                "Runtime must be an object or null.",
                "/runtime");
        }
        foreach (var property in runtimeObject)
        {
            // Case-insensitive, so "WorkflowTypeScript" is refused as well. This matches
            // ReadManifest, which treats any case variant as an invalid manifest.
            if (string.Equals(
                property.Key,
                ManifestProperty,
                StringComparison.OrdinalIgnoreCase))
            {
                throw Invalid(
                    Codes.RuntimeReserved,
                    $"Runtime property {ManifestProperty} is reserved for the server-generated manifest.",
                    $"/runtime/{ManifestProperty}");
            }
        }
        return runtimeObject.DeepClone().AsObject();
    }

    /// <summary>
    /// A graph without a "nodes" property yields an empty list. Every node is checked for id
    /// uniqueness, but only custom-code nodes with codeLanguage "typescript" are collected.
    /// </summary>
    private static List<TypeScriptNode> CollectTypeScriptNodes(
        JsonObject graph)
    {
        var nodes = new List<TypeScriptNode>();
        if (!graph.TryGetPropertyValue("nodes", out var rawNodes))
        {
            return nodes;
        }
        if (rawNodes is not JsonArray nodeArray)
        {
            throw Invalid(
                Codes.GraphNodesInvalid,
                "Graph nodes must be an array.",
                "/nodes");
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < nodeArray.Count; index++)
        {
            var path = $"/nodes/{index}";
            if (nodeArray[index] is not JsonObject node)
            {
                throw Invalid(Codes.NodeInvalid, "Graph nodes must be objects.", path);
            }
            // Non-string ids read as null and skip the duplicate check. Uniqueness therefore
            // applies among all string ids, not just TypeScript ones.
            var id = StringValue(node["id"]);
            if (id is not null && !identities.Add(id))
            {
                throw Invalid(
                    Codes.NodeIdDuplicate,
                    "Graph node ids must be unique.",
                    $"{path}/id");
            }

            var hasLanguage = node.TryGetPropertyValue(
                LanguageProperty,
                out var rawLanguage);
            // An absent property and a present but non-string value both give null. hasLanguage
            // keeps the two cases apart for the check below.
            var language = hasLanguage ? StringValue(rawLanguage) : null;
            var kind = StringValue(node["kind"]);
            if (kind != CustomCodeKind)
            {
                // For other node kinds, only the exact value "typescript" is an error; any other
                // codeLanguage value is ignored for them.
                if (language is TypeScriptLanguage)
                {
                    throw Invalid(
                        Codes.LanguageNodeKindUnsupported,
                        $"Only {CustomCodeKind} nodes can use codeLanguage typescript.",
                        $"{path}/{LanguageProperty}");
                }
                continue;
            }
            // An explicit JSON null or a number is present but reads as null, so it is rejected.
            // An absent property passes here and is then skipped as non-TypeScript. "expression"
            // is accepted and likewise skipped.
            if (hasLanguage &&
                language is not ExpressionLanguage and not TypeScriptLanguage)
            {
                throw Invalid(
                    Codes.LanguageUnsupported,
                    $"{LanguageProperty} must be \"{TypeScriptLanguage}\" or \"{ExpressionLanguage}\".",
                    $"{path}/{LanguageProperty}");
            }
            if (language != TypeScriptLanguage)
            {
                continue;
            }
            if (id is null || !IsValidNodeId(id))
            {
                throw Invalid(
                    Codes.NodeIdInvalid,
                    "TypeScript nodes require a bounded, non-empty string id.",
                    $"{path}/id");
            }
            // Checked before adding: when a seventeenth TypeScript node is found, Count is already
            // 16 and the limit error is thrown.
            if (nodes.Count == MaxTypeScriptNodes)
            {
                throw Invalid(
                    Codes.NodeLimitExceeded,
                    $"A workflow can contain at most {MaxTypeScriptNodes} TypeScript nodes.",
                    "/nodes");
            }
            // A missing or non-string code property reads as null and reports SourceMissing.
            var sourceError = TryDigestSource(
                StringValue(node["code"]),
                out var sourceDigest);
            if (sourceError is not null)
            {
                throw Invalid(
                    sourceError,
                    SourceMessage(sourceError),
                    $"{path}/code");
            }
            nodes.Add(new TypeScriptNode(id, node, sourceDigest));
        }
        return nodes;
    }

    /// <summary>
    /// The null-conditional also covers a null compiler result. Component size must be between 1
    /// byte and 32 MiB, and the three compiler digests must have the lowercase 64-hex shape.
    /// </summary>
    private static void ValidateCompiled(WorkflowVNextTypeScriptCompiledComponent compiled)
    {
        if (compiled?.ComponentBytes is null)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.CompilerResultInvalid);
        }
        if (compiled.ComponentBytes.Length == 0 ||
            compiled.ComponentBytes.Length > MaxComponentBytes)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ComponentSizeInvalid);
        }
        if (!IsDigest(compiled.ArtifactDigest) ||
            !IsDigest(compiled.ContextDigest) ||
            !IsDigest(compiled.ToolchainDigest))
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.CompilerResultInvalid);
        }
    }

    /// <summary>
    /// JsonElement objects can carry repeated property names. The names set rejects any repeat of
    /// id, kind, codeLanguage or code, so a node cannot present two conflicting values. Other
    /// properties are ignored, and each of the four must be a JSON string when present.
    /// </summary>
    private static (string Id, string SourceDigest) ReadBindingNode(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.BindingNodeInvalid);
        }
        string? id = null;
        string? kind = null;
        string? language = null;
        string? source = null;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in node.EnumerateObject())
        {
            if (property.Name is not "id" and not "kind" and not LanguageProperty and not "code")
            {
                continue;
            }
            if (!names.Add(property.Name) ||
                property.Value.ValueKind != JsonValueKind.String)
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.BindingNodeInvalid);
            }
            var value = property.Value.GetString();
            switch (property.Name)
            {
                case "id": id = value; break;
                case "kind": kind = value; break;
                case LanguageProperty: language = value; break;
                default: source = value; break;
            }
        }
        // Applies the same kind, language and id rules as CollectTypeScriptNodes, but reports
        // every failure as BindingNodeInvalid.
        if (kind != CustomCodeKind ||
            language != TypeScriptLanguage ||
            id is null || !IsValidNodeId(id))
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.BindingNodeInvalid);
        }
        // Recomputes the digest from the node's current code for comparison with the published
        // sourceDigest.
        var sourceError = TryDigestSource(source, out var sourceDigest);
        if (sourceError is not null)
        {
            throw new WorkflowVNextTypeScriptPublicationException(sourceError);
        }
        return (id, sourceDigest);
    }

    /// <summary>
    /// The runtime must be an object holding exactly one exact-case manifest property. A missing
    /// runtime or missing manifest gives ManifestMissing, and every structural problem gives
    /// ManifestInvalid.
    /// </summary>
    private static Dictionary<string, WorkflowVNextTypeScriptBinding> ReadManifest(
        JsonElement? runtime)
    {
        if (runtime is null ||
            runtime.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestMissing);
        }
        if (runtime.Value.ValueKind != JsonValueKind.Object)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }

        JsonElement? rawManifest = null;
        foreach (var property in runtime.Value.EnumerateObject())
        {
            if (property.NameEquals(ManifestProperty))
            {
                if (rawManifest is not null)
                {
                    throw new WorkflowVNextTypeScriptPublicationException(
                        Codes.ManifestInvalid);
                }
                rawManifest = property.Value;
            }
            else if (string.Equals(
                property.Name,
                ManifestProperty,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
        }
        if (rawManifest is null)
        {
            throw new WorkflowVNextTypeScriptPublicationException(Codes.ManifestMissing);
        }
        if (rawManifest.Value.ValueKind != JsonValueKind.Object)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }

        var schemaVersion = false;
        var contractVersion = false;
        Dictionary<string, WorkflowVNextTypeScriptBinding>? nodes = null;
        var count = 0;
        foreach (var property in rawManifest.Value.EnumerateObject())
        {
            // The manifest must contain exactly schemaVersion, contractVersion and nodes. A fourth
            // property fails here, and a repeated one fails the guards below and falls to the
            // final else.
            if (++count > 3)
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
            if (property.NameEquals("schemaVersion") && !schemaVersion)
            {
                // TryGetInt32 rejects values outside the Int32 range or non-integral values, and
                // the value must equal ManifestSchemaVersion.
                if (property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out var value) ||
                    value != ManifestSchemaVersion)
                {
                    throw new WorkflowVNextTypeScriptPublicationException(
                        Codes.ManifestInvalid);
                }
                schemaVersion = true;
            }
            else if (property.NameEquals("contractVersion") && !contractVersion)
            {
                if (property.Value.ValueKind != JsonValueKind.String ||
                    !property.Value.ValueEquals(ContractVersion))
                {
                    throw new WorkflowVNextTypeScriptPublicationException(
                        Codes.ManifestInvalid);
                }
                contractVersion = true;
            }
            else if (property.NameEquals("nodes") &&
                nodes is null)
            {
                // A repeated nodes property is caught because the guard requires nodes to still be
                // null.
                nodes = ReadEntries(property.Value);
            }
            else
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
        }
        if (!schemaVersion || !contractVersion || nodes is null)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }
        return nodes;
    }

    /// <summary>
    /// Each key must be a valid node id and unique. At most 16 entries are allowed, checked before
    /// adding just as during collection. An empty nodes object is rejected because PrepareAsync
    /// never writes one.
    /// </summary>
    private static Dictionary<string, WorkflowVNextTypeScriptBinding> ReadEntries(
        JsonElement nodes)
    {
        if (nodes.ValueKind != JsonValueKind.Object)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }
        var entries = new Dictionary<string, WorkflowVNextTypeScriptBinding>(
            StringComparer.Ordinal);
        foreach (var property in nodes.EnumerateObject())
        {
            if (entries.Count == MaxTypeScriptNodes ||
                !IsValidNodeId(property.Name) ||
                entries.ContainsKey(property.Name))
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
            entries.Add(property.Name, ReadEntry(property.Value));
        }
        if (entries.Count == 0)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }
        return entries;
    }

    /// <summary>
    /// Exactly the five digest properties, each a lowercase 64-hex string and each appearing once.
    /// The digest-shape check runs before the name switch, so an unknown property fails either way.
    /// </summary>
    private static WorkflowVNextTypeScriptBinding ReadEntry(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }
        string? component = null;
        string? source = null;
        string? artifact = null;
        string? context = null;
        string? toolchain = null;
        var count = 0;
        foreach (var property in entry.EnumerateObject())
        {
            if (++count > 5 || property.Value.ValueKind != JsonValueKind.String)
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
            var value = property.Value.GetString();
            if (!IsDigest(value))
            {
                throw new WorkflowVNextTypeScriptPublicationException(
                    Codes.ManifestInvalid);
            }
            switch (property.Name)
            {
                // The when guards send a repeated property name to the default branch, which
                // rejects it.
                case "componentDigest" when component is null:
                    component = value;
                    break;
                case "sourceDigest" when source is null:
                    source = value;
                    break;
                case "artifactDigest" when artifact is null:
                    artifact = value;
                    break;
                case "contextDigest" when context is null:
                    context = value;
                    break;
                case "toolchainDigest" when toolchain is null:
                    toolchain = value;
                    break;
                default:
                    throw new WorkflowVNextTypeScriptPublicationException(
                        Codes.ManifestInvalid);
            }
        }
        if (component is null || source is null || artifact is null ||
            context is null || toolchain is null)
        {
            throw new WorkflowVNextTypeScriptPublicationException(
                Codes.ManifestInvalid);
        }
        return new WorkflowVNextTypeScriptBinding(
            component,
            source,
            artifact,
            context,
            toolchain);
    }

    /// <summary>
    /// Returns an error code, or null on success with the lowercase hex SHA-256 of the UTF-8 bytes
    /// in digest. On failure digest is left empty. Whitespace-only source counts as missing.
    /// </summary>
    private static string? TryDigestSource(string? source, out string digest)
    {
        digest = string.Empty;
        if (string.IsNullOrWhiteSpace(source))
        {
            return Codes.SourceMissing;
        }
        if (source.Length > MaxSourceBytes)
        {
            return Codes.SourceTooLarge;
        }
        try
        {
            var bytes = StrictUtf8.GetBytes(source);
            // The byte check catches multi-byte text that passed the char check. Example: 40,000
            // chars of 'é' pass the first check, but they encode to 80,000 bytes, which exceeds
            // 65,536 and gives SourceTooLarge.
            if (bytes.Length > MaxSourceBytes)
            {
                return Codes.SourceTooLarge;
            }
            // Lowercased so the stored sourceDigest satisfies IsDigest when the manifest is read
            // back.
            digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            return null;
        }
        catch (EncoderFallbackException)
        {
            return Codes.SourceInvalidUtf8;
        }
    }

    /// <summary>
    /// The fallback message serves SourceInvalidUtf8, the only other code TryDigestSource returns.
    /// </summary>
    private static string SourceMessage(string code)
    {
        return code switch
        {
            Codes.SourceMissing => "TypeScript nodes require non-empty source in code.",
            Codes.SourceTooLarge => $"TypeScript source is limited to {MaxSourceBytes} UTF-8 bytes.",
            _ => "TypeScript source must be valid Unicode text."
        };
    }

    /// <summary>
    /// An id must be non-blank and at most 128 UTF-16 chars. It may contain no control characters
    /// and must encode as strict UTF-8, which rules out lone surrogates. The byte count itself is
    /// discarded; only the exception matters.
    /// </summary>
    private static bool IsValidNodeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > MaxNodeIdLength)
        {
            return false;
        }
        foreach (var character in id)
        {
            if (char.IsControl(character))
            {
                return false;
            }
        }
        try
        {
            _ = StrictUtf8.GetByteCount(id);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static bool IsDigest(string? value)
    {
        if (value is null || value.Length != DigestLength)
        {
            return false;
        }
        foreach (var character in value)
        {
            // Uppercase hex is rejected, so a digest written with 'A'–'F' fails even though it has
            // the right length.
            var valid = character is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Yields null for numbers, booleans, objects, arrays and absent or JSON-null nodes. Callers
    /// therefore treat any non-string value as missing.
    /// </summary>
    private static string? StringValue(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;
    }

    /// <summary>
    /// Builds rather than throws, so call sites read as throw Invalid(...). Each exception carries
    /// one error-severity diagnostic with a JSON-pointer-style path such as /nodes/3/code.
    /// </summary>
    private static WorkflowVNextValidationException Invalid(
        string code,
        string message,
        string path)
    {
        return new WorkflowVNextValidationException(new[]
        {
            new WorkflowDiagnostic(code, message, "error", path)
        });
    }

    /// <summary>
    /// Keeps the original node object so PrepareAsync can pass a clone of it to the compiler, along
    /// with the source digest computed during collection.
    /// </summary>
    private sealed record TypeScriptNode(
        string Id,
        JsonObject Node,
        string SourceDigest);

    /// <summary>
    /// These strings are shared by both exception types and by the diagnostics.
    /// </summary>
    public static class Codes
    {
        public const string RuntimeInvalid = "typescript_runtime_invalid";
        public const string RuntimeReserved = "typescript_runtime_reserved";
        public const string GraphNodesInvalid = "typescript_graph_nodes_invalid";
        public const string NodeInvalid = "typescript_node_invalid";
        public const string NodeIdInvalid = "typescript_node_id_invalid";
        public const string NodeIdDuplicate = "typescript_node_id_duplicate";
        public const string LanguageUnsupported = "typescript_code_language_unsupported";
        public const string LanguageNodeKindUnsupported = "typescript_code_language_node_kind_unsupported";
        public const string NodeLimitExceeded = "typescript_node_limit_exceeded";
        public const string SourceMissing = "typescript_source_missing";
        public const string SourceTooLarge = "typescript_source_too_large";
        public const string SourceInvalidUtf8 = "typescript_source_invalid_utf8";
        public const string CompilerResultInvalid = "typescript_compiler_result_invalid";
        public const string ComponentSizeInvalid = "typescript_component_size_invalid";
        public const string ComponentDigestInvalid = "typescript_component_digest_invalid";
        public const string BindingNodeInvalid = "typescript_binding_node_invalid";
        public const string ManifestMissing = "typescript_manifest_missing";
        public const string ManifestInvalid = "typescript_manifest_invalid";
        public const string ManifestNodeMissing = "typescript_manifest_node_missing";
        public const string SourceMismatch = "typescript_source_mismatch";
    }
}
