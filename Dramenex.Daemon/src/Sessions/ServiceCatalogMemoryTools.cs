/*
 * Declares the immutable JSON request shapes for memory-pack operations: writing an entry, setting
 * env values, installing an example, and working with secrets. Each shape locates its target by
 * workspace id, working directory and memory root.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.ServiceCatalog;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so camelCase keys
/// such as "workspaceId" bind. Every field is nullable, so a missing key deserializes to null and
/// must be checked by the consumer.
/// </summary>
public sealed record MemoryPackWriteRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("slug")] string? Slug,
    [property: JsonPropertyName("content")] string? Content);

/// <summary>
/// Values maps to nullable strings, so a JSON null entry arrives as a null value instead of failing
/// deserialization.
/// </summary>
public sealed record MemoryPackEnvRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("values")] IDictionary<string, string?>? Values);

/// <summary>
/// Overwrite is a bool? so an absent key stays null and can be told apart from an explicit false.
/// </summary>
public sealed record MemoryPackInstallExampleRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("example")] string? Example,
    [property: JsonPropertyName("overwrite")] bool? Overwrite);

public sealed record MemoryPackSecretsRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot);

/// <summary>
/// Name and Value are optional in the JSON, and nothing in this record requires them.
/// </summary>
public sealed record MemoryPackSetSecretRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("value")] string? Value);

public sealed record MemoryPackDeleteSecretRequest(
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId,
    [property: JsonPropertyName("cwd")] string? Cwd,
    [property: JsonPropertyName("memoryRoot")] string? MemoryRoot,
    [property: JsonPropertyName("name")] string? Name);
