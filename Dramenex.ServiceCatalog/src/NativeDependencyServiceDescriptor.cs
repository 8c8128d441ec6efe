using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>The native-service.json a native dependency ships: which executable serves which ABI over the host-owned IPC protocol.</summary>
public sealed record NativeDependencyServiceDescriptor
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("serviceAbi")] public string ServiceAbi { get; init; } = "";
    [JsonPropertyName("rid")] public string? Rid { get; init; }
    [JsonPropertyName("executable")] public string Executable { get; init; } = "";
    [JsonPropertyName("protocol")] public string Protocol { get; init; } = NativeDependencyServiceDescriptorContract.HostOwnedLocalIpcProtocol;
}

public sealed record NativeDependencyServiceDescriptorValidation(bool Succeeded, string Code, string Message, NativeDependencyServiceDescriptor? ServiceDescriptor = null);

public static class NativeDependencyServiceDescriptorValidator
{
    public const string InvalidDescriptor = "invalid_service_descriptor";

    /// <summary>
    /// Reads the descriptor at the content root and checks it against the rid and ABI the manifest
    /// declared. With requireContentRootRealization the executable must be a regular file inside the
    /// root, reached through no link.
    /// </summary>
    public static async Task<NativeDependencyServiceDescriptorValidation> ReadAndValidateAsync(
        string contentRoot,
        string rid,
        string expectedServiceAbi,
        bool requireContentRootRealization,
        CancellationToken ct)
    {
        var path = Path.Combine(contentRoot, NativeDependencyServiceDescriptorContract.FileName);
        if (!File.Exists(path)) return Invalid("The artifact has no " + NativeDependencyServiceDescriptorContract.FileName + ".");
        if (new FileInfo(path).Length > NativeDependencyServiceDescriptorContract.MaximumDescriptorBytes) return Invalid("The service descriptor is too large.");
        NativeDependencyServiceDescriptor? descriptor;
        try { descriptor = JsonSerializer.Deserialize<NativeDependencyServiceDescriptor>(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)); }
        catch (JsonException) { return Invalid("The service descriptor is not valid JSON."); }
        if (descriptor is null || descriptor.SchemaVersion != NativeDependencyServiceDescriptorContract.CurrentSchemaVersion)
            return Invalid("The service descriptor schema version is not supported.");
        if (!string.Equals(descriptor.ServiceAbi, expectedServiceAbi, StringComparison.Ordinal))
            return Invalid($"The service ABI '{descriptor.ServiceAbi}' is not the declared '{expectedServiceAbi}'.");
        if (descriptor.Rid is not null && !string.Equals(descriptor.Rid, rid, StringComparison.OrdinalIgnoreCase))
            return Invalid($"The service descriptor is for rid '{descriptor.Rid}', not '{rid}'.");
        if (!string.Equals(descriptor.Protocol, NativeDependencyServiceDescriptorContract.HostOwnedLocalIpcProtocol, StringComparison.Ordinal))
            return Invalid("The service descriptor names an unsupported protocol.");
        var executable = descriptor.Executable.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(executable) || Path.IsPathRooted(executable) || executable.Split('/').Any(segment => segment is "" or "." or ".."))
            return Invalid("The service executable must be a relative path inside the artifact.");
        if (requireContentRootRealization)
        {
            var root = Path.GetFullPath(contentRoot);
            var current = root;
            foreach (var segment in executable.Split('/'))
            {
                current = Path.Combine(current, segment);
                var info = new FileInfo(current);
                if (info.Exists ? info.LinkTarget is not null : new DirectoryInfo(current).LinkTarget is not null)
                    return Invalid("The service executable is reached through a link.");
            }
            if (!File.Exists(current)) return Invalid("The service executable is not in the artifact.");
        }
        return new NativeDependencyServiceDescriptorValidation(true, NativeDependencyStagingCodes.Verified, "Service descriptor verified.", descriptor with { Executable = executable });
    }

    private static NativeDependencyServiceDescriptorValidation Invalid(string message) => new(false, InvalidDescriptor, message);
}
