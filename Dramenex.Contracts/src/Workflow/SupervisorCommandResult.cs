/*
 * Defines the immutable result of a supervisor command: whether it succeeded, the action taken, an
 * optional reason, and optional related activation, event, handler and lease state.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace Dramenex.Contracts.Workflow;

public sealed record SupervisorCommandResult(
    bool Ok,
    string Action,
    string? Reason = null,
    SupervisorActivationSnapshot? Activation = null,
    SupervisorSourceEvent? Event = null,
    SupervisorHandlerRun? Handler = null,
    ConcurrencyLeaseState? Lease = null,
    bool Sleeping = false,
    bool Reused = false);
