/*
 * Declares the nested record types this part of the store exchanges: a protected provider secret
 * payload, the outcome of a session agent-state update, queued message snapshots and their
 * status-tagged results, and a reference tying an integration account to a provider, machine and
 * runtime. The records only hold values. The update result offers three factory states so callers
 * never combine Found and Applied by hand.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Sodium;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    /// <summary>
    /// Keeps the scheme name and the protected blob together as one value.
    /// </summary>
    private sealed record ProtectedProviderSecretPayload(
        string Scheme,
        string Blob);

    public sealed record SessionAgentStateUpdateResult(
        bool Found,
        bool Applied,
        int AgentStateVersion)
    {
        /// <summary>
        /// Found and Applied are both false here, so the version of 0 carries no real state.
        /// </summary>
        public static SessionAgentStateUpdateResult NotFound { get; } = new(false, false, 0);

        public static SessionAgentStateUpdateResult Updated(int version) => new(true, true, version);

        /// <summary>
        /// Found but not Applied means the row exists yet the update was not taken, and the given
        /// version is returned with it.
        /// </summary>
        public static SessionAgentStateUpdateResult Stale(int version) => new(true, false, version);
    }

    internal sealed record QueuedMessageDto(
        string Id,
        string LocalId,
        string Content,
        int Position,
        int Version,
        long CreatedAt,
        long UpdatedAt);

    internal sealed record QueueMessageResult(
        string Status,
        QueuedMessageDto Message);

    /// <summary>
    /// Both message fields are nullable, so Status is what tells a caller which of them to read.
    /// </summary>
    internal sealed record QueueMessageClaimResult(
        string Status,
        QueuedMessageDto? QueuedMessage,
        CellMessageRow? Message);


    // ── Shared provider credential records ──────────────────────────────────

    internal sealed record ManagedCliProxyAccountReference(
        string IntegrationAccountId,
        string Provider,
        string MachineId,
        string RuntimeId);
}
