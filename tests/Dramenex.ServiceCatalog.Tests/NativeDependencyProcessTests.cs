using Xunit;

namespace Dramenex.ServiceCatalog.Tests;

public sealed class NativeDependencyProcessTests
{
    /// <summary>
    /// Approves every publisher and artifact and revokes nothing, so any refusal can only come from
    /// the platform check.
    /// </summary>
    private sealed class ApproveAll : INativeDependencyApprovalRegistry
    {
        public bool IsPublisherApproved(string publisherId, string packageId) => true;
        public bool IsArtifactApproved(string publisherId, string packageId, string version, string rid, PackageDigest digest) => true;
        public bool IsPublisherRevoked(string publisherId) => false;
        public bool IsDigestRevoked(PackageDigest digest) => false;
    }

    // Native services run only in a Windows AppContainer: elsewhere the registry refuses before
    // any process starts and holds no reference afterwards.
    [Fact]
    public async Task Acquire_OffWindows_IsRefusedAndRegistersNothing()
    {
        // On Windows the test returns at once and asserts nothing.
        if (OperatingSystem.IsWindows()) return;
        var root = Path.Combine(Path.GetTempPath(), "n018-" + Guid.NewGuid().ToString("N"));
        var supervisor = new NativeDependencyProcessSupervisor(new NativeDependencyArtifactStager(), new ApproveAll(), root);
        await using var registry = new NativeDependencyProcessBindingRegistry(supervisor);
        // A well-formed sha256 digest string, so the refusal cannot come from digest syntax.
        var digest = "sha256:" + new string('a', 64);
        var request = new NativeDependencySupervisorRequest(
            "acct", "app", "owner", "pkg", "gen", "local", "win-x64", "1.0.0", digest, "svc.v1", root,
            new ModuleManifest { Id = "pkg", Version = "1.0.0" }, new HashSet<string> { "svc.echo" });

        // The refusal surfaces as PlatformNotSupportedException from AcquireAsync.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => registry.AcquireAsync(request));

        var identity = new NativeDependencyProcessBindingIdentity("acct", "app", "owner", "pkg", "gen", "local", digest);
        // A handle of the ndproc_ shape must not resolve after a failed acquire, and the out
        // reference must be null.
        Assert.False(registry.TryResolve("ndproc_" + new string('A', 43), identity, out var reference));
        Assert.Null(reference);
    }
}
