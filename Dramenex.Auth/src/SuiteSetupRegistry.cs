/*
 * Models setup steps as records and builds the default step list for a setup scope. Scope aliases
 * are first mapped onto the canonical names "host", "account" and "application-account".
 */
using System.Data.Common;
using System.Text.Json;
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

public sealed record SuiteSetupCompletionData(string WorkspaceId);

/// <summary>
/// Required defaults to false and Retryable to true; the manifests below pass both explicitly.
/// </summary>
public sealed record SuiteSetupStepRecord(
    string StepId,
    string Scope,
    string? ApplicationId,
    int Version,
    string State,
    bool Required = false,
    bool Retryable = true,
    string? DependenciesJson = null,
    long CompletionGeneration = 0,
    string? AccountId = null,
    SuiteSetupCompletionData? CompletionData = null);

public static class SuiteSetupManifests
{
    /// <summary>
    /// The scope is canonicalized first, so "suite-core" yields the host step. Application-account
    /// steps depend on the exact application id, and any other id or unknown scope yields an empty
    /// list. Every step starts as "pending".
    /// </summary>
    public static IReadOnlyList<SuiteSetupStepRecord> ForScope(string scope, string? applicationId = null)
        => Canonical(scope) switch
        {
            "host" => [new("host.identity", "host", null, 1, "pending", true, false)],
            "account" => [new("account.profile", "account", null, 1, "pending", true, true)],
            "application-account" when applicationId == "app.dramenex-code" => [new("app.workspace", "application-account", applicationId, 1, "pending", false, true)],
            "application-account" when applicationId == "app.dramenex-workflow-designer" => [new("design.canvas", "application-account", applicationId, 2, "pending", true, true)],
            _ => []
        };

    /// <summary>
    /// Unknown scopes pass through unchanged, so ForScope returns no steps for them.
    /// </summary>
    public static string Canonical(string scope) => scope switch
    {
        "suite-core" or "host" => "host",
        "account" => "account",
        "application" or "application-account" => "application-account",
        _ => scope
    };

}
