/*
 * Immutable records that carry memory pack status and secret-name listings as JSON. Each
 * property's wire name is fixed by JsonPropertyName, so renaming a C# property does not change its
 * JSON key. The status response nests section and item records, and each level keeps its own list
 * of unresolved references beside the top-level list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Environment is a single item, unlike the agent, workflow, team and skill lists. Error is the
/// only optional parameter and defaults to null.
/// </summary>
public sealed record MemoryPackStatusResponse(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("rootKind")] string RootKind,
    [property: JsonPropertyName("rootRawValue")] string RootRawValue,
    [property: JsonPropertyName("rootWritable")] bool RootWritable,
    [property: JsonPropertyName("sections")] IReadOnlyList<MemoryPackSectionDto> Sections,
    [property: JsonPropertyName("agents")] IReadOnlyList<MemoryPackItemDto> Agents,
    [property: JsonPropertyName("workflows")] IReadOnlyList<MemoryPackItemDto> Workflows,
    [property: JsonPropertyName("teams")] IReadOnlyList<MemoryPackItemDto> Teams,
    [property: JsonPropertyName("skills")] IReadOnlyList<MemoryPackItemDto> Skills,
    [property: JsonPropertyName("environment")] MemoryPackItemDto Environment,
    [property: JsonPropertyName("unresolvedReferences")] IReadOnlyList<string> UnresolvedReferences,
    [property: JsonPropertyName("secretNames")] IReadOnlyList<string> SecretNames,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// Carries names only, with Error defaulting to null.
/// </summary>
public sealed record MemoryPackSecretsResponse(
    [property: JsonPropertyName("names")] IReadOnlyList<string> Names,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// LastModifiedMs is written under the key "lastModified" and is nullable, so a section may carry
/// no timestamp; State is free text rather than an enum.
/// </summary>
public sealed record MemoryPackSectionDto(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("lastModified")] long? LastModifiedMs,
    [property: JsonPropertyName("unresolvedReferences")] IReadOnlyList<string> UnresolvedReferences);

/// <summary>
/// Shares the slug, state, bytes, lastModified and unresolvedReferences keys with the section
/// record, but has a file name instead of a title and required flag.
/// </summary>
public sealed record MemoryPackItemDto(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("lastModified")] long? LastModifiedMs,
    [property: JsonPropertyName("unresolvedReferences")] IReadOnlyList<string> UnresolvedReferences);
