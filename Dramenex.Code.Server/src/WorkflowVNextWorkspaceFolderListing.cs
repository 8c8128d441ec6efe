/*
 * Records describing a workspace folder listing: its path and file or directory entries.
 */
namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextWorkspaceFolderEntry(string Name, string Path, bool IsDirectory);
internal sealed record WorkflowVNextWorkspaceFolderListing(string Path, IReadOnlyList<WorkflowVNextWorkspaceFolderEntry> Entries);
