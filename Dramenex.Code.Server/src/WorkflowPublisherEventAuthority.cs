using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

/// <summary>
/// Reads the workflow events an installed package may publish from its declared "events.publish"
/// permissions. Only packages whose installed digest the capability broker holds as authoritative
/// count; each declared type (scope "type" or "types") becomes one binding with the declaration's
/// schema version (1 when none) and its subject kind as scope ("account" when none).
/// </summary>
internal sealed class WorkflowPublisherEventAuthority(
    IInstalledPackageDirectory packages,
    IExtensionCapabilityBroker broker) : IWorkflowPublisherEventAuthority
{
    private const string PublishPermission = "events.publish";

    public IReadOnlyList<WorkflowPublisherEventBinding> ListPublishedEvents() =>
        packages.ListActivePackageIds().SelectMany(Declared).ToArray();

    public bool TryResolve(string packageId, string eventType, int schemaVersion, out WorkflowPublisherEventBinding binding)
    {
        binding = Declared(packageId).FirstOrDefault(item =>
            string.Equals(item.EventType, eventType, StringComparison.Ordinal) && item.SchemaVersion == schemaVersion)!;
        return binding is not null;
    }

    private IEnumerable<WorkflowPublisherEventBinding> Declared(string packageId)
    {
        var package = packages.Resolve(packageId).Package;
        if (package is null || !broker.IsAuthoritative(package.PackageId, package.PackageDigest))
            yield break;
        foreach (var permission in package.Permissions.Where(item => string.Equals(item.Id, PublishPermission, StringComparison.Ordinal)))
        {
            var scope = permission.Scope;
            var version = scope["schemaVersion"] is JsonValue value && value.TryGetValue<int>(out var declared) ? declared : 1;
            var subjectKind = scope["subjectKind"] is JsonValue kind && kind.GetValueKind() == JsonValueKind.String ? kind.GetValue<string>() : "account";
            var types = new List<string>();
            if (scope["type"] is JsonValue type && type.GetValueKind() == JsonValueKind.String) types.Add(type.GetValue<string>());
            if (scope["types"] is JsonArray many)
                types.AddRange(many.OfType<JsonValue>().Where(item => item.GetValueKind() == JsonValueKind.String).Select(item => item.GetValue<string>()));
            foreach (var eventType in types.Distinct(StringComparer.Ordinal))
                yield return new WorkflowPublisherEventBinding(package.PackageId, package.PackageDigest, eventType, version, subjectKind);
        }
    }
}
