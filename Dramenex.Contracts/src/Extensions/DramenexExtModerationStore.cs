/*
 * Holds all the state of one moderation session: flags recorded by the commands, the evidence and
 * audit lists, the written files keyed by full dramenex-ext URI, the invocation log and the cached
 * preparation. It also owns the nested CLI, publisher-org and catalog stores that EnsurePrepared
 * drives. Passing one instance to successive Run calls carries state, counters and the cached
 * preparation over.
 */
namespace Dramenex.Contracts.Extensions;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

/// <summary>Brokered in-memory store for <c>dramenex-ext://moderation/**</c>.</summary>
public sealed class DramenexExtModerationStore
{
    public string Storage { get; }
    /// <summary>
    /// This starts at DramenexExtModeration.RateLimit, but the constructor raises it to the nested
    /// limit. A fixture seed may override it afterwards.
    /// </summary>
    public int RateLimit { get; set; }
    /// <summary>
    /// Counts successful mutating commands. Execute compares it with RateLimit before dispatch, and
    /// nothing here resets it.
    /// </summary>
    public int MutatingCount { get; set; }
    public string? Publisher { get; set; }
    public string? Reviewer { get; set; }
    public string? PackageId { get; set; }
    public string? LastAction { get; set; }
    public string? LastCatalogState { get; set; }
    public string? LastReason { get; set; }
    public bool Reviewed { get; set; }
    public bool Appealed { get; set; }
    public bool Notified { get; set; }
    public bool EmergencyRecorded { get; set; }
    public bool InstallStopped { get; set; }
    public bool ActivationStopped { get; set; }
    public bool Restored { get; set; }
    public bool TelemetryOptIn { get; set; }
    public List<JsonObject> Evidence { get; } = new();
    public List<JsonObject> Audit { get; } = new();
    public string OrgId => DramenexExtModeration.DefaultOrg;
    /// <summary>
    /// Set only after a full successful preparation. While it is null, the next mutating command
    /// reruns the nested chain.
    /// </summary>
    internal DramenexExtModeration.ModerationPrepared? Prepared { get; set; }
    public List<(string Command, bool Ok, string? Code, int ExitCode, bool JsonMode)> Invocations { get; } = new();
    public DramenexExtCliStore Cli { get; }
    public DramenexExtPublisherOrgStore Org { get; }
    public DramenexExtCatalogFinalizeStore Catalog { get; }
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

    public DramenexExtModerationStore(string? storage = null)
    {
        Storage = storage ?? DramenexExtModeration.Storage;
        RateLimit = DramenexExtModeration.RateLimit;
        TelemetryOptIn = false;
        Cli = DramenexExtCli.CreateStore();
        Org = DramenexExtPublisherOrg.CreateStore();
        Catalog = DramenexExtCatalogFinalize.CreateStore();
        DramenexExtModeration.RaiseNestedRateLimits(this);
    }
}
