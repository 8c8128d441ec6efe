/*
 * Records naming a published resource by kind, id and version, compared by value across every
 * field.
 */
using System.Text.Json;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

internal sealed record ExecutionNativePublishedResourceDeclaration(
    string Kind,
    string Id,
    string Version);

/// <summary>
/// Repeats the declaration's three fields and adds a reference id and a unit count.
/// </summary>
internal sealed record ExecutionNativePublishedResourceEvidence(
    string Kind,
    string Id,
    string Version,
    string ResourceReferenceId,
    int Units);
