using System.Collections.Generic;
namespace Dramenex.Code.Server;
/// <summary>Resolves generic selection references against a daemon-approved extension catalogue before package generation.</summary>
/// <param name="ExtensionSelections">Selection key to approved extension instance. Absent normal scope keys are resolved from the catalogue and remain generic selections.</param>
/// <param name="CompositeInstances">Composite key to approved composite instance that contains the exporting extension.</param>
/// <param name="ResourceMappings">Extension bound-resource slot to inherited or explicitly granted package resource key.</param>
internal sealed record WorkflowPackageResolutionRequest(IReadOnlyDictionary<string, string>? ExtensionSelections = null, IReadOnlyDictionary<string, string>? CompositeInstances = null, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? ResourceMappings = null);
