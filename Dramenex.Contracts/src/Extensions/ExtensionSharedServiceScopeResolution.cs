/*
 * Holds a result as an Ok flag and Status string, with optional code, pointer, message and raw
 * JSON sections.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// As a readonly record struct, it compares by value, and every member after Status defaults to
/// null when omitted.
/// </summary>
public readonly record struct ExtensionSharedServiceScopeResolution(
    bool Ok,
    string Status,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Blocker = null,
    JsonElement? Layers = null,
    JsonElement? Process = null,
    JsonElement? Binding = null,
    JsonElement? Isolation = null,
    JsonElement? Eviction = null,
    JsonElement? Store = null);
