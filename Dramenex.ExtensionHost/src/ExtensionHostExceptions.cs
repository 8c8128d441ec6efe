using System;
using System.Collections.Generic;

namespace Dramenex.ExtensionHost;

/// <summary>Typed first-party host failure. Accessible code/category; no process details.</summary>
public sealed class ExtensionHostFailureException : InvalidOperationException
{
  /// <summary>
  /// The message is always the fixed text "extension_host_failure", so runner or process text never
  /// reaches Message; callers read Code and Category instead.
  /// </summary>
  internal ExtensionHostFailureException(string code, string category) : base("extension_host_failure")
  {
    Code = code;
    Category = category;
  }

  /// <summary>Classified failure code.</summary>
  public string Code { get; }

  /// <summary>Coarse diagnostic category.</summary>
  public string Category { get; }

  /// <summary>Only known host-denial provenance for <c>Code == "guest"</c>.</summary>
  public string? HostDenial { get; init; }
}

/// <summary>Terminal host-initiated cancellation, distinct from clean channel end.</summary>
public sealed class ExtensionHostCancellationException : OperationCanceledException
{
  /// <summary>
  /// The message, Code and Category are fixed, so a cancellation carries no runner detail. Handlers
  /// for OperationCanceledException also catch it.
  /// </summary>
  internal ExtensionHostCancellationException() : base("extension_host_cancelled") { }
  public string Code => "cancelled";
  public string Category => "runtime";
}

internal static class ExtensionHostFailureCodes
{
  /// <summary>
  /// Comparison is ordinal, so "Trap" or "GRANT_REVOKED" are unknown and collapse to the generic
  /// failure. Hyphen and underscore spellings are separate keys; don't normalise them.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, string> Known = new Dictionary<string, string>(StringComparer.Ordinal)
  {
    ["missing_calling_application"] = "authorization", ["missing_declaration"] = "authorization", ["missing_grant"] = "authorization",
    ["scope_mismatch"] = "authorization", ["digest_not_active"] = "authorization", ["grant_revoked"] = "authorization",
    ["application-not-entitled"] = "authorization", ["contribution_not_declared"] = "authorization",
    ["contribution-placement-unavailable"] = "authorization", ["package_digest_changed"] = "authorization",
    ["protocol"] = "protocol", ["world_mismatch"] = "protocol", ["component_digest_required"] = "protocol",
    ["component_override_unsupported"] = "protocol", ["unknown_invocation"] = "protocol", ["stale_generation"] = "protocol",
    ["duplicate-request-id"] = "protocol",
    ["payload_too_large"] = "limits", ["oversize"] = "limits", ["quota_exceeded"] = "limits", ["backpressure"] = "limits",
    ["component_prepare"] = "runtime", ["guest"] = "runtime", ["contribution"] = "runtime", ["trap"] = "runtime", ["dead-letter"] = "runtime",
  };
  /// <summary>
  /// When the runner code is "guest", only these details may become the failure Code. Any other
  /// detail is dropped.
  /// </summary>
  private static readonly IReadOnlySet<string> GuestOutcomeCodes = new HashSet<string>(StringComparer.Ordinal)
  { "not-found","empty","conflict","quota","throttled","integrity","auth-expired","public-url-denied","invalid_stream","malformed_event" };
  internal static bool IsKnown(string? code) => code is not null && Known.ContainsKey(code);
  /// <summary>
  /// Returns the exception rather than throwing it. Examples: ("guest","quota") gives Code "quota";
  /// ("guest","x","grant_revoked") gives Code "guest" with HostDenial "grant_revoked"; ("bogus")
  /// gives "extension_host_failure"/"runtime".
  /// </summary>
  internal static Exception FromRunnerCode(string code, string? guestDetail = null, string? hostDenial = null)
  {
    // Only "cancelled" is matched case-insensitively, and it is not in Known.
    if (string.Equals(code, "cancelled", StringComparison.OrdinalIgnoreCase)) return new ExtensionHostCancellationException();
    // In this branch, hostDenial is not attached.
    if (code == "guest" && guestDetail is not null && GuestOutcomeCodes.Contains(guestDetail)) return new ExtensionHostFailureException(guestDetail, "runtime");
    // HostDenial is kept only for "guest", and only when it is itself a known code. Unknown codes
    // never pass through as Code.
    return code is not null && Known.TryGetValue(code, out var category)
      ? new ExtensionHostFailureException(code, category) { HostDenial = code == "guest" && IsKnown(hostDenial) ? hostDenial! : null }
      : new ExtensionHostFailureException("extension_host_failure", "runtime");
  }
}

/// <summary>Tool invocation failure with a classified code and outcome.</summary>
public sealed class ExtensionToolInvocationException : Exception
{
  public ExtensionToolInvocationException(
    string? code, string? outcome, string? detail, Exception? innerException = null, string? source = null)
    : base(SanitizeToolErrorCode(code), innerException)
  {
    Code = SanitizeToolErrorCode(code);
    Outcome = outcome;
    Detail = detail;
    ErrorSource = source;
  }

  /// <summary>Reduces an arbitrary host/tool code to the allowlist [a-z][a-z0-9_:.-]{0,63}; otherwise
  /// the neutral 'tool_failed', NEVER a leak of a value an untrusted handler supplied.</summary>
  private static string SanitizeToolErrorCode(string? code)
  {
    // A length over 64 means more than 63 characters after the first. For example, "Timeout"
    // (uppercase first letter), null and "" all give "tool_failed".
    if (string.IsNullOrEmpty(code) || code.Length > 64 || !(code[0] is >= 'a' and <= 'z'))
      return "tool_failed";
    // Starts at 1 because the first character was checked above.
    for (var i = 1; i < code.Length; i++)
    {
      var c = code[i];
      if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '_' or ':' or '.' or '-'))
        return "tool_failed";
    }
    return code;
  }

  /// <summary>Classified invocation outcome.</summary>
  public string Code { get; }

  /// <summary>Closed-vocabulary host outcome category for classification without message matching.</summary>
  public string? Outcome { get; }

  /// <summary>The bounded, already-redacted detail the host supplied.</summary>
  public string? Detail { get; }

  /// <summary>Request-terminal tool error provenance from the runner protocol.</summary>
  public string? ErrorSource { get; }
}
