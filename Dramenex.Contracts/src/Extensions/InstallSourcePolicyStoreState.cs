/*
 * Keeps the install-source policy store's install records, audit entries and optional composition
 * object as JSON nodes. Clone makes a fully separate copy by writing each object to JSON text and
 * parsing it back, and Replace takes over another state's members.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

internal sealed class InstallSourcePolicyStoreState
{
    public List<JsonObject> Installs { get; set; } = [];
    public List<JsonObject> Audit { get; set; } = [];
    public JsonObject? Composition { get; set; }
    /// <summary>
    /// Takes the other state's lists and composition object as they are, without copying, so both
    /// states share them afterwards.
    /// </summary>
    public void Replace(InstallSourcePolicyStoreState other) { Installs = other.Installs; Audit = other.Audit; Composition = other.Composition; }
    public InstallSourcePolicyStoreState Clone() => new() { Installs = [.. Installs.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject())], Audit = [.. Audit.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject())], Composition = Composition is null ? null : JsonNode.Parse(Composition.ToJsonString())!.AsObject() };
}
