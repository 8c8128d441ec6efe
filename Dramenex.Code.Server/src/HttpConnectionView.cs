/*
 * Two immutable records describe an HTTP connection's name, base URL, methods and paths, one with
 * its requesting package, one with approval.
 */
using Dramenex.CodeAgent;
using Dramenex.ExtensionHost;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares these arrays by reference, not by contents.
/// </summary>
internal sealed record HttpConnectionApprovalRequest(
    string PackageId,
    string ContributionId,
    string Name,
    string BaseUrl,
    string[] Methods,
    string[] Paths);
/// <summary>
/// Approved is a plain flag carried with the connection's details.
/// </summary>
internal sealed record HttpConnectionView(
    string Name,
    string BaseUrl,
    string[] Methods,
    string[] Paths,
    bool Approved);
