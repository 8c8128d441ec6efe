/*
 * Works out which installed SDK tool contributions and MCP tools a workflow node may call, and
 * describes the capability-invoke operation for them. Installed tools are listed from the active
 * package store, and each is re-resolved from a scope string of the form
 * packageId@digestHex#contributionId. A tool is kept only if the package, the broker, the
 * activation state and its server-side wasm component all agree. Filtering pairs a grant check on
 * the scope with the node's own declarative allowlist, then builds a JSON schema whose oneOf
 * variants pin each allowed tool. The remaining helpers read scopes, clamped integers, string maps
 * and broker errors from JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Both checks must pass for this to return normally; on any failure it throws instead of
    /// returning a flag, so callers only go on after success.
    /// </summary>
    private static void DemandMcpToolAllowed(WorkflowVNextSdkExecutionAuthority authority, JsonElement node, string tool)
    {
        // The only accepted call is the exact named grant AND the exact declarative node
        // (`mcp-tool.tool`, or a scoped tool in an exact agent/sdk allowlist).
        if (!GrantAllows(authority, "mcp.invoke", tool) || !IsMcpToolAllowlisted(node, tool))
        { throw Failure("workflow_action_not_granted", "denied"); }
    }

    /// <summary>
    /// Every comparison here is ordinal and case-sensitive. Any node kind other than mcp-tool,
    /// agent or sdk-action is rejected.
    /// </summary>
    private static bool IsMcpToolAllowlisted(JsonElement node, string tool)
    {
        var kind = WorkflowVNextAgents.StringProp(node, "kind");
        if (kind == "mcp-tool")
        { return string.Equals(OptionalString(node, "tool"), tool, StringComparison.Ordinal); }
        if (kind == "agent")
        {
            // An agent must list `mcp.invoke` among its tools before its scopes are considered.
            if (!node.TryGetProperty("tools", out var tools) || tools.ValueKind != JsonValueKind.Array
                || !tools.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == "mcp.invoke"))
            { return false; }
            // Exact membership only. No wildcard, no prefix, no task/request field.
            return ReadToolScopes(node).Contains(tool, StringComparer.Ordinal);
        }
        // An SDK action node must name `mcp.invoke` as its operation and list the tool in its scopes.
        return kind == "sdk-action"
            && WorkflowVNextAgents.StringProp(node, "operation") == "mcp.invoke"
            && ReadToolScopes(node).Contains(tool, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the unfiltered descriptor for the given tools, with one resource requirement per
    /// tool. Each requirement is keyed by the tool's scope and labelled "Title (PackageId)".
    /// </summary>
    private WorkflowVNextSdkOperationDescriptor CreateCapabilityInvokeDescriptor(
        IReadOnlyList<WorkflowVNextSdkInstalledTool> tools)
    {
        return Descriptor(
            CapabilityInvokeOperation,
            "Invoke an installed, account-authorized SDK tool contribution.",
            CapabilityInvokeSchema(tools),
            ["workflows.sdk.capability.invoke.delegate"],
            tools.Select(tool => new WorkflowVNextSdkResourceRequirement(
                "installed-tool",
                tool.Scope,
                tool.Tool.Title + " (" + tool.Package.PackageId + ")")).ToArray());
    }

    /// <summary>
    /// Keeps the descriptor's name, description and required capabilities, but rebuilds the schema
    /// and requirements from a fresh listing. That listing is narrowed to tools that the authority
    /// grants for their scope and that the node allowlists.
    /// </summary>
    private WorkflowVNextSdkOperationDescriptor? FilterCapabilityInvokeDescriptor(
        WorkflowVNextSdkOperationDescriptor descriptor,
        WorkflowVNextSdkExecutionAuthority authority,
        JsonElement node)
    {
        var tools = ListInstalledToolBindings()
            .Where(tool => GrantAllows(authority, CapabilityInvokeOperation, tool.Scope)
                && IsCapabilityToolAllowlisted(node, tool.Scope))
            .ToArray();
        // Returns null rather than a descriptor whose oneOf would be empty.
        if (tools.Length == 0) { return null; }
        return Descriptor(
            descriptor.Name,
            descriptor.Description,
            CapabilityInvokeSchema(tools),
            descriptor.RequiredCapabilities,
            tools.Select(tool => new WorkflowVNextSdkResourceRequirement(
                "installed-tool",
                tool.Scope,
                tool.Tool.Title + " (" + tool.Package.PackageId + ")")).ToArray());
    }

    /// <summary>
    /// Each tool becomes a closed object variant: the const fields pin packageId, the bare
    /// 64-character digest hex (no sha256: prefix) and contributionId, and input takes the tool's
    /// own input schema. The variants are wrapped in a top-level oneOf, which is empty when no
    /// tools are given.
    /// </summary>
    private static JsonElement CapabilityInvokeSchema(
        IReadOnlyList<WorkflowVNextSdkInstalledTool> tools)
    {
        var variants = new JsonArray();
        foreach (var tool in tools)
        {
            variants.Add(new JsonObject
            {
                ["type"] = "object",
                ["required"] = new JsonArray("packageId", "packageDigest", "contributionId", "input"),
                ["properties"] = new JsonObject
                {
                    ["packageId"] = new JsonObject { ["const"] = tool.Package.PackageId },
                    ["packageDigest"] = new JsonObject { ["const"] = tool.DigestHex },
                    ["contributionId"] = new JsonObject { ["const"] = tool.Tool.Name },
                    ["input"] = JsonNode.Parse(tool.Tool.InputSchema.GetRawText())
                },
                ["additionalProperties"] = false,
                ["title"] = tool.Tool.Title,
                ["description"] = tool.Tool.Description
            });
        }
        return JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["oneOf"] = variants
        });
    }

    /// <summary>
    /// Returns an empty list when there is no package store. A package is skipped if it does not
    /// resolve, has no verified authority, reports an id other than the listed one, has a
    /// non-canonical digest, or is not authoritative for the broker. Each of its tools then goes
    /// through the full TryResolveInstalledTool check.
    /// </summary>
    private IReadOnlyList<WorkflowVNextSdkInstalledTool> ListInstalledToolBindings()
    {
        if (installedPackages is null) { return Array.Empty<WorkflowVNextSdkInstalledTool>(); }
        var collected = new List<WorkflowVNextSdkInstalledTool>();
        foreach (var packageId in installedPackages.ListActivePackageIds())
        {
            var package = installedPackages.Resolve(packageId).Package;
            if (package is null) { continue; }
            var authority = package.VerifiedAuthority;
            if (authority is null
                || !string.Equals(package.PackageId, packageId, StringComparison.Ordinal)
                || !PackageDigest.IsCanonical(package.PackageDigest)
                || !broker.IsAuthoritative(package.PackageId, package.PackageDigest))
            { continue; }
            foreach (var tool in authority.Tools)
            {
                // Gives "" when the digest is not "sha256:" plus 64 characters; parsing then
                // rejects "", so that tool is dropped.
                var scope = CapabilityScope(package.PackageId, package.PackageDigest, tool.Name);
                if (TryResolveInstalledTool(scope, out var binding))
                { collected.Add(binding); }
            }
        }
        // Duplicate scopes keep their first binding. Sorting by package id, then tool name, gives
        // a stable order for the schema variants.
        return collected
            .DistinctBy(item => item.Scope, StringComparer.Ordinal)
            .OrderBy(item => item.Package.PackageId, StringComparer.Ordinal)
            .ThenBy(item => item.Tool.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// On false, binding is left as null and must not be used. The scope is parsed first, and then
    /// every stored fact about the package is compared against it.
    /// </summary>
    private bool TryResolveInstalledTool(string scope, out WorkflowVNextSdkInstalledTool binding)
    {
        binding = null!;
        if (installedPackages is null
            || !TryParseCapabilityScope(scope, out var packageId, out var digestHex, out var contributionId))
        { return false; }
        var package = installedPackages.Resolve(packageId).Package;
        if (package is null
            || package.VerifiedAuthority is not VerifiedPackageAuthority authority
            || !string.Equals(package.PackageId, packageId, StringComparison.Ordinal)
            || !string.Equals(package.PackageDigest, "sha256:" + digestHex, StringComparison.Ordinal)
            || !broker.IsAuthoritative(package.PackageId, package.PackageDigest)
            || !InstalledPackageAuthority.IsActivatable(authority.State)
            || !string.Equals(authority.State.ModuleId, packageId, StringComparison.Ordinal)
            || !string.Equals(authority.State.PackageDigest, package.PackageDigest, StringComparison.Ordinal)
            || !string.Equals(authority.State.ActiveDigest, package.PackageDigest, StringComparison.Ordinal))
        { return false; }
        // If the authority lists two tools with this name, SingleOrDefault throws rather than
        // returning false. A tool without a component id is rejected.
        var tool = authority.Tools.SingleOrDefault(item => string.Equals(item.Name, contributionId, StringComparison.Ordinal));
        if (tool is null || string.IsNullOrWhiteSpace(tool.ComponentId)) { return false; }
        var component = authority.ComponentFor(tool.ComponentId);
        // Component ids are matched case-insensitively, while tool names above are matched
        // ordinally.
        var componentState = authority.State.Components.SingleOrDefault(item =>
            string.Equals(item.ComponentId, tool.ComponentId, StringComparison.OrdinalIgnoreCase));
        // The component must be in the tool-compat world, enabled, in the server cell, run as a
        // wasm component, and carry the same digest as the authority. Artifact paths are compared
        // after turning backslashes into slashes, ignoring case; for example bin\Tool.wasm matches
        // bin/tool.wasm.
        if (component is null || component.World != "tool-compat"
            || componentState is null || !componentState.Enabled
            || componentState.Cell != "server" || !ModuleRuntimeKinds.IsWasmComponent(componentState.Runtime)
            || !string.Equals(componentState.Digest, component.Digest, StringComparison.Ordinal)
            || !string.Equals(componentState.ArtifactRelativePath?.Replace('\\', '/'), component.RelativePath, StringComparison.OrdinalIgnoreCase))
        { return false; }
        binding = new WorkflowVNextSdkInstalledTool(
            package,
            authority,
            tool,
            component,
            CapabilityScope(package.PackageId, package.PackageDigest, tool.Name),
            digestHex);
        return true;
    }

    /// <summary>
    /// Splits a scope such as "pkg@&lt;64 hex&gt;#run" into "pkg", the hex and "run". Blank input
    /// or input over 512 characters fails, as does an empty package or digest segment, a '#' before
    /// the '@', a trailing '#', or any second '@' or '#'.
    /// </summary>
    private static bool TryParseCapabilityScope(
        string? scope,
        out string packageId,
        out string digestHex,
        out string contributionId)
    {
        // The outputs are set on every path, so they hold "" whenever the result is false.
        packageId = digestHex = contributionId = "";
        if (string.IsNullOrWhiteSpace(scope) || scope.Length > 512) { return false; }
        var packageSeparator = scope.IndexOf('@');
        var contributionSeparator = scope.IndexOf('#');
        if (packageSeparator <= 0 || contributionSeparator <= packageSeparator + 1
            || contributionSeparator == scope.Length - 1
            || scope.IndexOf('@', packageSeparator + 1) >= 0
            || scope.IndexOf('#', contributionSeparator + 1) >= 0)
        { return false; }
        packageId = scope[..packageSeparator];
        digestHex = scope[(packageSeparator + 1)..contributionSeparator];
        contributionId = scope[(contributionSeparator + 1)..];
        // Both ids must match CapabilityId, and the digest must be exactly 64 lowercase hex
        // characters.
        return CapabilityId.IsMatch(packageId)
            && CapabilityId.IsMatch(contributionId)
            && digestHex.Length == 64
            && digestHex.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Only the prefix and the length are checked here; hex validity is left to
    /// TryParseCapabilityScope.
    /// </summary>
    private static string CapabilityScope(string packageId, string packageDigest, string contributionId)
        => packageDigest.StartsWith("sha256:", StringComparison.Ordinal)
            && packageDigest.Length == "sha256:".Length + 64
            ? packageId + "@" + packageDigest["sha256:".Length..] + "#" + contributionId
            : "";

    /// <summary>
    /// Each field is read from the node itself first and from its config object second, so the two
    /// sources can be mixed field by field.
    /// </summary>
    private static string? ToolScopeFromNode(JsonElement node)
    {
        var packageId = OptionalString(node, "packageId") ?? OptionalString(NestedObject(node, "config"), "packageId");
        var digest = OptionalString(node, "packageDigest") ?? OptionalString(NestedObject(node, "config"), "packageDigest");
        var contributionId = OptionalString(node, "contributionId") ?? OptionalString(NestedObject(node, "config"), "contributionId");
        return BuildCapabilityScope(packageId, digest, contributionId);
    }

    private static string? ToolScopeFromRequest(JsonElement request)
        => BuildCapabilityScope(
            OptionalString(request, "packageId"),
            OptionalString(request, "packageDigest"),
            OptionalString(request, "contributionId"));

    /// <summary>
    /// Accepts the digest with or without the sha256: prefix. The joined scope is validated by the
    /// parser, so any malformed part gives null.
    /// </summary>
    private static string? BuildCapabilityScope(string? packageId, string? digest, string? contributionId)
    {
        if (string.IsNullOrWhiteSpace(packageId)
            || string.IsNullOrWhiteSpace(digest)
            || string.IsNullOrWhiteSpace(contributionId))
        { return null; }
        if (digest.StartsWith("sha256:", StringComparison.Ordinal)) { digest = digest[7..]; }
        var scope = $"{packageId}@{digest}#{contributionId}";
        return TryParseCapabilityScope(scope, out _, out _, out _) ? scope : null;
    }

    /// <summary>
    /// Returns default(JsonElement), whose ValueKind is Undefined, when the source is not an object
    /// or the property is missing or not an object.
    /// </summary>
    private static JsonElement NestedObject(JsonElement source, string name)
        => source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Object
                ? value
                : default;

    /// <summary>
    /// An agent must pass IsWorkflowAgent, list CapabilityInvokeOperation among its tools, and name
    /// the exact scope in toolScopes. An sdk-action may name the scope through its package fields
    /// or through toolScopes.
    /// </summary>
    private static bool IsCapabilityToolAllowlisted(JsonElement node, string scope)
    {
        var kind = WorkflowVNextAgents.StringProp(node, "kind");
        if (kind == "agent")
        {
            if (!WorkflowVNextAgents.IsWorkflowAgent(node)
                || !node.TryGetProperty("tools", out var tools)
                || tools.ValueKind != JsonValueKind.Array
                || !tools.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String
                    && item.GetString() == CapabilityInvokeOperation))
            { return false; }
            return ReadToolScopes(node).Contains(scope, StringComparer.Ordinal);
        }
        return kind == "sdk-action"
            && WorkflowVNextAgents.StringProp(node, "operation") == CapabilityInvokeOperation
            && (string.Equals(ToolScopeFromNode(node), scope, StringComparison.Ordinal)
                || ReadToolScopes(node).Contains(scope, StringComparer.Ordinal));
    }

    /// <summary>
    /// Only reports whether the node calls capability invoke at all; scopes and grants are not
    /// considered. Agents are recognised through IsWorkflowAgent rather than by their kind string.
    /// </summary>
    private static bool UsesCapabilityInvoke(JsonElement node)
    {
        if (WorkflowVNextAgents.IsWorkflowAgent(node)
            && node.TryGetProperty("tools", out var tools)
            && tools.ValueKind == JsonValueKind.Array
            && tools.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == CapabilityInvokeOperation))
        { return true; }
        return WorkflowVNextAgents.StringProp(node, "kind") == "sdk-action"
            && WorkflowVNextAgents.StringProp(node, "operation") == CapabilityInvokeOperation;
    }

    /// <summary>
    /// Same question for mcp.invoke. Here an agent is recognised only by kind "agent".
    /// </summary>
    private static bool UsesMcpInvoke(JsonElement node)
    {
        var kind = WorkflowVNextAgents.StringProp(node, "kind");
        if (kind == "agent"
            && node.TryGetProperty("tools", out var tools)
            && tools.ValueKind == JsonValueKind.Array
            && tools.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == "mcp.invoke"))
        { return true; }
        return kind == "sdk-action"
            && WorkflowVNextAgents.StringProp(node, "operation") == "mcp.invoke";
    }

    /// <summary>
    /// Missing or non-array toolScopes gives an empty list. Non-string and blank entries are
    /// dropped and duplicates are removed ordinally.
    /// </summary>
    private static IReadOnlyList<string> ReadToolScopes(JsonElement node)
        => node.TryGetProperty("toolScopes", out var scopes) && scopes.ValueKind == JsonValueKind.Array
            ? scopes.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).ToArray()
            : [];

    /// <summary>
    /// Clone lets the element outlive the disposed document. Blank or invalid JSON falls back to
    /// the mapped error for code.
    /// </summary>
    private static JsonElement ParseBrokerError(string? errorJson, string code)
    {
        if (!string.IsNullOrWhiteSpace(errorJson))
        {
            try { using var document = JsonDocument.Parse(errorJson); return document.RootElement.Clone(); }
            catch (JsonException) { }
        }
        return WorkflowVNextOutcomes.MapLegacyError(code).Error;
    }

    /// <summary>
    /// A missing or non-object field gives an empty map. Otherwise keys are case-insensitive, so a
    /// later key that differs only in case overwrites an earlier one, and any non-string value
    /// throws invalid_http_map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadStringMap(JsonElement source, string field)
    {
        if (!source.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.Object)
        { return new Dictionary<string, string>(StringComparer.Ordinal); }
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in value.EnumerateObject())
        {
            if (item.Value.ValueKind != JsonValueKind.String) { throw Failure("invalid_http_map", "failed"); }
            values[item.Name] = item.Value.GetString() ?? "";
        }
        return values;
    }

    /// <summary>
    /// A valid Int32 is clamped to 1..maximum; for example 0 becomes 1, and 5000 with maximum 1000
    /// becomes 1000. A missing or non-Int32 value returns fallback unclamped.
    /// </summary>
    private static int ReadInt(JsonElement source, string field, int fallback, int maximum)
        => source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty(field, out var item)
            && item.TryGetInt32(out var value)
                ? Math.Clamp(value, 1, maximum) : fallback;

    /// <summary>
    /// Falls back unless the parent property is itself an object.
    /// </summary>
    private static int ReadNestedInt(JsonElement source, string parent, string field, int fallback, int maximum)
        => source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty(parent, out var nested)
            && nested.ValueKind == JsonValueKind.Object
                ? ReadInt(nested, field, fallback, maximum) : fallback;

    /// <summary>
    /// Non-string values are left out of destination rather than converted.
    /// </summary>
    private static void CopyString(JsonElement source, JsonObject destination, string name)
    {
        if (source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
        { destination[name] = value.GetString(); }
    }

    /// <summary>
    /// Re-parsing the raw text keeps the exact numeric text without converting it to a .NET number
    /// type.
    /// </summary>
    private static void CopyNumber(JsonElement source, JsonObject destination, string name)
    {
        if (source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
        { destination[name] = JsonNode.Parse(value.GetRawText()); }
    }
}
