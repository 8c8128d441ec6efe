/*
 * Turns a redacted Node test report in JSON into the shared structured report. Normalize checks
 * the schema version, the tests array, and the optional top-level status and normalized members.
 * It reads each test case through the String, Long and OptionalString helpers and derives a
 * summary status from the case statuses. It then rejects any supplied status that disagrees and
 * passes the result to ExecutionResultManifestPolicy.ValidateStructuredReport before returning it.
 * Rejections raised here are ArgumentExceptions whose message names a short reason.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Execution;

/// <summary>Normalizes one raw test-report format into the shared structured report.</summary>
public interface IExecutionTestReportAdapter
{
    string Format { get; }
    ExecutionStructuredTestReport Normalize(JsonElement redactedReport);
}

public sealed class NodeJsonExecutionTestReportAdapter : IExecutionTestReportAdapter
{
    public const string SupportedFormat = "node-test-json-v1";
    public const string TestReportSchemaVersion = "node-test-report.v1";

    public string Format => SupportedFormat;

    public ExecutionStructuredTestReport Normalize(JsonElement redactedReport)
    {
        // schemaVersion must be present, must be a string, and must equal node-test-report.v1
        // under an ordinal comparison.
        if (redactedReport.ValueKind != JsonValueKind.Object || !redactedReport.TryGetProperty("schemaVersion", out var schemaVersion)
            || schemaVersion.ValueKind != JsonValueKind.String || schemaVersion.GetString() != TestReportSchemaVersion)
        {
            throw new ArgumentException("Execution test report rejected: unsupported_report_schema", nameof(redactedReport));
        }
        // An array of more than 20000 entries is rejected before any case is read. An empty array
        // is allowed and yields an unknown summary.
        if (!redactedReport.TryGetProperty("tests", out var tests) || tests.ValueKind != JsonValueKind.Array || tests.GetArrayLength() > 20000)
        {
            throw new ArgumentException("Execution test report rejected: test_list_invalid", nameof(redactedReport));
        }
        string? supplied = null;
        // status is optional. When present it must be a string, and it is compared with the
        // derived summary further down.
        if (redactedReport.TryGetProperty("status", out var suppliedElement))
        {
            if (suppliedElement.ValueKind != JsonValueKind.String)
            {
                throw new ArgumentException("Execution test report rejected: summary_status_invalid", nameof(redactedReport));
            }
            supplied = suppliedElement.GetString();
        }
        // Only the type of normalized is checked: it may be absent, true or false.
        if (redactedReport.TryGetProperty("normalized", out var normalized) && normalized.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw new ArgumentException("Execution test report rejected: normalized_flag_invalid", nameof(redactedReport));
        }
        var cases = new List<ExecutionTestCase>();
        foreach (var item in tests.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("Execution test report rejected: test_case_invalid", nameof(redactedReport));
            }
            var name = String(item, "name");
            var caseStatus = String(item, "status");
            var duration = Long(item, "durationMilliseconds");
            var failureMessage = OptionalString(item, "failureMessage");
            var failureCode = OptionalString(item, "failureCode");
            cases.Add(new ExecutionTestCase(name, caseStatus, duration, failureMessage, failureCode));
        }
        // Cases whose status is outside the four counted values are kept, but they fall into none
        // of the counts.
        var passed = cases.Count(item => item.Status == "passed");
        var failed = cases.Count(item => item.Status == "failed");
        var skipped = cases.Count(item => item.Status == "skipped");
        var unknown = cases.Count(item => item.Status == "unknown");
        // Failure takes precedence over unknown, unknown over skipped, and passed is the fallback.
        // For example, passed, skipped, skipped gives passed; skipped, skipped gives skipped; and
        // passed, unknown, failed gives failed.
        var status = cases.Count == 0
            ? "unknown"
            : failed > 0 ? "failed" : unknown > 0 ? "unknown" : skipped == cases.Count ? "skipped" : "passed";
        // The comparison is ordinal, so a supplied "Passed" does not match a derived "passed".
        if (supplied is not null && !string.Equals(supplied, status, StringComparison.Ordinal))
        {
            throw new ArgumentException("Execution test report rejected: summary_status_mismatch", nameof(redactedReport));
        }

        var report = new ExecutionStructuredTestReport(
            "dramenex.test-report.v1",
            status,
            cases.Count,
            passed,
            failed,
            skipped,
            unknown,
            cases,
            null);
        ExecutionResultManifestPolicy.ValidateStructuredReport(report, status);
        return report;
    }

    /// <summary>
    /// Reads a required string member. An absent or non-string value throws with a message ending
    /// in missing_ plus the property name, e.g. missing_name.
    /// </summary>
    private static string String(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException($"Execution test report rejected: missing_{property}");
        }
        return value.GetString()!;
    }

    /// <summary>
    /// An absent member gives null. A present value must parse as a whole Int64 of zero or more, so
    /// 1.5 or -3 throw invalid_durationMilliseconds.
    /// </summary>
    private static long? Long(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value))
        {
            return null;
        }
        if (!value.TryGetInt64(out var parsed) || parsed < 0)
        {
            throw new ArgumentException($"Execution test report rejected: invalid_{property}");
        }
        return parsed;
    }

    private static string? OptionalString(JsonElement item, string property)
    {
        // An absent member and JSON null are both treated as null. Any other non-string kind is
        // rejected.
        if (!item.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException($"Execution test report rejected: invalid_{property}");
        }
        return value.GetString();
    }
}
