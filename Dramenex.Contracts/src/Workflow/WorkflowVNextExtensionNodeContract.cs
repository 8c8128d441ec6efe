/*
 * Checks the shape of a workflow extension node held as JSON and resolves simple dotted paths
 * against JSON values. ValidateNode adds error diagnostics to the caller's list instead of
 * throwing, so one call can report several problems at once. TryResolveScalar accepts the same
 * path pattern that validation accepts for binding values. ExtensionNodeDecision is a result
 * record in which every field except Ok and Decision defaults to null or false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextExtensionNodeContract
{
    public const string Kind = "workflow-extension-node";

    private static readonly Regex NodeId = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires the `wbind_` prefix followed by 16 to 64 ASCII letters or digits.
    /// </summary>
    private static readonly Regex BindingId = new(
        "^wbind_[A-Za-z0-9]{16,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Property = new(
        "^[A-Za-z][A-Za-z0-9_]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts `$.` followed by 1 to 16 identifier segments joined by dots, such as
    /// `$.order.total`. It allows no indexes, no wildcards and no empty segments.
    /// </summary>
    private static readonly Regex Path = new(
        "^\\$\\.[A-Za-z_][A-Za-z0-9_]*(\\.[A-Za-z_][A-Za-z0-9_]*){0,15}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void ValidateNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!node.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.String || !NodeId.IsMatch(id.GetString() ?? string.Empty))
        {
            diagnostics.Add(Error("invalid_extension_node_id", "Extension node id must be a bounded node identifier.", path + "/id"));
        }

        if (!node.TryGetProperty("bindingId", out JsonElement binding) || binding.ValueKind != JsonValueKind.String || !BindingId.IsMatch(binding.GetString() ?? string.Empty))
        {
            diagnostics.Add(Error("workflow_extension_binding_missing", "Extension nodes require a host-issued bindingId.", path + "/bindingId"));
        }

        // inputBindings is optional, so when it is absent only id and bindingId are checked.
        if (!node.TryGetProperty("inputBindings", out JsonElement bindings))
        {
            return;
        }

        // The kind check must run first because EnumerateObject throws on a non-object. A bad
        // container stops the per-entry checks and yields one diagnostic instead of many.
        if (bindings.ValueKind != JsonValueKind.Object || bindings.EnumerateObject().Count() > 32)
        {
            diagnostics.Add(Error("invalid_extension_input_bindings", "inputBindings must be an object with at most 32 entries.", path + "/inputBindings"));
            return;
        }

        foreach (JsonProperty property in bindings.EnumerateObject())
        {
            if (!Property.IsMatch(property.Name) || property.Value.ValueKind != JsonValueKind.String || !Path.IsMatch(property.Value.GetString() ?? string.Empty))
            {
                diagnostics.Add(Error(
                    "invalid_extension_input_binding",
                    "Each binding maps a tool input property to a simple `$.field.path` expression.",
                    path + "/inputBindings/" + property.Name));
            }
        }
    }

    public static bool TryResolveScalar(JsonElement value, string expression, out JsonElement resolved)
    {
        resolved = default;
        if (!Path.IsMatch(expression))
        {
            return false;
        }

        JsonElement current = value;
        // Dropping the `$.` prefix leaves the dotted segments, so `$.order.total` walks order and
        // then total. The regex rules out empty segments, so Split never produces one.
        foreach (string segment in expression[2..].Split('.'))
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return false;
            }
        }

        // Object, array and null leaves are rejected, so only strings, numbers and booleans
        // resolve.
        if (current.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        // Clone detaches the result from the document that backs value, so it stays usable after
        // that document is disposed.
        resolved = current.Clone();
        return true;
    }

    /// <summary>
    /// Every diagnostic from this contract has error severity.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}

public sealed record ExtensionNodeDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string? Status = null,
    string? PackageId = null,
    string? Digest = null,
    string? Version = null,
    string? Spi = null,
    string? SidecarBinding = null,
    string? InvocationId = null,
    string? BindingId = null,
    string? GraphId = null,
    string? NodeId = null,
    bool Quarantined = false,
    bool Revoked = false,
    bool PinnedUnchanged = false,
    JsonElement? Palette = null,
    JsonElement? Pins = null,
    JsonElement? Guest = null,
    JsonElement? Error = null,
    bool Persisted = false);
