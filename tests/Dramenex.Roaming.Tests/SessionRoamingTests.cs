using System.Diagnostics;
using System.Security.Cryptography;
using Dramenex.Roaming;
using Xunit;

public sealed class SessionRoamingTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("roaming-test-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task ResumeBundleTravelsEncryptedAndRestoresGitWorkspaceAndSession()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        Git(source, "init", "-q");
        File.WriteAllText(Path.Combine(source, "a.txt"), "one\n");
        Git(source, "add", "a.txt");
        // Identity is passed per command so the commit works without any global git config.
        Git(source, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-qm", "first");
        // The workspace is left with a staged new file, an unstaged edit to a tracked file and an
        // untracked file. All three must survive the round trip.
        File.WriteAllText(Path.Combine(source, "staged.txt"), "staged\n");
        Git(source, "add", "staged.txt");
        File.WriteAllText(Path.Combine(source, "a.txt"), "one\ntwo\n");
        File.WriteAllText(Path.Combine(source, "notes.md"), "untracked\n");

        var session = new ResumeBundleSession { Metadata = "meta", Kind = "code" };
        var reader = new Reader(new RoamingSessionData
        {
            Session = session,
            Messages = [new ResumeBundleMessage { Id = "m1", Seq = 1, ContentCiphertext = "c1" }],
            WorkspaceCwd = source,
            ProjectId = "p1",
            ProjectTitle = "Project"
        });
        var roaming = new SessionRoamingService();
        var exported = Path.Combine(root, "bundle-out");
        var snapshot = await roaming.ExportAsync(reader, "s1", exported, 1700000000000, CancellationToken.None);
        // The repository has no remote, and export is expected to pick Thick.
        Assert.Equal(WorkspaceSnapshotMode.Thick, snapshot.Mode);

        var key = "account-content-key"u8.ToArray();
        var backend = new FileSystemReplicationBackend(Path.Combine(root, "store"));
        // Publishing and fetching use separate ReplicationService instances that share only the
        // backend directory, so the fetch relies on stored data alone.
        await new ReplicationService(backend, new AccountEncryptedBundleCodec(key)).PublishAsync(exported, "s1", CancellationToken.None);
        var fetched = Path.Combine(root, "bundle-in");
        Assert.True(await new ReplicationService(backend, new AccountEncryptedBundleCodec(key)).FetchAsync("s1", fetched, CancellationToken.None));
        // A different account key must fail decryption. It fetches into its own directory so the
        // good copy is untouched.
        await Assert.ThrowsAsync<CryptographicException>(() =>
            new ReplicationService(backend, new AccountEncryptedBundleCodec("other"u8.ToArray())).FetchAsync("s1", Path.Combine(root, "x"), CancellationToken.None));

        var writer = new Writer(Path.Combine(root, "target"));
        // ImportAsync returns the id the writer produced.
        Assert.Equal("imported-1", await roaming.ImportAsync(writer, fetched, CancellationToken.None));
        Assert.Equal("p1", writer.ProjectId);
        Assert.Equal("c1", Assert.Single(writer.Messages!).ContentCiphertext);
        Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(writer.Workspace, "a.txt")));
        Assert.Equal("untracked\n", File.ReadAllText(Path.Combine(writer.Workspace, "notes.md")));
        // staged.txt must be back in the index, not just present on disk.
        Assert.Contains("staged.txt", Git(writer.Workspace, "diff", "--cached", "--name-only"));
    }

    [Fact]
    public async Task HeadOnlyOnSecondRemoteTravelsThickAndRestores()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        Git(source, "init", "-q");
        // Commit one goes to remote a. Commit two goes to remote b only, so HEAD exists on the
        // second remote alone.
        foreach (var (remote, file) in new[] { ("a", "one.txt"), ("b", "two.txt") })
        {
            File.WriteAllText(Path.Combine(source, file), file);
            Git(source, "add", file);
            Git(source, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-qm", file);
            // The bare remotes live under root, outside the source tree.
            Git(root, "init", "-q", "--bare", remote + ".git");
            Git(source, "remote", "add", remote, Path.Combine(root, remote + ".git"));
            Git(source, "push", "-q", remote, "HEAD:refs/heads/main");
        }

        var reader = new Reader(new RoamingSessionData { Session = new ResumeBundleSession { Metadata = "m", Kind = "code" }, Messages = [], WorkspaceCwd = source, ProjectId = "p1", ProjectTitle = "P" });
        var roaming = new SessionRoamingService();
        var exported = Path.Combine(root, "bundle-out");
        Assert.Equal(WorkspaceSnapshotMode.Thick, (await roaming.ExportAsync(reader, "s1", exported, 1700000000000, CancellationToken.None)).Mode);
        var writer = new Writer(Path.Combine(root, "target"));
        // Imports straight from the exported directory, with no replication step.
        await roaming.ImportAsync(writer, exported, CancellationToken.None);
        Assert.Equal("two.txt", File.ReadAllText(Path.Combine(writer.Workspace, "two.txt")));
    }

    private static string Git(string cwd, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Output is read fully before WaitForExit so a full pipe cannot block git. A non-zero exit
        // fails the calling test.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private sealed class Reader(RoamingSessionData data) : IRoamingSessionReader
    {
        public Task<RoamingSessionData> ReadAsync(string sessionId, CancellationToken ct) => Task.FromResult(data);
    }

    private sealed class Writer(string workspace) : IRoamingSessionWriter
    {
        public string Workspace => workspace;
        public string? ProjectId { get; private set; }
        public IReadOnlyList<ResumeBundleMessage>? Messages { get; private set; }

        /// <summary>
        /// The project id and title are ignored. Every import lands in the one fixed directory.
        /// </summary>
        public Task<string> EnsureWorkspaceAsync(string projectId, string projectTitle, CancellationToken ct) => Task.FromResult(workspace);

        public Task<string> ImportSessionAsync(ResumeBundleSession session, IReadOnlyList<ResumeBundleMessage> messages, string projectId, CancellationToken ct)
        {
            ProjectId = projectId;
            Messages = messages;
            return Task.FromResult("imported-1");
        }
    }
}
