/*
 * Defines the immutable JSON shapes for the bundled local runtime's session and model endpoints,
 * as records nested in the partial BundledLocalRuntime class. Each attribute fixes a camelCase
 * wire name, so renaming a C# property does not change the JSON contract. Nullable members stay
 * null when their key is absent, which lets callers tell an omitted field from an explicit false
 * or empty value. ServedModelOption is internal while the request bodies are private, and its
 * defaults fill in any field that a constructor call leaves out.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record ImportSessionBody;

    /// <summary>
    /// CreatedAt is a nullable long, so an item without createdAt binds with null, while Seq is a
    /// non-nullable int and becomes 0 when the key is missing.
    /// </summary>
    private sealed record ImportSessionMessageItem(
        [property: System.Text.Json.Serialization.JsonPropertyName("seq")] int Seq,
        [property: System.Text.Json.Serialization.JsonPropertyName("localId")] string LocalId,
        [property: System.Text.Json.Serialization.JsonPropertyName("content")] string Content,
        [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] long? CreatedAt);

    /// <summary>
    /// Unlike the other records, Archived has no JsonPropertyName, so the key it binds to depends
    /// on the serializer options' naming and case rules.
    /// </summary>
    private sealed record ArchiveSessionBody(
        bool? Archived);

    /// <summary>
    /// Active and Thinking are separate nullable flags, so a body can set one and leave the other
    /// null.
    /// </summary>
    private sealed record SetSessionActiveBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("active")] bool? Active,
        [property: System.Text.Json.Serialization.JsonPropertyName("thinking")] bool? Thinking);

    private sealed record SetSessionAttentionBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("attention")] string? Attention);

    /// <summary>
    /// A missing models key yields a null list, which is distinct from an empty array.
    /// </summary>
    private sealed record SetProviderModelsBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("models")] IReadOnlyList<string>? Models);

    internal sealed partial record ServedModelOption(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("description")] string? Description = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("providerId")] string? ProviderId = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("providerLabel")] string? ProviderLabel = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("available")] bool Available = true,
        [property: System.Text.Json.Serialization.JsonPropertyName("reasoning")] bool? Reasoning = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("catalogMetadataAvailable")] bool CatalogMetadataAvailable = false,
        [property: System.Text.Json.Serialization.JsonPropertyName("modality")] string? Modality = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("listable")] bool Listable = true,
        [property: System.Text.Json.Serialization.JsonPropertyName("contextWindow")] int? ContextWindow = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("maxOutput")] int? MaxOutput = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("inputPricePerMTok")] double? InputPricePerMTok = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("outputPricePerMTok")] double? OutputPricePerMTok = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("cacheReadPricePerMTok")] double? CacheReadPricePerMTok = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("cacheWritePricePerMTok")] double? CacheWritePricePerMTok = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("capabilities")] IReadOnlyList<string>? Capabilities = null);
}
