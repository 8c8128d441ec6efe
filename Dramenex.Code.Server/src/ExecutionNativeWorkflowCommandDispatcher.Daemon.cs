using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Hands a submitted native command to its target's daemon (/workflow/native-work/submit, through
/// the daemon control router) as native-work v1 under the run's grant fence; the daemon's worker
/// then claims, admits and starts it against this cell. A refused hand-off is a dispatch refusal.
/// </summary>
internal sealed partial class ExecutionNativeWorkflowCommandDispatcher
{
    private const string SubmitPath = "/workflow/native-work/submit";
    /// <summary>
    /// 60_000 ms is 60 s for each submit call to the daemon.
    /// </summary>
    private const int DaemonRequestTimeoutMs = 60_000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private async Task<ExecutionNativeWorkflowDaemonResponse> SubmitToDaemonAsync(
        AuthorizedAccountContext workflowCaller,
        string workspaceId,
        string workspaceRoot,
        ExecutionTargetDescriptor target,
        PreparedExecutionNativeWorkflowCommand prepared,
        string executionId,
        IssueWorkflowRunNativeWorkExecutionGrantResponse grant,
        CancellationToken cancellationToken)
    {
        var process = prepared.ProcessDescriptor;
        // A binding without a literal value is sent as "secret_handle" with its opaque handle;
        // otherwise it is "literal" with the value.
        var work = new ExecutionNativeWorkRequest
        {
            ContractVersion = "dramenex.native-work.v1",
            AccountId = workflowCaller.AccountId,
            MachineId = target.MachineId,
            TargetId = target.TargetId,
            ExecutionId = executionId,
            GrantId = grant.GrantId,
            GrantFence = ExecutionNativeGrantFence.Create(grant.WriterFencingToken, grant.GrantGeneration),
            WorkIdentity = ExecutionNativeWorkPlanner.ToIdentityDto(prepared.Invocation.Identity),
            InvocationDigest = prepared.Invocation.InvocationDigest,
            Executable = process.Executable,
            Arguments = prepared.Invocation.Arguments,
            Parameters = prepared.Invocation.Parameters,
            WorkingDirectory = process.WorkingDirectory,
            TimeoutMs = process.TimeoutMs,
            ToolchainDirectories = process.ToolchainDirectories,
            EnvironmentBindings = process.EnvironmentBindings.Select(binding => new ExecutionNativeWorkEnvironmentBinding
            {
                ContractVersion = "dramenex.native-work.v1",
                Name = binding.Name,
                Kind = binding.LiteralValue is null ? "secret_handle" : "literal",
                ValueOrHandle = binding.LiteralValue ?? binding.OpaqueHandle!
            }).ToArray()
        };
        var body = JsonSerializer.SerializeToElement(new
        {
            accountId = workflowCaller.AccountId, workspaceId, targetId = target.TargetId,
            executionEnvironmentId = target.ExecutionEnvironmentId ?? target.TargetId, workspaceRoot,
            machineId = target.MachineId, caller = CreateNarrowCaller(workflowCaller), work
        }, Json);
        DaemonLoopbackApiProxy.ForwardJsonResponse forwarded;
        try
        {
            // Only these three transport errors become "native_worker_unreachable"; cancellation
            // and every other exception propagate.
            forwarded = await _daemon.PostJsonAsync(_runtimeHome, workflowCaller.AccountId, target.MachineId, SubmitPath, null, body,
                DaemonRequestTimeoutMs, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or InvalidOperationException or TimeoutException)
        {
            throw new ExecutionNativeWorkflowDispatchException("native_worker_unreachable");
        }
        // A failed forward or a reply that is not a JSON object is treated as unaccepted, with
        // state "unavailable".
        if (!forwarded.Success || forwarded.Json is not { ValueKind: JsonValueKind.Object } reply)
            return new ExecutionNativeWorkflowDaemonResponse(false, "native_worker_unreachable", "unavailable", null, null);
        // Only a JSON true counts as accepted. A missing state reads "unknown", and status is
        // parsed only when it is an object.
        var accepted = reply.TryGetProperty("accepted", out var flag) && flag.ValueKind == JsonValueKind.True;
        return new ExecutionNativeWorkflowDaemonResponse(
            accepted,
            reply.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null,
            reply.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String ? state.GetString()! : "unknown",
            null,
            reply.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Object
                ? status.Deserialize<ExecutionNativeWorkStatusResponse>(Json) : null);
    }
}
