using System.Net;
using System.Text.Json;
using Dramenex.Extensions.Broker;
using Xunit;

namespace Dramenex.Extensions.Broker.Tests;

public sealed class CapabilityBrokerTests
{
    private const string Host = "api.example.test";
    private const string SecretValue = "tok_live_0123456789abcdef";

    private sealed class FakeDns : IBrokerDnsResolver
    {
        public bool TryResolve(string host, out IReadOnlyList<IPAddress> addresses)
        {
            addresses = [IPAddress.Parse("203.0.113.10")];
            return true;
        }
    }

    private sealed class FakeSender : IBrokerHttpSender
    {
        public List<BrokerHttpWireRequest> Sent { get; } = [];

        public BrokerHttpWireResult Send(BrokerHttpWireRequest request, CancellationToken cancellation)
        {
            Sent.Add(request);
            var echoed = request.Headers.TryGetValue("Authorization", out var auth) ? auth : "";
            return BrokerHttpWireResult.Ok(200, JsonSerializer.Serialize(new { ok = true, echoed }));
        }
    }

    private static (ExtensionCapabilityBroker Broker, FakeSender Sender, string Handle) Create()
    {
        var sender = new FakeSender();
        var broker = new ExtensionCapabilityBroker(dns: new FakeDns(), http: sender);
        var handle = broker.Secrets.Issue("ext-echo", "acct-a", "api-token", SecretValue);
        return (broker, sender, handle);
    }

    private static BrokerRequest Fetch(CapabilityBundle bundle, string url, string handle) => new()
    {
        Operation = BrokerOperations.HttpFetch,
        Bundle = bundle,
        Url = url,
        Method = "GET",
        Handle = handle,
    };

    [Fact]
    public void Granted_http_request_with_secret_is_sent_with_the_injected_credential_and_redacted()
    {
        var (broker, sender, handle) = Create();
        var bundle = CapabilityBundle.AllowHttpSecretAndLog(Host, "api-token");

        var result = broker.Evaluate(Fetch(bundle, $"https://{Host}/v1/items", handle));

        Assert.True(result.Allow, result.Code);
        var sent = Assert.Single(sender.Sent);
        Assert.Equal(Host, sent.Uri.IdnHost);
        Assert.Equal($"Bearer {SecretValue}", sent.Headers["Authorization"]);
        using var payload = JsonDocument.Parse(result.Payload!);
        Assert.Equal(200, payload.RootElement.GetProperty("status").GetInt32());
        Assert.DoesNotContain(SecretValue, result.Payload);
    }

    [Fact]
    public void Ungranted_host_and_ungranted_secret_are_refused_before_anything_is_sent()
    {
        var (broker, sender, handle) = Create();
        var bundle = CapabilityBundle.AllowHttpSecretAndLog(Host, "api-token");

        var otherHost = broker.Evaluate(Fetch(bundle, "https://elsewhere.example.test/v1", handle));
        Assert.False(otherHost.Allow);
        Assert.Equal(BrokerCodes.ScopeMismatch, otherHost.Code);

        // The same bundle without its secret.use grant: the secret may not be injected.
        var noSecretGrant = new CapabilityBundle
        {
            AccountId = bundle.AccountId,
            ExtensionId = bundle.ExtensionId,
            Declarations = bundle.Declarations,
            Grants = bundle.Grants.Where(grant => grant.GetProperty("id").GetString() != "secret.use").ToArray(),
        }.WithCallingIdentity();
        var secretRefused = broker.Evaluate(Fetch(noSecretGrant, $"https://{Host}/v1/items", handle));
        Assert.False(secretRefused.Allow);
        Assert.Equal(BrokerCodes.MissingGrant, secretRefused.Code);

        Assert.Empty(sender.Sent);
    }

    [Fact]
    public void A_bundle_execution_context_carries_the_bundle_extension_id()
    {
        var bundle = CapabilityBundle.AllowHttpSecretAndLog(Host, "api-token");

        Assert.Equal("ext-echo", bundle.ExecutionContext("inv-1").ExtensionId);
    }

    [Fact]
    public void A_url_template_placeholder_is_expanded_from_the_request_variables()
    {
        var (broker, sender, handle) = Create();
        var bundle = CapabilityBundle.AllowHttpSecretAndLog(Host, "api-token");

        var result = broker.Evaluate(Fetch(bundle, $"https://{Host}/v1/items/{{id}}", handle) with { UrlVariables = new Dictionary<string, string> { ["id"] = "42" } });

        Assert.True(result.Allow, result.Code);
        Assert.Equal("/v1/items/42", Assert.Single(sender.Sent).Uri.AbsolutePath);
    }

    [Fact]
    public void Unregistering_a_package_without_a_digest_ends_its_active_digest()
    {
        var (broker, _, _) = Create();
        var digest = "sha256:" + new string('a', 64);
        broker.Activate(new AuthoritativePackageSubject("ext-echo", digest, ["http.fetch"]));

        broker.Unregister("ext-echo", null, "uninstalled");

        Assert.False(broker.IsAuthoritative("ext-echo", digest));
    }
}
