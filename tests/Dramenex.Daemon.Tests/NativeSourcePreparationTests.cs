using System.Diagnostics;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class NativeSourcePreparationTests
{
    // The daemon's preparation of an authorized source: the pinned commit is checked out under the
    // declared workspace root, the measured toolchain is proven under the target's isolation policy,
    // and the accepted receipt (and the verify pair the server records) pass the protocol's checks.
    // A commit the remote lacks fails materialization; a toolchain not measured yields no proof.
    [Fact]
    public async Task AuthorizedSourceIsMaterializedAndAnsweredWithAValidReceipt()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-native-source-").FullName;
        try
        {
            var remote = Path.Combine(home, "remote");
            Directory.CreateDirectory(remote);
            // The Makefile's presence under SourceRoot later shows that this commit was checked
            // out.
            await File.WriteAllTextAsync(Path.Combine(remote, "Makefile"), "all:\n\ttrue\n");
            Git(remote, "init", "--quiet");
            Git(remote, "add", "Makefile");
            // Identity is given with -c so the commit works without any global git configuration.
            Git(remote, "-c", "user.name=t", "-c", "user.email=t@example.test", "commit", "--quiet", "-m", "one");
            var commit = Git(remote, "rev-parse", "HEAD").Trim();

            var toolchainRoot = Path.Combine(home, "toolchain");
            Directory.CreateDirectory(toolchainRoot);
            var tool = Path.Combine(toolchainRoot, "make");
            // The fake make prints 4.3, matching Version on the entry and ToolchainVersion in the
            // scope.
            await File.WriteAllTextAsync(tool, "#!/bin/sh\necho 4.3\n");
            // SetUnixFileMode throws on Windows, so this test runs only on Unix-like systems.
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var entry = new ExecutionMeasuredToolchainManifestEntry("make", toolchainRoot, "make", [], ["make"], ["process"]) { Version = "4.3", LogicalExecutable = "make" };
            var inventory = new ExecutionMeasuredToolchainInventory(Options.Create(new ExecutionMeasuredToolchainInventoryOptions { Toolchains = [entry] }));
            // A first measurement learns the digest and records it as expected. The second
            // measurement is then taken against an entry whose expected digest matches.
            entry.ExpectedContentDigest = (await inventory.MeasureAsync(CancellationToken.None)).Single().ContentDigest;
            var measurements = await inventory.MeasureAsync(CancellationToken.None);

            var workspaceRoot = Path.Combine(home, "workspaces");
            Directory.CreateDirectory(workspaceRoot);
            var request = Request(Scope(workspaceRoot, commit));
            // This profile matches TargetIsolationProfile in the scope.
            var policy = Policy("linux-mxc-bwrap-v1");
            var toolchain = ExecutionNativeSourcePreparationHost.CreateToolchainProof(request.Scope, measurements, policy);
            Assert.NotNull(toolchain);
            // Changing only the requested version to 4.4 yields no proof.
            Assert.Null(ExecutionNativeSourcePreparationHost.CreateToolchainProof(request.Scope with { ToolchainVersion = "4.4" }, measurements, policy));

            const string canonical = "https://git.example.test/team/repo.git";
            var materializer = new ExecutionSourceWorkspaceMaterializer(workspaceRoot, new LocalAccess(
                new ExecutionSourceRepositoryAccess("repo", canonical, remote, AllowLocalTransport: true)));
            var (materialization, response) = await ExecutionNativeSourcePreparationHost.MaterializeAsync(request, materializer, canonical, toolchain, CancellationToken.None);

            Assert.True(response.Accepted);
            var receipt = response.Receipt;
            Assert.Equal(materialization.WorkspacePath, receipt.SourceRoot);
            // The trailing "/" keeps a sibling directory that merely shares the prefix from
            // passing.
            Assert.StartsWith(workspaceRoot + "/", receipt.MaterializedWorkspaceRoot);
            Assert.True(File.Exists(Path.Combine(receipt.SourceRoot, "Makefile")));
            // Parsing throws if the response fails the protocol's checks; the returned value is
            // not needed.
            ExecutionNativeSourcePreparationProtocol.ParseResponseJson(
                ExecutionNativeSourcePreparationProtocol.SerializeResponseJson(response), request, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var refresh = ExecutionNativeSourcePreparationHost.CreateEvidenceRefresh(receipt);
            var parsed = ExecutionNativeSourcePreparationProtocol.ParseEvidenceRefreshJson(
                ExecutionNativeSourcePreparationProtocol.SerializeEvidenceRefreshJson(refresh, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The refresh must carry the same digest the protocol computes for the receipt.
            Assert.Equal(ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt), parsed.Request.ReceiptDigest);

            // Forty hex characters have the shape of a commit id, but this commit does not exist
            // in the remote.
            var missing = Request(Scope(workspaceRoot, new string('a', 40)));
            var failure = await Assert.ThrowsAsync<ExecutionSourceWorkspaceException>(() =>
                ExecutionNativeSourcePreparationHost.MaterializeAsync(missing, materializer, canonical, toolchain, CancellationToken.None));
            Assert.Equal("source_fetch_failed", failure.Code);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private static ExecutionNativeSourcePreparationScope Scope(string workspaceRoot, string commit) => new(
        "acct1", "run1", "build", "att1", 1, "proj1", "ws1", "env1", "machine1", "env1", "principal1",
        "def1", "inst1", "ver1", new string('c', 64), 1, "owner1", "run1:build:1", workspaceRoot,
        "repo", commit, "make", "4.3", "make", ".", 1000, "sha256:" + new string('d', 64), "sha256:" + new string('e', 64))
    {
        TargetOperatingSystem = "linux",
        TargetIsolationProfile = "linux-mxc-bwrap-v1"
    };

    private static ExecutionNativeSourcePreparationRequest Request(ExecutionNativeSourcePreparationScope scope)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new ExecutionNativeSourcePreparationRequest
        {
            ContractVersion = ExecutionNativeSourcePreparationProtocol.ContractVersion,
            Mode = ExecutionNativeSourcePreparationProtocol.PrepareMode,
            Nonce = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + 60_000,
            Scope = scope
        };
    }

    private static ExecutionNativeMachineTargetPolicy Policy(string isolationProfile) => new()
    {
        ContractVersion = "dramenex.native-work.v1",
        TargetId = "env1",
        TargetKind = "host",
        ExecutionEnvironmentId = "env1",
        TargetOperatingSystem = "linux",
        AllowsHostProcess = true,
        AdmissionEnforced = true,
        ExpectedToolchainDigest = "sha256:" + new string('f', 64),
        IsolationProfile = isolationProfile,
        IsolationCapabilityDigest = "sha256:" + new string('b', 64),
        ContainerRuntimeId = "mxc-bwrap",
        ProcessMemoryLimitBytes = 1 << 28,
        ClaimLeaseMilliseconds = 30_000,
        HeartbeatIntervalMilliseconds = 10_000,
        MaximumOutputBytesPerStream = 65_536,
        AllowedEnvironmentNames = [],
        ToolchainDirectories = []
    };

    private static string Git(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so a full pipe cannot block git from
        // exiting.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Returns the same repository access for every request.
    /// </summary>
    private sealed class LocalAccess(ExecutionSourceRepositoryAccess access) : IExecutionSourceRepositoryAccessResolver
    {
        public Task<ExecutionSourceRepositoryAccess> ResolveAsync(Dramenex.Contracts.ExecutionSourceWorkspaceRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(access);
    }
}
