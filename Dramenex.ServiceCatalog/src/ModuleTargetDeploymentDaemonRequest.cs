/*
 * JSON body naming the descriptor path for daemon lifecycle and log requests.
 */
namespace Dramenex.ServiceCatalog;

internal sealed record ModuleTargetDeploymentDaemonRequest(string DescriptorPath);
