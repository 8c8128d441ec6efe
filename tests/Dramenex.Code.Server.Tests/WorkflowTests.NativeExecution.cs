using System.Text.Json.Nodes;
using Dramenex.Code.Server;
using Xunit;

public sealed partial class WorkflowTests
{
    // A published version's native-execution declaration is read back for its bound command node:
    // the binding carries the stage's recipe, interface and pin, with the recipe's canonical digest;
    // a node without a binding reads as nothing.
    [Fact]
    public async Task PublishedNativeExecutionDeclarationBindsItsCommandNode()
    {
        // The native-execution block binds node "build" to job "ci", stage "compile"; the stage
        // names recipe "make", interface "io" and the pinned repository "repo". Node "start" has
        // no binding.
        var ct = CancellationToken.None;
        var graph = JsonNode.Parse("""
            { "name": "Build", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "start", "kind": "log", "message": "ready", "level": "information" },
                         { "id": "build", "kind": "log", "message": "build", "level": "information" } ],
              "edges": [ { "from": "start", "to": "build" } ],
              "nativeExecution": { "contractVersion": 1,
                "recipes": [ { "id": "make", "version": "1", "content": { "timeoutMs": 1000, "argv": ["all"], "executable": "make" } } ],
                "graphInterfaces": [ { "id": "io", "version": "1", "content": {} } ],
                "sourcePins": [ { "repositoryId": "repo", "commitSha": "0123456789abcdef0123456789abcdef01234567", "submodulePolicy": "deny", "lfsPolicy": "deny" } ],
                "stages": [ { "id": "compile", "version": "1", "jobRef": { "id": "ci", "version": "1" }, "recipeRef": { "id": "make", "version": "1" },
                              "interfaceRef": { "id": "io", "version": "1" }, "sourcePins": [ { "repositoryId": "repo", "commitSha": "0123456789abcdef0123456789abcdef01234567" } ] } ],
                "jobs": [ { "id": "ci", "version": "1", "stageRefs": [ { "id": "compile", "version": "1" } ] } ],
                "bindings": [ { "nodeId": "build", "jobRef": { "id": "ci", "version": "1" }, "stageRef": { "id": "compile", "version": "1" } } ] } }
            """)!.AsObject();
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "build", "Build", null, graph, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        // Publishing takes the draft's current tag; the binding is read from the published
        // version, not the draft.
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);

        // The version is addressed by both its id and its content hash, with the node id picking
        // the binding.
        var source = await _store.ReadPublishedNativeExecutionSourceAsync("acct_1", version.Id, version.ContentHash, "build", ct);

        Assert.NotNull(source);
        Assert.Equal(("compile", "make", "io"), (source.Binding.StageRef.Id, source.Binding.RecipeRef.Id, source.Binding.InterfaceRef.Id));
        Assert.Equal("repo", Assert.Single(source.Binding.SourcePins).RepositoryId);
        // The recipe was written as timeoutMs, argv, executable and reads back with keys in
        // ordinal order and no whitespace; the digest is taken over this canonical form.
        Assert.Equal("""{"argv":["all"],"executable":"make","timeoutMs":1000}""", source.Binding.CanonicalRecipeContentJson);
        Assert.StartsWith("sha256:", source.Binding.RecipeContentDigest);
        // An unbound node of the same version reads as null rather than throwing.
        Assert.Null(await _store.ReadPublishedNativeExecutionSourceAsync("acct_1", version.Id, version.ContentHash, "start", ct));
    }
}
