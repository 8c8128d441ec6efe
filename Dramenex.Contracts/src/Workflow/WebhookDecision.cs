/*
 * Immutable result of handling a webhook; only Ok and Decision are required, and the rest have
 * defaults.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WebhookDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    string? RunId = null,
    bool Created = false,
    WebhookEndpoint? Endpoint = null,
    WebhookLog? Log = null,
    WebhookResponse? Response = null,
    System.Text.Json.JsonElement? Error = null
);
