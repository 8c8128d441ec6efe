using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Portable decision envelope.
/// </summary>
public sealed record PortableDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    string? ContentHash = null,
    string? Signature = null,
    JsonElement? Envelope = null,
    JsonElement? Archive = null,
    JsonElement? Diffs = null,
    JsonElement? Placeholders = null,
    JsonElement? Error = null,
    bool Persisted = false,
    int PersistGeneration = 0,
    string? Etag = null);
