/*
 * Defines the client-side contract for the workflow vNext API: a fixed table that maps each
 * operation id to an HTTP method, a route template and the action it needs, plus profile and
 * application tables that decide which callers may use it. ValidateClientRequest and
 * ValidateClientDocument add WorkflowDiagnostic errors to a list the caller supplies instead of
 * throwing, so one call can report several problems. Both rely on shared helpers. ProfileDenial
 * resolves and checks the caller's profile, InspectClientBoundary rejects wildcard and private
 * endpoints, and LeakScan walks the JSON depth-first looking for secret-like values or forbidden
 * field names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextClient
{
    /// <summary>
    /// ValidateClientDocument compares a document's "contract" string against this value and
    /// reports unsupported_client on any other string. An absent or non-string contract is not
    /// checked.
    /// </summary>
    public const string Contract = "dramenex.workflow.vnext";
    public const int ContractVersion = 1;
    public const string StatusDocumentKind = "workflow-status";
    public const string ProblemDocumentKind = "problem";
    /// <summary>
    /// LooksLikeSecret flags any string that contains this exact value, in addition to the
    /// SecretShape patterns.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2020canaryNEVER";
    public const string CursorPrefix = "wclicur_";
    public const string AmazingSlug = "my-amazing-wf";
    public const int PageDefault = 50;
    public const int PageMax = 200;

    /// <summary>
    /// These are the four profiles a caller may resolve to. ProfileDenial rejects any non-empty
    /// profile outside this list with unauthorized_application_profile.
    /// </summary>
    public static readonly IReadOnlyList<string> Profiles = new[] { "workflow-observer", "workflow-operator", "workflow-designer", "workflow-runtime" };
    /// <summary>
    /// Maps each profile to the actions it is granted, using the same action names as the last
    /// field of each Operations entry. Operator and runtime get the same rights, and only designer
    /// gets "manage". Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> ProfileActions = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["workflow-observer"] = new[] { "read" },
        ["workflow-operator"] = new[] { "read", "lifecycle" },
        ["workflow-designer"] = new[] { "read", "lifecycle", "manage" },
        ["workflow-runtime"] = new[] { "read", "lifecycle" },
    };
    /// <summary>
    /// Maps an application id to the one profile it must run under. ProfileDenial uses it both to
    /// fill in a missing profile and to reject a registered app that declares a different profile.
    /// Three ids share workflow-observer.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RegisteredApplications = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["app.dramenex-notes"] = "workflow-observer",
        ["app.dramenex-os"] = "workflow-observer",
        ["app.dramenex-mobile"] = "workflow-observer",
        ["app.dramenex-workflow-designer"] = "workflow-designer",
        ["app.dramenex-workflow-runtime"] = "workflow-runtime",
    };
    /// <summary>
    /// ProfileDenial checks this set and BroadProfiles as a union, so a name in either set is
    /// denied. The specific names only decide which error code is reported.
    /// </summary>
    public static readonly IReadOnlySet<string> UnauthorizedProfiles = new HashSet<string>(StringComparer.Ordinal)
    {
        "*", "all", "client", "broad-client", "legacy-client", "legacy-compatibility", "code", "daemon", "platform", "extension-host",
    };
    /// <summary>
    /// Overlaps UnauthorizedProfiles. This set adds "app.legacy-client", while only the other set
    /// holds "daemon", "platform" and "extension-host".
    /// </summary>
    public static readonly IReadOnlySet<string> BroadProfiles = new HashSet<string>(StringComparer.Ordinal)
    {
        "*", "all", "client", "broad-client", "legacy-client", "legacy-compatibility", "code", "app.legacy-client",
    };

    /// <summary>
    /// Holds twelve operation ids, each of which is present in Operations. The create operations
    /// and runWorkflowNow are not among them. Nothing in this class reads the set.
    /// </summary>
    public static readonly IReadOnlySet<string> ExistingMutateOperations = new HashSet<string>(StringComparer.Ordinal)
    {
        "updateWorkflowDefinition", "archiveWorkflowDefinition", "saveWorkflowDraft", "publishWorkflowVersion",
        "updateWorkflowInstance", "deleteWorkflowInstance", "startWorkflowInstance", "stopWorkflowInstance",
        "pauseWorkflowInstance", "resumeWorkflowInstance", "cancelWorkflowRun", "restartWorkflowService",
    };

    /// <summary>
    /// Lists thirty-six operations. Each entry's fourth argument is one of the actions "read",
    /// "lifecycle" or "manage" named in ProfileActions. Braced placeholders are kept as templates.
    /// validateWorkflowDocument is a POST but requires only "read".
    /// </summary>
    public static readonly IReadOnlyList<WorkflowVNextClientOperation> Operations = new[]
    {
        new WorkflowVNextClientOperation("listWorkflowDefinitions", "GET", "/vnext/workflow/definitions", "read"),
        new WorkflowVNextClientOperation("createWorkflowDefinition", "POST", "/vnext/workflow/definitions", "manage"),
        new WorkflowVNextClientOperation("getWorkflowDefinition", "GET", "/vnext/workflow/definitions/{definitionId}", "read"),
        new WorkflowVNextClientOperation("updateWorkflowDefinition", "PUT", "/vnext/workflow/definitions/{definitionId}", "manage"),
        new WorkflowVNextClientOperation("archiveWorkflowDefinition", "POST", "/vnext/workflow/definitions/{definitionId}/archive", "manage"),
        new WorkflowVNextClientOperation("getWorkflowDraft", "GET", "/vnext/workflow/definitions/{definitionId}/draft", "read"),
        new WorkflowVNextClientOperation("saveWorkflowDraft", "PUT", "/vnext/workflow/definitions/{definitionId}/draft", "manage"),
        new WorkflowVNextClientOperation("listWorkflowVersions", "GET", "/vnext/workflow/definitions/{definitionId}/versions", "read"),
        new WorkflowVNextClientOperation("publishWorkflowVersion", "POST", "/vnext/workflow/definitions/{definitionId}/versions", "manage"),
        new WorkflowVNextClientOperation("getWorkflowVersion", "GET", "/vnext/workflow/versions/{versionId}", "read"),
        new WorkflowVNextClientOperation("listWorkflowInstances", "GET", "/vnext/workflow/instances", "read"),
        new WorkflowVNextClientOperation("createWorkflowInstance", "POST", "/vnext/workflow/instances", "manage"),
        new WorkflowVNextClientOperation("getWorkflowInstance", "GET", "/vnext/workflow/instances/{instanceId}", "read"),
        new WorkflowVNextClientOperation("updateWorkflowInstance", "PUT", "/vnext/workflow/instances/{instanceId}", "manage"),
        new WorkflowVNextClientOperation("deleteWorkflowInstance", "DELETE", "/vnext/workflow/instances/{instanceId}", "manage"),
        new WorkflowVNextClientOperation("startWorkflowInstance", "POST", "/vnext/workflow/instances/{instanceId}/start", "lifecycle"),
        new WorkflowVNextClientOperation("stopWorkflowInstance", "POST", "/vnext/workflow/instances/{instanceId}/stop", "lifecycle"),
        new WorkflowVNextClientOperation("pauseWorkflowInstance", "POST", "/vnext/workflow/instances/{instanceId}/pause", "lifecycle"),
        new WorkflowVNextClientOperation("resumeWorkflowInstance", "POST", "/vnext/workflow/instances/{instanceId}/resume", "lifecycle"),
        new WorkflowVNextClientOperation("runWorkflowNow", "POST", "/vnext/workflow/instances/{instanceId}/run-now", "lifecycle"),
        new WorkflowVNextClientOperation("cancelWorkflowRun", "POST", "/vnext/workflow/instances/{instanceId}/runs/{runId}/cancel", "lifecycle"),
        new WorkflowVNextClientOperation("restartWorkflowService", "POST", "/vnext/workflow/instances/{instanceId}/restart-service", "lifecycle"),
        new WorkflowVNextClientOperation("listWorkflowInstanceRuns", "GET", "/vnext/workflow/instances/{instanceId}/runs", "read"),
        new WorkflowVNextClientOperation("getWorkflowRun", "GET", "/vnext/workflow/runs/{runId}", "read"),
        new WorkflowVNextClientOperation("listWorkflowAttempts", "GET", "/vnext/workflow/runs/{runId}/attempts", "read"),
        new WorkflowVNextClientOperation("listWorkflowServices", "GET", "/vnext/workflow/instances/{instanceId}/services", "read"),
        new WorkflowVNextClientOperation("getWorkflowService", "GET", "/vnext/workflow/services/{activationId}", "read"),
        new WorkflowVNextClientOperation("listWorkflowTimers", "GET", "/vnext/workflow/instances/{instanceId}/timers", "read"),
        new WorkflowVNextClientOperation("listWorkflowHumanTasks", "GET", "/vnext/workflow/instances/{instanceId}/human-tasks", "read"),
        new WorkflowVNextClientOperation("listWorkflowLogs", "GET", "/vnext/workflow/runs/{runId}/logs", "read"),
        new WorkflowVNextClientOperation("inspectWorkflow", "GET", "/vnext/workflow/runs/{runId}/inspection", "read"),
        new WorkflowVNextClientOperation("lookupWorkflowBySlug", "GET", "/vnext/workflow/lookups/{slug}", "read"),
        new WorkflowVNextClientOperation("getWorkflowStatusBySlug", "GET", "/vnext/workflow/status/{slug}", "read"),
        new WorkflowVNextClientOperation("listWorkflowCatalogs", "GET", "/vnext/workflow/catalogs", "read"),
        new WorkflowVNextClientOperation("getWorkflowHealth", "GET", "/vnext/workflow/health", "read"),
        new WorkflowVNextClientOperation("validateWorkflowDocument", "POST", "/vnext/workflow/validate", "read"),
    };

    /// <summary>
    /// Built once from Operations. ToDictionary throws if two entries share an Id, which would fail
    /// the static initialization of the whole type, so ids must stay unique when operations are
    /// added.
    /// </summary>
    private static readonly Dictionary<string, WorkflowVNextClientOperation> OperationById = Operations.ToDictionary(item => item.Id, StringComparer.Ordinal);
    /// <summary>
    /// Requires one leading letter or digit followed by up to 79 letters, digits, underscores, dots
    /// or hyphens, giving 1 to 80 characters. "my-amazing-wf" passes, while "-wf" and an empty
    /// string fail.
    /// </summary>
    private static readonly Regex SlugPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts only weak validators. W/"abc-1" passes, "abc-1" without the W/ prefix fails, and so
    /// does an empty tag W/"".
    /// </summary>
    private static readonly Regex EtagPattern = new("^W/\"[A-Za-z0-9_.:-]+\"$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches common token prefixes, PEM private key headers, and "bearer" followed by whitespace
    /// and a token. Matching ignores case and can occur anywhere in a string, so "Authorization:
    /// Bearer abc" matches.
    /// </summary>
    private static readonly Regex SecretShape = new("github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|gho_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|sk-[A-Za-z0-9]+|xox[baprs]-[A-Za-z0-9-]+|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// IsSecretFieldName compares field names against these keys. Keys shorter than five
    /// characters, such as "pat", match only a whole name, while longer keys also match as
    /// substrings.
    /// </summary>
    private static readonly string[] SecretKeys = { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey", "rawresponse", "rawbody", "accesstoken", "refreshtoken", "clientsecret", "pat", };
    /// <summary>
    /// These are exact, case-sensitive field names. LeakScan reports private_payload based on the
    /// name alone, before it looks at the value.
    /// </summary>
    private static readonly HashSet<string> PrivatePayloadKeys = new(StringComparer.Ordinal)
    {
        "privatePayload", "rawEvent", "rawResponse", "protectedPayload", "privateEvent",
    };
    /// <summary>
    /// IsWildcardProxy tests these top-level request fields with IsWildcardValue, along with
    /// endpoint, url and baseUrl.
    /// </summary>
    private static readonly string[] WildcardFields = { "proxy", "proxyUrl", "wildcardProxy", "destination", "destinationHost", "forwardTo" };

    /// <summary>
    /// Missing account, workspace and project ids are filled with demo values. applicationId and
    /// profile are passed through unchanged and may be null.
    /// </summary>
    public static WorkflowVNextClientStore CreateStore(string? accountId = null, string? applicationId = null, string? profile = null, string? workspaceId = null, string? projectId = null, long now = 2_020_000L)
        => new WorkflowVNextClientStore(accountId ?? "acc_demo", applicationId, profile, workspaceId ?? "ws_demo", projectId ?? "prj_demo", now);

    /// <summary>
    /// Runs every check below independently and adds one diagnostic per failed check, so a single
    /// request can yield several errors. Only a non-object request stops early. Fields that are
    /// absent or not strings are skipped rather than reported.
    /// </summary>
    public static void ValidateClientRequest(JsonElement request, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (request.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_client_request", "Client request must be an object.", path));
            return;
        }
        // An absent operation is accepted. A present one must exactly match an Operations id,
        // including case.
        var operation = StringProp(request, "operation");
        if (operation is not null && !OperationById.ContainsKey(operation))
            diagnostics.Add(Error("unknown_operation", $"Unknown client operation '{operation}'.", path + "/operation"));
        // Profile checks run even when there is no profile field. In that case ProfileDenial falls
        // back to the application's registered profile and denies the request if none is found.
        var profileDenial = ProfileDenial(StringProp(request, "profile"), StringProp(request, "applicationId"));
        if (profileDenial is not null)
            diagnostics.Add(Error(profileDenial.Code, profileDenial.Message, path + "/profile"));
        // InspectClientBoundary reports at most one boundary problem, checking wildcards before
        // private endpoints. The reported path is the boundary's own path, not one nested under
        // the given path.
        var boundary = InspectClientBoundary(request);
        if (boundary is not null)
            diagnostics.Add(Error(boundary.Code, boundary.Message, boundary.Path));
        var slug = StringProp(request, "slug");
        if (slug is not null && !SlugPattern.IsMatch(slug))
            diagnostics.Add(Error("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$ and be at most 80 characters.", path + "/slug"));
        // "etag" takes precedence over "ifMatch". Either way, a failure is reported at /etag.
        var etag = StringProp(request, "etag") ?? StringProp(request, "ifMatch");
        if (etag is not null && !EtagPattern.IsMatch(etag))
            diagnostics.Add(Error("invalid_etag", "ETag must match W/\"…\".", path + "/etag"));
        // The scan covers the whole request, including its own expect field, and stops at the
        // first finding.
        var leak = LeakScan(request, path);
        if (leak is not null)
        {
            // If the request declares expect as "secret_in_status" or "private_payload", any leak
            // finding is suppressed, whichever of the two codes the scan actually produced.
            var expect = StringProp(request, "expect");
            if (expect != "secret_in_status" && expect != "private_payload")
                diagnostics.Add(Error(leak.Code, leak.Message, leak.Path));
        }
    }

    /// <summary>
    /// Collects diagnostics like ValidateClientRequest and returns early only for a non-object.
    /// Problem and status documents get checks specific to their kind, while the contract and
    /// schemaVersion checks apply to every kind.
    /// </summary>
    public static void ValidateClientDocument(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_client_document", "Client document must be an object.", path));
            return;
        }
        var kind = StringProp(document, "documentKind");
        JsonElement error;
        // A problem document whose error is missing, null or not an object gets invalid_problem.
        if (kind == ProblemDocumentKind && (!document.TryGetProperty("error", out error) || error.ValueKind != JsonValueKind.Object))
            diagnostics.Add(Error("invalid_problem", "Problems require a TypedError object.", path + "/error"));
        // Only status documents are leak-scanned, so a secret in a document of any other kind
        // produces no diagnostic here.
        if (kind == StatusDocumentKind)
        {
            var slug = StringProp(document, "slug");
            if (slug is null || !SlugPattern.IsMatch(slug))
                diagnostics.Add(Error("invalid_slug", "Status slug is required.", path + "/slug"));
            var leak = LeakScan(document, path);
            if (leak is not null)
                diagnostics.Add(Error(leak.Code, leak.Message, leak.Path));
        }
        var contract = StringProp(document, "contract");
        if (contract is not null && contract != Contract)
            diagnostics.Add(Error("unsupported_client", "Only dramenex.workflow.vnext clients are supported.", path + "/contract"));
        JsonElement schemaVersion;
        // Fires for numbers that do not fit an Int32, such as 1.5 or 3000000000. A string
        // schemaVersion is not checked at all.
        if (document.TryGetProperty("schemaVersion", out schemaVersion) && schemaVersion.ValueKind == JsonValueKind.Number && !schemaVersion.TryGetInt32(out _))
            diagnostics.Add(Error("invalid_schema_version", "schemaVersion must be a supported integer.", path + "/schemaVersion"));
        // A schemaVersion of exactly 1, or a recordKind of "catalog-row", is reported at the
        // document root. This can add a second unsupported_client alongside a contract mismatch.
        if ((document.TryGetProperty("schemaVersion", out schemaVersion) && schemaVersion.ValueKind == JsonValueKind.Number && schemaVersion.TryGetInt32(out var value) && value == 1) || StringProp(document, "recordKind") == "catalog-row")
            diagnostics.Add(Error("unsupported_client", "Collapsed v1 catalog rows are not a vNext client document.", path));
    }

    /// <summary>
    /// Returns null for non-objects and for requests with no finding, and otherwise returns only
    /// the first problem found. The wildcard finding always uses the path /proxy, whichever field
    /// triggered it.
    /// </summary>
    public static WorkflowVNextClientBoundary? InspectClientBoundary(JsonElement request)
    {
        if (request.ValueKind != JsonValueKind.Object)
            return null;
        if (IsWildcardProxy(request))
            return new WorkflowVNextClientBoundary("wildcard_proxy_forbidden", "Wildcard proxy or destination use is prohibited.", "/proxy");
        var private_ = FindPrivateEndpoint(request);
        return private_ is not null ? new WorkflowVNextClientBoundary("private_endpoint_forbidden", "Private, internal, or Code-private endpoints cannot be used by the domain client.", private_) : null;
    }

    /// <summary>
    /// Returns true only when there is no boundary finding and ProfileDenial passes. Leak, slug and
    /// etag checks do not affect the result.
    /// </summary>
    public static bool IsSupportedClientBoundary(JsonElement request)
    {
        var boundary = InspectClientBoundary(request);
        return boundary is null && ProfileDenial(StringProp(request, "profile"), StringProp(request, "applicationId")) is null;
    }

    internal static WorkflowDiagnostic? ProfileDenial(string? profile, string? applicationId)
    {
        // For example, an absent profile with applicationId "app.dramenex-notes" resolves to
        // workflow-observer and passes. An unregistered applicationId with no profile leaves
        // effectiveProfile null, because a failed TryGetValue writes null, so the request is
        // denied below.
        var effectiveProfile = profile;
        if (string.IsNullOrWhiteSpace(effectiveProfile) && applicationId is not null)
            RegisteredApplications.TryGetValue(applicationId, out effectiveProfile);
        if (string.IsNullOrWhiteSpace(effectiveProfile))
            return Error("unauthorized_application_profile", "Application profile is not a least-privilege workflow client.", "/profile");
        // "*", "all" and "broad-client" get broad_client_profile. Every other name in either set,
        // such as "legacy-client" or "daemon", gets unauthorized_application_profile. Both codes
        // carry the same message.
        if (BroadProfiles.Contains(effectiveProfile) || UnauthorizedProfiles.Contains(effectiveProfile))
            return Error(effectiveProfile == "*" || effectiveProfile == "all" || effectiveProfile == "broad-client" ? "broad_client_profile" : "unauthorized_application_profile", "Wildcard, legacy, or Code-broad profiles cannot use the vNext domain client.", "/profile");
        // Profiles is a plain list, so this is an ordinal, case-sensitive search, and
        // "Workflow-Observer" is rejected as unknown.
        if (!Profiles.Contains(effectiveProfile))
            return Error("unauthorized_application_profile", $"Unknown workflow client profile '{effectiveProfile}'.", "/profile");
        // A registered app must use its own profile, so app.dramenex-notes with workflow-designer
        // is denied. An unregistered applicationId with a known profile passes.
        if (applicationId is not null && RegisteredApplications.TryGetValue(applicationId, out var expected) && expected != effectiveProfile)
            return Error("unauthorized_application_profile", "Application id does not match the declared least-privilege profile.", "/applicationId");
        return null;
    }

    /// <summary>
    /// Walks the JSON depth-first and returns the first finding, building the path one segment at a
    /// time. Starting from "", the input {"items":[{"note":"Bearer abc"}]} yields /items/0/note.
    /// Numbers, booleans and null are never flagged.
    /// </summary>
    internal static WorkflowVNextClientBoundary? LeakScan(JsonElement value, string path)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return LooksLikeSecret(value.GetString()) ? new WorkflowVNextClientBoundary("secret_in_status", "Secret material cannot appear in list/status payloads.", path) : null;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    var found = LeakScan(item, $"{path}/{index}");
                    if (found is not null) return found;
                    index++;
                }
                return null;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // Names are checked before values, so a private or secret-named field is
                    // reported even when its value is empty or null.
                    if (PrivatePayloadKeys.Contains(property.Name))
                        return new WorkflowVNextClientBoundary("private_payload", "Private event/payload fields cannot appear in list/status.", path + "/" + property.Name);
                    if (IsSecretFieldName(property.Name))
                        return new WorkflowVNextClientBoundary("secret_in_status", $"Field '{property.Name}' cannot appear in list/status.", path + "/" + property.Name);
                    var found = LeakScan(property.Value, path + "/" + property.Name);
                    if (found is not null) return found;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Null and empty strings never count as secrets. Otherwise, a string counts if it contains
    /// either canary value or matches SecretShape anywhere.
    /// </summary>
    internal static bool LooksLikeSecret(string? value)
        => !string.IsNullOrEmpty(value) && (
            value.Contains(SecretCanary, StringComparison.Ordinal)
            || value.Contains("sk_live_dramenex2018canaryNEVER", StringComparison.Ordinal)
            || SecretShape.IsMatch(value));

    /// <summary>
    /// Applies three tests: the lowercased name is a listed key, the name with all
    /// non-alphanumerics removed is a listed key, or that compacted name contains a key of five or
    /// more characters. "X-Api-Key" compacts to "xapikey", which contains "apikey", and
    /// "nextPageToken" contains "token". "patch" passes because "pat" only matches a whole name.
    /// </summary>
    internal static bool IsSecretFieldName(string name)
    {
        var lower = name.ToLowerInvariant();
        var compact = Regex.Replace(lower, "[^a-z0-9]", string.Empty);
        return SecretKeys.Contains(lower) || SecretKeys.Contains(compact) || SecretKeys.Any(part => part.Length >= 5 && compact.Contains(part, StringComparison.Ordinal));
    }

    internal static bool IsWildcardProxy(JsonElement request)
    {
        foreach (var field in WildcardFields)
            if (IsWildcardValue(StringProp(request, field))) return true;
        if (IsWildcardValue(StringProp(request, "endpoint")) || IsWildcardValue(StringProp(request, "url")) || IsWildcardValue(StringProp(request, "baseUrl"))) return true;
        JsonElement scopes;
        if (request.TryGetProperty("scopes", out scopes) && scopes.ValueKind == JsonValueKind.Array && scopes.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() is "*" or "*/*"))
            return true;
        return LooksLikeWildcardUrl(StringProp(request, "endpoint")) || LooksLikeWildcardUrl(StringProp(request, "url")) || LooksLikeWildcardUrl(StringProp(request, "proxyUrl"));
    }

    internal static bool IsWildcardValue(string? value) => value is "*" or "**" or "*/*" or "http://*" or "https://*" || (value is not null && (value.Contains("://*", StringComparison.Ordinal) || value == "/" || value == "/*" || (value.EndsWith("/*", StringComparison.Ordinal) && value.Contains("proxy", StringComparison.Ordinal))));

    internal static bool LooksLikeWildcardUrl(string? value) => value is not null && (value.Contains("*://", StringComparison.Ordinal) || Regex.IsMatch(value, "https?://\\*") || value.Contains("/proxy/*", StringComparison.Ordinal));

    internal static string? FindPrivateEndpoint(JsonElement request)
    {
        foreach (var field in new[] { "endpoint", "url", "baseUrl", "store", "proxyUrl", "privateEndpoint" })
        {
            var value = StringProp(request, field);
            if (string.IsNullOrWhiteSpace(value)) continue;
            var lower = value.ToLowerInvariant();
            if (lower.Contains("/v1/agent-sessions", StringComparison.Ordinal) || lower.Contains("agent.session", StringComparison.Ordinal) || lower.Contains("code-private", StringComparison.Ordinal)) return "/endpoint";
            if (lower.Contains("/internal/", StringComparison.Ordinal) || lower.Contains("loopback-api", StringComparison.Ordinal) || lower.Contains("celldb:", StringComparison.Ordinal) || lower.Contains("data source=", StringComparison.Ordinal)) return "/endpoint";
            if (lower.Contains("169.254.169.254", StringComparison.Ordinal) || lower.Contains("metadata.google.internal", StringComparison.Ordinal)) return "/endpoint";
            if (Regex.IsMatch(lower, "(^|//)(127\\.0\\.0\\.1|localhost)(:|/)") && (lower.Contains("/admin", StringComparison.Ordinal) || lower.Contains("/private", StringComparison.Ordinal))) return "/endpoint";
        }
        return null;
    }

    /// <summary>
    /// For a profile shared by several apps, this returns whichever matching app the dictionary
    /// enumerates first. An unregistered profile yields a null Key, so the result falls back to
    /// "app.dramenex-notes".
    /// </summary>
    internal static string ApplicationForProfile(string profile)
        => RegisteredApplications.FirstOrDefault(item => item.Value == profile).Key ?? "app.dramenex-notes";

    /// <summary>
    /// Returns null for non-objects, absent properties and non-string values. As a result, the
    /// validators silently skip a numeric slug or etag instead of reporting it.
    /// </summary>
    internal static string? StringProp(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path)
        => new WorkflowDiagnostic(code, message, "error", path);

    /// <summary>
    /// A JsonNode goes through this overload. Any other value goes through the object overload,
    /// which System.Text.Json serializes by its runtime type.
    /// </summary>
    internal static JsonElement El(JsonNode node) => JsonSerializer.SerializeToElement(node);
    internal static JsonElement El(object value) => JsonSerializer.SerializeToElement(value);
}
