/*
 * Holds the lists behind a permission re-consent store and the result shape returned when a JSON
 * document is applied. Each store owns one StoreState, and Apply passes the store and document on
 * to ExtensionPermissionReconsent.Apply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok and Status are required; every other member defaults to null or false.
/// </summary>
public readonly record struct ExtensionPermissionReconsentResult(bool Ok,string Status,string? Code=null,string? Pointer=null,string? Message=null,
 JsonElement? Blocker=null,bool RequiresReconsent=false,bool Expansion=false,bool Reduction=false,JsonElement? Diff=null,JsonElement? Grants=null,
 JsonElement? Work=null,JsonElement? Audit=null,JsonElement? Store=null);

public sealed class ExtensionPermissionReconsentStore
{
 internal StoreState State{get;}=new();
 public ExtensionPermissionReconsentResult Apply(JsonElement document)=>ExtensionPermissionReconsent.Apply(this,document);
}

/// <summary>Declarations, grants, work and audit of the permission re-consent store.</summary>
internal sealed class StoreState
{
    public List<JsonObject> Declarations { get; set; } = [];
    public List<JsonObject> Grants { get; set; } = [];
    public List<JsonObject> Work { get; set; } = [];
    public List<JsonObject> Audit { get; set; } = [];

    /// <summary>
    /// Takes over the other state's lists by reference, without copying, so later edits through
    /// either object show up in both.
    /// </summary>
    public void Replace(StoreState other)
    {
        Declarations = other.Declarations;
        Grants = other.Grants;
        Work = other.Work;
        Audit = other.Audit;
    }

    /// <summary>
    /// Deep copy: each object is serialised and parsed again, so edits to the clone leave the
    /// original lists and objects untouched.
    /// </summary>
    public StoreState Clone() => new()
    {
        Declarations = Declarations.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject()).ToList(),
        Grants = Grants.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject()).ToList(),
        Work = Work.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject()).ToList(),
        Audit = Audit.Select(item => JsonNode.Parse(item.ToJsonString())!.AsObject()).ToList(),
    };
}
