using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Dramenex.Crypto;
using Xunit;

/// <summary>The cell's own account and machine routes (BundledLocalRuntime.AccountAndMachineRoutes), through the running cell.</summary>
public sealed class AccountAndMachineRouteTests(AccountAndMachineRouteTests.Cell cell) : IClassFixture<AccountAndMachineRouteTests.Cell>
{
    /// <summary>
    /// One running cell serves every test in this class through IClassFixture.
    /// </summary>
    public sealed class Cell() : RunningCell();

    [Fact]
    public async Task Bootstrap_answers_the_signed_in_account_and_refuses_a_caller_without_a_token()
    {
        var ada = await cell.SignInAsync("Ada");

        var bootstrap = await ada.GetAsync("/v3/bootstrap");
        // The same request without the bearer token.
        var anonymous = await ada.SendAsync(HttpMethod.Get, "/v3/bootstrap", signedIn: false);

        Assert.Equal(HttpStatusCode.OK, bootstrap.Status);
        Assert.Equal(ada.AccountId, bootstrap.Json.GetProperty("accountId").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
    }

    [Fact]
    public async Task Provider_list_names_the_built_in_providers()
    {
        var ada = await cell.SignInAsync("Ada");

        var providers = await ada.GetAsync("/v1/llm/providers");

        Assert.Equal(HttpStatusCode.OK, providers.Status);
        Assert.Contains(providers.Json.GetProperty("providers").EnumerateArray(), provider => provider.GetProperty("origin").GetString() == "built-in");
    }

    [Fact]
    public async Task Provider_sign_in_refuses_an_api_key_method_and_an_unknown_provider()
    {
        var ada = await cell.SignInAsync("Ada");

        // A known provider with an unsupported method gets 409 and an error code. An unknown
        // provider gets 404.
        var apiKey = await ada.PostAsync("/v1/llm/providers/openai/auth-methods/api-key/connect");
        var unknown = await ada.PostAsync("/v1/llm/providers/nope/auth-methods/api-key/connect");

        Assert.Equal(HttpStatusCode.Conflict, apiKey.Status);
        Assert.Equal("auth_method_not_supported", apiKey.Json.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
    }

    [Fact]
    public async Task An_uploaded_file_reads_back_for_its_account_only()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("hello world")) { Headers = { ContentType = new MediaTypeHeaderValue("text/plain") } }, "file", "hello.txt" } };

        var uploaded = await ada.SendAsync(HttpMethod.Post, "/v1/files/upload", form);
        var url = uploaded.Json.GetProperty("url").GetString()!;

        Assert.Equal("hello world", (await ada.GetAsync(url)).Body);
        // The other account gets NotFound rather than Forbidden, as with the machine routes below.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync(url)).Status);
    }

    [Fact]
    public async Task A_command_runs_on_the_local_machine_and_another_account_is_refused_it()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var machineId = await EnrollLocalMachineAsync(ada);
        // The shell arithmetic means "ran-42" appears only if a shell evaluated the command. An
        // echo of the literal text would not match.
        var command = new { command = "echo ran-$((40+2))", cwd = Path.GetTempPath(), sessionId = "" };

        var run = await ada.PostAsync($"/v1/machines/{machineId}/run-command", command);
        var refused = await bob.PostAsync($"/v1/machines/{machineId}/run-command", command);

        Assert.Equal(HttpStatusCode.OK, run.Status);
        Assert.Equal("ran-42", run.Json.GetProperty("stdout").GetString()!.Trim());
        Assert.Equal(0, run.Json.GetProperty("exitCode").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, refused.Status);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/v1/machines/{machineId}")).Status);
    }

    [Fact]
    public async Task Terminal_input_without_a_live_ticket_or_token_is_refused()
    {
        var ada = await cell.SignInAsync("Ada");

        // Sent unsigned with an expired ticket, so neither credential is present. The machine id
        // "any" is never resolved.
        var input = await ada.SendAsync(HttpMethod.Get, "/v1/machines/any/pty-input?ticket=expired", signedIn: false);

        Assert.Equal(HttpStatusCode.Unauthorized, input.Status);
        Assert.Equal("pty_input_ticket_invalid", input.Json.GetProperty("error").GetString());
    }

    /// <summary>Claims the cell's host from loopback, approves the pairing with a content key sealed to it, and claims again.</summary>
    private static async Task<string> EnrollLocalMachineAsync(SignedInAccount account)
    {
        var claim = (await account.PostAsync("/v3/local/machine-pairing/claim")).Json;
        // A random 32-byte content key, sealed to the key-exchange public key the claim returned.
        var sealedKey = NaClCrypto.EncryptForPublicKey(NaClCrypto.RandomBytes(32), Convert.FromBase64String(claim.GetProperty("keyExchangePublicKey").GetString()!));
        var approved = await account.PostAsync($"/v3/machine-pairings/{claim.GetProperty("pairingId").GetString()}/approve",
            new Dictionary<string, string> { ["verification_code"] = claim.GetProperty("verificationCode").GetString()!, ["encrypted_content_key"] = Convert.ToBase64String(sealedKey) });
        Assert.Equal(HttpStatusCode.OK, approved.Status);
        // After approval the same claim reports activation and carries the enrolled machine id.
        var activated = await account.PostAsync("/v3/local/machine-pairing/claim");
        // The message carries the whole response so a failed activation shows what came back.
        Assert.True(activated.Json.GetProperty("activating").GetBoolean(), activated.ToString());
        return activated.Json.GetProperty("machineId").GetString()!;
    }
}
