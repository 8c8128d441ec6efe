/*
 * Keeps a string key/value map for each pair of extension and account ids in memory. When a
 * directory is given, it loads each map from a JSON snapshot file on first use and rewrites the
 * whole snapshot on every change. Set and Delete copy the map under the partition's lock, persist
 * the copy, and only then swap it in, so a failed write leaves the in-memory values as they were.
 * Reads take the same lock. Without a directory, nothing touches disk.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Dramenex.Extensions.Broker;
public sealed class ExtensionStateStore
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes, checked both when a snapshot is loaded and when one is
    /// written.
    /// </summary>
    public const int MaximumSnapshotBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Gate guards Values, which is replaced as a whole by Set and Delete rather than edited in
    /// place.
    /// </summary>
    private sealed class Partition { public readonly object Gate=new(); public Dictionary<string,string> Values=new(StringComparer.Ordinal); }
    private readonly ConcurrentDictionary<StateKey,Partition> _stores=new();
    private string? directory;
    public ExtensionStateStore(string? directory=null) { this.directory=directory; }
    public bool TryGet(string extensionId,string accountId,string key,out string value) { var partition=GetPartition(extensionId,accountId); lock(partition.Gate)return partition.Values.TryGetValue(key,out value!); }
    public string Set(string extensionId,string accountId,string key,string value,SandboxBudgets budgets)
    {
        // The key must be non-blank and at most 512 UTF-8 bytes, so a key of 200 three-byte
        // characters (600 bytes) fails; the value limit comes from the caller's budgets.
        if(string.IsNullOrWhiteSpace(key) || Encoding.UTF8.GetByteCount(key)>512 || Encoding.UTF8.GetByteCount(value)>budgets.MaxStateValueBytes)throw new QuotaExceededException("quota_exceeded");
        var partition=GetPartition(extensionId,accountId);
        lock(partition.Gate)
        {
            // Overwriting an existing key is allowed even at MaxStateKeys; only adding a new key
            // counts against the limit.
            if(!partition.Values.ContainsKey(key) && partition.Values.Count>=budgets.MaxStateKeys)throw new QuotaExceededException("quota_exceeded");
            var next=new Dictionary<string,string>(partition.Values,StringComparer.Ordinal)
            {
                [key]=value
            };
            // Persisting before the assignment means an exception from Persist leaves Values
            // unchanged.
            Persist(extensionId,accountId,next);
            partition.Values=next;
            return value;
        }
    }
    /// <summary>
    /// Matching keys are sorted ordinally before the limit is taken, so the first `limit` keys in
    /// order come back; an empty prefix matches every key.
    /// </summary>
    public IReadOnlyList<string> List(string extensionId,string accountId,string prefix,int limit) { var partition=GetPartition(extensionId,accountId); lock(partition.Gate)return partition.Values.Keys.Where(key=>key.StartsWith(prefix,StringComparison.Ordinal)).Order(StringComparer.Ordinal).Take(limit).ToArray(); }
    public bool Delete(string extensionId,string accountId,string key)
    {
        var partition=GetPartition(extensionId,accountId);
        lock(partition.Gate)
        {
            // A missing key returns false without writing a snapshot.
            if(!partition.Values.ContainsKey(key))return false;
            var next=new Dictionary<string,string>(partition.Values,StringComparer.Ordinal);
            next.Remove(key);
            Persist(extensionId,accountId,next);
            partition.Values=next;
            return true;
        }
    }
    public int Count(string extensionId,string accountId) { var partition=GetPartition(extensionId,accountId); lock(partition.Gate)return partition.Values.Count; }
    /// <summary>
    /// The factory runs when a pair is first seen and loads its snapshot; if it throws, nothing is
    /// cached and the next call tries again.
    /// </summary>
    private Partition GetPartition(string extension,string account)=>_stores.GetOrAdd(new StateKey(extension,account),key=>
    {
        var partition=new Partition();
        if(directory is null)return partition;
        var path=SnapshotPath(key.ExtensionId,key.AccountId);
        if(!File.Exists(path))return partition;
        if(new FileInfo(path).Length>MaximumSnapshotBytes)throw new QuotaExceededException("quota_exceeded");
        partition.Values=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(path))??throw new InvalidOperationException("state_snapshot_invalid");
        // Loaded snapshots are checked against fixed limits of 1024 keys, 512-byte keys and
        // 262,144-byte values, not against the budgets that Set uses.
        if(partition.Values.Count>1024 || partition.Values.Any(pair=>string.IsNullOrWhiteSpace(pair.Key) || Encoding.UTF8.GetByteCount(pair.Key)>512 || pair.Value is null || Encoding.UTF8.GetByteCount(pair.Value)>262144))throw new QuotaExceededException("quota_exceeded");
        return partition;
    });
    private string SnapshotPath(string extension,string account)
    {
        // Serializing the two ids as a JSON array keeps their boundary unambiguous before hashing;
        // the file name is the uppercase 64-character hex SHA-256.
        var identity=JsonSerializer.Serialize(new[]{account,extension});
        var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        return Path.Combine(directory!,hash+".json");
    }
    private void Persist(string extension,string account,Dictionary<string,string> next)
    {
        if(directory is null)return;
        Directory.CreateDirectory(directory);
        var path=SnapshotPath(extension,account);
        // A uniquely named temporary file beside the target, opened with CreateNew, receives the
        // full snapshot first.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream,next);
                // Throwing here leaves the existing snapshot untouched, and the finally block
                // removes the partial temporary file.
                if(stream.Length>MaximumSnapshotBytes)throw new QuotaExceededException("quota_exceeded");
                stream.Flush(flushToDisk:true);
            }
            // The finally block deletes the temporary file only if this move did not happen.
            File.Move(temporary,path,overwrite:true);
        }
        finally { if(File.Exists(temporary))File.Delete(temporary); }
    }
}
/// <summary>
/// Code returns the same string that is used as the exception message.
/// </summary>
public sealed class QuotaExceededException(string code):InvalidOperationException(code)
{
    public string Code{get;}=code;
}
/// <summary>
/// Value equality on both ids lets this serve as the partition dictionary key.
/// </summary>
internal readonly record struct StateKey(string ExtensionId,string AccountId);
