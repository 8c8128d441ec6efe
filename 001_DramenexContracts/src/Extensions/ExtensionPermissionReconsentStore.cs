using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok and Status are required.
/// </summary>
public readonly record struct ExtensionPermissionReconsentResult(bool Ok,string Status,string? Code=null,string? Pointer=null,string? Message=null,
 JsonElement? Blocker=null,bool RequiresReconsent=false,bool Expansion=false,bool Reduction=false,JsonElement? Diff=null,JsonElement? Grants=null,
 JsonElement? Work=null,JsonElement? Audit=null,JsonElement? Store=null);

public sealed class ExtensionPermissionReconsentStore
{
 /// <summary>
 /// Each store instance has one state, and Apply passes this store, so successive calls share it.
 /// </summary>
 internal StoreState State{get;}=new();
 public ExtensionPermissionReconsentResult Apply(JsonElement document)=>ExtensionPermissionReconsent.Apply(this,document);
}
