/*
 * Small classes whose fields hold request and package state, with methods that test package
 * dependencies, exports, resource choices and names against that state, plus a handler that starts
 * a workflow run from a webhook call. The test methods read only their fields and argument, so the
 * fields must be set before they are called. PackageExportMatchScope gets its workspace id through
 * the selection scope it holds. The webhook handler reads an optional JSON body, creates a run
 * through the store and returns it with its ETag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
namespace Dramenex.Code.Server;
internal static partial class WorkflowVNextEndpoints
{
    private sealed partial class PackageResolutionSelectionScope
    {
internal bool IsUnexpectedCompositeSelection (string key) {
                  return !expectedCompositeNodes.Contains(key);
              }
/// <summary>
/// A dependency counts only when its status is resolved and the request names, under its node id,
/// something one of its candidates offers; any kind other than extension or composite gives false.
/// </summary>
internal bool IsSelectedDependency (WorkflowPackageDependencyResolution item) {
                  if (item.Status != "resolved") { return false; }
                  if (item.Kind == "extension")
                  {
                      string? selectedExtension;
                      // The selected id must equal the SelectionId of some extension candidate.
                      return request.ExtensionSelections != null && request.ExtensionSelections.TryGetValue(item.NodeId, out selectedExtension) && item.Candidates.OfType<WorkflowPackageExtensionCandidate>().Any(candidate => candidate.SelectionId == selectedExtension);
                  }
                  if (item.Kind == "composite")
                  {
                      string? selectedInstance;
                      // The selected instance must sit on a candidate at that candidate's
                      // published version, so an instance on any other version does not match.
                      return request.CompositeInstances != null && request.CompositeInstances.TryGetValue(item.NodeId, out selectedInstance) && item.Candidates.OfType<WorkflowPackageCompositeCandidate>().Any(candidate => candidate.Instances.Any(instance => instance.InstanceId == selectedInstance && instance.VersionId == candidate.PublishedVersionId));
                  }
                  return false;
              }
internal bool IsUnexpectedExtensionNode (string key) {
                      return !expectedExtensionNodes.Contains(key);
                  }
internal bool IsUnexpectedCompositeNode (string key) {
                      return !expectedCompositeNodes.Contains(key);
                  }
    }
    private sealed class PackageExportMatchScope
    {
        public JsonElement identity;
        public string descriptorJson;
        public WorkflowVNextEndpoints.PackageResolutionSelectionScope selectionScope;
/// <summary>
/// Requires both the same logical identity and ordinal equality of canonical serializations, so
/// formatting differences in stored JSON do not matter but any content difference does.
/// </summary>
internal bool MatchesDescriptor (global::System.ValueTuple<CellWorkflowPackageExport, JsonElement> item) {            return SameLogicalIdentity(identity, item.Item2.GetProperty("identity")) && String.Equals(WorkflowPortablePackageContract.SerializeCanonical(item.Item2), descriptorJson, StringComparison.Ordinal); }
/// <summary>
/// Matches account-scoped exports owned by a different workspace whose canonical descriptor equals
/// this one exactly.
/// </summary>
internal bool IsSharedFromOtherWorkspace (CellWorkflowPackageExport item) {            return item.ScopeKey == "account" && item.WorkspaceId != selectionScope.workspaceId && String.Equals(WorkflowPortablePackageContract.SerializeCanonical(ParsePackageExportDescriptor(item)), descriptorJson, StringComparison.Ordinal); }
/// <summary>
/// Checks state and identity only; the descriptor is not compared here.
/// </summary>
internal bool IsActiveWithSameIdentity (CellWorkflowPackageExport item) {            return item.State == "active" && SameLogicalIdentity(identity, ParsePackageExportIdentity(item)); }
    }
    private sealed class ResourceNameFilter
    {
        public HashSet<string> allowedResourceNames;
        public ResourceNameFilter() {}
/// <summary>
/// Membership follows the set's own comparer.
/// </summary>
internal bool IsDisallowedResourceName (string name) {                  return !allowedResourceNames.Contains(name);              }
    }
    private sealed class ResourceChoiceSelection
    {
        public WorkflowPackageResourcePlaceholder placeholder;
        public string selected;
        public ResourceChoiceSelection() {}
/// <summary>
/// Id and resource kind must both match, so a choice with the right id but another kind is
/// rejected.
/// </summary>
internal bool MatchesSelectedChoice (WorkflowPackageResourceChoice choice) {
                return choice.ChoiceId == selected && choice.ResourceKind == placeholder.ResourceKind;
              }
internal bool MatchesSelectedPlaceholderChoice (WorkflowPackageResourceChoice choice) {
                      return choice.ChoiceId == selected && choice.ResourceKind == placeholder.ResourceKind;
                  }
    }
    private sealed class WebhookRequest
    {
        public HttpContext http;
        public CancellationToken cancellationToken;
        public WorkflowVNextStore store;
        public global::System.ValueTuple<IResult, DeviceAuthClaims> authorized;
        public string instanceId;
        internal async Task<IResult> HandleAsync()
        {
            JsonNode? inputs = null;
            var cause = "manual";
            // Only an explicit zero length skips parsing; an unknown length still reads the body.
            if (http.Request.ContentLength != 0)
            {
                // A body with cancelled set to true returns ok false and creates no run. Inputs
                // come from inputs, else inputSnapshot, and cause stays manual when absent.
                using (var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken)) { var root = JsonNode.Parse(document.RootElement.GetRawText())?.AsObject(); if (root?["cancelled"]?.GetValue<bool>() == true) { return Results.Json(new { ok = false, cancelled = "cancelled" }, JsonOptions); } inputs = root?["inputs"] ?? root?["inputSnapshot"]; cause = root?["cause"]?.GetValue<string>() ?? cause; }
            }
            // The run is created under the account from the authorized claims.
            var run = await store.CreateRunAsync(authorized.Item2.AccountId, instanceId, inputs, cause, cancellationToken);
            // The run's ETag is sent as a header alongside the 201 response body.
            http.Response.Headers.ETag = run.Etag;
            return Results.Json(run, JsonOptions, statusCode: StatusCodes.Status201Created);
        }
    }
}
