/*
 * Defines the result of an extension lifecycle crash-consistency check and the in-memory store it
 * runs against. The store's state holds package records, file records carrying a digest, audit
 * entries, a crash flag and a counter. Each JSON document goes to
 * ExtensionLifecycleCrashConsistency.Apply together with the store. Clone gives a fully separate
 * copy of the state, and Replace installs every member of another state in one call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok and Status must be given; the other members default to null or false when left out.
/// </summary>
public readonly record struct ExtensionLifecycleCrashConsistencyResult(bool Ok, string Status, string? Code = null, string? Pointer = null, string? Message = null, JsonElement? Blocker = null, JsonElement? Guest = null, string? AuthorityDigest = null, string? PreviousDigest = null, string? CatalogDigest = null, string? FilesDigest = null, string? GrantsDigest = null, string? BindingsDigest = null, string? DataDigest = null, string? HandlesDigest = null, bool Consistent = false, bool Mixed = false, bool Idempotent = false, bool Recovered = false, bool Crashed = false, string? JournalPhase = null, bool? Swapped = null, int? FileCount = null, int? PackageCount = null, JsonElement? Audit = null, JsonElement? Store = null);
public sealed class ExtensionLifecycleCrashConsistencyStore
{
    internal LifecycleCrashStoreState State { get; set; } = new();
    /// <summary>
    /// Passes this store along with the document, so the static Apply reads and updates State.
    /// </summary>
    public ExtensionLifecycleCrashConsistencyResult Apply(JsonElement document) => ExtensionLifecycleCrashConsistency.Apply(this, document);
}
internal sealed class LifecycleCrashStoreState
{
    public List<LifecyclePackageRecord> Packages { get; set; } = [];
    public List<LifecycleFileRecord> Files { get; set; } = [];
    public List<JsonObject> Audit { get; set; } = [];
    public bool Crashed { get; set; }
    public int Seq { get; set; }
    /// <summary>
    /// Each package, file record and audit object is deep-copied, so changes to the copy never
    /// reach this state; Crashed and Seq are plain values and are copied directly.
    /// </summary>
    public LifecycleCrashStoreState Clone() => new() { Packages = [.. Packages.Select(item => item.Clone())], Files = [.. Files.Select(item => item.Clone())], Audit = [.. Audit.Select(CloneObj)], Crashed = Crashed, Seq = Seq };
    /// <summary>
    /// Takes next's lists by reference, so any later change to next's lists also shows in this
    /// state.
    /// </summary>
    public void Replace(LifecycleCrashStoreState next) { Packages = next.Packages; Files = next.Files; Audit = next.Audit; Crashed = next.Crashed; Seq = next.Seq; }
    /// <summary>
    /// A JsonNode can have only one parent, so writing it to text and parsing it back gives a new
    /// tree that can be attached elsewhere.
    /// </summary>
    private static JsonObject CloneObj(JsonObject item) => JsonNode.Parse(item.ToJsonString())!.AsObject();
}
internal sealed class LifecyclePackageRecord
{
    public required string AccountId { get; set; }
    public required string PackageId { get; set; }
    public int Revision { get; set; }
    public JsonObject? Lock { get; set; }
    public JsonObject? Authority { get; set; }
    public JsonObject? Catalog { get; set; }
    public JsonObject? Grants { get; set; }
    public JsonObject? Bindings { get; set; }
    public JsonObject? Data { get; set; }
    public JsonObject? Handles { get; set; }
    public JsonObject? Files { get; set; }
    public JsonObject? Source { get; set; }
    public JsonObject? Staged { get; set; }
    public JsonObject? Journal { get; set; }
    /// <summary>
    /// Ids and Revision are copied directly, and every JSON member is rebuilt through CloneObj;
    /// members that are null stay null.
    /// </summary>
    public LifecyclePackageRecord Clone() => new() { AccountId = AccountId, PackageId = PackageId, Revision = Revision, Lock = CloneObj(Lock), Authority = CloneObj(Authority), Catalog = CloneObj(Catalog), Grants = CloneObj(Grants), Bindings = CloneObj(Bindings), Data = CloneObj(Data), Handles = CloneObj(Handles), Files = CloneObj(Files), Source = CloneObj(Source), Staged = CloneObj(Staged), Journal = CloneObj(Journal) };
    private static JsonObject? CloneObj(JsonObject? item) => item is null ? null : JsonNode.Parse(item.ToJsonString())!.AsObject();
}
internal sealed class LifecycleFileRecord
{
    public required string Digest { get; set; }
    public List<string> Entries { get; set; } = [];
    public bool Committed { get; set; }
    public List<string> Owners { get; set; } = [];
    /// <summary>
    /// Entries and Owners get new lists; the strings themselves are shared, which is safe because
    /// strings never change.
    /// </summary>
    public LifecycleFileRecord Clone() => new() { Digest = Digest, Entries = [.. Entries], Committed = Committed, Owners = [.. Owners] };
}
