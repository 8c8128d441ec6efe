/*
 * An immutable value record for a dependency-resolution outcome: a success flag and status, with
 * optional error details and raw JSON sections.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok and Status must be given; every other member defaults to null.
/// </summary>
public readonly record struct ExtensionDependencyResolution(
    bool Ok,
    string Status,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Blocker = null,
    JsonElement? Activation = null,
    JsonElement? Graph = null,
    JsonElement? Lock = null,
    JsonElement? UpdatePlan = null,
    JsonElement? UninstallImpact = null,
    JsonElement? OptionalUnsatisfied = null);
