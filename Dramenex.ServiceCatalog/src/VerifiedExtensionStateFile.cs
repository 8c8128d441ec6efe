using System.Text.Json;
using Dramenex.Contracts;

namespace Dramenex.ServiceCatalog;

/// <summary>Digest and length of one verified extension state-capability file.</summary>
internal sealed record VerifiedExtensionStateFile(
    string RelativePath,
    string Sha256,
    long Length);
