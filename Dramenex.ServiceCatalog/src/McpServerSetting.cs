/*
 * Immutable record describing one MCP server setting, with its kind, type, default, choices and
 * template binding.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

public sealed record McpServerSetting(
    string Name,
    string Kind,
    string Description,
    bool Required,
    bool Secret,
    string Type,
    string DefaultValue,
    bool HasDefaultValue,
    IReadOnlyList<string> Choices,
    string TemplateBinding);
