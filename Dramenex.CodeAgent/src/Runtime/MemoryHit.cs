using Dramenex.CodeAgent.Memory;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// A provider-normalized memory recall result. The text remains the model-facing contract while the
/// structured fields expose provenance, temporal context, and scoring for observation/routing.
/// </summary>
public readonly record struct MemoryHit(
    string Text,
    double Similarity,
    string EntityType,
    string? Id = null,
    string? SourceId = null,
    string? WorkspaceId = null,
    DateTimeOffset? CreatedAt = null,
    string? Provider = null,
    AgentMemoryScope? Scope = null);
