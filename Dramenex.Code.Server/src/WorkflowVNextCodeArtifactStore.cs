using System.Security.Cryptography;

namespace Dramenex.Code.Server;

/// <summary>
/// Content-addressed blob store for compiled workflow code and execution results. Blobs are kept
/// per account under their bare lowercase sha256 hex and are checked against that digest on read.
/// It also hands out private work directories for the TypeScript toolchain and runtime.
/// </summary>
internal sealed class WorkflowVNextCodeArtifactStore
{
    private readonly string _root;

    public WorkflowVNextCodeArtifactStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
    }

    /// <summary>Stores the bytes once and returns their bare lowercase sha256 hex.</summary>
    public async Task<string> PutAsync(string accountId, byte[] content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        var digest = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        var path = BlobPath(accountId, digest);
        if (File.Exists(path)) return digest;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return digest;
    }

    /// <summary>Reads a blob and fails unless its bytes still hash to the digest asked for.</summary>
    public async Task<byte[]> ResolveVerifiedAsync(string accountId, string digest, CancellationToken cancellationToken = default)
    {
        var path = BlobPath(accountId, digest);
        if (!File.Exists(path)) throw new FileNotFoundException("workflow_code_artifact_not_found", digest);
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actual, digest, StringComparison.Ordinal))
            throw new InvalidOperationException("workflow_code_artifact_digest_mismatch");
        return bytes;
    }

    public WorkDirectory CreateWorkDirectory()
    {
        var path = Path.Combine(_root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return new WorkDirectory(path);
    }

    private string BlobPath(string accountId, string digest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (digest is null || digest.Length != 64 || !digest.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new ArgumentException("workflow_code_artifact_digest_invalid", nameof(digest));
        // The account id is hashed so any id maps to one safe folder name.
        var account = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountId))).ToLowerInvariant();
        return Path.Combine(_root, "blobs", account, digest[..2], digest);
    }

    /// <summary>
    /// A folder that is deleted on Dispose, unless a process that may still use it is retained; then
    /// it is deleted once ReleaseAfterProcessScopeEmpty reports that process gone.
    /// </summary>
    internal sealed class WorkDirectory : IDisposable
    {
        private readonly object _gate = new();
        private bool _retained;
        private bool _disposed;

        internal WorkDirectory(string path) => Path = path;

        public string Path { get; }

        public async Task WriteComponentAsync(byte[] bytes, CancellationToken cancellationToken = default)
            => await File.WriteAllBytesAsync(System.IO.Path.Combine(Path, "component.wasm"), bytes, cancellationToken).ConfigureAwait(false);

        public void RetainForUnconfirmedProcess()
        {
            lock (_gate) _retained = true;
        }

        public void ReleaseAfterProcessScopeEmpty()
        {
            lock (_gate)
            {
                _retained = false;
                if (_disposed) Delete();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                if (!_retained) Delete();
            }
        }

        private void Delete()
        {
            try { if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
