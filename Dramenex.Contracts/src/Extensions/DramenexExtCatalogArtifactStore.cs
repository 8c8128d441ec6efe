using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>State store for an extension catalog artifact.</summary>
public sealed class DramenexExtCatalogArtifactStore
{
    /// <summary>Create a store for the given storage name.</summary>
    /// <param name="storage">The storage name; defaults to brokered memory.</param>
    public DramenexExtCatalogArtifactStore(string? storage = null)
    {
        // Only null falls back to the default; an empty string is kept as given.
        Storage = storage ?? "brokered-memory";
        // All three sub-stores get the resolved name, so they share one backend.
        Cli = DramenexExtCli.CreateStore(Storage);
        Pack = DramenexExtPackageFormat.CreateStore(Storage);
        Signing = DramenexExtSigning.CreateStore(Storage);
        // Ordinal comparison makes file keys case-sensitive and culture-independent, so paths
        // differing only in case stay separate entries.
        Files = new(StringComparer.Ordinal);
    }

    /// <summary>Storage name.</summary>
    public string Storage { get; }

    /// <summary>Command-line store.</summary>
    public DramenexExtCliStore Cli { get; }

    /// <summary>Pack.</summary>
    public DramenexExtPackageFormatStore Pack { get; }

    /// <summary>Signing.</summary>
    public DramenexExtSigningStore Signing { get; }

    /// <summary>Files.</summary>
    public Dictionary<string, string> Files { get; }

    /// <summary>Published.</summary>
    public JsonObject? Published { get; set; }

    /// <summary>Consumed.</summary>
    public JsonObject? Consumed { get; set; }

    /// <summary>Portalblocked.</summary>
    public bool PortalBlocked { get; set; }

    /// <summary>Portalblockedreason.</summary>
    public string? PortalBlockedReason { get; set; }

    /// <summary>Invocations.</summary>
    public List<(string Verb, bool Success, string Code, int Exit, bool Authenticated)> Invocations { get; } = [];

    /// <summary>Telemetryoptin.</summary>
    public bool TelemetryOptIn
    {
        // Telemetry opt-in has no field of its own; it reads and writes the command-line store, so
        // setting it here or on Cli changes the same value.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    /// <summary>Run the requested command against this store.</summary>
    /// <param name="argv">The command arguments.</param>
    /// <param name="cancelled">Whether the run was cancelled.</param>
    /// <param name="contractVersion">The requested contract version.</param>
    /// <returns>A <see cref="DramenexExtCliResult" /> value.</returns>
    public DramenexExtCliResult Run(IEnumerable<string>? argv, bool cancelled = false, object? contractVersion = null)
    {
        return DramenexExtCatalogArtifact.Run(this, argv, cancelled, contractVersion);
    }
}
