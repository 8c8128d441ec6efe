using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dramenex.Code.Server.Tests;

public sealed partial class ExecutionTests
{
    // A published native command's plan qualifies on the runtime evidence the cell holds for its
    // running attempt: the machine's validated source-preparation receipt for the current scope
    // (pinned tree, checked-out root, measured toolchain), the published target.command permission
    // and the target's registered isolation policy.
    [Fact]
    public async Task PublishedNativePlanQualifiesOnTheEvidenceTheCellHolds()
    {
        var plan = await PublishedNativePlanAsync();
        // The receipt is recorded for the attempt's current scope and the machine's current
        // credential version, which is the qualifying case.
        await plan.RecordReceiptAsync(plan.Scope, plan.CredentialVersion);

        var qualification = await plan.Authority.ResolveAsync(plan.Request, CancellationToken.None);

        Assert.NotNull(qualification);
        // The bare "make" resolves to the toolchain proof's executable path. The working directory
        // "." resolves to the receipt's checked-out root.
        Assert.Equal(("/opt/make/bin/make", "/work/.dramenex/att/src", "/work/.dramenex/att/src"),
            (qualification.Executable, qualification.WorkingDirectory, qualification.MaterializedWorkspaceRoot));
        // The closure is exactly one entry: the pinned commit with the receipt's tree digest.
        Assert.Equal((plan.Scope.CommitSha, Digest("tree")), (Assert.Single(qualification.SourceClosure).CommitId, qualification.SourceClosure[0].TreeDigest));
        // Isolation comes from the registered host policy. Trust comes from the untrusted source.
        Assert.Equal(("linux-mxc-bwrap-v1", "untrusted"), (qualification.IsolationBinding!.IsolationProfile, qualification.SourceTrust));
    }

    // Without that evidence the plan is refused: the attempt holds no receipt, the receipt was
    // validated under an earlier machine credential, or it proves another commit.
    [Theory]
    [InlineData("none")]
    [InlineData("earlier-credential")]
    [InlineData("other-commit")]
    public async Task PublishedNativePlanIsRefusedWithoutItsEvidence(string receipt)
    {
        var plan = await PublishedNativePlanAsync();
        // A credential version other than the machine's current one.
        if (receipt == "earlier-credential") await plan.RecordReceiptAsync(plan.Scope, plan.CredentialVersion + 1);
        // "with" keeps every scope field except the commit. 40 'b's form a well-shaped sha that
        // differs from the pin.
        if (receipt == "other-commit") await plan.RecordReceiptAsync(plan.Scope with { CommitSha = new string('b', 40) }, plan.CredentialVersion);

        Assert.Null(await plan.Authority.ResolveAsync(plan.Request, CancellationToken.None));
    }

    // Terminal evidence of an attempt whose effect started qualifies under the retained rules once
    // the run's execution lease has lapsed, when a fresh start is refused.
    [Fact]
    public async Task TerminalEvidenceOfAStartedEffectQualifiesAfterTheRunLeaseLapsed()
    {
        var plan = await PublishedNativePlanAsync();
        await plan.RecordReceiptAsync(plan.Scope, plan.CredentialVersion);
        using (var db = Contexts.CreateDbContext())
        {
            // The effect is marked started, and the run lease is set 1 ms in the past.
            db.WorkflowVNextNodeAttempts.Single(item => item.Id == "wattempt_1").Outcome = "effect-started";
            db.WorkflowVNextRuns.Single(item => item.Id == "wrun_1").ExecutionLeaseExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
            db.SaveChanges();
        }

        // With the lease lapsed a fresh start is refused, yet terminal evidence of the started
        // effect still resolves.
        Assert.Null(await plan.Authority.ResolveAsync(plan.Request, CancellationToken.None));
        Assert.NotNull(await plan.Authority.ResolveTerminalEvidenceAsync(plan.Request, CancellationToken.None));
    }

    sealed record NativePlan(
        ExecutionNativePublishedWorkPlanQualificationAuthority Authority,
        ExecutionNativeWorkPlanQualificationRequest Request,
        ExecutionNativeSourcePreparationScope Scope,
        int CredentialVersion,
        Func<ExecutionNativeSourcePreparationScope, int, Task> RecordReceiptAsync);

    /// <summary>
    /// A published version whose sdk-action node runs `make all` on env_1 from a pinned commit, its
    /// run running under controller-1 with attempt 1 running, the project's writer lease on env_1
    /// and env_1 registered as a linux-mxc-bwrap-v1 host target; the authority composed as
    /// AddExecutionFoundation composes it.
    /// </summary>
    async Task<NativePlan> PublishedNativePlanAsync()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        // All timestamps here are Unix milliseconds.
        var (account, ct, now) = (client.AccountId, CancellationToken.None, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        const string commit = "0123456789abcdef0123456789abcdef01234567";
        // A closed empty object schema, used for both the interface inputs and its outputs.
        const string empty = """{ "type": "object", "properties": {}, "additionalProperties": false }""";
        // With $$ the single braces stay JSON, and only {{...}} interpolates.
        var graph = JsonNode.Parse($$"""
            { "name": "Build", "executionProfile": "job", "trigger": { "kind": "manual" }, "edges": [],
              "nodes": [ { "id": "build", "kind": "sdk-action", "operation": "target.command", "targetId": "env_1", "executionProfile": "durable-v1" } ],
              "nativeExecution": { "contractVersion": 1,
                "recipes": [ { "id": "make", "version": "1", "content": { "executable": "make", "argv": ["all"], "workingDirectory": ".", "timeoutMs": 1000,
                               "toolchainRef": { "id": "make", "version": "4.3" }, "outputs": {}, "resources": [] } } ],
                "graphInterfaces": [ { "id": "io", "version": "1", "content": { "inputs": {{empty}}, "outputs": {{empty}} } } ],
                "sourcePins": [ { "repositoryId": "repo", "commitSha": "{{commit}}", "submodulePolicy": "deny", "lfsPolicy": "deny" } ],
                "stages": [ { "id": "compile", "version": "1", "jobRef": { "id": "ci", "version": "1" }, "recipeRef": { "id": "make", "version": "1" },
                              "interfaceRef": { "id": "io", "version": "1" }, "sourcePins": [ { "repositoryId": "repo", "commitSha": "{{commit}}" } ] } ],
                "jobs": [ { "id": "ci", "version": "1", "stageRefs": [ { "id": "compile", "version": "1" } ] } ],
                "bindings": [ { "nodeId": "build", "jobRef": { "id": "ci", "version": "1" }, "stageRef": { "id": "compile", "version": "1" } } ] } }
            """)!.AsObject();
        var workflows = new WorkflowVNextStore(Contexts);
        var definition = await workflows.CreateDefinitionAsync(account, "wsp_1", "build", "Build", null, graph, null, ct);
        var draft = await workflows.GetDraftAsync(account, definition.Id, ct);
        // The published permission grants target.command scoped to env_1, matching the node's
        // operation and target.
        var published = await workflows.PublishSupportedVersionAsync(account, definition.Id, draft!.Etag, null,
            JsonNode.Parse("""[ { "name": "target.command", "scope": "env_1" } ]"""), ct);
        var instance = await workflows.CreateInstanceAsync(account, definition.Id, published.Id, "build", JsonNode.Parse("""{ "kind": "manual" }""")!, token: ct);
        var version = (await workflows.GetVersionAsync(account, published.Id, ct))!;
        using (var db = Contexts.CreateDbContext())
        {
            // The run is inserted directly, owned by controller-1, with its lease 600_000 ms (10
            // minutes) ahead so it counts as live.
            db.WorkflowVNextRuns.Add(new CellWorkflowVNextRun
            {
                Id = "wrun_1", AccountId = account, ProjectId = "prj_1", WorkspaceId = "wsp_1", InstanceId = instance.Id, VersionId = version.Id,
                ExecutionSourceKind = "published-version", ExecutionSourceId = version.Id, RunNumber = 1, State = "running", TriggerKind = "manual",
                ExecutionOwner = "controller-1", ExecutionLeaseExpiresAt = now + 600_000, Revision = 1, CreatedAt = now, UpdatedAt = now,
            });
            db.WorkflowVNextNodeAttempts.Add(new CellWorkflowVNextNodeAttempt { Id = "wattempt_1", AccountId = account, RunId = "wrun_1", NodeId = "build", AttemptNumber = 1, State = "running", CreatedAt = now });
            db.SaveChanges();
        }
        var coordination = new CellCoordinationStore(Contexts);
        // The writer lease on env_1. Its fencing token goes into the request below.
        Assert.True(coordination.TryAcquireWriterLease(account, "prj_1", "env_1", false, 600_000, out var writer, out _));
        var policies = new ConfiguredExecutionNativeHostTargetPolicyAuthority(Options.Create(new ExecutionNativeHostPolicyOptions
        {
            Targets =
            [
                new ExecutionNativeHostPolicyEntry
                {
                    // ExpectedToolchainDigest equals the proof's inventory digest, and /opt/make
                    // contains the proof's executable. 1L << 30 is 1 GiB.
                    ExplicitEnabled = true, AllowsHostProcess = true, AccountId = account, MachineId = machineId, TargetId = "env_1",
                    TargetOperatingSystem = "linux", IsolationProfile = "linux-mxc-bwrap-v1", ContainerRuntimeId = "mxc-bwrap",
                    ExpectedToolchainDigest = Digest("inventory"), ProcessMemoryLimitBytes = 1L << 30, AllowedCanonicalDirectories = ["/opt/make"],
                    ClaimLeaseMilliseconds = 30_000, HeartbeatIntervalMilliseconds = 10_000, MaximumOutputBytesPerStream = 65_536,
                },
            ],
        }));
        var environments = new ExecutionEnvironmentStore(Contexts, Events());
        var targets = new ExecutionTargetRegistry([new HostExecutionTargetProvider(environments, new DurableExecutionStore(Contexts))], environments);
        var permissions = new ExecutionNativePublishedPermissionAuthority(Contexts, coordination, targets);
        var receipts = new ExecutionNativeSourcePreparationReceiptStore(Contexts);
        // The source and repository authorities serve only a machine's fetch authorization, not evidence.
        var contexts = new ExecutionNativeSourcePreparationContextAuthority(Contexts, coordination, permissions, null!, null!, null!, receipts, policies);
        var authority = new ExecutionNativePublishedWorkPlanQualificationAuthority(workflows,
            new ExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority(contexts, receipts, permissions, policies));
        // Resolved before any receipt exists. It supplies the scope (principal, operation key) and
        // credential version that receipts are checked against.
        var current = (await contexts.ResolveCurrentContextAsync(account, "wrun_1", "build", 1, "env_1", machineId, ct))!;

        var request = new ExecutionNativeWorkPlanQualificationRequest(
            account, "wrun_1", "build", "wattempt_1", 1, "published-version", version.Id, version.ContentHash, "prj_1", "wsp_1", "env_1", machineId,
            writer.FencingToken, "controller-1", version.Graph.GetRawText(), version.Runtime?.GetRawText()!, version.Permissions!.Value.GetRawText(),
            "{}", "{}", "{}", "{}", current.Scope.PrincipalId, definition.Id, instance.Id, version.Id, null!, "/work", "env_1", current.Scope.OperationKey,
            ExecutionNativeWorkInvocationCandidate.Create(["all"], [], []), ".", 1000);

        // As the machine's verified preparation leaves it on the attempt.
        async Task RecordReceiptAsync(ExecutionNativeSourcePreparationScope scope, int credentialVersion)
        {
            var proof = new ExecutionNativeSourcePreparationToolchainProof("make", "4.3", "make", "linux", "x64", "/opt/make/bin/make", "/opt/make", "4.3",
                Digest("make"), Digest("make"), Digest("probe"), Digest("executable"), Digest("inventory"), ["process"])
            { IsolationProfile = "linux-mxc-bwrap-v1", IsolationCapabilityDigest = Digest("capability"), ContainerRuntimeId = "mxc-bwrap" };
            var receipt = new ExecutionNativeSourcePreparationReceipt(scope, "rcpt_1", now, "https://git.example.test/team/repo.git",
                "/work/.dramenex/att", "/work/.dramenex/att/src", new string('a', 40), Digest("tree"), Digest("closure"), Digest("materialized"), proof);
            using var db = Contexts.CreateDbContext();
            var attempt = db.WorkflowVNextNodeAttempts.Single(item => item.Id == "wattempt_1");
            attempt.NativeSourcePreparationReceiptJson = JsonSerializer.Serialize(receipt, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The digest is computed from the same receipt object serialized above, so the stored
            // JSON and its digest agree.
            attempt.NativeSourcePreparationReceiptDigest = ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt);
            (attempt.NativeSourcePreparationValidatedAtUnixMilliseconds, attempt.NativeSourcePreparationMachineCredentialVersion) = (now, credentialVersion);
            await db.SaveChangesAsync();
        }

        // The plan hands back the current scope and credential version so each test can record a
        // matching or altered receipt.
        return new NativePlan(authority, request, current.Scope, current.MachineCredentialVersion, RecordReceiptAsync);
    }
}
