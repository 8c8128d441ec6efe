/*
 * Declares two immutable records, one holding a workflow log entry to write with optional JSON
 * fields and tracing identifiers, the other holding optional paging and filter values for reading
 * entries.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Only Level and Message are required; every other positional parameter defaults to null.
/// </summary>
internal sealed record WorkflowVNextLogWrite(
    string Level,
    string Message,
    JsonNode? Fields = null,
    string? NodeId = null,
    string? AttemptId = null,
    int? AttemptNumber = null,
    string? CorrelationId = null,
    string? CausationId = null,
    string? Source = null,
    string? EventKind = null,
    long? DueAt = null,
    string? ApplicationId = null);

/// <summary>
/// Every parameter defaults to null, so an instance can be built with no arguments.
/// </summary>
internal sealed record WorkflowVNextLogQuery(
    string? Cursor = null,
    int? Limit = null,
    string? Severity = null,
    string? Source = null,
    string? EventKind = null,
    string? NodeId = null,
    string? Query = null,
    long? From = null,
    long? To = null,
    string? CorrelationId = null,
    string? ApplicationId = null,
    string? CausationId = null);
