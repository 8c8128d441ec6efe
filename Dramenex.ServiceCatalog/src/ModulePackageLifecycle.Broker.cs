using System.Collections.Generic;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

// Broker activation and the v2 contract check of ModulePackageLifecycle: they need
// IExtensionCapabilityBroker (Dramenex.Extensions.Broker) and ExtensionContractDiagnostic (Dramenex.Contracts).
public static partial class ModulePackageLifecycle
{
    public static void ActivateOnBroker(
        IExtensionCapabilityBroker? broker,
        ModuleInstallState state,
        DateTimeOffset? now = null)
    {
        // With no broker or no digest this is a no-op. Unregister and quarantine use the same
        // guard.
        if (broker is null || string.IsNullOrWhiteSpace(state.PackageDigest))
        {
            return;
        }

        broker.Activate(SubjectFrom(state, now));
    }

    public static void UnregisterFromBroker(
        IExtensionCapabilityBroker? broker,
        ModuleInstallState state,
        string reason)
    {
        if (broker is null || string.IsNullOrWhiteSpace(state.PackageDigest))
        {
            return;
        }

        broker.Unregister(
            state.ModuleId,
            PackageDigest.Parse(state.PackageDigest).Value,
            reason);
    }

    public static void QuarantineOnBroker(
        IExtensionCapabilityBroker? broker,
        ModuleInstallState state,
        string reason)
    {
        if (broker is null || string.IsNullOrWhiteSpace(state.PackageDigest))
        {
            return;
        }

        broker.Quarantine(
            state.ModuleId,
            PackageDigest.Parse(state.PackageDigest).Value,
            reason);
    }

    public static Dramenex.Contracts.Extensions.ExtensionContractDiagnostic? TryValidateV2Manifest(string json)
    {
        // Text without a "schemaVersion" key is not treated as v2 and yields null. So does any
        // version other than 2.
        if (string.IsNullOrWhiteSpace(json) || !json.Contains("\"schemaVersion\"", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A reserved package id is reported on its own, and full contract validation is
            // skipped in that case.
            return document.RootElement.TryGetProperty("schemaVersion", out var version)
                && version.ValueKind == JsonValueKind.Number
                && version.GetInt32() == 2
                    ? document.RootElement.TryGetProperty("id", out var packageId)
                        && packageId.ValueKind == JsonValueKind.String
                        && Dramenex.Extensions.Abstractions.ReservedPackageNamespaces.IsReserved(packageId.GetString())
                        ? new Dramenex.Contracts.Extensions.ExtensionContractDiagnostic(
                            false,
                            "reserved_package_namespace",
                            "/id",
                            "id is in a namespace reserved for host-provided packages")
                        : Dramenex.Contracts.Extensions.ExtensionContractValidation.ValidateDocument(document.RootElement)
                    : null;
        }
        catch (JsonException)
        {
            return new Dramenex.Contracts.Extensions.ExtensionContractDiagnostic(false, "invalid_json", "/", "v2 manifest is not valid JSON");
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            return new Dramenex.Contracts.Extensions.ExtensionContractDiagnostic(false, "invalid_manifest_shape", "/", "v2 manifest has a field of the wrong type");
        }
    }
}
