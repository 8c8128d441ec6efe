/*
 * Defines two immutable records, a workflow definition and a draft that refers to it by
 * DefinitionId; each carries its own Revision and Etag.
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// ArchivedAt is the only nullable timestamp.
/// </summary>
internal sealed record WorkflowVNextDefinitionRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string Slug,
    string Name,
    string Description,
    WorkflowVNextOwner Owner,
    string Etag,
    int Revision,
    string TemplateId,
    string LegacyCatalogId,
    string LifecycleStatus,
    long CreatedAt,
    long UpdatedAt,
    long? ArchivedAt);

/// <summary>
/// Graph stays an unparsed JsonElement.
/// </summary>
internal sealed record WorkflowVNextDraftRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string DefinitionId,
    int Revision,
    string Etag,
    JsonElement Graph,
    long CreatedAt,
    long UpdatedAt);
