using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public sealed partial class WorkflowTests
{
    // Through the cell's vNext routes a Workflow Designer client creates a definition in its
    // workspace and another client reads it back; only the designer may author, and a draft saved
    // under a stale If-Match tag gets 409 with the current tag.
    [Fact]
    public async Task DefinitionRoutesAuthorReadBackAndRefuseAStaleDraftTag()
    {
        await using var app = await StartRoutesAsync();
        // The designer client carries the Workflow Designer application id and scopes; only it is
        // let to author.
        var designer = Client(app, "dramenex-workflow-designer", RegisteredApplications.WorkflowDesigner, DeviceAuthScopes.WorkflowDesigner);
        // The Code client carries the mobile app scopes and serves as a reader that may not
        // author.
        var code = Client(app, "dramenex-code", RegisteredApplications.Code, DeviceAuthScopes.MobileApp);
        var body = new JsonObject { ["workspaceId"] = "ws_one", ["slug"] = "hello", ["name"] = "Hello", ["graph"] = Graph() };

        // The refused create comes first and writes nothing, so the later listing holds only the
        // designer's definition.
        Assert.Equal(HttpStatusCode.Forbidden, (await code.PostAsJsonAsync("/vnext/workflow/definitions", body)).StatusCode);
        var created = await designer.PostAsJsonAsync("/vnext/workflow/definitions", body);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        var read = await code.GetFromJsonAsync<JsonObject>($"/vnext/workflow/definitions/{id}");
        Assert.Equal(("hello", "ws_one"), (read!["slug"]!.GetValue<string>(), read["owner"]!["workspaceId"]!.GetValue<string>()));
        var listed = await code.GetFromJsonAsync<JsonObject>("/vnext/workflow/definitions?workspaceId=ws_one");
        Assert.Equal(id, Assert.Single(listed!["value"]!.AsArray())!["id"]!.GetValue<string>());

        var draft = await designer.GetAsync($"/vnext/workflow/definitions/{id}/draft");
        var firstTag = draft.Headers.ETag!.ToString();
        // A fresh request per send: HttpClient refuses to send the same HttpRequestMessage twice.
        // Graph() is parsed anew each time because a JsonNode can have only one parent.
        HttpRequestMessage Save(string tag) => new(HttpMethod.Put, $"/vnext/workflow/definitions/{id}/draft")
        {
            Headers = { { "If-Match", tag } },
            Content = JsonContent.Create(new JsonObject { ["graph"] = Graph() }),
        };
        var saved = await designer.SendAsync(Save(firstTag));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The first save replaced the tag, so resending firstTag is stale and gets 409.
        var stale = await designer.SendAsync(Save(firstTag));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // The conflict body's current_etag is the tag the successful save returned, so a client
        // can retry with it.
        Assert.Equal(saved.Headers.ETag!.ToString(), (await stale.Content.ReadFromJsonAsync<JsonObject>())!["current_etag"]!.GetValue<string>());
    }

    // The cell's vNext routes over the test's database, with a principal of acct_1 to sign tokens for.
    private async Task<WebApplication> StartRoutesAsync()
    {
        // A fresh P-256 key per app; its PKCS#8 export is the JWT signing key, so tokens from
        // Client verify only against this app.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // The same database file the constructor bootstrapped, so the routes and _store see the
        // same rows.
        builder.Services.AddDramenexCellDatabase(new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite });
        builder.Services.AddDramenexDeviceAuth(auth => auth.JwtSigningKeyPkcs8 = Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        builder.Services.AddSingleton<WorkflowVNextStore>();
        var app = builder.Build();
        WorkflowVNextEndpoints.MapRoutes(app);
        await app.StartAsync();
        // The principal is written through the test's own provider, over the same file; tokens
        // name prn_1 of acct_1.
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            db.AuthPrincipals.Add(new CellAuthPrincipal { Id = "prn_1", AccountId = "acct_1", SigningPublicKey = new string('s', 44), KeyExchangePublicKey = new string('k', 44), CreatedAt = DateTimeOffset.UnixEpoch });
            db.SaveChanges();
        }
        return app;
    }

    private static HttpClient Client(WebApplication app, string product, string applicationId, IReadOnlyList<string> scopes)
    {
        var client = app.GetTestClient();
        // Issued by the app's own token service, so the token is signed with the key set above.
        var token = app.Services.GetRequiredService<JwtAccessTokenService>().IssueAccessToken(new DeviceAuthClaims("acct_1", "prn_1", product, scopes, ClientDeviceId: "dev_1", ApplicationId: applicationId)).Token;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    // A sub-workflow node may call the active instances of the workspace's other definitions, never
    // its own definition's.
    [Fact]
    public async Task SubworkflowChoicesListOtherDefinitionsInstancesOnly()
    {
        var ct = CancellationToken.None;
        await using var app = await StartRoutesAsync();
        var code = Client(app, "dramenex-code", RegisteredApplications.Code, DeviceAuthScopes.MobileApp);
        // Both definitions share workspace ws_one; only callee gets a published version and an
        // instance.
        var caller = await _store.CreateDefinitionAsync("acct_1", "ws_one", "caller", "Caller", null, Graph(), null, ct);
        var callee = await _store.CreateDefinitionAsync("acct_1", "ws_one", "callee", "Callee", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", callee.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", callee.Id, draft!.Etag, null, null, ct);
        // The callee's active instance is the only one in the workspace.
        var instance = await _store.CreateInstanceAsync("acct_1", callee.Id, version.Id, "callee-manual", new JsonObject { ["kind"] = "manual" });

        var listed = await code.GetFromJsonAsync<JsonObject>($"/vnext/workflow/definitions/{caller.Id}/subworkflows");
        var choice = Assert.Single(listed!["subworkflows"]!.AsArray())!;
        Assert.Equal((instance.Id, version.Id, "Callee"), (choice["instanceId"]!.GetValue<string>(), choice["versionId"]!.GetValue<string>(), choice["name"]!.GetValue<string>()));
        // Listed from the callee itself, its own instance is left out, so the list is empty.
        var own = await code.GetFromJsonAsync<JsonObject>($"/vnext/workflow/definitions/{callee.Id}/subworkflows");
        Assert.Empty(own!["subworkflows"]!.AsArray());
    }
}
