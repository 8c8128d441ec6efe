/*
 * Checks actionable-notification JSON against a fixed vocabulary, and builds or recognises the
 * deep links, command tokens and producer ids such notifications may carry. ValidateDocument walks
 * a JsonElement and appends error diagnostics for device-binding fields, forbidden fields, claimed
 * authority, bad state, non-allowlisted deepLink and bad expiresAt. It passes each element of an
 * actions array to DemandSafeActionShape through ValidateActions. FlowRunDeepLink emits exactly
 * the glixocode form that IsAllowlistedDeepLink accepts. StringProp returns null for a wrong-typed
 * value, so a non-string state or deepLink is skipped rather than reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Holds no mutable state: only constants, read-only sets and compiled regexes shared by the static
/// members.
/// </summary>
public static class WorkflowVNextNotificationActions
{
    public const string EventType = "suite.notification.action";
    public const string IdPrefix = "ntf_"; public const string CommandPrefix = "ntcmd_";
    public const string HostKnownKind = "human-task-respond"; public const string ResourceKind = "human-task";
    public const string DefaultIdempotencyPrefix = "human-task:";
    public const string AppScheme = "glixocode"; public const string FlowRunRoutePrefix = "/flow/runs";

    /// <summary>
    /// The comparison is ordinal, so "Read" or "UNREAD" is reported as an invalid state.
    /// </summary>
    public static readonly IReadOnlySet<string> States = new HashSet<string>(StringComparer.Ordinal) { "unread", "read", "dismissed", "resolved", "expired" };
    /// <summary>
    /// These names are checked at document level and again inside each action; "authorized" and
    /// "authorizationTicket" also trigger the separate client_claimed_authority error at document
    /// level.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenActionFields = new HashSet<string>(StringComparer.Ordinal) { "callbackUrl", "callback", "url", "href", "script", "javascript", "code", "credentials", "password", "secret", "accessToken", "authorization", "authorizationTicket", "authorized", "connectionId", "deviceId", "socketId", "clientConnection", "sessionConnection" };
    public static readonly IReadOnlySet<string> ForbiddenDeviceFields = WorkflowVNextHumanTasks.ForbiddenDeviceFields;
    private static readonly HashSet<string> DeepLinkSchemes = new(StringComparer.OrdinalIgnoreCase) { "dramenex", "dramenex-code", "dramenex-os", "dramenex-designer" };
    private static readonly string[] DeepLinkRoutes = ["/launch", "/focus", "/setup", "/project", "/workflow", "/settings"];
    private static readonly Regex DeepLinkHref = new(@"^([a-z][a-z0-9+.-]*):(\/\/[^/]+)?(\/[^?#]*)?", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex CredentialQuery = new(@"[?&](token|access_token|password|secret|authorization)=", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Two to ten lowercase letters, an underscore, then one or more ASCII letters or digits, such
    /// as "wf_A1"; \A and \z anchor the whole string.
    /// </summary>
    private static readonly Regex OpaqueWorkflowIdPattern = new(@"\A[a-z]{2,10}_[A-Za-z0-9]+\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-sensitive, with three slashes after the scheme, because FlowRunRoutePrefix already
    /// begins with "/".
    /// </summary>
    private static readonly Regex FlowRunDeepLinkPattern = new(@"\Aglixocode:\/\/\/flow\/runs\/[a-z]{2,10}_[A-Za-z0-9]+\/[a-z]{2,10}_[A-Za-z0-9]+\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One to 200 characters, the first a letter or digit.
    /// </summary>
    private static readonly Regex OpaqueParty = new(@"^[A-Za-z0-9][A-Za-z0-9_.:-]{0,199}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CommandTokenPattern = new(@"^ntcmd_[A-Za-z0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public static WorkflowVNextNotificationActionStore CreateStore(IEnumerable<WorkflowVNextActionableNotification>? records = null) => new(records);
    /// <summary>
    /// Does not check taskId: "t1" becomes "human-task:t1".
    /// </summary>
    public static string IdempotencyKey(string taskId) => DefaultIdempotencyPrefix + taskId;

    public static string FlowRunDeepLink(string definitionId, string runId)
    {
        if (string.IsNullOrEmpty(definitionId) || definitionId.Contains('\n') || definitionId.Contains('\r') || !OpaqueWorkflowIdPattern.IsMatch(definitionId))
            throw new ArgumentException("Definition ID must match opaque workflow ID grammar.", nameof(definitionId));
        if (string.IsNullOrEmpty(runId) || runId.Contains('\n') || runId.Contains('\r') || !OpaqueWorkflowIdPattern.IsMatch(runId))
            throw new ArgumentException("Run ID must match opaque workflow ID grammar.", nameof(runId));
        return $"{AppScheme}://{FlowRunRoutePrefix}/{definitionId}/{runId}";
    }

    public static bool IsAllowlistedDeepLink(string href)
    {
        if (string.IsNullOrEmpty(href)) return false;
        // A glixocode link passes only if it has the exact flow-run shape; its id grammar already
        // excludes '@', '?' and '#'.
        if (href.StartsWith("glixocode:", StringComparison.Ordinal))
            return !(href.Contains('\n') || href.Contains('\r')) && FlowRunDeepLinkPattern.IsMatch(href);
        // Applies only to other schemes: a '@' (user info) or a query key such as token= or
        // password= rejects the link before it is parsed.
        if (string.IsNullOrWhiteSpace(href) || href.Contains('@') || CredentialQuery.IsMatch(href)) return false;
        var match = DeepLinkHref.Match(href);
        // Scheme matching ignores case here, so "GLIXOCODE:..." falls through to this set and is
        // rejected.
        if (!match.Success || !DeepLinkSchemes.Contains(match.Groups[1].Value)) return false;
        var route = match.Groups[3].Success ? match.Groups[3].Value : "";
        // A route must equal an allowed one or continue it after a slash: "/launch/x" passes,
        // while "/launcher" and an empty path fail.
        return DeepLinkRoutes.Any(allowed => route == allowed || route.StartsWith(allowed + "/", StringComparison.Ordinal));
    }

    public static void ValidateDocument(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A non-object gets one diagnostic and no further checks.
        if (document.ValueKind is not JsonValueKind.Object) { diagnostics.Add(Error("invalid_notification", "Actionable notification must be an object.", path)); return; }
        foreach (var forbidden in ForbiddenDeviceFields) if (document.TryGetProperty(forbidden, out _)) diagnostics.Add(Error("device_bound_notification", $"'{forbidden}' cannot bind a notification to a connection or device.", $"{path}/{forbidden}"));
        foreach (var forbidden in ForbiddenActionFields) if (document.TryGetProperty(forbidden, out _)) diagnostics.Add(Error("unsafe_notification_action", "Notification documents cannot carry callback URLs, scripts, credentials, or client authority.", $"{path}/{forbidden}"));
        if (document.TryGetProperty("authorized", out _) || document.TryGetProperty("authorizationTicket", out _)) diagnostics.Add(Error("client_claimed_authority", "Notification documents are not launch authority.", $"{path}/authorized"));
        var state = StringProp(document, "state"); if (state is not null && !States.Contains(state)) diagnostics.Add(Error("invalid_state", "notification state must be unread, read, dismissed, resolved, or expired.", $"{path}/state"));
        var deepLink = StringProp(document, "deepLink"); if (deepLink is not null && !IsAllowlistedDeepLink(deepLink)) diagnostics.Add(Error("invalid_deep_link", "Deep links must be allowlisted and contain no credentials.", $"{path}/deepLink"));
        // Any present actions value, null included, goes to ValidateActions, which reports
        // anything that is not an array.
        if (document.TryGetProperty("actions", out var actions) && actions.ValueKind is not JsonValueKind.Undefined) ValidateActions(actions, $"{path}/actions", diagnostics);
        // A present expiresAt that is a string, a fraction such as 1.5, or negative gets an error;
        // an absent one is fine.
        if (document.TryGetProperty("expiresAt", out _) && (!TryGetInt64(document, "expiresAt", out var expiresAt) || expiresAt < 0)) diagnostics.Add(Error("invalid_notification_expiration", "expiresAt must be a non-negative unix millisecond timestamp.", $"{path}/expiresAt"));
    }

    /// <summary>
    /// Builds a copy whose actions keep every field except CommandToken, which is set to the empty
    /// string.
    /// </summary>
    public static WorkflowVNextActionableNotification WithoutTokens(WorkflowVNextActionableNotification notification) => notification with { Actions = notification.Actions.Select(action => action with { CommandToken = "" }).ToArray() };

    internal static void DemandSafeActionShape(JsonElement action, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (action.ValueKind is not JsonValueKind.Object) { diagnostics.Add(Error("unsafe_notification_action", "Each notification action must be an object.", path)); return; }
        foreach (var forbidden in ForbiddenActionFields) if (action.TryGetProperty(forbidden, out _)) diagnostics.Add(Error("unsafe_notification_action", "Notification actions cannot carry callback URLs, scripts, credentials, or client authority.", $"{path}/{forbidden}"));
        // An absent kind is allowed; only a present string other than human-task-respond is
        // reported.
        var kind = StringProp(action, "kind"); if (kind is not null && kind != HostKnownKind) diagnostics.Add(Error("unknown_notification_action", "Notification actions must be host-known human-task-respond commands.", path + "/kind"));
        // commandToken takes precedence over token. The diagnostic path names /commandToken even
        // when the value came from token.
        var token = StringProp(action, "commandToken") ?? StringProp(action, "token"); if (token is not null && LooksLikeUrl(token)) diagnostics.Add(Error("unsafe_notification_action", "Action command tokens cannot be URLs.", path + "/commandToken"));
    }
    private static void ValidateActions(JsonElement actions, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A non-array is reported once and its contents are not inspected.
        if (actions.ValueKind is not JsonValueKind.Array) { diagnostics.Add(Error("unsafe_notification_action", "actions must be an array of host-known commands.", path)); return; }
        // Each diagnostic path ends in the element's zero-based index, such as
        // ".../actions/2/kind".
        var index = 0; foreach (var action in actions.EnumerateArray()) { DemandSafeActionShape(action, $"{path}/{index}", diagnostics); index++; }
    }
    /// <summary>
    /// True for "://" anywhere, or for a javascript: or data: prefix in any case; "ntcmd_abc" gives
    /// false.
    /// </summary>
    internal static bool LooksLikeUrl(string value) => value.Contains("://", StringComparison.Ordinal) || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Requires the ntcmd_ prefix followed by at least one ASCII letter or digit.
    /// </summary>
    public static bool IsCommandToken(string token) => CommandTokenPattern.IsMatch(token);
    public static bool IsProducerId(string value) => OpaqueParty.IsMatch(value);
    /// <summary>
    /// Returns null for blank ResultJson or a missing choiceId. Otherwise it parses the JSON and
    /// reads choiceId with GetString, so malformed JSON, a non-object root or a non-string,
    /// non-null choiceId throws.
    /// </summary>
    public static string? ChoiceIdOf(WorkflowVNextHumanTaskRecord task) { if (string.IsNullOrWhiteSpace(task.ResultJson)) return null; using var document = JsonDocument.Parse(task.ResultJson); return document.RootElement.TryGetProperty("choiceId", out var value) ? value.GetString() : null; }
    /// <summary>
    /// Succeeds only for a JSON number that fits in a long with no fractional part.
    /// </summary>
    private static bool TryGetInt64(JsonElement document, string name, out long value) { value = 0; return document.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value); }
    /// <summary>
    /// Returns null for a non-object document, a missing property or a non-string value.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) { if (document.ValueKind is not JsonValueKind.Object || !document.TryGetProperty(name, out var value) || value.ValueKind is not JsonValueKind.String) return null; return value.GetString(); }
    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
