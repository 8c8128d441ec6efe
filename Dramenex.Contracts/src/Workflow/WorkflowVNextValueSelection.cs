/*
 * Checks and runs value-selection maps over JSON. A map is an object whose "kind" is literal,
 * first, count or sum. Validate reports publish-time diagnostics. Evaluate computes a JsonElement
 * result from an input and throws InvalidOperationException whose message is a map_* code. Sizes
 * are bounded without serializing anything: FitsWithin walks an element and counts the bytes of
 * its compact JSON form, through a counter that throws as soon as the limit would be passed.
 * Inputs are capped at 256 KiB and arrays at 4096 items, and most results pass through Seal for
 * the 64 KiB output cap.
 */
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextValueSelection
{
    /// <summary>
    /// RequireArray rejects array inputs with more items than this for first, count and sum.
    /// </summary>
    public const int MaxCollectionItems = 4096;
    /// <summary>
    /// Size cap in bytes of compact JSON, as measured by FitsWithin. Validate applies it to literal
    /// values and Seal applies it to results.
    /// </summary>
    public const int MaxOutputBytes = 65536;
    /// <summary>
    /// Evaluate checks the input against this cap before dispatching on the kind.
    /// </summary>
    public const int MaxInputBytes = 262144;

    public const string KindLiteral = "literal";
    public const string KindFirst = "first";
    public const string KindCount = "count";
    public const string KindSum = "sum";
    /// <summary>
    /// These codes become the messages of exceptions thrown during evaluation. MapOutputTooLarge is
    /// also reused as a diagnostic code by Validate.
    /// </summary>
    public const string MapKindUnsupported = "map_kind_unsupported";
    public const string MapValueMissing = "map_value_missing";
    public const string MapInputNotArray = "map_input_not_array";
    public const string MapItemNotNumber = "map_item_not_number";
    public const string MapResultNotFinite = "map_result_not_finite";
    public const string MapCollectionTooLarge = "map_collection_too_large";
    public const string MapOutputTooLarge = "map_output_too_large";
    public const string MapInputTooLarge = "map_input_too_large";
    public const string UnsupportedMapDiagnostic = "unsupported_map";
    public const string MissingMapValueDiagnostic = "missing_map_value";
    /// <summary>
    /// Comparison is ordinal, so "Sum" or "LITERAL" is not a supported kind.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
    {
        KindLiteral,
        KindFirst,
        KindCount,
        KindSum,
    };

    public static bool IsValueSelectionKind(string? kind) => kind is not null && Kinds.Contains(kind);
    /// <summary>
    /// Root values sit at depth 0, so measurement allows 64 levels of nested objects or arrays and
    /// treats anything deeper as too large.
    /// </summary>
    private const int MaxMeasuredDepth = 64;

    /// <summary>
    /// Returns at most one diagnostic, and an empty list when the map is acceptable. A non-object
    /// map or an unknown kind stops the check early. Only literal maps are examined further, for a
    /// present "value" and its size. The path argument prefixes the reported paths, e.g.
    /// "/map/value".
    /// </summary>
    public static IReadOnlyList<WorkflowDiagnostic> Validate(
        JsonElement map,
        string path = "/map")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (map.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error(UnsupportedMapDiagnostic, "Choose a supported map before publishing.", path));
            return diagnostics;
        }

        // ReadKind yields null when "kind" is absent or is not a string, and IsValueSelectionKind
        // then rejects it.
        var kind = ReadKind(map);
        if (!IsValueSelectionKind(kind))
        {
            diagnostics.Add(Error(
                UnsupportedMapDiagnostic,
                "Value selection supports literal, first, count and sum maps only.",
                path + "/kind"));
            return diagnostics;
        }

        // First, count and sum need nothing else from the map, because what they act on is only
        // known at evaluation.
        if (kind == KindLiteral)
        {
            if (!map.TryGetProperty("value", out var value))
            {
                diagnostics.Add(Error(MissingMapValueDiagnostic, "Literal maps require a typed value.", path + "/value"));
            }
            else if (!FitsWithin(value, MaxOutputBytes))
            {
                diagnostics.Add(Error(MapOutputTooLarge, $"Literal values are limited to {MaxOutputBytes} bytes of JSON.", path + "/value"));
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// Checks the kind, then the input size, then dispatches. An Undefined input (a default
    /// JsonElement) skips the size check, so a literal map can be evaluated with no input. The
    /// other kinds then fail in RequireArray with map_input_not_array.
    /// </summary>
    public static JsonElement Evaluate(JsonElement map, JsonElement input)
    {
        var kind = map.ValueKind == JsonValueKind.Object ? ReadKind(map) : null;
        if (!IsValueSelectionKind(kind))
        {
            throw Fail(MapKindUnsupported);
        }
        if (input.ValueKind != JsonValueKind.Undefined && !FitsWithin(input, MaxInputBytes))
        {
            throw Fail(MapInputTooLarge);
        }
        // The default arm can only be sum, because the kind was already checked against the
        // four-member set.
        return kind switch
        {
            KindLiteral => Literal(map),
            KindFirst => First(input),
            KindCount => Count(input),
            _ => Sum(input),
        };
    }

    /// <summary>
    /// Presence and size of the value are checked again here, because Evaluate does not depend on
    /// Validate having been run.
    /// </summary>
    static JsonElement Literal(JsonElement map) =>
        map.TryGetProperty("value", out var value) ? Seal(value) : throw Fail(MapValueMissing);

    /// <summary>
    /// Returns the first item, e.g. [7, 8] gives 7. An empty array gives a JSON null.
    /// </summary>
    static JsonElement First(JsonElement input)
    {
        var items = RequireArray(input);
        // The null result is built directly without Seal, since its four bytes are far below the
        // output cap.
        return items.GetArrayLength() is 0 ? Build(writer => writer.WriteNullValue()) : Seal(items[0]);
    }

    /// <summary>
    /// The count is at most 4096 after RequireArray, so the number written is always small.
    /// </summary>
    static JsonElement Count(JsonElement input)
    {
        var count = RequireArray(input).GetArrayLength();
        return Seal(Build(writer => writer.WriteNumberValue(count)));
    }

    /// <summary>
    /// Works in two passes. The first pass rejects any non-number before adding anything, so [1,
    /// "x"] reports map_item_not_number rather than a numeric failure. The second pass adds the
    /// items as doubles, e.g. [1, 2.5] gives 3.5 and [] gives 0. [1e308, 1e308] overflows to
    /// infinity and fails with map_result_not_finite.
    /// </summary>
    static JsonElement Sum(JsonElement input)
    {
        var items = RequireArray(input);
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind is not JsonValueKind.Number)
            {
                throw Fail(MapItemNotNumber);
            }
        }
        double total = 0;
        foreach (var item in items.EnumerateArray())
        {
            // Numbers that cannot be read as a finite double fail here, before they reach the
            // running total.
            if (!item.TryGetDouble(out var amount) || !double.IsFinite(amount))
            {
                throw Fail(MapResultNotFinite);
            }
            total += amount;
            if (!double.IsFinite(total))
            {
                throw Fail(MapResultNotFinite);
            }
        }
        return Seal(Build(writer => writer.WriteNumberValue(total)));
    }

    /// <summary>
    /// The type is checked before the length, so a non-array input is never measured.
    /// </summary>
    static JsonElement RequireArray(JsonElement input)
    {
        if (input.ValueKind is not JsonValueKind.Array)
        {
            throw Fail(MapInputNotArray);
        }
        if (input.GetArrayLength() > MaxCollectionItems)
        {
            throw Fail(MapCollectionTooLarge);
        }
        return input;
    }

    /// <summary>
    /// Clone gives an element that stays valid after the caller's JsonDocument is disposed.
    /// </summary>
    static JsonElement Seal(JsonElement value)
    {
        if (!FitsWithin(value, MaxOutputBytes))
        {
            throw Fail(MapOutputTooLarge);
        }
        return value.Clone();
    }

    static string? ReadKind(JsonElement map) =>
        map.TryGetProperty("kind", out var kind) && kind.ValueKind is JsonValueKind.String
            ? kind.GetString()
            : null;

    /// <summary>
    /// Writes a single value into a byte buffer, then parses it back. The parsed root is cloned
    /// because the temporary document is disposed when the method returns.
    /// </summary>
    static JsonElement Build(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>(32);
        // Disposing the writer flushes it. Without the disposal, the buffer could still be empty
        // when Parse reads it.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            write(writer);
        }
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns false when the limit would be exceeded, when nesting is too deep, or when a value
    /// kind cannot be measured (such as Undefined).
    /// </summary>
    private static bool FitsWithin(JsonElement value, int limit)
    {
        var counter = new LimitedByteCounter(limit);
        try
        {
            CountStringifiedJson(value, counter, 0);
            return true;
        }
        catch (MeasurementLimitExceededException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Counts as compact JSON would be written. Braces and brackets count one byte each, as do the
    /// commas between members or items and the colon after each property name. Names and strings go
    /// through AddJsonString. For example, {"a":[1,true]} counts 1+3+1+1+1+1+4+1+1 = 14 bytes,
    /// which is its exact length.
    /// </summary>
    private static void CountStringifiedJson(
        JsonElement value,
        LimitedByteCounter counter,
        int depth)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // The depth is checked before anything is counted, so over-deep nesting fails even
                // when the byte total is tiny.
                if (depth >= MaxMeasuredDepth)
                {
                    throw new MeasurementLimitExceededException();
                }
                counter.AddByte();
                var firstProperty = true;
                foreach (var property in value.EnumerateObject())
                {
                    if (!firstProperty)
                    {
                        counter.AddByte();
                    }
                    firstProperty = false;
                    counter.AddJsonString(property.Name);
                    counter.AddByte();
                    CountStringifiedJson(property.Value, counter, depth + 1);
                }
                counter.AddByte();
                break;
            case JsonValueKind.Array:
                if (depth >= MaxMeasuredDepth)
                {
                    throw new MeasurementLimitExceededException();
                }
                counter.AddByte();
                var firstItem = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!firstItem)
                    {
                        counter.AddByte();
                    }
                    firstItem = false;
                    CountStringifiedJson(item, counter, depth + 1);
                }
                counter.AddByte();
                break;
            case JsonValueKind.String:
                counter.AddJsonString(value.GetString() ?? string.Empty);
                break;
            case JsonValueKind.Number:
                // The raw number text is ASCII, so its character count equals its byte count.
                counter.Add(value.GetRawText().Length);
                break;
            case JsonValueKind.True:
                counter.Add(4);
                break;
            case JsonValueKind.False:
                counter.Add(5);
                break;
            case JsonValueKind.Null:
                counter.Add(4);
                break;
            default:
                throw new InvalidOperationException("The JSON value cannot be measured.");
        }
    }

    /// <summary>
    /// This exception is private and always caught by FitsWithin, so callers only ever see false.
    /// </summary>
    private sealed class MeasurementLimitExceededException : Exception;

    /// <summary>
    /// Keeps a running total that never exceeds the limit.
    /// </summary>
    private sealed class LimitedByteCounter(int limit)
    {
        private int written;

        public void Add(int count)
        {
            // Comparing against the remaining capacity avoids the integer overflow that written +
            // count could cause.
            if (count > limit - written)
            {
                throw new MeasurementLimitExceededException();
            }
            written += count;
        }

        public void AddByte() => Add(1);

        public void AddJsonString(string value)
        {
            Add(2);
            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                if (character is '\\' or '"' or '\b' or '\f' or '\n' or '\r' or '\t')
                {
                    Add(2);
                }
                else if (character < ' ')
                {
                    Add(6);
                }
                else if (char.IsHighSurrogate(character))
                {
                    if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                    {
                        Add(4);
                        index++;
                    }
                    else
                    {
                        Add(6);
                    }
                }
                else if (char.IsLowSurrogate(character))
                {
                    Add(6);
                }
                else if (character <= 0x7F)
                {
                    Add(1);
                }
                else if (character <= 0x7FF)
                {
                    Add(2);
                }
                else
                {
                    Add(3);
                }
            }
        }
    }

    /// <summary>
    /// The code is carried as the exception message, so callers tell failures apart by their
    /// Message.
    /// </summary>
    static InvalidOperationException Fail(string code) => new(code);

    static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);
}
