/*
 * Immutable records that describe project tools: an inventory entry serialized under lower-case
 * JSON names, plus two results that pair the inventory with diagnostics, one for a validity check
 * and one for a load that also returns tool definitions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

public sealed record ProjectToolInventoryItem(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("readOnly")] bool ReadOnly,
    [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description);

public sealed record ProjectToolValidationResult(bool IsValid,
    IReadOnlyList<ProjectToolInventoryItem> Inventory, IReadOnlyList<string> Diagnostics);

public sealed record ProjectToolLoadResult(IReadOnlyList<ToolDefinition> Tools,
    IReadOnlyList<ProjectToolInventoryItem> Inventory, IReadOnlyList<string> Diagnostics);
