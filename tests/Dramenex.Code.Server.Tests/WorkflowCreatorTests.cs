using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Sodium;
using Xunit;

/// <summary>
/// A Workflow Creator activation a Code account started (admission consent, then POST /v1/workflow-creator/activations)
/// for a designer's fresh signing, key-exchange and DPoP keys; the designer redeems its nonce and opens its session with them.
/// </summary>
public sealed class DesignerActivation(RunningCell cell, SignedInAccount code, string id, string nonce, KeyPair signing, KeyPair dpop)
{
    /// <summary>
    /// The activation id is part of the redeem path and of the signed message, and both closes use
    /// it.
    /// </summary>
    public string Id => id;

    /// <summary>
    /// This can run more than once for the same account. Consent is posted only while the
    /// admissions read still reports requiresConsent, so the second start in the test skips it.
    /// </summary>
    public static async Task<DesignerActivation> StartAsync(RunningCell cell, SignedInAccount code)
    {
        if ((await code.GetAsync("/v1/workflow-creator/admissions")).Json.GetProperty("requiresConsent").GetBoolean())
        {
            var consent = await code.PostAsync("/v1/workflow-creator/admissions/consent",
                new { contractKind = "workflow-creator-admission-consent", consentVersion = "workflow-creator-admission-v1" });
            Assert.True(consent.Status == HttpStatusCode.OK, consent.ToString());
        }
        // Only the public halves leave the test. The private signing key later signs the redeem
        // and the session request, and the DPoP pair goes with the session's access token.
        var signing = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var started = await code.PostAsync("/v1/workflow-creator/activations", new
        {
            signingPublicKey = Dramenex.Crypto.Base64Codec.EncodeUrl(signing.PublicKey),
            keyExchangePublicKey = Dramenex.Crypto.Base64Codec.EncodeUrl(PublicKeyBox.GenerateKeyPair().PublicKey),
            dpopPublicJwk = new { kty = "OKP", crv = "Ed25519", x = Dramenex.Crypto.Base64Codec.EncodeUrl(dpop.PublicKey) },
        });
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        // The nonce kept here is the one RedeemAsync signs and sends unless it is given another.
        return new(cell, code, started.Json.GetProperty("activationId").GetString()!, started.Json.GetProperty("nonce").GetString()!, signing, dpop);
    }

    /// <summary>The designer's redeem: no bearer, the nonce signed with the activation's signing key.</summary>
    public Task<CellReply> RedeemAsync(string? otherNonce = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The nonce and timestamp sent in the body must be the ones signed here, so both come from
        // this single clock read and nonce choice.
        var message = DeviceSignature.BuildWorkflowCreatorActivationMessage(id, otherNonce ?? nonce, now);
        var signature = Dramenex.Crypto.Base64Codec.EncodeUrl(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey));
        // signedIn: false sends no bearer, so the signature is all that ties the redeem to the
        // activation.
        return code.SendAsync(HttpMethod.Post, $"/v1/workflow-creator/activations/{id}/redeem",
            new { nonce = otherNonce ?? nonce, timestampMs = now, signature }, signedIn: false);
    }

    /// <summary>POST /v3/auth/native/sessions as the designer product with the activation's signing and DPoP keys.</summary>
    public Task<CellReply> OpenSessionAsync()
    {
        const string product = "dramenex-workflow-designer";
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The signature covers the product, the timestamp and both public keys, so the fields
        // below must carry the same values. Keys go as standard Base64 here, not the URL-safe form
        // the activation request used.
        var message = DeviceSignature.BuildCanonicalMessage(product, now, signing.PublicKey, dpop.PublicKey);
        return code.SendAsync(HttpMethod.Post, "/v3/auth/native/sessions", new
        {
            publicKey = Convert.ToBase64String(signing.PublicKey), timestampMs = now, product, label = "designer",
            signature = Convert.ToBase64String(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey)),
            dpopPublicKey = Convert.ToBase64String(dpop.PublicKey),
        }, signedIn: false);
    }

    public async Task<SignedInAccount> SignInAsync()
    {
        var session = await OpenSessionAsync();
        Assert.True(session.Status == HttpStatusCode.OK, session.ToString());
        // The DPoP pair that opened the session goes with the access token.
        return new SignedInAccount(cell, session.Json.GetProperty("accountId").GetString()!, session.Json.GetProperty("accessToken").GetString()!, dpop);
    }
}

public sealed class WorkflowCreatorTests(WorkflowCell cell) : IClassFixture<WorkflowCell>
{
    // A Code account consents and activates; the designer's redeem with a wrong nonce is refused, its signed nonce
    // redeems once, and it signs in on the Code account, lists the account's workspaces, creates, publishes and runs a
    // workflow in one of them. Closed by itself, its keys are refused; a second activation is closed from Code.
    [Fact]
    public async Task DesignerRedeemsSignsInOnTheCodeAccountRunsAWorkflowAndIsClosed()
    {
        var code = await cell.SignInAsync("Cody");
        var workspace = await WorkflowCell.WorkspaceAsync(code);
        var activation = await DesignerActivation.StartAsync(cell, code);
        // A nonce other than the issued one is refused with 403 and does not use up the
        // activation: the correct redeem right after it still succeeds.
        var wrong = await activation.RedeemAsync(new string('a', 43));
        Assert.Equal((HttpStatusCode.Forbidden, "workflow_activation_invalid"), (wrong.Status, wrong.Json.GetProperty("error").GetString()));
        Assert.Equal(code.AccountId, (await activation.RedeemAsync()).Json.GetProperty("accountId").GetString());
        // The nonce redeems only once.
        Assert.Equal(HttpStatusCode.Forbidden, (await activation.RedeemAsync()).Status);

        var designer = await activation.SignInAsync();
        Assert.Equal(code.AccountId, designer.AccountId);
        Assert.Contains(workspace, (await designer.GetAsync("/v1/workspaces")).Body);
        var graph = JsonNode.Parse("""
            { "name": "W", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "n": 21 } } } ], "edges": [] }
            """);
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug = "opened", name = "opened", graph })).Json.GetProperty("id").GetString();
        var version = (await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions")).Json.GetProperty("id").GetString();
        var instance = (await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version, slug = "opened", trigger = new { kind = "manual" } })).Json.GetProperty("id").GetString();
        var run = (await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", new { inputs = new { } })).Json.GetProperty("id").GetString();
        var state = "";
        // This polls at most 120 times, 250 ms apart (about 30 s), and stops early on either final
        // state. The empty starting state makes the first read always happen.
        for (var attempt = 0; attempt < 120 && state is not ("succeeded" or "failed"); attempt++, await Task.Delay(250))
            state = (await designer.GetAsync($"/vnext/workflow/runs/{run}")).Json.GetProperty("state").GetString();
        Assert.Equal("succeeded", state);

        Assert.Equal(HttpStatusCode.NoContent, (await designer.PostAsync($"/v1/workflow-creator/activations/{activation.Id}/close")).Status);
        // A closed activation is no longer found, so a second close answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await designer.PostAsync($"/v1/workflow-creator/activations/{activation.Id}/close")).Status);
        // A new session with the closed activation's keys is refused.
        var refused = await activation.OpenSessionAsync();
        Assert.Equal((HttpStatusCode.Unauthorized, "workflow_activation_required"), (refused.Status, refused.Json.GetProperty("error").GetString()));

        var second = await DesignerActivation.StartAsync(cell, code);
        Assert.Equal(HttpStatusCode.OK, (await second.RedeemAsync()).Status);
        Assert.Equal(code.AccountId, (await second.SignInAsync()).AccountId);
        // The Code account closes the activation with its own session rather than the designer's.
        Assert.Equal(HttpStatusCode.NoContent, (await code.PostAsync($"/v1/workflow-creator/activations/{second.Id}/close-from-code")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.OpenSessionAsync()).Status);
    }
}
