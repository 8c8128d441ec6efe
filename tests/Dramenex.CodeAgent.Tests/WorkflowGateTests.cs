using System.Threading.Channels;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class WorkflowGateTests
{
    /// <summary>
    /// With Halt, the declined review gate ends the run as "declined" and "ship" is never asked.
    /// With Continue, both gates are asked and the run still finishes "ok".
    /// </summary>
    [Theory]
    [InlineData(WorkflowGateOnDeny.Halt, "declined", new[] { "review" })]
    [InlineData(WorkflowGateOnDeny.Continue, "ok", new[] { "review", "ship" })]
    public async Task ADeclinedGateStopsTheRunOnlyWhenItHalts(WorkflowGateOnDeny onDeny, string outcome, string[] asked)
    {
        var home = Directory.CreateTempSubdirectory("dramenex-wf-").FullName;
        try
        {
            var pack = new WorkspaceMemoryPack(WorkspaceMemoryRoot.Resolve("ws", null, "user", home));
            var gates = new DecliningGates();
            var runner = new WorkflowRunner(pack, new WorkflowRunnerOptions(new NoAgents(), null, gates), NullLogger.Instance);
            var spec = new WorkflowSpec("release", "Release", "", new Dictionary<string, WorkflowInputSpec>(), new Dictionary<string, WorkflowOutputSpec>(),
                [Gate("review", onDeny), Gate("ship", WorkflowGateOnDeny.Continue)]);

            var events = new List<WorkflowRuntimeEvent>();
            await foreach (var ev in runner.RunAsync(spec, new Dictionary<string, string>(), "")) events.Add(ev);

            // The ask order is compared too, so gates must be asked in spec order.
            Assert.Equal(asked, gates.Asked);
            Assert.Equal(outcome, Assert.IsType<WorkflowFinishedEvent>(events[^1]).Outcome);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task CancellingARunWhileAGateWaitsCancelsTheRun()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-wf-").FullName;
        try
        {
            var pack = new WorkspaceMemoryPack(WorkspaceMemoryRoot.Resolve("ws", null, "user", home));
            using var cts = new CancellationTokenSource();
            var runner = new WorkflowRunner(pack, new WorkflowRunnerOptions(new NoAgents(), null, new CancelledWhileWaiting(cts)), NullLogger.Instance);
            var spec = new WorkflowSpec("release", "Release", "", new Dictionary<string, WorkflowInputSpec>(), new Dictionary<string, WorkflowOutputSpec>(),
                [Gate("review", WorkflowGateOnDeny.Halt)]);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
            {
                await foreach (var _ in runner.RunAsync(spec, new Dictionary<string, string>(), "", cts.Token)) { }
            });
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private static WorkflowStepSpec Gate(string id, WorkflowGateOnDeny onDeny) =>
        new(id, WorkflowStepKind.Gate, null, null, null, null, null, null, null, null, null, "Approve " + id + "?", null, null, onDeny);

    private sealed class DecliningGates : IWorkflowGateBroker
    {
        public List<string> Asked { get; } = [];

        public Task<WorkflowGateAnswer> WaitForAnswerAsync(WorkflowGateRequestedEvent request, CancellationToken ct)
        {
            Asked.Add(request.GateId);
            return Task.FromResult(new WorkflowGateAnswer(false, "no"));
        }
    }

    private sealed class CancelledWhileWaiting(CancellationTokenSource cts) : IWorkflowGateBroker
    {
        public async Task<WorkflowGateAnswer> WaitForAnswerAsync(WorkflowGateRequestedEvent request, CancellationToken ct)
        {
            // The run's own source is cancelled from inside the wait. The infinite delay can only
            // end through `ct`, so the test hangs unless the runner passes the broker a token tied
            // to `cts`.
            cts.Cancel();
            await Task.Delay(Timeout.Infinite, ct);
            // Not reached while `ct` is cancelled; the delay throws first.
            return new WorkflowGateAnswer(true, null);
        }
    }

    private sealed class NoAgents : IWorkflowAgentInvoker
    {
        /// <summary>
        /// Throws on any call, so a spec that reached an agent step would fail the test instead of
        /// being skipped quietly.
        /// </summary>
        public IAsyncEnumerable<CodeAgentRuntimeEvent> InvokeAsync(AgentSpec agent, string prompt, IReadOnlyDictionary<string, string> stepInputs,
            ChannelReader<string> userMessages, CancellationToken ct) => throw new InvalidOperationException("no agent steps here");
    }
}
