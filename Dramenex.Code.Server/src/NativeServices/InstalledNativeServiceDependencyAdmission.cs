/*
 * Pairs one dependency graph node with its artifact manifest, its publisher id and the operations
 * allowed on it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
namespace Dramenex.Code.Server.NativeServices;
internal sealed record InstalledNativeServiceDependencyAdmission(
    NativeDependencyGraphNode Node,
    ModuleManifest ArtifactManifest,
    string PublisherId,
    IReadOnlyList<string> AllowedOperations);
