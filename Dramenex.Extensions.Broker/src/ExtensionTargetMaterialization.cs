/*
 * Tracks in memory the deployments of a package digest to a set of cells, each keyed by a random
 * id. Materialize validates the input, keeps only the requested cells that are allowed and present
 * in the target, and records the deployment as "ready" or "partial". Every later call must present
 * the matching deployment, account and package ids through TryGet. Those calls move the state
 * between ready, partial, rolled-back and disconnected, and an update keeps the prior digest so
 * that a rollback can swap the two.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dramenex.Extensions.Abstractions.Filesystem;
namespace Dramenex.Extensions.Broker;
public sealed record ExtensionTargetArtifact(string Path,string Digest,string Cell);
public sealed record ExtensionTargetDeployment(
    string DeploymentId,
    string AccountId,
    string PackageId,
    string Digest,
    string State,
    IReadOnlyList<string> RequestedCells,
    IReadOnlyList<string> CompatibleCells,
    IReadOnlyList<ExtensionTargetArtifact> Artifacts,
    string? PreviousDigest=null);
public sealed class ExtensionTargetMaterializationStore
{
    /// <summary>
    /// Only these five names can enter CompatibleCells or pass the artifact check.
    /// </summary>
    private static readonly HashSet<string> AllowedCells=["server","desktop","os","mobile","browser"];
    /// <summary>
    /// "sha256:" followed by exactly 64 lowercase hex characters; uppercase hex is rejected.
    /// </summary>
    private static readonly Regex DigestPattern=new("^sha256:[0-9a-f]{64}$",RegexOptions.Compiled);
    private readonly ConcurrentDictionary<string,ExtensionTargetDeployment> _deployments=new(StringComparer.Ordinal);
    public IReadOnlyList<string> DeploymentIds=>[.. _deployments.Keys];
    public string Materialize(string accountId,string packageId,string digest,IReadOnlyList<string> requestedCells,IReadOnlyList<string> targetCells,IReadOnlyList<ExtensionTargetArtifact> artifacts)
    {
        if(string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(packageId))throw new InvalidOperationException("schema_invalid");
        if(!DigestPattern.IsMatch(digest))throw new InvalidOperationException("schema_invalid");
        // Count scans every deployment to enforce the per-account limit.
        if(Count(accountId)>=ExtensionTargetLimits.MaxDeploymentsPerAccount)throw new QuotaExceededException("quota_exceeded");
        // Requested [desktop, mobile] with target [desktop, server] gives compatible [desktop],
        // which later yields "partial" because 1 ≠ 2.
        var compatible=IntersectCells(requestedCells,targetCells);
        if(compatible.Count==0)throw new InvalidOperationException("incompatible_cell");
        foreach(var artifact in artifacts)
        {
            // Every artifact needs a valid digest, an allowed cell and a path that normalizes, and
            // each of these failures reports the same code.
            if(!DigestPattern.IsMatch(artifact.Digest) || !AllowedCells.Contains(artifact.Cell) || !ExtensionFilesystemPaths.TryNormalize(artifact.Path,out _))throw new InvalidOperationException("missing_artifact_digest");
            // An artifact for a requested cell that the target lacks is rejected, while one for a
            // cell that was never requested passes.
            if(!compatible.Contains(artifact.Cell) && requestedCells.Contains(artifact.Cell))throw new InvalidOperationException("incompatible_cell");
        }
        // 12 random bytes give 24 lowercase hex characters after "td_".
        var id="td_"+Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var initial=new ExtensionTargetDeployment(id,accountId,packageId,digest,"pending",[.. requestedCells],compatible,[.. artifacts],null);
        // The entry is briefly stored as "pending" and then overwritten with its final state.
        if(!_deployments.TryAdd(id,initial))throw new InvalidOperationException("target collision");
        var state=compatible.Count==requestedCells.Count?"ready":"partial";
        var ready=initial with{State=state};
        _deployments[id]=ready;
        return id;
    }
    public bool TryUpdate(string deploymentId,string accountId,string packageId,string digest,out ExtensionTargetDeployment? deployment)
    {
        deployment=null;
        // Disconnected deployments cannot be updated.
        if(!TryGet(deploymentId,accountId,packageId,out var current) || current!.State=="disconnected")return false;
        if(!DigestPattern.IsMatch(digest))return false;
        // "partial" stays partial and every other state becomes "ready", so a rolled-back
        // deployment is ready again after an update.
        deployment=current with{PreviousDigest=current.Digest,Digest=digest,State=current.State=="partial"?"partial":"ready"};
        _deployments[deploymentId]=deployment;
        return true;
    }
    public bool TryRollback(string deploymentId,string accountId,string packageId,out ExtensionTargetDeployment? deployment)
    {
        deployment=null;
        // Rollback needs a stored previous digest and swaps it with the current one: after an
        // update from A to B, a rollback gives digest A with previous B, and a second rollback
        // returns to B.
        if(!TryGet(deploymentId,accountId,packageId,out var current) || current!.State=="disconnected" || string.IsNullOrWhiteSpace(current.PreviousDigest))return false;
        deployment=current with{Digest=current.PreviousDigest,PreviousDigest=current.Digest,State="rolled-back"};
        _deployments[deploymentId]=deployment;
        return true;
    }
    public bool TryDisconnect(string deploymentId,string accountId,string packageId,out ExtensionTargetDeployment? deployment)
    {
        deployment=null;
        if(!TryGet(deploymentId,accountId,packageId,out var current))return false;
        // Allowed from any state, including one that is already disconnected.
        deployment=current with{State="disconnected"};
        _deployments[deploymentId]=deployment;
        return true;
    }
    public bool TryReconnect(string deploymentId,string accountId,string packageId,out ExtensionTargetDeployment? deployment)
    {
        deployment=null;
        if(!TryGet(deploymentId,accountId,packageId,out var current) || current!.State!="disconnected")return false;
        // The state is recomputed from the cell counts, so a deployment that was "rolled-back"
        // before disconnecting comes back as ready or partial.
        var state=current.CompatibleCells.Count==current.RequestedCells.Count?"ready":"partial";
        deployment=current with{State=state};
        _deployments[deploymentId]=deployment;
        return true;
    }
    public bool TryGet(string deploymentId,string accountId,string packageId,out ExtensionTargetDeployment? deployment)
    {
        // An unknown id and an account or package mismatch both give false with a null result.
        if(_deployments.TryGetValue(deploymentId,out deployment) && string.Equals(deployment.AccountId,accountId,StringComparison.Ordinal) && string.Equals(deployment.PackageId,packageId,StringComparison.Ordinal))return true;
        deployment=null;
        return false;
    }
    public bool CanActivate(string deploymentId,string accountId,string packageId,string cell)
    {
        // Pending and disconnected deployments cannot activate, and the cell must be among the
        // compatible ones.
        return TryGet(deploymentId,accountId,packageId,out var deployment) && deployment!.State is "ready" or "partial" or "rolled-back" && deployment.CompatibleCells.Contains(cell);
    }
    public int Evict(string? accountId=null,string? packageId=null)
    {
        var removed=0;
        foreach(var deployment in _deployments.Values)
        {
            // A null or blank filter matches everything, so calling with no arguments removes
            // every deployment.
            if((string.IsNullOrWhiteSpace(accountId) || string.Equals(deployment.AccountId,accountId,StringComparison.Ordinal)) && (string.IsNullOrWhiteSpace(packageId) || string.Equals(deployment.PackageId,packageId,StringComparison.Ordinal)))
                if(_deployments.TryRemove(deployment.DeploymentId,out _))removed++;
        }
        return removed;
    }
    private int Count(string accountId)
    {
        var count=0;
        foreach(var deployment in _deployments.Values) if(string.Equals(deployment.AccountId,accountId,StringComparison.Ordinal))count++;
        return count;
    }
    private static List<string> IntersectCells(IReadOnlyList<string> requested,IReadOnlyList<string> target)
    {
        var result=new List<string>();
        // Keeps the requested order and drops duplicates and any cell that is not allowed or not
        // in the target.
        foreach(var cell in requested)if(AllowedCells.Contains(cell) && target.Contains(cell) && !result.Contains(cell))result.Add(cell);
        return result;
    }
}
