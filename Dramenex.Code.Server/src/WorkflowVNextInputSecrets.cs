/*
 * Immutable records that carry workflow input secret data; because they are records, instances
 * compare by value across all their fields.
 */
namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextInputSecretScope(
    string AccountId,
    string DefinitionId,
    string VersionId,
    string Moment,
    string Field);

/// <summary>
/// Equality covers Version and Configured, not only Handle.
/// </summary>
internal sealed record WorkflowVNextInputSecretReference(string Handle, int Version, bool Configured);

internal sealed record WorkflowVNextInputSecretMetadata(bool Configured, int Version, bool Revoked);

internal sealed record WorkflowVNextDirectHttpInputSecretBinding(string Moment, string Field);
