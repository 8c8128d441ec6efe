using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class WorkflowSessionTurnLedgerTests
{
    [Fact]
    public void CompletedTurn_KeepsItsOutcomeAfterTheDaemonRestarts()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-turns-").FullName;
        try
        {
            var caller = new WorkflowAgentEventCaller("account-1", "principal-1", "user", "app-1", [], []);
            var target = new WorkflowVNextSessionTurnTarget("session-1", "project-1", "workspace-1", "environment-1", "target-1");
            var request = new WorkflowVNextSessionTurnRequest("account-1", "machine-1", caller, target, "workflow-1", "instance-1",
                "version-1", "run-1", "node-1", 1, "owner-1", 1, "operation-1", "turn-1", WorkflowVNextSessionPurpose.Research, "Look around.");
            // The status request below must carry this fingerprint and the same identity fields to
            // find the settled turn.
            var fingerprint = WorkflowVNextSessionTurnPolicy.ComputeRequestFingerprint(request);
            var ledger = new WorkflowVNextSessionTurnLedger(home);
            Assert.Equal("accepted", ledger.Accept(request, fingerprint).Status);
            Assert.Equal("started", ledger.MarkStarted(request, fingerprint).Status);
            ledger.Settle(request, fingerprint, new("session-1", "turn-1", "completed"));

            // A second ledger over the same home stands for a restarted daemon. It can only report
            // completed if Settle persisted the outcome under home.
            var restarted = new WorkflowVNextSessionTurnLedger(home);
            var status = restarted.GetStatus(new WorkflowVNextSessionTurnStatusRequest("account-1", "machine-1", caller, target, "workflow-1",
                "instance-1", "version-1", "run-1", "node-1", 1, "owner-1", 1, "operation-1", "turn-1", fingerprint, WorkflowVNextSessionPurpose.Research));
            Assert.Equal("completed", status.Status);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
