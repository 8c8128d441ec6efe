/*
 * Describes one lease as an immutable record naming the account, project, work attempt, workspace,
 * repository commit, machine, target and principal it covers, together with three version
 * counters, a gateway origin and its validity window. A separate payload class carries the same
 * kinds of values in a compact JSON form. That form uses one- or two-letter property names, stores
 * both times as longs and adds a layout version number.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server
{
    /// <summary>
    /// As a positional record, equality compares all eighteen values, including both timestamps and
    /// the three version counters.
    /// </summary>
    public sealed record ExecutionSourceAnonymousGatewayLease(
        string LeaseId,
        string AccountId,
        string ProjectId,
        string WorkId,
        string AttemptId,
        string WorkspaceId,
        string RepositoryId,
        string CanonicalRepositoryUrl,
        string CommitSha,
        string MachineId,
        string TargetId,
        string PrincipalId,
        int AccountSecurityVersion,
        int CredentialVersion,
        int PolicyVersion,
        string GatewayOrigin,
        DateTimeOffset IssuedAt,
        DateTimeOffset ExpiresAt)
    {
        /// <summary>
        /// Prints only the lease id, repository URL, commit and expiry, so identifiers such as
        /// account, machine and principal stay out of any text built from ToString.
        /// </summary>
        public override string ToString() =>
            $"ExecutionSourceAnonymousGatewayLease(LeaseId={LeaseId}, Repository={CanonicalRepositoryUrl}, Commit={CommitSha}, ExpiresAt={ExpiresAt:O})";
    }

    /// <summary>
    /// String members are nullable and numbers default to zero, so JSON missing a key still
    /// deserializes, and checks for absent values must follow deserialization.
    /// </summary>
    internal sealed class ExecutionSourceAnonymousGatewayPayload
    {
        [JsonPropertyName("v")]
        public int Version { get; init; }

        [JsonPropertyName("l")]
        public string? LeaseId { get; init; }

        [JsonPropertyName("a")]
        public string? AccountId { get; init; }

        [JsonPropertyName("p")]
        public string? ProjectId { get; init; }

        [JsonPropertyName("w")]
        public string? WorkId { get; init; }

        [JsonPropertyName("t")]
        public string? AttemptId { get; init; }

        [JsonPropertyName("s")]
        public string? WorkspaceId { get; init; }

        [JsonPropertyName("r")]
        public string? RepositoryId { get; init; }

        [JsonPropertyName("u")]
        public string? RepositoryUrl { get; init; }

        [JsonPropertyName("c")]
        public string? CommitSha { get; init; }

        [JsonPropertyName("m")]
        public string? MachineId { get; init; }

        [JsonPropertyName("g")]
        public string? TargetId { get; init; }

        [JsonPropertyName("n")]
        public string? PrincipalId { get; init; }

        [JsonPropertyName("sv")]
        public int AccountSecurityVersion { get; init; }

        [JsonPropertyName("cv")]
        public int CredentialVersion { get; init; }

        [JsonPropertyName("pv")]
        public int PolicyVersion { get; init; }

        [JsonPropertyName("o")]
        public string? Origin { get; init; }

        /// <summary>
        /// Times are plain longs, so the JSON holds numbers whose unit is set by whatever writes
        /// them.
        /// </summary>
        [JsonPropertyName("i")]
        public long IssuedAt { get; init; }

        [JsonPropertyName("e")]
        public long ExpiresAt { get; init; }
    }
}
