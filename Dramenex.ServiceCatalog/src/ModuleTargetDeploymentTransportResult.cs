namespace Dramenex.ServiceCatalog;

/// <summary>Deployment transport result.</summary>
/// <param name="Ok">Indicates success.</param>
/// <param name="Message">Optional message.</param>
/// <param name="DescriptorPath">Published descriptor path.</param>
/// <param name="PackageDirectory">Published package directory.</param>
public sealed record ModuleTargetDeploymentTransportResult(
    bool Ok,
    string? Message = null,
    string? DescriptorPath = null,
    string? PackageDirectory = null);
