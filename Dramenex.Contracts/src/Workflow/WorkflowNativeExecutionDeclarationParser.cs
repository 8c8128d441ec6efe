using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Fail-closed parser for a graph's optional `nativeExecution` declaration: recipes, graph
/// interfaces, jobs, stages, source pins and node bindings (contract versions 1 and 2; version 2
/// also carries the result-operation intent). A graph without the member is valid and undeclared.
/// </summary>
public static class WorkflowNativeExecutionDeclarationParser
{
    private const string Member = "nativeExecution";

    /// <summary>
    /// The result holds (valid, declared, index, diagnostics). Any diagnostic makes the result
    /// invalid with no index, so a partial index never escapes.
    /// </summary>
    public static WorkflowNativeExecutionDeclarationParseResult Parse(JsonElement graph)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (graph.ValueKind != JsonValueKind.Object || !graph.TryGetProperty(Member, out var value))
        {
            return new(true, false, null, diagnostics);
        }
        const string root = "/" + Member;
        if (value.ValueKind != JsonValueKind.Object)
        {
            Add(diagnostics, "native_execution_shape", "nativeExecution must be an object.", root);
            return new(false, true, null, diagnostics);
        }
        // A missing, non-numeric or non-Int32 version becomes 0 and fails the check below. Parsing
        // continues so that every other diagnostic is still reported.
        var version = value.TryGetProperty("contractVersion", out var versionValue) &&
            versionValue.ValueKind == JsonValueKind.Number && versionValue.TryGetInt32(out var number) ? number : 0;
        if (version is not (1 or 2))
        {
            Add(diagnostics, "native_execution_contract_version", "contractVersion must be 1 or 2.", root + "/contractVersion");
        }
        // Only the root object is checked for unknown keys, and names compare ordinally, so
        // "ContractVersion" is unknown.
        CheckKeys(value, root, diagnostics, "contractVersion", "recipes", "graphInterfaces", "jobs", "stages", "sourcePins", "bindings", "resultOperationIntent");

        // Order matters. Recipes, interfaces and pins are indexed before the stages that look them
        // up. Stages come before the jobs that list them. All of them precede bindings, which copy
        // their content.
        var recipes = new Dictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionRecipe>();
        foreach (var (item, path) in Items(value, "recipes", root, diagnostics))
        {
            if (Reference(item, path, diagnostics) is { } reference && Content(item, path, diagnostics) is { } content)
            {
                // An absent policy leaves the property null. An invalid one also yields null, but
                // it adds a diagnostic, so the parse fails.
                var recipe = new WorkflowNativeExecutionRecipe(reference, content.Json, content.Digest)
                {
                    ResultConsumptionPolicy = item.TryGetProperty("resultConsumptionPolicy", out var policy)
                        ? ConsumptionPolicy(policy, path + "/resultConsumptionPolicy", diagnostics)!
                        : null!
                };
                AddUnique(recipes, reference, recipe, path, diagnostics);
            }
        }
        var interfaces = new Dictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionGraphInterface>();
        foreach (var (item, path) in Items(value, "graphInterfaces", root, diagnostics))
        {
            if (Reference(item, path, diagnostics) is { } reference && Content(item, path, diagnostics) is { } content)
            {
                AddUnique(interfaces, reference, new WorkflowNativeExecutionGraphInterface(reference, content.Json, content.Digest), path, diagnostics);
            }
        }
        var pins = new Dictionary<WorkflowNativeExecutionSourcePinReference, WorkflowNativeExecutionSourcePin>();
        foreach (var (item, path) in Items(value, "sourcePins", root, diagnostics))
        {
            // Both policies are read before the reference so that each missing field gets its own
            // diagnostic.
            var submodules = String(item, "submodulePolicy", path, diagnostics);
            var lfs = String(item, "lfsPolicy", path, diagnostics);
            if (PinReference(item, path, diagnostics) is { } reference && submodules is not null && lfs is not null)
            {
                AddUnique(pins, reference, new WorkflowNativeExecutionSourcePin(reference, submodules, lfs), path, diagnostics);
            }
        }
        var stages = new Dictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionStage>();
        foreach (var (item, path) in Items(value, "stages", root, diagnostics))
        {
            // Every reference is read up front so all missing fields are reported. A stage is
            // indexed only when all four parse. Its jobRef is checked against jobs later, in the
            // membership loop.
            var reference = Reference(item, path, diagnostics);
            var jobRef = ReferenceAt(item, "jobRef", path, diagnostics);
            var recipeRef = ReferenceAt(item, "recipeRef", path, diagnostics);
            var interfaceRef = ReferenceAt(item, "interfaceRef", path, diagnostics);
            var stagePins = new List<WorkflowNativeExecutionSourcePinReference>();
            foreach (var (pin, pinPath) in Items(item, "sourcePins", path, diagnostics))
            {
                if (PinReference(pin, pinPath, diagnostics) is { } pinRef)
                {
                    // An undeclared pin is still kept on the stage. The diagnostic alone fails the
                    // parse.
                    Require(pins.ContainsKey(pinRef), "native_execution_source_pin_unknown", "Stage source pin is not declared.", pinPath, diagnostics);
                    stagePins.Add(pinRef);
                }
            }
            Require(recipeRef is null || recipes.ContainsKey(recipeRef.Value), "native_execution_recipe_unknown", "recipeRef is not declared.", path + "/recipeRef", diagnostics);
            Require(interfaceRef is null || interfaces.ContainsKey(interfaceRef.Value), "native_execution_interface_unknown", "interfaceRef is not declared.", path + "/interfaceRef", diagnostics);
            if (reference is { } stageRef && jobRef is { } job && recipeRef is { } recipe && interfaceRef is { } graphInterface)
            {
                AddUnique(stages, stageRef, new WorkflowNativeExecutionStage(stageRef, job, recipe, graphInterface, stagePins.AsReadOnly()), path, diagnostics);
            }
        }
        var jobs = new Dictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionJob>();
        foreach (var (item, path) in Items(value, "jobs", root, diagnostics))
        {
            var stageRefs = new List<WorkflowNativeExecutionReference>();
            foreach (var (stage, stagePath) in Items(item, "stageRefs", path, diagnostics))
            {
                if (Reference(stage, stagePath, diagnostics) is { } stageRef)
                {
                    // An unknown stage is kept in the list. The diagnostic fails the parse.
                    Require(stages.ContainsKey(stageRef), "native_execution_stage_unknown", "Job stage is not declared.", stagePath, diagnostics);
                    stageRefs.Add(stageRef);
                }
            }
            if (Reference(item, path, diagnostics) is { } reference)
            {
                AddUnique(jobs, reference, new WorkflowNativeExecutionJob(reference, stageRefs.AsReadOnly()), path, diagnostics);
            }
        }
        // Every stage belongs to exactly the job that lists it.
        foreach (var stage in stages.Values)
        {
            // This catches a stage naming an undeclared job and also a job that omits a stage
            // pointing at it. The path is the whole stages array because entry indexes are not
            // kept here.
            Require(jobs.TryGetValue(stage.JobRef, out var job) && job.StageRefs.Contains(stage.Reference),
                "native_execution_stage_job", $"Stage {stage.Reference.Id} must be listed by its job.", root + "/stages", diagnostics);
        }

        // Nodes that are not objects, or whose id is not a string, are ignored. Ids compare
        // ordinally.
        var nodeIds = NodeIds(graph);
        var bindings = new Dictionary<string, WorkflowNativeExecutionBinding>(StringComparer.Ordinal);
        foreach (var (item, path) in Items(value, "bindings", root, diagnostics))
        {
            var nodeId = String(item, "nodeId", path, diagnostics);
            var jobRef = ReferenceAt(item, "jobRef", path, diagnostics);
            var stageRef = ReferenceAt(item, "stageRef", path, diagnostics);
            if (nodeId is null || jobRef is null || stageRef is null)
            {
                // The missing fields were already reported by String or ReferenceAt.
                continue;
            }
            // Checks run in order: the node exists, then the stage belongs to the named job and
            // resolves its recipe and interface, then the node is not yet bound. The binding
            // copies the recipe and interface content and digests so consumers need no further
            // lookup.
            if (!nodeIds.Contains(nodeId))
            {
                Add(diagnostics, "native_execution_binding_node", "Binding nodeId names no graph node.", path + "/nodeId");
            }
            else if (!stages.TryGetValue(stageRef.Value, out var stage) || stage.JobRef != jobRef.Value ||
                !recipes.TryGetValue(stage.RecipeRef, out var recipe) || !interfaces.TryGetValue(stage.InterfaceRef, out var graphInterface))
            {
                Add(diagnostics, "native_execution_binding_stage", "Binding must name a declared stage of its job.", path + "/stageRef");
            }
            else if (!bindings.TryAdd(nodeId, new WorkflowNativeExecutionBinding(
                nodeId, jobRef.Value, stageRef.Value, stage.RecipeRef, stage.InterfaceRef, stage.SourcePins,
                recipe.CanonicalContentJson, recipe.ContentDigest, graphInterface.CanonicalContentJson, graphInterface.ContentDigest)))
            {
                // TryAdd keeps the first binding for a node. Later ones only add a diagnostic.
                Add(diagnostics, "native_execution_binding_duplicate", "A node may be bound only once.", path + "/nodeId");
            }
        }

        // Version 2 carries the result-operation intent; version 1 has none and gets an empty one.
        var intent = new WorkflowNativeExecutionResultOperationIntent(Array.Empty<WorkflowNativeExecutionResultOperationIntentEntry>());
        if (value.TryGetProperty("resultOperationIntent", out var intentValue))
        {
            var parsed = WorkflowNativeExecutionResultOperationIntentParser.Parse(intentValue);
            // Nested paths are relative to the intent value, so "/x" becomes
            // "/nativeExecution/resultOperationIntent/x".
            diagnostics.AddRange(parsed.Diagnostics.Select(item => item with { Path = root + "/resultOperationIntent" + item.Path }));
            // An intent under version 1 is rejected even when it parses cleanly.
            Require(version == 2, "native_execution_result_intent_version", "resultOperationIntent requires contractVersion 2.", root + "/resultOperationIntent", diagnostics);
            // Falls back to the empty intent when the parser yields none.
            intent = parsed.Intent ?? intent;
        }
        else
        {
            Require(version != 2, "native_execution_result_intent_required", "contractVersion 2 requires resultOperationIntent.", root, diagnostics);
        }
        if (diagnostics.Count > 0)
        {
            return new(false, true, null, diagnostics);
        }
        return new(true, true, new WorkflowNativeExecutionDeclarationIndex(version, recipes, interfaces, jobs, stages, pins, bindings, intent), diagnostics);
    }

    /// <summary>
    /// A missing key yields nothing and no diagnostic, so an absent array behaves as empty. This is
    /// a lazy iterator: its diagnostics appear only as the caller enumerates.
    /// </summary>
    private static IEnumerable<(JsonElement Item, string Path)> Items(JsonElement parent, string key, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!parent.TryGetProperty(key, out var array))
        {
            yield break;
        }
        if (array.ValueKind != JsonValueKind.Array)
        {
            Add(diagnostics, "native_execution_array", $"{key} must be an array.", path + "/" + key);
            yield break;
        }
        var index = 0;
        foreach (var item in array.EnumerateArray())
        {
            // The index advances before the object check, so paths keep the entry's array position
            // even after skipped entries.
            var itemPath = $"{path}/{key}/{index++}";
            if (item.ValueKind != JsonValueKind.Object)
            {
                Add(diagnostics, "native_execution_object", "Declaration entries must be objects.", itemPath);
                continue;
            }
            yield return (item, itemPath);
        }
    }

    private static WorkflowNativeExecutionReference? Reference(JsonElement item, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var id = String(item, "id", path, diagnostics);
        var version = String(item, "version", path, diagnostics);
        return id is null || version is null ? null : new WorkflowNativeExecutionReference(id, version);
    }

    /// <summary>
    /// Unlike Reference, this requires the key itself. A missing or non-object value is reported
    /// here.
    /// </summary>
    private static WorkflowNativeExecutionReference? ReferenceAt(JsonElement item, string key, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object)
        {
            return Reference(value, path + "/" + key, diagnostics);
        }
        Add(diagnostics, "native_execution_reference", $"{key} must be an object with id and version.", path + "/" + key);
        return null;
    }

    private static WorkflowNativeExecutionSourcePinReference? PinReference(JsonElement item, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var repository = String(item, "repositoryId", path, diagnostics);
        var commit = String(item, "commitSha", path, diagnostics);
        return repository is null || commit is null ? null : new WorkflowNativeExecutionSourcePinReference(repository, commit);
    }

    /// <summary>The canonical JSON of the entry's `content` object and its sha256 digest over the UTF-8 text.</summary>
    private static (string Json, string Digest)? Content(JsonElement item, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Object)
        {
            Add(diagnostics, "native_execution_content", "content must be an object.", path + "/content");
            return null;
        }
        try
        {
            var json = WorkflowPortablePackageContract.SerializeCanonical(content);
            // The digest is "sha256:" followed by 64 lowercase hex characters, computed over the
            // canonical UTF-8 text. Equal content therefore gets an equal digest regardless of
            // input formatting.
            return (json, "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant());
        }
        catch (ArgumentException exception)
        {
            // A rejection by the canonical serializer becomes a diagnostic at the content path
            // instead of escaping Parse.
            Add(diagnostics, "native_execution_content", exception.Message, path + "/content");
            return null;
        }
    }

    private static WorkflowNativeExecutionResultConsumptionPolicy? ConsumptionPolicy(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            Add(diagnostics, "native_execution_consumption_policy", "resultConsumptionPolicy must be an object.", path);
            return null;
        }
        var contract = String(value, "contract", path, diagnostics);
        var selection = String(value, "producerSelection", path, diagnostics);
        var tests = String(value, "requiredTests", path, diagnostics);
        // Every condition must hold, and enum names are matched case-insensitively. One diagnostic
        // covers any failed field, beside the per-string diagnostics above.
        if (contract != WorkflowNativeExecutionResultConsumptionPolicy.ContractName ||
            !value.TryGetProperty("contractVersion", out var version) || !version.TryGetInt32(out var versionNumber) ||
            versionNumber != WorkflowNativeExecutionResultConsumptionPolicy.CurrentContractVersion ||
            !Enum.TryParse<WorkflowNativeExecutionProducerSelection>(selection, true, out var producerSelection) ||
            !Enum.TryParse<WorkflowNativeExecutionRequiredTests>(tests, true, out var requiredTests) ||
            !value.TryGetProperty("requireSameJobAndStage", out var same) || same.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            Add(diagnostics, "native_execution_consumption_policy", "resultConsumptionPolicy is not a valid policy.", path);
            return null;
        }
        return new(contract, versionNumber, producerSelection, same.GetBoolean(), requiredTests);
    }

    private static string? String(JsonElement item, string key, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Whitespace-only strings are rejected along with empty ones.
        if (item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String &&
            value.GetString() is { Length: > 0 } text && !string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        Add(diagnostics, "native_execution_string", $"{key} must be a non-empty string.", path + "/" + key);
        return null;
    }

    private static HashSet<string> NodeIds(JsonElement graph)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (graph.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in nodes.EnumerateArray())
            {
                if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                {
                    ids.Add(id.GetString()!);
                }
            }
        }
        return ids;
    }

    private static void CheckKeys(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics, params string[] allowed)
    {
        foreach (var property in value.EnumerateObject().Where(property => !allowed.Contains(property.Name, StringComparer.Ordinal)))
        {
            Add(diagnostics, "native_execution_unknown_property", $"Property {property.Name} is not allowed.", path + "/" + property.Name);
        }
    }

    private static void AddUnique<TKey, TValue>(Dictionary<TKey, TValue> map, TKey key, TValue value, string path, List<WorkflowDiagnostic> diagnostics)
        where TKey : notnull
    {
        // The first declaration for a reference wins. A later duplicate only adds a diagnostic.
        Require(map.TryAdd(key, value), "native_execution_duplicate", "Declarations must be unique by reference.", path, diagnostics);
    }

    private static void Require(bool condition, string code, string message, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!condition)
        {
            Add(diagnostics, code, message, path);
        }
    }

    /// <summary>
    /// Every diagnostic has severity "error", so any one of them makes Parse return invalid.
    /// </summary>
    private static void Add(List<WorkflowDiagnostic> diagnostics, string code, string message, string path) =>
        diagnostics.Add(new WorkflowDiagnostic(code, message, "error", path));
}
