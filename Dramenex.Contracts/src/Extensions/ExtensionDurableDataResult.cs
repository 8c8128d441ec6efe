/*
 * Carries the outcome of one durable-data operation: an Ok flag, then optional code, pointer,
 * message and payload fields.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public readonly record struct ExtensionDurableDataResult(bool Ok, string? Code = null, string? Pointer = null, string? Message = null, JsonElement? Guest = null, JsonElement? Value = null, JsonElement? Export = null, string? NamespaceHandle = null, string? TransactionId = null, JsonElement? Blob = null);
