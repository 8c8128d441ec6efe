using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Specializes the MCP transport adaptation for concrete read-only observation
/// resources. The generic <c>observation://{scope}/{cursor}</c> template remains
/// applicable only for workflow observations whose <c>(scope, identity)</c> pair
/// can be represented as URI path segments without changing their meaning.
/// </summary>
public sealed record WorkflowVNextMcpObservationProfile(
    string Contract,
    int ContractVersion,
    string Tool,
    string ItemsPath,
    string IdentityPath,
    string IdentityType,
    IReadOnlyList<string> ScopePaths,
    string ScopeSeparator,
    string IdentitySeparator,
    string CursorInputPath,
    string PageSizeInputPath,
    int PageSizeLimit,
    string CursorModeInputPath,
    string NextCursorPath,
    string HasMorePath,
    IReadOnlyDictionary<string, string> RequiredItemProperties);

/// <summary>
/// Describes a concrete MCP Resource for one already-bound observation.
/// This contract intentionally carries no component selection, token path mapping,
/// readiness verdict, continuation policy, service construction, or runtime authority.
/// </summary>
public sealed record WorkflowVNextMcpResourceBinding(
    string Uri = null!,
    string Name = null!,
    string MimeType = null!,
    IReadOnlyList<string> IdentityFields = null!,
    IReadOnlyList<string> ItemProperties = null!,
    bool Subscribe = false);

/// <summary>
/// Describes a parameterized read-only MCP Resource for one current observation.
/// This is the concrete counterpart to <see cref="WorkflowVNextMcpResourceBinding"/> for observations
/// whose bounded identity fields are meaningful as URI path segments. It does not
/// select trusted component/token paths, request-independent bounds, continuation policy,
/// readiness evaluation, service construction, endpoint filesystem roots, or runtime authority.
/// </summary>
public sealed record WorkflowVNextMcpResourceTemplateBinding(
    string UriTemplate = null!,
    string Name = null!,
    IReadOnlyList<string> IdentityFields = null!);
