/*
 * Declares the outcomes of a cell health probe, the kinds of product artifact, and a disposable
 * lease on an install directory that is obtained from a provider.
 */
namespace Dramenex.Installation.Products;

public enum CellHealthProbeResult
{
    NoAnswer = 0,
    DramenexHealthy = 1,
    Foreign = 2
}

public enum ProductArtifactKind
{
    Binary = 0,
    Directory = 1,
    WinUiApplication = 2
}

public interface IInstallLease : IDisposable
{
    string InstallDirectory { get; }
}

public interface IInstallLeaseProvider
{
    IInstallLease Acquire(string installDirectory);
}
