using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed partial class NativeDependencyArtifactStager
{
    /// <summary>
    /// Stages (or reuses) the manifest's artifact for <paramref name="rid"/> and verifies it as a
    /// native service against the ABI its own descriptor declares. A failure throws the stager's code.
    /// </summary>
    public async Task<NativeDependencyStagingResult> StageAsync(
        ModuleManifest manifest,
        string rid,
        string stagingRoot,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The RID match ignores case and the first declared artifact wins, as in the graph builder.
        var artifact = manifest.Artifacts.FirstOrDefault(
            a => string.Equals(a.Rid, rid, StringComparison.OrdinalIgnoreCase))
            ?? throw new NativeDependencySupervisorException(
                "unsupported_rid", $"Native dependency '{manifest.Id}' declares no artifact for RID '{rid}'.");
        var staged = await StageAsync(new NativeDependencyStagingRequest(rid, artifact.Url, artifact.Sha256), stagingRoot, ct)
            .ConfigureAwait(false);
        if (!staged.Succeeded || staged.ArtifactDigest is null || staged.StagedDirectory is null)
            throw new NativeDependencySupervisorException(staged.Code, staged.Message);
        var descriptorPath = Path.Combine(staged.StagedDirectory, NativeDependencyServiceDescriptorContract.FileName);
        NativeDependencyServiceDescriptor? descriptor;
        try
        {
            descriptor = JsonSerializer.Deserialize<NativeDependencyServiceDescriptor>(
                await File.ReadAllBytesAsync(descriptorPath, ct).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            throw new NativeDependencySupervisorException(
                NativeDependencyServiceDescriptorValidator.InvalidDescriptor, "The staged service descriptor is unreadable.", exception);
        }
        var verified = await StageNativeServiceAsync(
                new NativeDependencyStagingRequest(rid, artifact.Url, staged.ArtifactDigest),
                descriptor?.ServiceAbi ?? string.Empty,
                stagingRoot,
                ct)
            .ConfigureAwait(false);
        if (!verified.Succeeded)
            throw new NativeDependencySupervisorException(verified.Code, verified.Message);
        return verified;
    }
}
