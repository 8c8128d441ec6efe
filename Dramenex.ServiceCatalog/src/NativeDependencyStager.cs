/*
 * Defines the request, result and error types for staging a native dependency by runtime
 * identifier, from a source URL, with an optional expected digest. The result carries a code and
 * message, plus on success the staged directory, digests, service descriptor and executable path.
 * Its derived properties throw InvalidOperationException when the matching fields are null.
 */
using Dramenex.Contracts;
using Dramenex.ExtensionHost;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

public readonly record struct NativeDependencyStagingRequest(string Rid, string SourceUrl, string? ExpectedDigest);

public sealed record NativeDependencyStagingResult(
    bool Succeeded,
    string Code,
    string Message,
    string? StagedDirectory = null,
    string? ArtifactDigest = null,
    string? ContentDigest = null,
    NativeDependencyServiceDescriptor? ServiceDescriptor = null,
    string? ExecutablePath = null)
{
    /// <summary>The verified payload directory the service runs from.</summary>
    public string DeploymentDirectory => StagedDirectory ?? throw new InvalidOperationException("Native dependency was not staged.");
    /// <summary>
    /// Same directory as DeploymentDirectory, so it throws in the same case.
    /// </summary>
    public string ArtifactRoot => DeploymentDirectory;
    /// <summary>The descriptor's executable, relative to the payload and as a full path.</summary>
    public NativeDependencyStartCommand StartCommand => new(
        ServiceDescriptor?.Executable ?? throw new InvalidOperationException("Native dependency has no verified service descriptor."),
        ExecutablePath ?? throw new InvalidOperationException("Native dependency has no verified executable."));
}

public sealed record NativeDependencyStartCommand(string RelativePath, string FilePath);

internal sealed class NativeDependencyStagingException : Exception
{
    /// <summary>
    /// The code travels with the exception so that a failure can be turned into a result code.
    /// </summary>
    public NativeDependencyStagingException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
