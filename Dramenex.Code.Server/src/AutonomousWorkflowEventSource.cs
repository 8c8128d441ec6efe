/*
 * Defines the request and page shapes for observing an MCP collection, an observer that finds
 * nothing, exceptions for workflow payload and trigger-consent failures, and a consent record for
 * an event source.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Cursor and snapshot are passed as raw JSON text, and either may be null.
/// </summary>
internal sealed record McpObservationRequest(
    string AccountId,
    string WorkspaceId,
    string SourceId,
    string Collection,
    string? CursorJson,
    string? SnapshotJson);

internal sealed record McpObservationPage(
    IReadOnlyList<McpObservedItem> Items,
    string? NextCursorJson,
    string? NextSnapshotJson);

/// <summary>
/// Every call returns an empty page with null next cursor and snapshot; the request and token are
/// not read.
/// </summary>
internal sealed class NullMcpCollectionObserver : IMcpCollectionObserver
{
    public Task<McpObservationPage> ObserveAsync(
        McpObservationRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new McpObservationPage(
            Array.Empty<McpObservedItem>(),
            null,
            null));
}

internal sealed class WorkflowPayloadException(string message)
    : InvalidOperationException(message);

internal sealed class WorkflowTriggerConsentException : InvalidOperationException
{
    /// <summary>
    /// The code string also serves as the exception message.
    /// </summary>
    public WorkflowTriggerConsentException(string code) : base(code) => Code = code;
    public string Code { get; }
}

internal sealed record WorkflowEventSourceConsent(
    string PackageId,
    string EventType,
    int SchemaVersion,
    string Scope);
