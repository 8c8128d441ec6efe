/*
 * Four immutable records, compared by value, name attenuation references, resources, handles and
 * handle-scoped references.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record AttenuationRef(string Kind, string SourceId, string? ResourceKind = null);

public sealed record AttenuationResource(string Kind, string Id, string? ResourceKind = null);

public sealed record AttenuationHandle(
    string HandleId,
    string Kind,
    string SourceId,
    string? ResourceKind = null);

/// <summary>
/// Configured is true unless a caller passes false explicitly.
/// </summary>
public sealed record AttenuationScopedRef(string Kind, string Handle, bool Configured = true);
