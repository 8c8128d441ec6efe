using System.Text.Json.Serialization;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// One capability call that a guest (through the extension host) or the host itself asks the broker
/// to evaluate. Operation and Bundle are always set; the other fields belong to single operations.
/// </summary>
public sealed record BrokerRequest
{
    public required string Operation { get; init; }
    public required CapabilityBundle Bundle { get; init; }
    public ExtensionExecutionContext? Execution { get; init; }
    public string? Digest { get; init; }
    public SandboxBudgets? Budgets { get; init; }
    public CancellationToken Cancellation { get; init; }

    public string? Handle { get; init; }
    public string? Key { get; init; }
    public string? Value { get; init; }
    public string? Level { get; init; }
    public string? Message { get; init; }
    public string? DataJson { get; init; }

    public string? Url { get; init; }
    public string? Method { get; init; }
    public bool Redirect { get; init; }
    public string? Body { get; init; }
    public string? ContentType { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public IReadOnlyDictionary<string, string>? Query { get; init; }
    public IReadOnlyDictionary<string, string>? UrlVariables { get; init; }
    public int? TimeoutMs { get; init; }
    public int? MaxResponseBytes { get; init; }
    public int? AcceptedStatusMin { get; init; }
    public int? AcceptedStatusMax { get; init; }
    public string? ResponseMode { get; init; }
    public string? IdempotencyPolicy { get; init; }
    public string? IdempotencyKey { get; init; }
    public string? AuthHeader { get; init; }
    public string? AuthScheme { get; init; }

    public string? Root { get; init; }
    public bool Recursive { get; init; }
    public string? WatchId { get; init; }

    public string? EventType { get; init; }
    public int? SchemaVersion { get; init; }
    public string? SubjectKind { get; init; }
    public string? SubjectId { get; init; }
    public string? CorrelationId { get; init; }
    public string? CausationId { get; init; }

    public string? ToolName { get; init; }
    public bool InvokeConfirmation { get; init; }
    public string? ConfirmationToken { get; init; }
    public string? Transport { get; init; }
    public string? RequestedAccount { get; init; }
    public string? RequestedExtension { get; init; }
}

/// <summary>The broker's answer: allowed or denied with a stable code, a payload and its audit record.</summary>
public sealed record BrokerResult(
    bool Allow,
    string Code,
    string? Payload = null,
    BrokerAuditRecord? AuditRecord = null,
    string? ErrorJson = null,
    string? Outcome = null,
    int? HttpStatus = null)
{
    public static BrokerResult Ok(string? payload = null, BrokerAuditRecord? auditRecord = null, int? httpStatus = null) =>
        new(true, BrokerCodes.Allow, payload, auditRecord, HttpStatus: httpStatus);

    /// <summary>A denial carries no payload but its error JSON, when there is one.</summary>
    public static BrokerResult Denied(
        string code,
        BrokerAuditRecord? auditRecord = null,
        string? errorJson = null,
        string? outcome = null,
        int? httpStatus = null) =>
        new(false, code, errorJson, auditRecord, errorJson, outcome, httpStatus);
}

/// <summary>
/// One audit line. Secrets never appear here: Handle names a secret or stream, never its value.
/// </summary>
public sealed record BrokerAuditRecord(
    string Kind,
    string Decision,
    string? Operation,
    string? Permission,
    string? AccountId,
    string? PackageId,
    string? Host,
    string? Handle,
    string? Digest,
    bool Redacted,
    string? CallingApplicationId = null)
{
    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Keeps every audit record in memory, in order; the broker's default sink.</summary>
public sealed class RecordingAuditSink : IBrokerAuditSink
{
    private readonly List<BrokerAuditRecord> _records = [];

    public IReadOnlyList<BrokerAuditRecord> Records
    {
        get { lock (_records) return _records.ToArray(); }
    }

    public void Write(BrokerAuditRecord record)
    {
        lock (_records) _records.Add(record);
    }
}

/// <summary>An outbound HTTP call after every broker check, bound to the pinned addresses.</summary>
public sealed record BrokerHttpWireRequest(
    string Method,
    Uri Uri,
    IReadOnlyList<System.Net.IPAddress> PinnedAddresses,
    IReadOnlyDictionary<string, string> Headers,
    string? Body,
    string? ContentType,
    int MaxResponseBytes,
    int TimeoutMs,
    byte[]? BodyBytes = null,
    bool AllowPlainHttp = false);

/// <summary>A failure while starting or reading a broker HTTP stream; Code is a BrokerCodes value.</summary>
public sealed class BrokerHttpStreamException(string code, string? message = null, Exception? inner = null)
    : Exception(message ?? code, inner)
{
    public string Code { get; } = code;
}

/// <summary>The fs.handle / fs.watch / fs.unwatch request, from the request fields or its message JSON.</summary>
public sealed class FsWatchRequest
{
    [JsonPropertyName("contractKind")] public string ContractKind { get; set; } = "fs-watch-request";
    [JsonPropertyName("operation")] public string Operation { get; set; } = "";
    [JsonPropertyName("handle")] public string Handle { get; set; } = "";
    [JsonPropertyName("root")] public string? Root { get; set; }
    [JsonPropertyName("recursive")] public bool? Recursive { get; set; }
    [JsonPropertyName("watchId")] public string? WatchId { get; set; }
}
