using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Dramenex.Code.Server;
using Xunit;

/// <summary>
/// ExecutionSourceHttpGateway over a Git smart-HTTP remote that `git upload-pack --stateless-rpc`
/// answers from a local repository.
/// </summary>
public sealed class ExecutionSourceGatewayTests : IDisposable
{
    private readonly string _repo = Directory.CreateTempSubdirectory("dramenex-gw-").FullName;

    public void Dispose() => Directory.Delete(_repo, recursive: true);

    internal static string Git(string cwd, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return output.Trim();
    }

    // The authorized commit is advertised and packed; a pack request that wants another commit is
    // refused before it reaches the remote.
    [Fact]
    public async Task GatewayServesTheAuthorizedCommitOnlyFromTheRemote()
    {
        Git(_repo, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(_repo, "a.txt"), "one");
        Git(_repo, "add", "a.txt");
        Git(_repo, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", "one");
        var commit = Git(_repo, "rev-parse", "HEAD");
        var gateway = new ExecutionSourceHttpGateway(new ExecutionSourceHttpGatewayOptions(), new UploadPackRemote(_repo));
        var authorization = new ExecutionSourceHttpGatewayAuthorization(new Uri("https://github.com/dramenex/sample.git"), commit);

        var refs = await gateway.SendAsync(authorization, ExecutionSourceHttpGatewayEndpoint.InfoRefs, ReadOnlyMemory<byte>.Empty);
        Assert.True(refs.AdvertisesAuthorizedCommit);
        var pack = await gateway.SendAsync(authorization, ExecutionSourceHttpGatewayEndpoint.UploadPack, Request(commit));
        Assert.Contains("PACK", Encoding.ASCII.GetString(pack.Body.Span));
        var refused = await Assert.ThrowsAsync<ExecutionSourceHttpGatewayException>(() =>
            gateway.SendAsync(authorization, ExecutionSourceHttpGatewayEndpoint.UploadPack, Request(new string('a', 40))));
        Assert.Equal("want_not_authorized", refused.Code);
    }

    private static byte[] Request(string want)
    {
        static string Pkt(string line) => (line.Length + 4).ToString("x4") + line;
        return Encoding.ASCII.GetBytes(Pkt($"want {want} ofs-delta\n") + "0000" + Pkt("done\n"));
    }

    /// <summary>The remote's two smart-HTTP endpoints, answered by git upload-pack over the repository.</summary>
    private sealed class UploadPackRemote(string repository) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var advertise = request.Method == HttpMethod.Get;
            var start = new ProcessStartInfo("git") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var arg in advertise ? ["upload-pack", "--stateless-rpc", "--advertise-refs", repository] : new[] { "upload-pack", "--stateless-rpc", repository })
                start.ArgumentList.Add(arg);
            using var git = Process.Start(start)!;
            if (!advertise) await request.Content!.CopyToAsync(git.StandardInput.BaseStream, cancellationToken);
            git.StandardInput.Close();
            using var output = new MemoryStream();
            if (advertise) output.Write(Encoding.ASCII.GetBytes("001e# service=git-upload-pack\n0000"));
            await git.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
            await git.WaitForExitAsync(cancellationToken);
            var content = new ByteArrayContent(output.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue(advertise ? "application/x-git-upload-pack-advertisement" : "application/x-git-upload-pack-result");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }
    }
}

/// <summary>
/// The anonymous source gateway of the started cell, with the gateway switched on. No route of the
/// cell mints a lease (README: the daemon refuses every source preparation, and no route reaches
/// ExecutionSourceRepositoryAuthority), so a clone is tried under a lease the cell never issued.
/// </summary>
public sealed class ExecutionSourceGatewayCellTests(ExecutionSourceGatewayCellTests.GatewayCell cell) : IClassFixture<ExecutionSourceGatewayCellTests.GatewayCell>
{
    public sealed class GatewayCell() : RunningCell(("ExecutionSourceGateway__Enabled", "true"), ("ExecutionSourceGateway__Origin", "https://127.0.0.1"));

    // git clone under a forged lease is told "not found", as an unknown repository is; a pack
    // request without a lease is not found either, and only the upload-pack service is offered.
    [Fact]
    public async Task GatewayRefusesALeaseItNeverIssued()
    {
        var repository = cell.Url + ExecutionSourceAnonymousGatewayAuthorizer.RoutePrefix + "/sgl_" + new string('0', 32) + "/repo.git";
        var target = Path.Combine(cell.Home, "clone");
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-c", "http.extraHeader=Authorization: Bearer forged", "clone", repository, target })
            start.ArgumentList.Add(arg);
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var git = Process.Start(start)!;
        var error = await git.StandardError.ReadToEndAsync();
        await git.WaitForExitAsync();
        Assert.NotEqual(0, git.ExitCode);
        Assert.Contains("not found", error);
        Assert.False(Directory.Exists(Path.Combine(target, ".git")));

        var pack = await cell.Http.PostAsync(repository + "/git-upload-pack",
            new ByteArrayContent(Encoding.ASCII.GetBytes("0032want " + new string('a', 40) + "\n00000009done\n")));
        Assert.Equal(HttpStatusCode.NotFound, pack.StatusCode);
        var push = await cell.Http.GetAsync(repository + "/info/refs?service=git-receive-pack");
        Assert.Equal(HttpStatusCode.Forbidden, push.StatusCode);
    }
}
