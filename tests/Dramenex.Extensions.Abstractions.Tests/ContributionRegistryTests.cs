using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Registry;
using Xunit;

namespace Dramenex.Extensions.Abstractions.Tests;

public sealed class ContributionRegistryTests
{
    private sealed record Echo(string AccountId, string? SessionId);

    /// <summary>
    /// Entries differ only by package id, so a second call with another id claims the same
    /// contribution id "echo".
    /// </summary>
    private static RegistryEntry<Echo> Entry(string packageId = "com.example.echo") => new(
        "echo", "example.echo", packageId, "1.0.0", "sha256:" + new string('a', 64), "1.0.0",
        ContributionOrigin.Installed, "publisher:example", "dramenex.adapter.echo.v1",
        FactoryScope.Session, HealthStatus.Unknown,
        context => new Echo(context.AccountId, context.SessionId));

    /// <summary>
    /// Only the session id varies between callers.
    /// </summary>
    private static ExtensionExecutionContext Caller(string session) =>
        new("acct-a", session, "inv-1", new Dictionary<string, string>());

    [Fact]
    public void A_registered_contribution_resolves_once_per_session()
    {
        using var registry = new ContributionRegistry<Echo>();
        var handle = registry.RegisterWithHandle(Entry());
        Assert.True(handle.IsBound);

        var first = registry.Resolve("echo", Caller("s1"));
        Assert.Equal(new Echo("acct-a", "s1"), first);
        // Session scope gives one instance per session: it is reused for the same session and a
        // new one is made for another.
        Assert.Same(first, registry.Resolve("echo", Caller("s1")));
        Assert.NotSame(first, registry.Resolve("echo", Caller("s2")));
        // An unregistered id throws instead of returning null.
        Assert.Throws<KeyNotFoundException>(() => registry.Resolve("missing", Caller("s1")));
    }

    [Fact]
    public void A_second_package_claiming_the_id_is_refused_naming_the_owner()
    {
        using var registry = new ContributionRegistry<Echo>();
        registry.Register(Entry());

        // The first registration stays, and the error names the package that already owns the id.
        var collision = Assert.Throws<ContributionCollisionException>(() => registry.Register(Entry("org.other.echo")));
        Assert.Equal("echo", collision.ContributionId);
        Assert.Contains("com.example.echo", collision.Message);
    }
}
