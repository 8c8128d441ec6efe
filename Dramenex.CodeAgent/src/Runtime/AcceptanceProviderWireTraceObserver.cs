/*
 * Writes an opt-in NDJSON trace of provider requests: one JSON line per row, holding filtered
 * request metadata, response status and reasoning-summary counts. FromProcessEnvironment and
 * FromConfiguration validate the settings and canonicalize the path, then return one shared
 * observer per path for the whole process. When a dispatch limit is set, RecordDispatchAttempt
 * spends the dispatch budget and Record adds response rows. Both write through
 * WriteTraceRecordLocked while holding _gate. With a limit, any parse, serialization or write
 * failure sets a lasting flag that blocks every later dispatch and record.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Optional fail-closed NDJSON observation of request metadata and bounded response status data.
/// </summary>
internal sealed partial class AcceptanceProviderWireTraceObserver : IDisposable
{
    /// <summary>
    /// The opt-in value must be exactly "1". Any other value means no observer is returned, unless
    /// a dispatch limit is also set, in which case the configuration is rejected.
    /// </summary>
    internal const string CellOptInVariable = "DRAMENEX_ACCEPTANCE_CELL";
    internal const string OutputRootVariable = "DRAMENEX_ACCEPTANCE_OUTPUT_ROOT";
    internal const string TracePathVariable = "DRAMENEX_ACCEPTANCE_PROVIDER_WIRE_TRACE_PATH";
    internal const string DispatchLimitVariable = "DRAMENEX_ACCEPTANCE_PROVIDER_POST_LIMIT";
    internal const string TraceFileName = "native-session-controls-provider-wire.ndjson";
    /// <summary>
    /// Caps the rows written to one trace file. SafeIdentifier calls also use it as the longest
    /// identifier length accepted.
    /// </summary>
    internal const int MaximumRecords = 128;
    /// <summary>
    /// Upper bound on a configured dispatch limit, checked both when the environment value is
    /// parsed and in the constructor.
    /// </summary>
    internal const int MaximumDispatchAttempts = 64;

    /// <summary>
    /// Holds one observer per canonical trace path. On Windows keys compare case-insensitively, so
    /// differently cased spellings of one path share an instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AcceptanceProviderWireTraceObserver> ProcessInstances =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Makes lookup-then-insert in FromConfiguration and lookup-then-remove in Dispose atomic as
    /// pairs, which the concurrent dictionary alone does not.
    /// </summary>
    private static readonly object ProcessInstancesGate = new();
    /// <summary>
    /// Web defaults give each row camelCase property names, so RequestId is written as "requestId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    /// <summary>
    /// Null turns dispatch tracking off: RecordDispatchAttempt returns 0 and failures never set the
    /// blocking flag.
    /// </summary>
    private readonly int? _dispatchAttemptLimit;
    /// <summary>
    /// Guards the stream, counters and flags below. Every write to the file happens while holding
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private FileStream? _stream;
    private int _recordCount;
    private int _dispatchAttemptCount;
    /// <summary>
    /// Once set it is never cleared. It is only ever set when a dispatch limit exists, and from
    /// then on RecordDispatchAttempt and Record both throw.
    /// </summary>
    private bool _dispatchTraceFailed;
    /// <summary>
    /// Set when this instance creates the file with CreateNew. CanReuse compares it with whether
    /// something exists at the path.
    /// </summary>
    private bool _ownsTraceFile;
    private bool _disposed;

    internal AcceptanceProviderWireTraceObserver(string path, int? dispatchAttemptLimit = null)
    {
        // A null limit passes this pattern. Only a supplied value outside 1 to 64 is rejected.
        if (dispatchAttemptLimit is < 1 or > MaximumDispatchAttempts)
        {
            throw new ArgumentOutOfRangeException(nameof(dispatchAttemptLimit));
        }

        _path = path;
        _dispatchAttemptLimit = dispatchAttemptLimit;
    }

    internal int DispatchAttemptCount
    {
        get
        {
            lock (_gate)
            {
                return _dispatchAttemptCount;
            }
        }
    }

    /// <summary>
    /// Reserves the next dispatch slot. It parses the request, then checks disposal, the failure
    /// flag and the budget. It writes a row with status 0 and the new attempt number, and only then
    /// advances the counter. A failed write therefore spends no budget but blocks all later
    /// dispatches. With limit 2, calls return 1 and 2, and the third throws the budget exception.
    /// </summary>
    internal int RecordDispatchAttempt(
        string serializedRequest,
        string? requestId,
        string? turnId,
        string? acceptedMessageId,
        string? integrationAccountId)
    {
        if (_dispatchAttemptLimit is null)
        {
            return 0;
        }

        RequestMetadata request;
        try
        {
            // A request that is not parseable JSON marks the trace failed before the exception is
            // rethrown, so this dispatch and every later one are refused.
            request = ParseRequestMetadata(serializedRequest);
        }
        catch
        {
            MarkDispatchTraceFailed();
            throw;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AcceptanceProviderWireTraceObserver));
            }

            if (_dispatchTraceFailed)
            {
                throw new InvalidOperationException(
                    "Acceptance provider wire trace failed; further provider dispatches are blocked.");
            }

            if (_dispatchAttemptCount >= _dispatchAttemptLimit.Value)
            {
                throw new AcceptanceProviderDispatchBudgetExceededException(
                    _dispatchAttemptLimit.Value);
            }

            // Computed ahead of the write so the counter only advances after the row has been
            // flushed.
            var nextDispatchAttempt = _dispatchAttemptCount + 1;
            try
            {
                // An identifier that fails validation is replaced by a random 32-hex-digit GUID,
                // so every row still carries a request id.
                var traceRequestId = SafeIdentifier(requestId, MaximumRecords)
                    ?? Guid.NewGuid().ToString("N");
                WriteTraceRecordLocked(new TraceRecord(
                    traceRequestId,
                    SafeIdentifier(turnId, MaximumRecords),
                    SafeIdentifier(acceptedMessageId, MaximumRecords),
                    SafeIdentifier(integrationAccountId, MaximumRecords),
                    SafeModel(request.Model),
                    SafeEffort(request.ReasoningEffort),
                    SafeTier(request.ServiceTier),
                    0,
                    null,
                    null,
                    0,
                    0,
                    nextDispatchAttempt));
            }
            catch
            {
                // Covers any exception raised inside the try, including those
                // WriteTraceRecordLocked already flagged.
                _dispatchTraceFailed = true;
                throw;
            }
            _dispatchAttemptCount = nextDispatchAttempt;
            return nextDispatchAttempt;
        }
    }

    public static AcceptanceProviderWireTraceObserver? FromProcessEnvironment() =>
        FromConfiguration(
            Environment.GetEnvironmentVariable(CellOptInVariable),
            Environment.GetEnvironmentVariable(OutputRootVariable),
            Environment.GetEnvironmentVariable(TracePathVariable),
            Environment.GetEnvironmentVariable(DispatchLimitVariable));

    /// <summary>
    /// The dispatch limit is validated before the opt-in check, so a limit set without opt-in "1"
    /// is an error rather than being ignored. NumberStyles.None rejects signs, spaces and
    /// separators: "+5" and " 5" fail, while "05" parses as 5.
    /// </summary>
    internal static AcceptanceProviderWireTraceObserver? FromConfiguration(
        string? cellOptIn,
        string? outputRoot,
        string? tracePath,
        string? dispatchLimit = null)
    {
        int? configuredDispatchLimit = null;
        if (dispatchLimit is not null)
        {
            if (!string.Equals(cellOptIn, "1", StringComparison.Ordinal) ||
                !int.TryParse(
                    dispatchLimit,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var parsedDispatchLimit) ||
                parsedDispatchLimit is < 1 or > MaximumDispatchAttempts)
            {
                throw new InvalidOperationException(
                    "Acceptance provider wire trace configuration is invalid.");
            }

            configuredDispatchLimit = parsedDispatchLimit;
        }

        if (!string.Equals(cellOptIn, "1", StringComparison.Ordinal))
        {
            return null;
        }

        if (!TryCanonicalizePath(outputRoot, tracePath, out var canonicalPath))
        {
            throw new InvalidOperationException(
                "Acceptance provider wire trace configuration is invalid.");
        }

        lock (ProcessInstancesGate)
        {
            var traceExists = File.Exists(canonicalPath) || Directory.Exists(canonicalPath);
            // A cached observer is returned only if it is not disposed and has the same limit. The
            // state on disk must also match it: a file must exist if it has written one, and
            // nothing may exist at the path if it has not.
            if (ProcessInstances.TryGetValue(canonicalPath, out var existing))
            {
                if (existing.CanReuse(traceExists, configuredDispatchLimit))
                {
                    return existing;
                }

                throw new InvalidOperationException(
                    "Acceptance provider wire trace configuration is invalid.");
            }

            // A new observer never appends to or replaces an existing file or directory at the
            // canonical path.
            if (traceExists)
            {
                throw new InvalidOperationException(
                    "Acceptance provider wire trace configuration is invalid.");
            }

            var observer = new AcceptanceProviderWireTraceObserver(
                canonicalPath,
                configuredDispatchLimit);
            ProcessInstances[canonicalPath] = observer;
            return observer;
        }
    }

    /// <summary>
    /// Applies the same path checks a new observer gets, without registering one: the path must
    /// canonicalize, and no file or directory may exist there. The process registry is not
    /// consulted.
    /// </summary>
    internal static bool TryValidatePath(
        string? outputRoot,
        string? tracePath,
        out string? canonicalTracePath)
    {
        canonicalTracePath = null;
        if (!TryCanonicalizePath(outputRoot, tracePath, out var path))
        {
            return false;
        }
        if (File.Exists(path) || Directory.Exists(path))
        {
            return false;
        }

        canonicalTracePath = path;
        return true;
    }

    /// <summary>
    /// Writes one row combining request metadata with response status and reasoning-summary counts.
    /// Unlike RecordDispatchAttempt, it never advances the counter. With a limit, the row carries
    /// the current attempt count; without one, the field is null and left out of the JSON.
    /// </summary>
    public void Record(
        string serializedRequest,
        string? requestId,
        string? turnId,
        string? acceptedMessageId,
        string? integrationAccountId,
        int responseStatus,
        string? responseModel,
        string? responseServiceTier,
        int reasoningSummaryBlockCount,
        int reasoningSummaryCharacterCount)
    {
        RequestMetadata request;
        try
        {
            request = ParseRequestMetadata(serializedRequest);
        }
        catch
        {
            MarkDispatchTraceFailed();
            throw;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AcceptanceProviderWireTraceObserver));
            }

            // The flag can only be true when a limit exists, since every place that sets it first
            // checks for one.
            if (_dispatchAttemptLimit is not null && _dispatchTraceFailed)
            {
                throw new InvalidOperationException(
                    "Acceptance provider wire trace failed; further provider dispatches are blocked.");
            }

            var traceRequestId = SafeIdentifier(requestId, MaximumRecords)
                ?? Guid.NewGuid().ToString("N");
            var traceTurnId = SafeIdentifier(turnId, MaximumRecords);
            var traceAcceptedMessageId = SafeIdentifier(acceptedMessageId, MaximumRecords);
            var traceAccountId = SafeIdentifier(integrationAccountId, MaximumRecords);
            var requestModel = SafeModel(request.Model);
            var requestEffort = SafeEffort(request.ReasoningEffort);
            var requestTier = SafeTier(request.ServiceTier);
            // Values outside the HTTP range 100 to 599 become 0, so -1 or 700 are stored as 0, the
            // same status that dispatch rows use.
            var status = responseStatus is >= 100 and <= 599 ? responseStatus : 0;
            var responseModelValue = SafeModel(responseModel);
            var responseTierValue = SafeTier(responseServiceTier);
            // These ceilings match the caps that CountReasoningSummary applies, so counts from
            // either source fall in the same range.
            var reasoningSummaryBlocks = Math.Clamp(reasoningSummaryBlockCount, 0, 1_000_000);
            var reasoningSummaryCharacters = Math.Clamp(
                reasoningSummaryCharacterCount,
                0,
                10_000_000);
            var row = new TraceRecord(
                traceRequestId,
                traceTurnId,
                traceAcceptedMessageId,
                traceAccountId,
                requestModel,
                requestEffort,
                requestTier,
                status,
                responseModelValue,
                responseTierValue,
                reasoningSummaryBlocks,
                reasoningSummaryCharacters,
                _dispatchAttemptLimit is null ? null : _dispatchAttemptCount);
            WriteTraceRecordLocked(row);
        }
    }

    /// <summary>
    /// The caller must hold _gate. Steps run in this order: record-cap check, serialization, lazy
    /// open, write. The file is created on the first row with CreateNew, so if a file appears at
    /// the path before then, the write fails instead of overwriting it. Every failure is reported
    /// as InvalidOperationException, and the original exception is discarded.
    /// </summary>
    private void WriteTraceRecordLocked(TraceRecord row)
    {
        byte[] bytes;
        // After 128 successful rows, each further write throws. With a limit, this also blocks all
        // later dispatches.
        if (_recordCount >= MaximumRecords)
        {
            if (_dispatchAttemptLimit is not null)
            {
                _dispatchTraceFailed = true;
            }

            throw new InvalidOperationException("Acceptance provider wire trace record limit was reached.");
        }

        try
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(row, JsonOptions);
        }
        catch
        {
            if (_dispatchAttemptLimit is not null)
            {
                _dispatchTraceFailed = true;
            }

            throw new InvalidOperationException(
                "Acceptance provider wire trace record could not be serialized.");
        }

        try
        {
            if (_stream is null)
            {
                _stream = new FileStream(
                    _path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read);
                _ownsTraceFile = true;
            }

            _stream.Write(bytes);
            _stream.WriteByte((byte)'\n');
            // Flushing to disk makes each row durable before the caller continues, for example
            // before a dispatch is counted.
            _stream.Flush(flushToDisk: true);
            // Incremented only after the flush, so the count reflects rows that reached the
            // stream.
            _recordCount++;
        }
        catch
        {
            if (_dispatchAttemptLimit is not null)
            {
                _dispatchTraceFailed = true;
            }

            throw new InvalidOperationException("Acceptance provider wire trace could not be written.");
        }
    }

    /// <summary>
    /// Takes _gate itself because callers reach it outside the lock, after a request fails to
    /// parse.
    /// </summary>
    private void MarkDispatchTraceFailed()
    {
        if (_dispatchAttemptLimit is null)
        {
            return;
        }

        lock (_gate)
        {
            _dispatchTraceFailed = true;
        }
    }

    /// <summary>
    /// Later record calls throw ObjectDisposedException. The registry entry is removed only while
    /// the path still maps to this exact instance, so a different observer registered under the
    /// path is kept. The two locks are taken one after the other, never nested.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _disposed = true;
                _stream?.Dispose();
                _stream = null;
            }
        }

        lock (ProcessInstancesGate)
        {
            if (ProcessInstances.TryGetValue(_path, out var current) && ReferenceEquals(current, this))
            {
                ProcessInstances.TryRemove(_path, out _);
            }
        }
    }

    /// <summary>
    /// Runs while FromConfiguration holds ProcessInstancesGate. Example: an observer that has
    /// written a row is reusable only while its file still exists, and one that has not written is
    /// reusable only while nothing exists at the path.
    /// </summary>
    private bool CanReuse(bool traceExists, int? expectedDispatchLimit)
    {
        lock (_gate)
        {
            return !_disposed &&
                traceExists == _ownsTraceFile &&
                expectedDispatchLimit == _dispatchAttemptLimit;
        }
    }

    /// <summary>
    /// Returns a pair of block count and character count. A null or non-array element gives [0, 0].
    /// Array items are copied into a list and passed to the shared counting overload.
    /// </summary>
    internal static int[] CountReasoningSummary(JsonElement? output)
    {
        if (output is not { ValueKind: JsonValueKind.Array } value)
        {
            return [0, 0];
        }
        var rawOutput = new List<JsonElement>();
        foreach (var item in value.EnumerateArray())
        {
            rawOutput.Add(item);
        }
        return CountReasoningSummary((IEnumerable<JsonElement>)rawOutput);
    }

    internal static int[] CountReasoningSummary(IReadOnlyList<JsonElement>? output)
    {
        if (output is null)
        {
            return [0, 0];
        }
        return CountReasoningSummary((IEnumerable<JsonElement>)output);
    }

    /// <summary>
    /// Counts only non-empty "text" strings inside the "summary" arrays of objects whose "type" is
    /// "reasoning"; any other item is skipped. One reasoning item with parts "ab" and "", plus a
    /// message item, gives [1, 2]. Blocks stop at 1,000,000, and characters are summed as long and
    /// capped at 10,000,000 to avoid int overflow.
    /// </summary>
    private static int[] CountReasoningSummary(IEnumerable<JsonElement> output)
    {
        var blocks = 0;
        var characters = 0;
        foreach (var item in output)
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("type", out var type) ||
                type.ValueKind != JsonValueKind.String ||
                type.GetString() != "reasoning" ||
                !item.TryGetProperty("summary", out var summary) ||
                summary.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var part in summary.EnumerateArray())
            {
                if (part.ValueKind != JsonValueKind.Object ||
                    !part.TryGetProperty("text", out var text) ||
                    text.ValueKind != JsonValueKind.String ||
                    string.IsNullOrEmpty(text.GetString()))
                {
                    continue;
                }

                if (blocks < 1_000_000)
                {
                    blocks++;
                }
                characters = (int)Math.Min(
                    10_000_000L,
                    (long)characters + text.GetString()!.Length);
            }
        }
        return [blocks, characters];
    }

    /// <summary>
    /// Missing or non-string properties give null rather than an error. Invalid JSON, or a root
    /// that is not an object (TryGetProperty throws for other kinds), ends in the catch and is
    /// rethrown as a single InvalidOperationException.
    /// </summary>
    private static RequestMetadata ParseRequestMetadata(string serializedRequest)
    {
        try
        {
            using var document = JsonDocument.Parse(serializedRequest);
            var root = document.RootElement;
            var model = ReadString(root, "model");
            var serviceTier = ReadString(root, "service_tier");
            string? effort = null;
            if (root.TryGetProperty("reasoning", out var reasoning) &&
                reasoning.ValueKind == JsonValueKind.Object)
            {
                effort = ReadString(reasoning, "effort");
            }

            return new RequestMetadata(model, effort, serviceTier);
        }
        catch
        {
            throw new InvalidOperationException(
                "Acceptance provider wire trace could not inspect the serialized request.");
        }
    }

    private static string? ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Returns the value unchanged, or null if it is empty, longer than the limit, or contains any
    /// control or whitespace character. For example, "turn 1" gives null.
    /// </summary>
    private static string? SafeIdentifier(string? value, int maximumLength)
    {
        if (value is null ||
            value.Length <= 0 ||
            value.Length > maximumLength ||
            !value.All(character => !char.IsControl(character) && !char.IsWhiteSpace(character)))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Accepts 1 to 160 ASCII letters and digits plus - . / : _ only, so "org/model-1.5" passes and
    /// "model v2" gives null.
    /// </summary>
    private static string? SafeModel(string? value)
    {
        if (value is null ||
            value.Length is <= 0 or > 160 ||
            !value.All(character =>
                char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '/' or ':' or '_'))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Only these exact lowercase values pass; "High" or an unlisted level gives null.
    /// </summary>
    private static string? SafeEffort(string? value) =>
        value is "none" or "minimal" or "low" or "medium" or "high" or "xhigh" or "max"
            ? value
            : null;

    /// <summary>
    /// Same exact-match filter for service tiers; any unlisted or differently cased tier gives
    /// null.
    /// </summary>
    private static string? SafeTier(string? value) =>
        value is "default" or "auto" or "flex" or "scale" or "fast" or "ultrafast" or "priority"
            ? value
            : null;

    private sealed record RequestMetadata(string? Model, string? ReasoningEffort, string? ServiceTier);
    /// <summary>
    /// The property order here is the order of fields in each JSON line. DispatchAttemptCount is
    /// omitted when null, which happens only when no dispatch limit is configured.
    /// </summary>
    private sealed record TraceRecord(
        string RequestId,
        string? TurnId,
        string? AcceptedMessageId,
        string? AccountId,
        string? Model,
        string? ReasoningEffort,
        string? ServiceTier,
        int ResponseStatus,
        string? ResponseModel,
        string? ResponseServiceTier,
        int ReasoningSummaryBlockCount,
        int ReasoningSummaryCharacterCount,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        int? DispatchAttemptCount);
}
