using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

/// <summary>
/// Per-user data store backend for the desktop sidecar. Single shared store —
/// the local sidecar runs as the local OS user that already owns the machine,
/// so every account would resolve to the same path anyway. Each method honors
/// the requested account for surface compatibility with the per-account
/// hosted sandbox, but there is no isolation boundary here.
/// </summary>
internal sealed partial class BundledLocalDataStore : IMachineBoundIntegrationAccountStore
{
    internal sealed partial record PutAccountDefaultsInput
    {
        /// <summary>
        /// Object initializers run after this constructor, so these values are only defaults. A
        /// caller that sets either property in its initializer replaces them.
        /// </summary>
        public PutAccountDefaultsInput()
        {
            // Hosted DRAMENEX_DISABLE_PROVIDER_FALLBACK mirror. Local timeline
            // desktops keep the historic attempt-all-providers behavior by default.
            ProviderFallbackEnabled = true;
            // Callers that never set MessageSendMode get "queue" rather than null.
            MessageSendMode = "queue";
        }
    }

    /// <summary>
    /// Create request now accepts the canonical <c>{ accountId, tag, metadata }</c>
    /// wire shape plus, optionally, the caller-generated <c>agentState</c>
    /// envelope. When <c>agentState</c> is null the bundled store leaves
    /// the row at the store's default NULL — the CLI's startup-resume path
    /// recognises that as "fresh session, bootstrap normally". The hosted
    /// desktop sandbox follows the same rule.
    /// </summary>
    internal sealed record CreateSessionInput
    {
        /// <summary>
        /// The required modifier makes the compiler reject any initializer that leaves out
        /// AccountId or Tag, but it still accepts empty strings.
        /// </summary>
        public required string AccountId { get; init; }
        public required string Tag { get; init; }
        public string? Metadata { get; init; }
        public string? AgentState { get; init; }

        /// <summary>
        /// Per-session DEK envelope (libsodium secretbox bytes signed-
        /// base64). Routing-agnostic and stored opaquely by all drivers;
        /// see <see cref="TokenStore.CreateSessionInput.DataEncryptionKey"/>.
        /// Non-nil for encrypted sessions whose birth-time AgentState
        /// envelope travels inside this same call instead of via a follow-up
        /// callbacks/state write.
        /// </summary>
        public string? DataEncryptionKey { get; init; }
        public string? WorkspaceId { get; init; }
        public string? ProjectId { get; init; }
        /// <summary>
        /// Kind may be null here, while ReservedSession.Kind is a non-nullable string. Whoever
        /// builds the reply must supply a value when the request left Kind unset.
        /// </summary>
        public string? Kind { get; init; }
        public string? ParentSessionId { get; init; }
        public string? CreatedByAgentId { get; init; }
        // Role/purpose fields mirrored from timeline topology. The combined
        // local Code daemon owns durable placement, so it can accept the
        // routing metadata without exposing process-local UserProcess ids.
        /// <summary>
        /// Pool replenishment-only. See <c>TokenStore.CreateSessionInput</c>.
        /// </summary>
        public string? SpawnReason { get; init; }
        /// <summary>
        /// Role/purpose label. See <c>TokenStore.CreateSessionInput</c>.
        /// </summary>
        public string? SessionPurpose { get; init; }

        // Reservation-mode: row is created Tag=NULL / Metadata=NULL /
        // AgentState=NULL / DEK=NULL / WorkspaceId=NULL, then
        // ConfirmSessionAsync's CAS writes the birth-time fields once the
        // recipient's per-session X25519 pubkey arrives. `false` preserves
        // the historical atomic create. Role/purpose fields land in the row
        // regardless; only the encrypted fields defer to confirm-time.
        /// <summary>
        /// Reservation-mode flag. See
        /// <c>TokenStore.CreateSessionInput.Pending</c>.
        /// </summary>
        public bool Pending { get; init; }
    }

    /// <summary>
    /// If a caller passes only Id, Tag and Kind, the result has State Reserved and Created true.
    /// Reporting an existing session therefore needs Created set to false explicitly. As a
    /// positional record, two instances are equal only when every field matches, including the
    /// defaulted ones.
    /// </summary>
    internal sealed record ReservedSession(
        string Id,
        string Tag,
        string Kind,
        // Bundled (local-desktop) sessions land directly in the session row
        // on reserveSession: the reply ships tag and metadata=NULL, the CLI
        // registers with the user-supplied tag, then Reconfigure's CAS writes
        // the resume-metadata envelope. No pending sidecar involved.
        WorkflowSessionReservationState State = WorkflowSessionReservationState.Reserved,
        bool Created = true,
        /// <summary>
        /// Role/purpose label echoed back when the caller supplied one.
        /// Empty for legacy lanes that never declare a purpose. See
        /// <c>TokenStore.ReservedSession.SessionPurpose</c>.
        /// </summary>
        string? SessionPurpose = null);

    /// <summary>
    /// Result of a `DELETE /v1/projects/{id}` call against the per-user
    /// store. Cascades into workspaces, sessions, and messages so the
    /// caller knows exactly what got dropped.
    /// </summary>
    internal sealed record ProjectDeletionResult(int Projects, int Workspaces, int Sessions, int Messages);

    /// <summary>
    /// Result of a <c>DELETE /v1/projects/{projectId}/workspaces/{workspaceId}</c>
    /// call. Cascades into sessions and messages so the caller knows exactly
    /// what got dropped. Workspace rows themselves are GC'd by
    /// FK SET NULL when their last session cascades away.
    /// </summary>
    internal sealed partial record WorkspaceDeletionResult(int Workspaces, int Sessions, int Messages);
}
