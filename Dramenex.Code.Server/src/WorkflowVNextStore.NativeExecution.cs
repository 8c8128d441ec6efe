using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// The native-execution declaration of one immutable published version, re-parsed from its
    /// stored graph, with the binding of one node. Null when the version is missing, mutable, of
    /// another content hash, or declares no binding for the node; an invalid declaration throws
    /// <see cref="WorkflowVNextValidationException"/>.
    /// </summary>
    public async Task<WorkflowNativeExecutionPublishedSource?> ReadPublishedNativeExecutionSourceAsync(
        string accountId,
        string versionId,
        string contentHash,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var version = await GetVersionAsync(accountId, versionId, cancellationToken).ConfigureAwait(false);
        if (version is null || !version.Immutable || !string.Equals(version.ContentHash, contentHash, StringComparison.Ordinal))
            return null;
        var parsed = WorkflowNativeExecutionDeclarationParser.Parse(version.Graph);
        if (!parsed.IsValid)
            throw new WorkflowVNextValidationException(parsed.Diagnostics);
        return parsed.Index is { } index && index.BindingsByNodeId.TryGetValue(nodeId, out var binding)
            ? new WorkflowNativeExecutionPublishedSource(accountId, version.DefinitionId, version.Id, version.VersionNumber,
                version.ContentHash, nodeId, parsed.IsDeclared, index, binding)
            : null;
    }
}
