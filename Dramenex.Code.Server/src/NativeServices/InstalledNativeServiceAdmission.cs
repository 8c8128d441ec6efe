/*
 * Gathers in one immutable positional record what is held for admitting one installed consumer
 * package: execution context, account and principal, package identity and digest, manifest,
 * credential binding, configuration, activation revision, the dependency graph generation and
 * digest, and one admission for each dependency.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.Logging;
namespace Dramenex.Code.Server.NativeServices;
/// <summary>
/// Record equality compares Dependencies by list reference, not by list contents.
/// </summary>
internal sealed record InstalledNativeServiceAdmission(
    ExtensionExecutionContext Execution,
    string AccountId,
    string ApplicationId,
    string PrincipalKind,
    string PrincipalId,
    string ConsumerPackageId,
    string ConsumerPackageDigest,
    string ConsumerContributionId,
    ModuleManifest ConsumerManifest,
    NativeServiceCredentialBinding CredentialBinding,
    string ConfigurationId,
    string CredentialBindingId,
    long ConsumerActivationRevision,
    string GraphGenerationId,
    string GraphDigest,
    int GraphActivationRevision,
    IReadOnlyList<InstalledNativeServiceDependencyAdmission> Dependencies);
