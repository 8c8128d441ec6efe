/*
 * Holds the fixed vocabulary of the vNext workflow contract as constants, ordinal string sets,
 * lookup tables and two error-mapping record types. Many values must agree across members: each
 * Default constant is a member of its matching set, NodePorts is the union of the two port-kind
 * sets, RunTriggerKinds extends TriggerKinds, and ForbiddenFields has a key for every record kind.
 * The two maps of error records are independent tables: LegacyErrorMap is keyed by legacy code,
 * and HttpStatusMap is keyed by status number. A value added or renamed in one member may need the
 * same change in the others that repeat it.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

#region WorkflowVNext
/// <summary>The typed error a legacy error code stands for, with its node outcome and HTTP status.</summary>
public sealed record WorkflowLegacyErrorMapping(string Category, string Code, bool Retryable, string Source, string Redaction, string Outcome, int HttpStatus);

/// <summary>The typed error and node outcome an HTTP status stands for.</summary>
public sealed record WorkflowHttpStatusMapping(string Category, string Code, bool Retryable, string Outcome);


/// <summary>
/// Metadata for the vNext workflow contract: allowed kinds, identifiers,
/// defaults, forbidden fields and error mappings.
/// </summary>
public static class WorkflowVNext
{
    /// <summary>
    /// Being a const, this value and the other consts below are copied into calling assemblies at
    /// compile time, so a change reaches callers only when they are rebuilt. It is the same string
    /// as EventNamespace.
    /// </summary>
    public const string Contract = "dramenex.workflow.vnext";
    /// <summary>
    /// An int const and not a string, so comparisons against it are numeric.
    /// </summary>
    public const int ContractVersion = 1;
    /// <summary>
    /// Upper bound on concurrency for parallel work; as an int const it is folded into callers at
    /// compile time.
    /// </summary>
    public const int MaxParallelConcurrency = 64;
    /// <summary>
    /// Upper bound for fan-out; it is larger than MaxParallelConcurrency, so a fan-out can hold
    /// more items than may run at once.
    /// </summary>
    public const int MaxFanOutLimit = 1000;
    /// <summary>
    /// A member of JoinPolicies; if that set is edited, this default must stay in it.
    /// </summary>
    public const string DefaultJoinPolicy = "all";
    /// <summary>
    /// A member of ResultOrderings.
    /// </summary>
    public const string DefaultResultOrdering = "declaration";
    /// <summary>
    /// A member of FailureAggregations.
    /// </summary>
    public const string DefaultFailureAggregation = "first";
    /// <summary>
    /// Identifier of the JSON schema for this contract, kept as a const string.
    /// </summary>
    public const string SchemaId = "https://dramenex.example/schemas/workflow-vnext.json";
    /// <summary>
    /// Every entry in EventTypes starts with this value followed by a dot, for example the
    /// namespace plus ".run.updated".
    /// </summary>
    public const string EventNamespace = "dramenex.workflow.vnext";
    /// <summary>
    /// A member of UnhandledFailurePolicies.
    /// </summary>
    public const string DefaultUnhandledFailurePolicy = "abort";
    /// <summary>
    /// A member of ConditionNullPolicies.
    /// </summary>
    public const string DefaultConditionNulls = "reject";
    /// <summary>
    /// A member of ConditionCoercionPolicies.
    /// </summary>
    public const string DefaultConditionCoercion = "none";
    /// <summary>
    /// The value 1 pairs with ConditionPortKinds, which holds the two ports "true" and "false".
    /// </summary>
    public const int ConditionPortCardinality = 1;
    /// <summary>
    /// A member of RetryDelayStrategies.
    /// </summary>
    public const string DefaultRetryStrategy = "exponential";
    /// <summary>
    /// A member of RetryJitterModes.
    /// </summary>
    public const string DefaultRetryJitter = "full";
    /// <summary>
    /// Base retry delay of 1,000 ms, one second; DefaultRetryMaxDelayMs is 60 times this value.
    /// </summary>
    public const int DefaultRetryBaseDelayMs = 1_000;
    /// <summary>
    /// Ceiling of 60,000 ms, one minute, which is larger than DefaultRetryBaseDelayMs.
    /// </summary>
    public const int DefaultRetryMaxDelayMs = 60_000;
    /// <summary>
    /// Upper bound on the number of retry attempts.
    /// </summary>
    public const int MaxRetryAttempts = 20;
    /// <summary>
    /// Defaults to true; as a bool const it is folded into callers the same way as the other
    /// consts.
    /// </summary>
    public const bool DefaultRetryHonorRetryAfter = true;

    /// <summary>
    /// The collection expression is passed as the initial items and the Ordinal comparer makes
    /// matching exact and case-sensitive. Holds 13 kinds, and each one is a key in ForbiddenFields.
    /// Each kind except "snapshot" also has an entry in IdPrefixes.
    /// </summary>
    public static readonly IReadOnlySet<string> RecordKinds = new HashSet<string>(
    [
        "template", "definition", "draft", "published-version",
        "configured-instance", "run", "node-attempt", "human-task", "durable-wait",
        "log-record", "service-activation", "concurrency-lease", "snapshot"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Holds 25 node kinds. Each RequiredNodeKinds entry is also in this set, and no
    /// RejectedNodeKinds entry is. "condition" is the kind whose ports come from
    /// ConditionPortKinds.
    /// </summary>
    public static readonly IReadOnlySet<string> NodeKinds = new HashSet<string>(
    [
        "custom-code", "mcp-tool", "filesystem", "target-command", "agent",
        "sub-workflow", "filter", "map", "variable", "initialize", "emit-event", "notify", "http-request", "condition",
        "switch", "sdk-action", "parallel", "foreach", "retry", "wait", "state", "human-approval",
        "human-choice", "log", "business-validation"
    ], StringComparer.Ordinal);

    /// <summary>
    /// A subset of NodeKinds with four members. It is built with a collection initializer, which
    /// calls Add for each value after the Ordinal comparer is set.
    /// </summary>
    public static readonly IReadOnlySet<string> RequiredNodeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "custom-code", "mcp-tool", "filesystem", "target-command"
    };

    /// <summary>
    /// Disjoint from NodeKinds. With Ordinal matching, "gate" is listed but "Gate" is not.
    /// </summary>
    public static readonly IReadOnlySet<string> RejectedNodeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "gate", "mcp-action", "dramenex-action"
    };

    /// <summary>
    /// None of the values in IdPrefixes begin with any of these strings: "wrun_" is the run prefix,
    /// while "wfrun_" is in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> RejectedIdPrefixes = new HashSet<string>(StringComparer.Ordinal)
    {
        "wf_", "wfrun_", "wrev_"
    };

    /// <summary>
    /// The three authored triggers. ProfileTriggers draws its sets from these values.
    /// </summary>
    public static readonly IReadOnlySet<string> TriggerKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "manual", "schedule", "event"
    };

    /// <summary>Every runtime entry path. The three `TriggerKinds` are the
    /// authored triggers; the three call-entry kinds belong to runs started by
    /// `sub-workflow`, a service event fan-out, or a draft-debug run.</summary>
    public static readonly IReadOnlySet<string> RunTriggerKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "manual", "schedule", "event", "sub-workflow", "service-event", "draft-debug"
    };

    /// <summary>The two execution profiles.</summary>
    public static readonly IReadOnlySet<string> ExecutionProfiles = new HashSet<string>(StringComparer.Ordinal)
    {
        "job", "service"
    };

    /// <summary>
    /// These two event names sit outside EventNamespace, unlike every entry in EventTypes.
    /// </summary>
    public static readonly IReadOnlySet<string> LegacyEventTypesRejected = new HashSet<string>(StringComparer.Ordinal)
    {
        "workflow.updated", "workflow-run.updated"
    };

    /// <summary>
    /// Eight outcomes: the seven values of OutcomeByTerminalState plus "suppressed", which no
    /// terminal run state maps to.
    /// </summary>
    public static readonly IReadOnlySet<string> NodeOutcomes = new HashSet<string>(StringComparer.Ordinal)
    {
        "success", "failed", "cancelled", "skipped", "timed-out", "denied",
        "outcome-unknown", "suppressed"
    };

    /// <summary>
    /// Holds 17 categories. Every Category in LegacyErrorMap, LegacyErrorPrefixes and HttpStatusMap
    /// is a member, as is each entry of DefaultRetryableCategories and NeverRetryCategories.
    /// </summary>
    public static readonly IReadOnlySet<string> ErrorCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "authentication", "authorization", "validation", "not-found", "conflict",
        "rate-limit", "budget", "timeout", "network", "cancelled", "denied",
        "provider", "execution", "configuration", "unavailable", "outcome-unknown",
        "internal"
    };

    /// <summary>
    /// Every Source value used in LegacyErrorMap and LegacyErrorPrefixes is one of "api",
    /// "runtime", "node" or "provider". "policy" and "migration" appear in none of those entries.
    /// </summary>
    public static readonly IReadOnlySet<string> ErrorSources = new HashSet<string>(StringComparer.Ordinal)
    {
        "node", "runtime", "api", "provider", "policy", "migration"
    };

    /// <summary>
    /// Two policies, one of which is DefaultUnhandledFailurePolicy.
    /// </summary>
    public static readonly IReadOnlySet<string> UnhandledFailurePolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "abort", "continue"
    };

    /// <summary>
    /// Ports shared by nodes in general; together with ConditionPortKinds they make up NodePorts
    /// exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> NodePortKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "success", "failure", "cancel", "timeout"
    };

    /// <summary>
    /// Two condition ports, matching the "true" and "false" entries in NodePorts.
    /// </summary>
    public static readonly IReadOnlySet<string> ConditionPortKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "true", "false"
    };

    /// <summary>
    /// Three join policies, one of which is DefaultJoinPolicy "all".
    /// </summary>
    public static readonly IReadOnlySet<string> JoinPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "all", "all-settled", "first-success"
    };

    /// <summary>
    /// Three parallel roles; "fork-join" is its own value and is not matched by "fork" or "join",
    /// since the comparer matches whole strings.
    /// </summary>
    public static readonly IReadOnlySet<string> ParallelRoles = new HashSet<string>(StringComparer.Ordinal)
    {
        "fork", "join", "fork-join"
    };

    /// <summary>
    /// Contains DefaultFailureAggregation "first".
    /// </summary>
    public static readonly IReadOnlySet<string> FailureAggregations = new HashSet<string>(StringComparer.Ordinal)
    {
        "first", "all"
    };

    /// <summary>
    /// Contains DefaultResultOrdering "declaration".
    /// </summary>
    public static readonly IReadOnlySet<string> ResultOrderings = new HashSet<string>(StringComparer.Ordinal)
    {
        "declaration", "stable-id"
    };

    /// <summary>
    /// "claimed" appears here and also in RetryScheduleStatuses, but the two sets are separate and
    /// are not linked in this code.
    /// </summary>
    public static readonly IReadOnlySet<string> SideEffectStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "claimed", "completed", "skipped"
    };

    /// <summary>
    /// Operator tokens use snake_case with underscores, for example "not_contains", unlike the
    /// hyphenated values in the other sets; under Ordinal matching "not-contains" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> ConditionOperators = new HashSet<string>(StringComparer.Ordinal)
    {
        "eq", "neq", "contains", "not_contains", "starts_with", "ends_with", "lt", "lte",
        "gt", "gte", "in", "not_in", "exists", "not_exists", "custom"
    };

    /// <summary>
    /// Five operand kinds; "typed-error" and "outcome" share names with TypedErrorComparableFields
    /// and NodeOutcomes but are not linked to them in this code.
    /// </summary>
    public static readonly IReadOnlySet<string> ConditionOperandKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "literal", "reference", "property", "typed-error", "outcome"
    };

    /// <summary>
    /// Contains DefaultConditionNulls "reject".
    /// </summary>
    public static readonly IReadOnlySet<string> ConditionNullPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "reject", "match"
    };

    /// <summary>
    /// Four coercion policies; DefaultConditionCoercion "none" is one of them.
    /// </summary>
    public static readonly IReadOnlySet<string> ConditionCoercionPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "auto",
        "number", "string"
    };

    /// <summary>
    /// Field names are camelCase and matched exactly. category, code, retryable, source and
    /// httpStatus match WorkflowLegacyErrorMapping properties once lower-camel-cased.
    /// providerStatus, retryAfter and attempt have no property in either mapping record.
    /// </summary>
    public static readonly IReadOnlySet<string> TypedErrorComparableFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "category", "code", "retryable", "httpStatus", "providerStatus", "retryAfter", "source", "attempt"
    };

    /// <summary>
    /// Upper-case method names matched with Ordinal, so "get" or "Post" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> HttpMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD"
    };

    /// <summary>
    /// Four response modes for HTTP nodes.
    /// </summary>
    public static readonly IReadOnlySet<string> HttpResponseModes = new HashSet<string>(StringComparer.Ordinal)
    {
        "json", "text", "status", "none"
    };

    /// <summary>
    /// Three authentication schemes; "bearer" is also listed in ForbiddenErrorFields, a separate
    /// set.
    /// </summary>
    public static readonly IReadOnlySet<string> HttpAuthSchemes = new HashSet<string>(StringComparer.Ordinal)
    {
        "bearer", "header", "basic"
    };

    /// <summary>
    /// Four idempotency policies.
    /// </summary>
    public static readonly IReadOnlySet<string> HttpIdempotencyPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "optional", "required", "forbidden"
    };

    /// <summary>
    /// Contains DefaultRetryStrategy "exponential".
    /// </summary>
    public static readonly IReadOnlySet<string> RetryDelayStrategies = new HashSet<string>(StringComparer.Ordinal)
    {
        "exponential", "fixed"
    };

    /// <summary>
    /// Contains DefaultRetryJitter "full".
    /// </summary>
    public static readonly IReadOnlySet<string> RetryJitterModes = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "full", "equal"
    };

    /// <summary>
    /// Six retry schedule statuses.
    /// </summary>
    public static readonly IReadOnlySet<string> RetryScheduleStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "scheduled", "claimed", "released", "completed", "cancelled", "exhausted"
    };

    /// <summary>
    /// Every category here is in ErrorCategories, and none is in NeverRetryCategories. Retryable
    /// flags in the two mapping tables are set entry by entry, not taken from this set:
    /// "session_spawn_failed" has category "execution" yet Retryable true.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultRetryableCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "rate-limit", "network", "timeout", "unavailable"
    };

    /// <summary>
    /// Disjoint from DefaultRetryableCategories. No entry in LegacyErrorMap or HttpStatusMap with
    /// one of these categories has Retryable true.
    /// </summary>
    public static readonly IReadOnlySet<string> NeverRetryCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "authentication", "authorization", "cancelled", "outcome-unknown"
    };

    /// <summary>
    /// The union of NodePortKinds and ConditionPortKinds, with all six values; a port added to
    /// either set needs adding here too.
    /// </summary>
    public static readonly IReadOnlySet<string> NodePorts = new HashSet<string>(StringComparer.Ordinal)
    {
        "success", "failure", "cancel", "timeout", "true", "false"
    };

    /// <summary>
    /// The LegacyErrorMap entries use only "none-required" and "withheld"; "withheld" is used by
    /// the two secret_in_ codes.
    /// </summary>
    public static readonly IReadOnlySet<string> RedactionStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "redacted", "none-required", "withheld"
    };

    /// <summary>
    /// The same seven keys as OutcomeByTerminalState. Run states use "succeeded" where NodeOutcomes
    /// uses "success", so the two sets differ by that value and by "suppressed".
    /// </summary>
    public static readonly IReadOnlySet<string> TerminalRunStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "succeeded", "failed", "cancelled", "skipped", "timed-out", "denied",
        "outcome-unknown"
    };

    /// <summary>
    /// A subset of NodeOutcomes. It leaves out "success", "cancelled" and "skipped" and includes
    /// "suppressed".
    /// </summary>
    public static readonly IReadOnlySet<string> ErrorBearingOutcomes = new HashSet<string>(StringComparer.Ordinal)
    {
        "failed", "timed-out", "denied", "outcome-unknown", "suppressed"
    };

    /// <summary>
    /// Sixteen field names, camelCase, matched exactly, so "Password" or "api_key" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenErrorFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "secret", "rawResponse", "rawBody", "authorization", "cookie", "setCookie",
        "password", "token", "accessToken", "refreshToken", "apiKey", "privateKey", "clientSecret",
        "bearer", "pat", "credential"
    };

    /// <summary>
    /// Fourteen event names. Each starts with EventNamespace followed by a dot, so a renamed
    /// namespace needs every string here changed.
    /// </summary>
    public static readonly IReadOnlySet<string> EventTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "dramenex.workflow.vnext.template.updated",
        "dramenex.workflow.vnext.definition.updated",
        "dramenex.workflow.vnext.draft.updated",
        "dramenex.workflow.vnext.version.published",
        "dramenex.workflow.vnext.instance.updated",
        "dramenex.workflow.vnext.instance.lifecycle",
        "dramenex.workflow.vnext.run.updated",
        "dramenex.workflow.vnext.attempt.updated",
        "dramenex.workflow.vnext.human-task.updated",
        "dramenex.workflow.vnext.wait.updated",
        "dramenex.workflow.vnext.log.appended",
        "dramenex.workflow.vnext.service.updated",
        "dramenex.workflow.vnext.service.event-emitted",
        "dramenex.workflow.vnext.lease.updated"
    };

    /// <summary>
    /// Maps 12 of the 13 RecordKinds to an id prefix. "snapshot" has no entry, so TryGetValue for
    /// it returns false and the indexer throws KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IdPrefixes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["template"] = "wtpl_",
            ["definition"] = "wdef_",
            ["draft"] = "wdraft_",
            ["published-version"] = "wver_",
            ["configured-instance"] = "winst_",
            ["run"] = "wrun_",
            ["node-attempt"] = "wattempt_",
            ["human-task"] = "whtask_",
            ["durable-wait"] = "wwait_",
            ["log-record"] = "wlog_",
            ["service-activation"] = "wsact_",
            ["concurrency-lease"] = "wlease_"
        };

    /// <summary>
    /// Keyed by all 13 RecordKinds, each with its own Ordinal set of field names. A name can be
    /// forbidden for one kind but not another: "nodes" is listed for definition,
    /// configured-instance, service-activation and concurrency-lease but not for draft.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> ForbiddenFields =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["template"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "enabled", "deployedRevision", "triggerKind", "documentJson", "attemptCount", "runs"
            },
            ["definition"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "enabled", "deployedRevision", "triggerKind", "documentJson", "sourceText",
                "executionAuthJson", "attemptCount", "runs", "nodes", "edges"
            },
            ["draft"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "enabled", "deployedRevision", "immutable", "contentHash", "versionNumber"
            },
            ["published-version"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "enabled", "deployedRevision", "revision", "draft", "desiredState", "observedState"
            },
            ["configured-instance"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "nodes", "edges", "documentJson", "attemptCount", "contentHash", "immutable"
            },
            ["run"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "desiredState", "observedState", "cursor", "checkpoint", "heartbeatExpiresAt",
                "activation", "attemptCount", "documentJson", "errorCode", "errorMessage",
                "exception", "stack", "rawResponse", "secret"
            },
            ["node-attempt"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "attemptCount", "claimOwner", "claimLeaseExpiresAt", "desiredState", "cursor",
                "errorCode", "errorMessage", "exception", "stack", "rawResponse", "secret"
            },
            ["human-task"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "kindGate", "gate", "onDeny", "attemptCount"
            },
            ["durable-wait"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "sleeping", "wasmInvocationId", "threadId", "attemptCount"
            },
            ["log-record"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "consoleText", "secret", "rawResponse"
            },
            ["service-activation"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "finishedAt", "attemptCount", "nodes", "outputJson", "inputJson"
            },
            ["concurrency-lease"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "attemptCount", "documentJson", "nodes"
            },
            ["snapshot"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "enabled", "deployedRevision", "documentJson"
            }
        };

    /// <summary>
    /// Profile to allowed triggers. "service" allows "event" and "schedule" but not "manual", while
    /// "job" allows all three TriggerKinds; the sets hold no call-entry kinds from RunTriggerKinds.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> ProfileTriggers = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
    {
        ["job"] = new HashSet<string>(StringComparer.Ordinal) { "manual", "schedule", "event" },
        ["service"] = new HashSet<string>(StringComparer.Ordinal) { "event", "schedule" }
    };

    /// <summary>
    /// Keys are exactly TerminalRunStates and values are NodeOutcomes. Only "succeeded" is renamed,
    /// to "success"; the other six keep their spelling. Nothing maps to "suppressed".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> OutcomeByTerminalState =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["succeeded"] = "success",
            ["failed"] = "failed",
            ["cancelled"] = "cancelled",
            ["skipped"] = "skipped",
            ["timed-out"] = "timed-out",
            ["denied"] = "denied",
            ["outcome-unknown"] = "outcome-unknown"
        };

    /// <summary>
    /// Each key equals the Code of its own mapping, for example key "mcp_offline" gives Code
    /// "mcp_offline", category "unavailable", Retryable true and status 503. Every entry with
    /// Outcome "denied" pairs "authentication" with 401 or "authorization" with 403. HttpStatus
    /// here is its own column: "execution_failed" has 500 with category "execution", while
    /// HttpStatusMap gives 500 the category "provider".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, WorkflowLegacyErrorMapping> LegacyErrorMap =
        new Dictionary<string, WorkflowLegacyErrorMapping>(StringComparer.Ordinal)
        {
            ["invalid_json"] = new WorkflowLegacyErrorMapping("validation", "invalid_json", false, "api", "none-required", "failed", 400),
            ["workflow_invalid"] = new WorkflowLegacyErrorMapping("validation", "workflow_invalid", false, "api", "none-required", "failed", 400),
            ["revision_conflict"] = new WorkflowLegacyErrorMapping("conflict", "revision_conflict", false, "api", "none-required", "failed", 409),
            ["workflow_not_found"] = new WorkflowLegacyErrorMapping("not-found", "workflow_not_found", false, "api", "none-required", "failed", 404),
            ["missing_authorization"] = new WorkflowLegacyErrorMapping("authentication", "missing_authorization", false, "api", "none-required", "denied", 401),
            ["authoring_forbidden"] = new WorkflowLegacyErrorMapping("authorization", "authoring_forbidden", false, "api", "none-required", "denied", 403),
            ["cancelled"] = new WorkflowLegacyErrorMapping("cancelled", "cancelled", false, "runtime", "none-required", "cancelled", 409),
            ["missing_execution_auth"] = new WorkflowLegacyErrorMapping("authentication", "missing_execution_auth", false, "runtime", "none-required", "denied", 401),
            ["account_mismatch"] = new WorkflowLegacyErrorMapping("authorization", "account_mismatch", false, "runtime", "none-required", "denied", 403),
            ["tampered_execution_auth"] = new WorkflowLegacyErrorMapping("authentication", "tampered_execution_auth", false, "runtime", "none-required", "denied", 401),
            ["client_impersonation"] = new WorkflowLegacyErrorMapping("authorization", "client_impersonation", false, "runtime", "none-required", "denied", 403),
            ["unknown_application"] = new WorkflowLegacyErrorMapping("authorization", "unknown_application", false, "runtime", "none-required", "denied", 403),
            ["expanded_authority"] = new WorkflowLegacyErrorMapping("authorization", "expanded_authority", false, "runtime", "none-required", "denied", 403),
            ["execution_failed"] = new WorkflowLegacyErrorMapping("execution", "execution_failed", false, "runtime", "none-required", "failed", 500),
            ["claim_lease_exhausted"] = new WorkflowLegacyErrorMapping("unavailable", "claim_lease_exhausted", true, "runtime", "none-required", "failed", 503),
            ["node_not_executable"] = new WorkflowLegacyErrorMapping("configuration", "node_not_executable", false, "node", "none-required", "failed", 400),
            ["filter_rejected"] = new WorkflowLegacyErrorMapping("validation", "filter_rejected", false, "node", "none-required", "failed", 400),
            ["sandbox_failed"] = new WorkflowLegacyErrorMapping("execution", "sandbox_failed", false, "node", "none-required", "failed", 500),
            ["unknown_dramenex_action"] = new WorkflowLegacyErrorMapping("configuration", "unknown_dramenex_action", false, "node", "none-required", "failed", 400),
            ["secret_in_notification"] = new WorkflowLegacyErrorMapping("validation", "secret_in_notification", false, "node", "withheld", "failed", 400),
            ["secret_in_state"] = new WorkflowLegacyErrorMapping("validation", "secret_in_state", false, "runtime", "withheld", "failed", 400),
            ["missing_enumerated_resource"] = new WorkflowLegacyErrorMapping("authorization", "missing_enumerated_resource", false, "node", "none-required", "denied", 403),
            ["path_forbidden"] = new WorkflowLegacyErrorMapping("authorization", "path_forbidden", false, "node", "none-required", "denied", 403),
            ["files_gateway_missing"] = new WorkflowLegacyErrorMapping("unavailable", "files_gateway_missing", true, "provider", "none-required", "failed", 503),
            ["command_outcome_unknown"] = new WorkflowLegacyErrorMapping("outcome-unknown", "command_outcome_unknown", false, "node", "none-required", "outcome-unknown", 500),
            ["reserved_event_type"] = new WorkflowLegacyErrorMapping("validation", "reserved_event_type", false, "node", "none-required", "failed", 400),
            ["unregistered_event_type"] = new WorkflowLegacyErrorMapping("validation", "unregistered_event_type", false, "node", "none-required", "failed", 400),
            ["event_schema_version"] = new WorkflowLegacyErrorMapping("validation", "event_schema_version", false, "node", "none-required", "failed", 400),
            ["event_schema_conflict"] = new WorkflowLegacyErrorMapping("conflict", "event_schema_conflict", false, "node", "none-required", "failed", 409),
            ["event_payload_invalid"] = new WorkflowLegacyErrorMapping("validation", "event_payload_invalid", false, "node", "none-required", "failed", 400),
            ["mcp_offline"] = new WorkflowLegacyErrorMapping("unavailable", "mcp_offline", true, "provider", "none-required", "failed", 503),
            ["target_offline"] = new WorkflowLegacyErrorMapping("unavailable", "target_offline", true, "runtime", "none-required", "failed", 503),
            ["session_spawn_failed"] = new WorkflowLegacyErrorMapping("execution", "session_spawn_failed", true, "runtime", "none-required", "failed", 500),
            ["manual_payload_required"] = new WorkflowLegacyErrorMapping("validation", "manual_payload_required", false, "api", "none-required", "failed", 400),
            ["state_value_too_large"] = new WorkflowLegacyErrorMapping("validation", "state_value_too_large", false, "runtime", "none-required", "failed", 413),
            ["state_quota_exceeded"] = new WorkflowLegacyErrorMapping("rate-limit", "state_quota_exceeded", true, "runtime", "none-required", "failed", 429),
            ["state_not_initialized"] = new WorkflowLegacyErrorMapping("configuration", "state_not_initialized", false, "runtime", "none-required", "failed", 400)
        };

    /// <summary>
    /// A list of pairs, not a dictionary, so its entries keep their order. The matching string ends
    /// in a colon, as in "missing_input:", while the mapping's Code is "missing_input" without it;
    /// a value such as "missing_input:name" begins with this prefix.
    /// </summary>
    public static readonly IReadOnlyList<(string, WorkflowLegacyErrorMapping)> LegacyErrorPrefixes =
        new (string, WorkflowLegacyErrorMapping)[]
        {
            ("missing_input:", new WorkflowLegacyErrorMapping("validation", "missing_input", false, "api", "none-required", "failed", 400))
        };

    /// <summary>
    /// Keyed by int, so it needs no comparer. Codes follow "http_" plus the status, so 429 gives
    /// "http_429". 408, 429 and the listed 5xx statuses are retryable, and 408 and 504 map to
    /// "timed-out". A status that is not listed, such as 418, has no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, WorkflowHttpStatusMapping> HttpStatusMap =
        new Dictionary<int, WorkflowHttpStatusMapping>
        {
            [400] = new WorkflowHttpStatusMapping("validation", "http_400", false, "failed"),
            [401] = new WorkflowHttpStatusMapping("authentication", "http_401", false, "denied"),
            [403] = new WorkflowHttpStatusMapping("authorization", "http_403", false, "denied"),
            [404] = new WorkflowHttpStatusMapping("not-found", "http_404", false, "failed"),
            [408] = new WorkflowHttpStatusMapping("timeout", "http_408", true, "timed-out"),
            [409] = new WorkflowHttpStatusMapping("conflict", "http_409", false, "failed"),
            [422] = new WorkflowHttpStatusMapping("validation", "http_422", false, "failed"),
            [429] = new WorkflowHttpStatusMapping("rate-limit", "http_429", true, "failed"),
            [500] = new WorkflowHttpStatusMapping("provider", "http_500", true, "failed"),
            [502] = new WorkflowHttpStatusMapping("unavailable", "http_502", true, "failed"),
            [503] = new WorkflowHttpStatusMapping("unavailable", "http_503", true, "failed"),
            [504] = new WorkflowHttpStatusMapping("timeout", "http_504", true, "timed-out")
        };
}
#endregion
