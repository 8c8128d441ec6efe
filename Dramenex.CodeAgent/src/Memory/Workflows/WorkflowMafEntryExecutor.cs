/*
 * Starts a workflow run. It receives any string trigger, builds the first envelope from the inputs
 * captured at construction and sends that envelope on as the only message type it declares. The
 * envelope's path is the slug alone when there is no parent path. Otherwise it is the parent path
 * and the slug joined with a dot, so nested runs get dotted paths.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Entry shim. Inputs are supplied at construction so the inner steps see the same
/// envelope the caller queued. A single trigger message kicks the workflow off.
/// </summary>
internal sealed class WorkflowMafEntryExecutor : Executor<string>
{
    private readonly Dictionary<string, string> _inputs;
    private readonly string _slug;
    private readonly string _parentPath;
    private readonly Func<WorkflowRuntimeEvent, ValueTask> _emit;
    private readonly Func<string> _runIdProvider;

    public WorkflowMafEntryExecutor(
        Dictionary<string, string> inputs,
        string slug,
        string parentPath,
        Func<WorkflowRuntimeEvent, ValueTask> emit,
        Func<string> runIdProvider)
        : base("workflow-entry")
    {
        _inputs = inputs;
        _slug = slug;
        _parentPath = parentPath;
        _emit = emit;
        _runIdProvider = runIdProvider;
    }

    /// <summary>
    /// Declaring the envelope as a sent message type lets the step executors receive this
    /// executor's output.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
        => base.ConfigureProtocol(protocolBuilder).SendsMessageType(typeof(WorkflowMafEnvelope));

    public override async ValueTask HandleAsync(
        string trigger,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        // Example: parent path "release" and slug "deploy" give "release.deploy". A null or empty
        // parent path gives just "deploy".
        string path = string.IsNullOrEmpty(_parentPath) ? _slug : _parentPath + "." + _slug;
        // Inputs are copied into a new case-insensitive dictionary, so {{inputs.X}} lookups match
        // any casing and the run never changes the caller's dictionary. Step outputs start empty.
        var envelope = new WorkflowMafEnvelope(
            new Dictionary<string, string>(_inputs, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            path,
            _slug);
        await context.SendMessageAsync(envelope, cancellationToken).ConfigureAwait(false);
    }
}
