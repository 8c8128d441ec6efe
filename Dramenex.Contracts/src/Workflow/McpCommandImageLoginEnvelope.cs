using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// A single MCP (Model Context Protocol) server that's installed as a detected
/// integration, e.g. a local stdio / HTTP server the agent advertises. Used by
/// the command catalogue to point authors at arbitrary MCP tools.
/// </summary>
/// <param name="Id">
/// A stable identifier the editor can use as a switch key and group key.
/// </param>
/// <param name="DisplayName">
/// Friendly label shown in the picker (often mirrors <paramref name="Id"/>).
/// </param>
/// <param name="Status">
/// Lifecycle status surfaced by the inventory.
/// </param>
/// <param name="Tools">
/// The tools advertised by the server. Empty when the server hasn't been
/// probed yet.
/// </param>
public sealed record InstalledMcpServer(
    string Id,
    string DisplayName,
    string Status,
    IReadOnlyList<InstalledMcpTool> Tools);

/// <summary>
/// A single tool a user-installed MCP server exposes: the <c>tools/call</c>
/// target name plus an optional human-readable description.
/// </summary>
/// <param name="Name">
/// The tool name as the server advertises it in <c>tools/list</c>.
/// </param>
/// <param name="Description">
/// Author-facing description shown next to the tool in the picker.
/// </param>
/// <param name="InputSchema">
/// The server's own <c>inputSchema</c> for this tool (a JSON Schema object)
/// when the agent has advertised one, or <see langword="null"/> when the
/// server hasn't been probed or didn't declare an input shape.
/// </param>
public sealed record InstalledMcpTool(
    string Name,
    string Description,
    System.Text.Json.JsonElement? InputSchema);

/// <summary>
/// Describes an event channel that a workflow source offers for
/// <c>wait-</c> actions and triggers: one polled collection in one
/// observation API family. The catalogue uses this to give authors a
/// schema-shaped picker (source → collection → change kind) instead of free text.
/// </summary>
/// <param name="Id">
/// A stable identifier used by the editor as the switch key for the
/// collection when a source exposes more than one.
/// </param>
/// <param name="Label">
/// A friendly label shown in the picker.
/// </param>
/// <param name="Observation">
/// The observation API family the collection is read through.
/// </param>
/// <param name="SupportedChangeKinds">
/// Every change kind the backend observes for this collection.
/// </param>
/// <param name="SuggestedChangeKinds">
/// The subset the picker offers by default.
/// </param>
/// <param name="IdentityFields">
/// The field names a created/updated event carries on its <c>bind</c> that
/// identify the item.
/// </param>
/// <param name="BindProperties">
/// The properties a created/updated event carries on its <c>bind</c>
/// (a superset of <paramref name="IdentityFields"/>).
/// </param>
/// <param name="ItemProperties">
/// The fields recorded per observed change.
/// </param>
/// <param name="ListTool">
/// The MCP tool on the <see cref="TriggerSourceDescriptor.Adapter"/>
/// server the wait polls.
/// </param>
/// <param name="Limitations">
/// An author-facing note about what this observation can and cannot see.
/// </param>
public sealed record TriggerCollectionDescriptor(
    string Id,
    string Label,
    string Observation,
    IReadOnlyList<string> SupportedChangeKinds,
    IReadOnlyList<string> SuggestedChangeKinds,
    IReadOnlyList<string> IdentityFields,
    IReadOnlyList<string> BindProperties,
    IReadOnlyList<string> ItemProperties,
    string ListTool,
    string Limitations);

/// <summary>
/// Describes one workflow source, uniform enough that the workflow command
/// catalogue and the trigger source catalogue can share the same picker shape.
/// </summary>
public sealed record TriggerSourceDescriptor(
    string Kind,
    string Id,
    string DisplayName,
    string Status,
    IReadOnlyList<TriggerCollectionDescriptor> Collections,
    string? Adapter = null);

/// <summary>
/// Envelope for a catalog of workflow source descriptors the editor's
/// command picker reads.
/// </summary>
/// <param name="Sources">
/// One <see cref="TriggerSourceDescriptor"/> per source the agent exposes.
/// </param>
/// <param name="Schedule">
/// A wire-shaped copy of the agent's schedule vocabulary, or <c>null</c>.
/// </param>
public sealed record TriggerCatalogDocument(
    IReadOnlyList<TriggerSourceDescriptor> Sources,
    object? Schedule);
