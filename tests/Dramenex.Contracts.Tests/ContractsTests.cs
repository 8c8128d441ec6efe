using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Extensions;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Xunit;

namespace Dramenex.Contracts.Tests;

public class ContractsTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
    private static readonly string D = "sha256:" + new string('a', 64);

    private static ExecutionWorkIdentity Identity() => new()
    {
        ContractVersion = "dramenex.execution.v1", AccountId = "acct", WorkId = "work-1", SourceClosureDigest = D,
        RecipeId = "build", RecipeVersion = "1", RecipeDigest = D, GraphInterfaceId = "iface", GraphInterfaceVersion = "1",
        GraphInterfaceDigest = D, ParameterDigest = D, EnvironmentDigest = D, WorkerTargetId = "target-1", WorkerMachineId = "machine-1",
        ToolchainId = "dotnet", ToolchainDigest = D, JobId = "job", StageId = "stage", AttemptId = "attempt-1", AttemptNumber = 1,
        RunId = "run-1", NodeId = "node-1", OperationKey = "run-1:node-1:1:effect", ResultId = "result-1"
    };

    [Fact]
    public void WorkIdentityPolicy_snapshots_a_valid_identity_and_refuses_a_bad_digest_or_attempt()
    {
        var identity = Identity();
        var snapshot = ExecutionWorkIdentityPolicy.Require(identity);
        identity.AccountId = "changed";
        Assert.Equal("acct", snapshot.AccountId);
        Assert.Equal(snapshot, ExecutionWorkIdentityPolicy.Require(snapshot));

        var badDigest = Identity(); badDigest.RecipeDigest = "sha256:XYZ";
        Assert.Equal("invalid_recipe_digest", Assert.Throws<ExecutionIdentityValidationException>(() => ExecutionWorkIdentityPolicy.Require(badDigest)).Code);
        var selfRetry = Identity(); selfRetry.AttemptNumber = 2; selfRetry.PreviousAttemptId = "attempt-1";
        Assert.Equal("invalid_previous_attempt_id", Assert.Throws<ExecutionIdentityValidationException>(() => ExecutionWorkIdentityPolicy.Require(selfRetry)).Code);
    }

    [Fact]
    public void InvocationDigest_is_stable_and_refuses_plaintext_secrets()
    {
        var parameters = new[] { new ExecutionParameter("mode", ExecutionParameterKind.String, "\"release\"") };
        var environment = new[] { ExecutionEnvironmentEntry.Literal("CONFIGURATION", "Release") };
        var first = ExecutionInputPolicy.ComputeInvocationDigest(["build"], parameters, environment);
        Assert.Equal(first, ExecutionInputPolicy.ComputeInvocationDigest(["build"], parameters, environment));
        Assert.NotEqual(first, ExecutionInputPolicy.ComputeInvocationDigest(["bu", "ild"], parameters, environment));
        Assert.True(ExecutionWorkIdentityPolicy.IsDigest(first));
        var secret = new[] { new ExecutionParameter("apiToken", ExecutionParameterKind.String, "\"x\"") };
        Assert.ThrowsAny<ArgumentException>(() => ExecutionInputPolicy.ComputeInvocationDigest(["build"], secret, environment));
    }

    [Fact]
    public void SandboxedTypeScript_evaluates_an_expression_and_refuses_forbidden_code()
    {
        var result = SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request("return input.count + 1;", Json("""{"input":{"count":41}}""")));
        Assert.True(result.Ok, result.Code);
        Assert.Equal(42, result.Value!.Value.GetInt32());
        var both = SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request("return input.count === 41 && input.name === 'a-b';", Json("""{"input":{"count":41,"name":"a-b"}}""")));
        Assert.True(both.Ok, both.Code);
        Assert.True(both.Value!.Value.GetBoolean());
        Assert.Equal("forbidden_construct", SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request("require('fs')", Json("{}"))).Code);
        Assert.Equal("unbounded_loop", SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request("while (true) {}", Json("{}"))).Code);
    }

    [Fact]
    public void Outcomes_route_unhandled_failures_by_policy_and_map_http_statuses()
    {
        var graph = Json("""{"policies":{"unhandledFailurePolicy":"continue"}}""");
        var node = Json("""{"id":"a"}""");
        var noEdges = Json("[]");
        var routing = WorkflowVNextOutcomes.ResolveFailureRouting(node, noEdges, graph, "failed");
        Assert.Equal(("unhandled-policy", false, "continue"), (routing.Kind, routing.Handled, routing.Policy));
        Assert.Equal("suppressed", WorkflowVNextOutcomes.ExpectedAttemptOutcome("failed", node, noEdges, graph));
        var failurePort = Json("""[{"from":"a","to":"b","port":"failure"}]""");
        Assert.Equal("failure-port", WorkflowVNextOutcomes.ResolveFailureRouting(node, failurePort, graph, "failed").Kind);
        Assert.Equal("failed", WorkflowVNextOutcomes.ExpectedAttemptOutcome("failed", node, failurePort, graph));

        var mapped = WorkflowVNextOutcomes.MapHttpStatus(504, retryAfter: 3);
        Assert.Equal("timed-out", mapped.Outcome);
        Assert.Equal("http_504", mapped.Error.GetProperty("code").GetString());
        Assert.True(mapped.Error.GetProperty("retryable").GetBoolean());
        Assert.Equal("[redacted]", WorkflowVNextOutcomes.SanitizeErrorMessage("token ghp_" + new string('A', 36)));
    }

    [Fact]
    public void CronSchedule_finds_the_next_fire_and_refuses_a_malformed_expression()
    {
        var next = CronSchedule.NextUtc("30 9 * * *", "UTC", new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero));
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 9, 30, 0, TimeSpan.Zero), next);
        Assert.Throws<FormatException>(() => CronSchedule.NextUtc("30 9 * *", "UTC", DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public void ExtensionPermissionPolicy_allows_a_matching_grant_and_refuses_a_changed_digest()
    {
        const string declaration = """{"id":"net.http","digest":"sha256:1","scope":{"hosts":["api.example.com"]}}""";
        static JsonElement Input(string grantDigest, string? host) => Json("{\"declaration\":" + declaration + ",\"grant\":{\"digest\":\"" + grantDigest + "\"}"
            + (host is null ? "" : ",\"operation\":{\"host\":\"" + host + "\"}") + "}");
        Assert.True(ExtensionPermissionPolicy.Evaluate(Input("sha256:1", "api.example.com")).Ok);
        var changed = ExtensionPermissionPolicy.Evaluate(Input("sha256:2", null));
        Assert.Equal((false, "changed_digest"), (changed.Ok, changed.Code));
        var otherHost = ExtensionPermissionPolicy.Evaluate(Input("sha256:1", "evil.example.com"));
        Assert.Equal("scope_mismatch", otherHost.Code);
        var redirect = ExtensionPermissionPolicy.Evaluate(Json("""{"declaration":{"id":"net.http","digest":"sha256:1","scope":{"hosts":["api.example.com"],"redirects":false}},"grant":{"digest":"sha256:1"},"operation":{"host":"api.example.com","redirect":true}}"""));
        Assert.Equal("redirect", redirect.Code);
    }

    [Fact]
    public void ExtensionManifestV2_refuses_a_legacy_protocol_version_and_a_bad_id()
    {
        Assert.Equal("legacy_protocol_version", ExtensionContractValidation.ValidateManifestV2(Json("""{"schemaVersion":2,"id":"acme.tool","version":"1.0.0","protocolVersion":1}""")).Code);
        Assert.Equal("invalid_id", ExtensionContractValidation.ValidateManifestV2(Json("""{"schemaVersion":2,"id":"Acme Tool","version":"1.0.0"}""")).Code);
    }

    [Fact]
    public void MaintenanceRequestValidation_accepts_a_message_request_and_refuses_a_bad_operation_and_display_code()
    {
        var request = new ProjectIntelligenceMaintenanceOperationRequest("op-1", 0,
            new ProjectIntelligenceMaintenanceSource("session-1", "message-1"),
            new ProjectIntelligenceMaintenanceAction("work.create", Title: "Fix login"));
        Assert.True(ProjectIntelligenceMaintenanceRequestValidation.Validate(request).IsValid);
        Assert.True(ProjectIntelligenceMaintenanceRequestValidation.IsSourceBoundToSession(request, "session-1"));
        Assert.Contains(ProjectIntelligenceMaintenanceRequestValidation.Validate(request with { OperationId = "op 1" }).Issues, issue => issue.Code == "invalid_operation_id");
        Assert.True(ProjectIntelligenceMaintenanceRequestValidation.IsDisplayCode("LANVEDOR-12"));
        Assert.False(ProjectIntelligenceMaintenanceRequestValidation.IsDisplayCode("LANVEDOR-012"));
    }

    [Fact]
    public void HumanTaskStore_resolves_an_authorized_answer_once_and_refuses_a_stranger()
    {
        var task = new WorkflowVNextHumanTaskRecord("task-1", "inst", "run", "att", "node", "approval", "Ship it?",
            WorkflowVNextHumanTasks.ApprovalChoices(), "{}",
            new WorkflowVNextHumanAuthorization("acct", ["alice"], [], []), new WorkflowVNextHumanAssignment(null, null, null, null),
            "pending", "waiting", "waiting", 1, "resume", "fail", null, "", "run:node:approval", false, "", true, false, 1,
            null, null, null, null!, null!, 0, false, []);
        var store = new WorkflowVNextHumanTaskStore([task]);
        var stranger = store.Respond("task-1", new WorkflowVNextHumanPrincipal("acct", "mallory"), "approve", 1, "key-1", 2);
        Assert.Equal((false, "wrong-user"), (stranger.Ok, stranger.Reason));
        var alice = new WorkflowVNextHumanPrincipal("acct", "alice");
        var answered = store.Respond("task-1", alice, "approve", 1, "key-2", 3);
        Assert.True(answered.Ok);
        Assert.Equal(("resolved", 2), (answered.Task.Status, answered.Task.Version));
        Assert.True(store.Respond("task-1", alice, "approve", 1, "key-2", 4).Reused);
        Assert.Equal("resolved", store.Respond("task-1", alice, "reject", 2, "key-3", 5).Reason);
    }

    [Fact]
    public void PermissionReconsent_accepts_a_narrower_scope_and_refuses_a_wider_one()
    {
        var declared = JsonNode.Parse("""{"hosts":["a.example","b.example"]}""")!.AsObject();
        Assert.True(ExtensionPermissionReconsent.IsScopeWithin(JsonNode.Parse("""{"hosts":["a.example"]}""")!.AsObject(), declared));
        Assert.False(ExtensionPermissionReconsent.IsScopeWithin(JsonNode.Parse("""{"hosts":["c.example"]}""")!.AsObject(), declared));
        Assert.False(ExtensionPermissionReconsent.IsScopeWithin(JsonNode.Parse("""{"unknownKey":["x"]}""")!.AsObject(), declared));
    }

    [Fact]
    public void YamlMigrator_keeps_known_fields_and_parks_unknown_ones_under_extensions()
    {
        var migrated = WorkflowYamlMigrator.MigrateJson("""{"name":"Nightly","description":"d","legacyFlag":true}""", "nightly");
        Assert.Equal(("nightly", "Nightly", "d"), ((string?)migrated["slug"], (string?)migrated["name"], (string?)migrated["description"]));
        Assert.True((bool?)migrated["extensions"]!["legacyFlag"]);
        Assert.Equal(WorkflowYamlMigrator.MigrationId, (string?)migrated["extensions"]!["migratedFrom"]);

        var again = WorkflowYamlMigrator.MigrateJson(migrated.ToJsonString(), "nightly");
        Assert.True((bool?)again["extensions"]!["legacyFlag"]);
    }

    [Fact]
    public void Dev_loop_drains_the_previous_version_and_refuses_an_unknown_project()
    {
        var store = DramenexExtDev.CreateStore();
        var first = DramenexExtDev.Run(store, ["--json", "dev"]);
        var second = DramenexExtDev.Run(store, ["--json", "dev", "--project", DramenexExtDev.ProjectRoot("dev.example.skill")]);
        Assert.True(first.Ok && second.Ok);
        Assert.Equal("dev-2", store.AuthoritativeVersion);
        Assert.Equal(["dev-1"], store.Drained);
        Assert.Equal("drained", store.Versions["dev-1"].Status);
        Assert.False(second.Json.GetProperty("spawn").GetBoolean());

        var unknown = DramenexExtDev.Run(store, ["--json", "dev", "--project", "dev.example.none"]);
        Assert.Equal("unknown_project", unknown.Code);
        Assert.Equal("dev-2", store.AuthoritativeVersion);
    }

    [Fact]
    public void Ci_template_renders_the_gate_pipeline_and_refuses_an_unknown_target()
    {
        var store = DramenexExtCiTemplates.CreateStore();
        var github = DramenexExtCiTemplates.Run(store, ["--json", "render", "--target", "github"]);
        Assert.True(github.Ok);
        var content = github.Json.GetProperty("content").GetString()!;
        Assert.Contains("dramenex-ext gate matrix", content);
        Assert.Equal(content, store.Files[github.Json.GetProperty("path").GetString()!]);

        var unknown = DramenexExtCiTemplates.Run(store, ["--json", "render", "--target", "jenkins"]);
        Assert.Equal("unknown_target", unknown.Code);
    }

    [Fact]
    public void Rbac_allows_a_bound_responder_and_refuses_the_publisher_and_an_unbound_principal()
    {
        var store = new WorkflowVNextRbacStore();
        Assert.True(store.BindPolicy(new RbacBindRequest("ada", "operator", "acct", ProjectId: "proj", Now: 1)).Ok);
        Assert.True(store.BindPolicy(new RbacBindRequest("bob", "operator", "acct", Now: 1)).Ok);

        var allowed = store.Authorize(new RbacAuthorizeRequest("ada", "respond", AccountId: "acct", ProjectId: "proj", PublishedBy: "bob", Now: 2));
        Assert.True(allowed.Ok);
        Assert.Equal("authorized", allowed.Decision);

        var publisher = store.Authorize(new RbacAuthorizeRequest("bob", "respond", AccountId: "acct", ProjectId: "proj", PublishedBy: "bob", Now: 2));
        Assert.Equal("approval_separation", publisher.Reason);
        Assert.Equal("insufficient_privilege", store.Authorize(new RbacAuthorizeRequest("eve", "respond", AccountId: "acct", Now: 2)).Reason);
        Assert.Equal("foreign_project", store.Authorize(new RbacAuthorizeRequest("ada", "view", AccountId: "acct", ProjectId: "other", Now: 2)).Reason);
        Assert.Equal(6, store.ListAudit().Count);
    }

    [Fact]
    public void Rbac_delegated_grant_authorizes_its_recipient_until_revoked()
    {
        var store = new WorkflowVNextRbacStore();
        store.BindPolicy(new RbacBindRequest("ada", "operator", "acct", Now: 1));
        var grant = store.Delegate(new RbacDelegateRequest("ada", "cy", "acct", Now: 2)).Grant!;
        Assert.Equal("delegated", store.Authorize(new RbacAuthorizeRequest("cy", "respond", AccountId: "acct", Token: grant.Token, Now: 3)).Decision);
        Assert.Equal("sibling_escalation", store.Authorize(new RbacAuthorizeRequest("eve", "respond", AccountId: "acct", Token: grant.Token, Now: 3)).Reason);

        store.RevokeGrant(grant.GrantId, "ada", 4);
        Assert.Equal("revoked_grant", store.Authorize(new RbacAuthorizeRequest("cy", "respond", AccountId: "acct", Token: grant.Token, Now: 5)).Reason);
    }

    [Fact]
    public void Rbac_tighten_accepts_a_narrower_role_and_refuses_a_broader_one()
    {
        var store = new WorkflowVNextRbacStore();
        var policy = store.BindPolicy(new RbacBindRequest("ada", "operator", "acct", Now: 1)).Policy!;

        Assert.Equal("role_escalation", store.TightenPolicy(policy.PolicyId, "admin", "owner", 2).Reason);
        Assert.Equal("operator", store.GetPolicy(policy.PolicyId)!.Role);
        Assert.True(store.TightenPolicy(policy.PolicyId, "viewer", "owner", 3).Ok);
        Assert.Equal("viewer", store.GetPolicy(policy.PolicyId)!.Role);
    }

    [Fact]
    public void Receipt_restore_refused_for_a_secret_keeps_the_prior_receipts()
    {
        var store = new WorkflowVNextReceiptStore([Json("""{"operationKey":"run-1:node-1:1:effect","runId":"run-1","accountId":"acct"}""")]);

        var denied = store.RestoreSnapshot(Json($$"""{"recordKind":"receipt-snapshot","receipts":[{"operationKey":"run-2:node-1:1:effect","externalRef":"{{WorkflowVNextReceipts.SecretCanary}}"}]}"""));

        Assert.Equal("secret_in_receipt", denied.Reason);
        Assert.NotNull(store.Get("run-1:node-1:1:effect"));
    }

    [Fact]
    public void Webhook_endpoint_bound_accepts_a_signed_delivery_and_refuses_forged_and_retired_signatures()
    {
        var store = new WorkflowVNextWebhookStore();
        var bound = store.BindEndpoint(new WebhookBindRequest("wwhk_orders", "acct", "inst", "hmac", "key-one", SecretHandle: "vault.orders", Now: 1_000));
        Assert.True(bound.Ok);
        Assert.True(store.BindEndpoint(new WebhookBindRequest("wwhk_billing", "acct-two", "inst-two", "hmac", "key-other", SecretHandle: "vault.orders", Now: 1_000)).Ok);
        const string body = "{\"order\":1}";
        WebhookAcceptRequest Delivery(string key, string? idempotency = null) => new("wwhk_orders", "acct", "inst",
            Signature: WorkflowVNextWebhooks.HmacSignature(key, 2_000, body), IdempotencyKey: idempotency, Timestamp: 2_000, Body: body, Now: 2_000);

        var accepted = store.Accept(Delivery("key-one", "d1"));
        Assert.True(accepted.Ok && accepted.Created);
        Assert.Equal(accepted.RunId, store.Accept(Delivery("key-one", "d1")).RunId);
        Assert.Single(store.ListRuns("wwhk_orders"));
        Assert.Equal("forged", store.Accept(Delivery("key-two")).Reason);

        Assert.True(store.Rotate("wwhk_orders", "key-two", 1_500).Ok);
        Assert.Equal("unauthorized", store.Accept(Delivery("key-one")).Reason);
        Assert.True(store.Accept(Delivery("key-two")).Ok);
    }

    [Fact]
    public void Client_package_creates_an_instance_once_per_idempotency_key_and_refuses_secrets_and_observers()
    {
        var store = new WorkflowClientPackageStore("acct", null, "workflow-designer", "brokered-memory", 255);
        var create = Json("{\"definitionId\":\"wdef_amazing\",\"versionId\":\"wver_amazing1\",\"slug\":\"nightly\",\"idempotencyKey\":\"k1\"}");
        var first = store.CreateInstance(create);
        var again = store.CreateInstance(create);
        Assert.True(first.Ok, first.Reason);
        Assert.True(again.IdempotentReplay);
        Assert.Equal(first.Body!.Value.GetProperty("id").GetString(), again.Body!.Value.GetProperty("id").GetString());
        Assert.True(store.Catalogs().Ok);

        Assert.Equal("secret_in_request", store.Save(Json("{\"definitionId\":\"wdef_amazing\",\"note\":\"ghp_abcdef123\"}")).Reason);
        var observer = new WorkflowClientPackageStore("acct", "app.dramenex-notes", null, "brokered-memory", 1);
        Assert.Equal("unauthorized_application_profile", observer.CreateInstance(create).Reason);
    }

    [Fact]
    public void Dependency_resolver_orders_activation_and_blocks_conflicts_and_cycles()
    {
        var ok = ExtensionDependencyResolver.Resolve(Json("""{"app":{"version":"1.0.0","requires":{"lib":"^1.2.0"},"optional":{"extra":"*"}},"lib":{"version":"1.4.1"}}"""));
        Assert.True(ok.Ok);
        Assert.Equal("""["lib","app"]""", ok.Activation!.Value.GetRawText());
        Assert.Equal(1, ok.OptionalUnsatisfied!.Value.GetArrayLength());

        var conflict = ExtensionDependencyResolver.Resolve(Json("""{"app":{"version":"1.0.0","requires":{"lib":"^2.0.0"}},"lib":{"version":"1.4.1"}}"""));
        Assert.Equal(("package_conflict", "/dependencies/app/requires/lib"), (conflict.Code, conflict.Pointer));
        var cycle = ExtensionDependencyResolver.Resolve(Json("""{"a":{"version":"1.0.0","requires":{"b":"*"}},"b":{"version":"1.0.0","requires":{"a":"*"}}}"""));
        Assert.Equal("dependency_cycle", cycle.Code);
    }

    [Fact]
    public void Catalog_cli_publishes_only_after_login_and_installs_only_what_is_published()
    {
        var store = DramenexExtCatalogCli.CreateStore();
        Assert.Equal("not_logged_in", DramenexExtCatalogCli.Run(store, ["--json", "publish"]).Code);
        Assert.Equal("invalid_token_ref", DramenexExtCatalogCli.Run(store, ["--json", "login", "--token-ref", "plain"]).Code);
        Assert.True(DramenexExtCatalogCli.Run(store, ["--json", "login", "--token-ref", "keychain:dev.example"]).Ok);
        Assert.Equal("not_published", DramenexExtCatalogCli.Run(store, ["--json", "install"]).Code);

        var published = DramenexExtCatalogCli.Run(store, ["--json", "publish"]);
        Assert.True(published.Ok, published.Code);
        Assert.StartsWith("sha256:", store.AuthoritativeDigest);
        Assert.Single(store.Audit);
    }

    [Fact]
    public void Remote_target_placement_installs_after_verified_transfer_and_a_failed_step_changes_nothing()
    {
        var store = new ExtensionRemoteTargetStore();
        var place = store.Apply(Json($$"""{"command":"place","accountId":"acct","applicationId":"app","packageId":"dev.example.notes","digest":"{{D}}","sourceMachineId":"m1","targetMachineId":"m2","targetCellId":"cell","bytesTotal":10}"""));
        var ticket = place.TicketId;
        Assert.Equal(("intended", "absent"), (place.Status, place.TargetTruth));
        Assert.True(store.Apply(Json($$"""{"command":"transfer","ticketId":"{{ticket}}","bytes":10}""")).Ok);

        var forged = store.Apply(Json($$"""{"command":"verify","ticketId":"{{ticket}}","checksum":"sha256:{{new string('b', 64)}}"}"""));
        Assert.Equal("checksum_mismatch", forged.Code);
        Assert.Equal("unverified", store.Apply(Json($$"""{"command":"ack","ticketId":"{{ticket}}"}""")).Code);
        Assert.Equal("stale_generation", store.Apply(Json($$"""{"command":"verify","ticketId":"{{ticket}}","checksum":"{{D}}","generation":2}""")).Code);

        Assert.True(store.Apply(Json($$"""{"command":"verify","ticketId":"{{ticket}}","checksum":"{{D}}"}""")).Ok);
        var ack = store.Apply(Json($$"""{"command":"ack","ticketId":"{{ticket}}","generation":1}"""));
        Assert.Equal(("installed", 1), (ack.TargetTruth, ack.SideEffects));
        Assert.Equal(4, ack.Audit!.Value.GetArrayLength());
    }

    [Fact]
    public void Test_services_list_the_signed_fake_package_and_answer_fake_requests_without_the_network()
    {
        var store = DramenexExtTestServices.CreateStore();
        var catalog = DramenexExtTestServices.Run(store, ["--json", "catalog"]);
        Assert.True(catalog.Ok, catalog.Code + catalog.Pointer);
        Assert.StartsWith("sha256:", catalog.Json.GetProperty("package").GetProperty("digest").GetString());
        Assert.Contains("dev.example.fakes", store.Files[DramenexExtTestServices.CatalogPrefix + "dev.example.fakes/index.json"]);

        var ok = DramenexExtTestServices.Run(store, ["--json", "request", "--path", "status"]);
        Assert.Equal(200, ok.Json.GetProperty("responseStatus").GetInt32());
        Assert.Equal(504, DramenexExtTestServices.Run(store, ["--json", "request", "--path", "slow", "--timeout", "5"]).Json.GetProperty("responseStatus").GetInt32());
        Assert.Equal("fake_not_found", DramenexExtTestServices.Run(store, ["--json", "request", "--path", "missing"]).Code);
        Assert.Equal(3, store.HttpCalls);
        Assert.Equal("confirmation_required", DramenexExtTestServices.Run(store, ["--json", "reset"]).Code);
    }

    [Fact]
    public void Template_update_keeps_an_author_edit_to_an_owned_file_the_template_leaves_unchanged()
    {
        var store = DramenexExtTemplateUpdate.CreateStore();
        DramenexExtTemplateUpdate.SeedDefaultProject(store);
        store.Files[DramenexExtTemplateUpdate.Root("LICENSE")] = "Apache-2.0\n";
        var updated = DramenexExtTemplateUpdate.Run(store, ["--json", "update"]);
        Assert.True(updated.Ok, updated.Code + updated.Pointer);
        Assert.Equal("Apache-2.0\n", store.Files[DramenexExtTemplateUpdate.Root("LICENSE")]);
    }

    [Fact]
    public void Resource_handle_list_replies_with_the_callers_handles_only()
    {
        var store = new ExtensionResourceHandleStore();
        JsonElement Request(string command, string account) => Json("""{"command":"COMMAND","package":{"packageId":"dev.example.notes","version":"1.0.0","digest":"DIGEST"},"caller":{"accountId":"ACCOUNT","applicationId":"app.notes","contributionId":"notes.panel","placement":"host","actor":"ada","reason":"open notes"},"resource":{"kind":"file","scope":{"label":"notes"}}}""".Replace("COMMAND", command).Replace("ACCOUNT", account).Replace("DIGEST", D));
        Assert.True(store.Apply(Request("issue", "acct-a")).Ok);
        Assert.True(store.Apply(Request("issue", "acct-b")).Ok);
        var listed = store.Apply(Request("list", "acct-a"));
        Assert.Equal(1, listed.Store!.Value.GetProperty("handles").GetArrayLength());
        Assert.DoesNotContain("acct-b", listed.Store.Value.GetRawText());
    }

    [Fact]
    public void Theme_with_a_packaged_svg_wallpaper_validates_and_a_variant_keeps_its_built_in_colours()
    {
        var theme = Json("""{"contractKind":"theme-tokens","schemaVersion":1,"id":"dev.example.dusk","defaultVariant":"dark","variants":{"dark":{"inheritsFrom":"built-in:ubuntu","tokens":{"color":{"accent":"#C04A22"}}}},"assets":[{"id":"wall","role":"wallpaper","path":"assets/wall.svg","digest":"DIGEST","policy":"packaged-only","mediaType":"image/svg+xml","width":1920,"height":1080}]}""".Replace("DIGEST", D));
        var svg = Json("""{"assets/wall.svg":"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1920\" height=\"1080\"><rect width=\"1920\" height=\"1080\" fill=\"#1B1014\"/></svg>"}""");
        var validated = ExtensionThemeValidation.ValidateDocument(theme, svg);
        Assert.True(validated.Ok, validated.Code + validated.Pointer);
        var session = ExtensionThemeValidation.CreateSession();
        Assert.True(ExtensionThemeValidation.ApplyOrRecover(session, theme, "dark").Ok);
        Assert.Equal(("#C04A22", "#1B1014"), (session.LiveTokens.Color["accent"], session.LiveTokens.Color["surface"]));
    }

    private sealed class OpenAuthority : IWorkflowVNextInputAuthority { public WorkflowVNextInputRefResolution Resolve(string accountId, string kind, string id) => new(WorkflowVNextInputRefState.Authorized, accountId); }

    [Fact]
    public void Sub_workflow_runs_an_instance_whose_version_is_not_registered()
    {
        var store = new WorkflowVNextAgentStore().RegisterInstance("inst-1", "acct", "ws", "ver-none");
        Assert.Equal("succeeded", store.InvokeSubWorkflow(Json("""{"kind":"sub-workflow","id":"n1","instanceId":"inst-1"}"""), new AgentExecuteRequest("acct")).Status);
    }

    [Fact]
    public void Agent_complete_after_a_timeout_keeps_the_timeout()
    {
        var store = new WorkflowVNextAgentStore();
        var spawned = store.SpawnAgent(Json("""{"kind":"agent","id":"a1","agent":"coder","completion":"async","projectId":"p1","workspaceId":"w1","targetId":"t1"}"""), new AgentExecuteRequest("acct", new OpenAuthority()));
        store.Timeout(spawned.HandleId!, 5);
        Assert.Equal("timed-out", store.Complete(spawned.HandleId!, Json("{}"), 6).Outcome);
    }

    [Fact]
    public void Mcp_snapshot_checkpoint_over_the_cap_is_no_longer_established()
    {
        var snapshot = string.Join(",", Enumerable.Range(0, 200).Select(i => $"\"item-{i}\":\"h{i}\""));
        var persisted = WorkflowVNextMcpSources.PersistCheckpoint(Json("""{"observation":"snapshot","established":true,"snapshot":{""" + snapshot + "}}"));
        Assert.False(persisted.GetProperty("established").GetBoolean());
    }

    [Fact]
    public async Task Foreach_cancelled_before_any_item_is_not_a_success()
    {
        var result = await WorkflowVNextForeach.ExecuteAsync("run-1", Json("""{"kind":"foreach","id":"f1"}"""), [Json("1"), Json("2")],
            (_, _) => Task.FromResult(new ForeachItemEvalResult("success")), cancellationToken: new CancellationToken(true));
        Assert.Equal(("cancelled", "cancelled"), (result.Outcome, result.Reason));
    }

    [Fact]
    public void Receipt_begin_denied_by_the_fence_binds_no_account()
    {
        var store = new WorkflowVNextReceiptStore();
        store.SetFence("run-1", "fence-a");
        Assert.Equal("fencing_mismatch", store.Begin(new ReceiptBeginRequest("intruder", "run-1", "n1", FencingToken: "wrong")).Reason);
        Assert.True(store.Begin(new ReceiptBeginRequest("acct", "run-1", "n1", FencingToken: "fence-a")).Ok);
    }
}
