/*
 * Immutable record describing one argument of an MCP server, including its value, default,
 * placeholder, allowed choices and nested variables.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Generated record equality compares Choices and Variables by list reference, not by their items.
/// </summary>
public sealed record McpServerArgumentSetting(
    string Type,
    string Name,
    string ValueHint,
    string Description,
    bool Required,
    string Format,
    string Value,
    bool HasValue,
    bool Secret,
    string DefaultValue,
    bool HasDefaultValue,
    string Placeholder,
    bool HasPlaceholder,
    IReadOnlyList<string> Choices,
    bool IsRepeated,
    IReadOnlyList<McpServerArgumentVariableSetting> Variables,
    string Target,
    string PolicyCode);
