/*
 * Defines the contracts for binding a URL protocol scheme to an installed product. A store reads
 * scheme keys and swaps them by compare-and-replace under a per-scheme lock, reporting Applied or
 * Conflict. A registrar's Register and Unregister each return a transaction that is either
 * committed or rolled back. Rollback reports whether it restored the prior state, found nothing to
 * revert, kept a concurrent change, or failed.
 */
namespace Dramenex.Installation.Products;

public interface IUserProtocolStore
{
    bool IsSupported { get; }

    string? UnsupportedReason { get; }

    IDisposable AcquireLock(string scheme);

    ProtocolRegistryKey Read(string scheme);

    ProtocolStoreResult CompareAndReplace(
        string scheme,
        ProtocolRegistryKey expected,
        ProtocolRegistryKey replacement);
}

public enum ProtocolStoreResult
{
    Applied = 0,
    Conflict = 1
}

public enum ProductProtocolRollbackStatus
{
    NothingToRevert = 0,
    Restored = 1,
    PreservedConcurrentChange = 2,
    Failed = 3
}

public interface IProductProtocolRegistrar
{
    IProductProtocolTransaction Register(
        ProductInstallManifest signedManifest,
        string installDirectory,
        string expectedExecutable,
        string expectedScheme);

    IProductProtocolTransaction Unregister(string installDirectory);
}

public interface IProductProtocolTransaction
{
    bool Changed { get; }

    string Message { get; }

    ProductProtocolRollbackResult Rollback();

    void Commit();
}
