using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// A read-only stream over a response the supervisor already holds. The buffer is rented on the
/// first read and wiped on disposal, and the release callback (which frees the binding) runs once.
/// </summary>
internal sealed class NativeDependencyRentedReadOnlyStream : Stream
{
    private readonly Func<CancellationToken, ValueTask<byte[]>> _rent;
    private readonly Func<bool, CancellationToken, Task> _release;
    private readonly int _length;
    private byte[]? _buffer;
    private int _position;
    private int _released;

    public NativeDependencyRentedReadOnlyStream(
        Func<CancellationToken, ValueTask<byte[]>> rent,
        int length,
        Func<bool, CancellationToken, Task> release)
    {
        _rent = rent;
        _length = length;
        _release = release;
    }

    public override bool CanRead => Volatile.Read(ref _released) == 0;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _released) != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        _buffer ??= await _rent(cancellationToken).ConfigureAwait(false);
        int copied = Math.Min(buffer.Length, _buffer.Length - _position);
        _buffer.AsSpan(_position, copied).CopyTo(buffer.Span);
        _position += copied;
        return copied;
    }

    public override async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            Wipe();
            await _release(_position >= _length, CancellationToken.None).ConfigureAwait(false);
        }
        GC.SuppressFinalize(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref _released, 1) == 0)
        {
            Wipe();
            _release(_position >= _length, CancellationToken.None).GetAwaiter().GetResult();
        }
        base.Dispose(disposing);
    }

    private void Wipe()
    {
        if (_buffer is { Length: > 0 }) CryptographicOperations.ZeroMemory(_buffer);
        _buffer = null;
    }

    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
