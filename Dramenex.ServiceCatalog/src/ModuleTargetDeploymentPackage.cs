namespace Dramenex.ServiceCatalog;

/// <summary>Resolved deployment package target paths.</summary>
/// <param name="StagingRoot">Staging root.</param>
/// <param name="TargetRoot">Target installation root.</param>
/// <param name="DeploymentBase">Deployment base directory.</param>
/// <param name="DescriptorPath">Staged descriptor path.</param>
/// <param name="PublishedDescriptorPath">Published descriptor path.</param>
/// <param name="PackageDirectory">Staged package directory.</param>
/// <param name="PublishedPackageDirectory">Published package directory.</param>
/// <param name="StatusPath">Staged status path.</param>
/// <param name="PublishedStatusPath">Published status path.</param>
public sealed record ModuleTargetDeploymentPackage(
    string StagingRoot,
    string TargetRoot,
    string DeploymentBase,
    string DescriptorPath,
    string PublishedDescriptorPath,
    string PackageDirectory,
    string PublishedPackageDirectory,
    string StatusPath,
    string PublishedStatusPath);
