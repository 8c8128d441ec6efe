/*
 * Holds the mutable state of one publisher organization: files keyed with ordinal, case-sensitive
 * comparison, audit entries, status flags, rate limits and an invocation log. Authentication state
 * lives in a separate store built from the same storage name, and the CLI store and telemetry
 * opt-in are read through it. Run passes this instance to DramenexExtPublisherOrg.Run, so command
 * handling works on this shared state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPublisherOrgStore
{
    public string Storage { get; }
    public DramenexExtPublisherAuthStore Auth { get; }
    /// <summary>
    /// Not stored here; it always follows whatever CLI store Auth holds.
    /// </summary>
    public DramenexExtCliStore Cli => Auth.Cli;
    public Dictionary<string, string> Files { get; }
    public List<JsonObject> Audit { get; }
    public string OrgId { get; set; }
    public string Owner { get; set; }
    public bool Registered { get; set; }
    public bool Invited { get; set; }
    public bool Transferred { get; set; }
    public bool Suspended { get; set; }
    public DramenexExtPublisherOrg.PublisherOrgPrepared? Prepared { get; set; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }
    public List<(string Path, bool Mutating, string Session, int RateLimit, bool TelemetryOptIn)> Invocations { get; } = new();
    /// <summary>
    /// Reads and writes go straight to Auth, so the two stores share one opt-in value.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Auth.TelemetryOptIn;
        set => Auth.TelemetryOptIn = value;
    }

    public DramenexExtPublisherOrgStore(string? storage = null)
    {
        Storage = storage ?? "brokered-memory";
        Auth = DramenexExtPublisherAuth.CreateStore(Storage);
        Files = new(StringComparer.Ordinal);
        Audit = new();
        OrgId = "org.dev.example"; Owner = "dev.example"; RateLimit = 32;
        // Called after the defaults above, so it sees RateLimit at 32 when given 256.
        DramenexExtPublisherOrg.RaiseNestedRateLimits(this, 256);
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtPublisherOrg.Run(this, argv, cancelled, contractVersion);
}
