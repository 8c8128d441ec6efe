/*
 * Exposes a file that another process is still appending to as a forward-only read stream, ending
 * only when the supervisor reports a terminal state or an empty document appears. Each read
 * compares the file length with the private read offset and the byte cap, returns any new bytes,
 * and otherwise polls the status and empty-document callbacks, sleeping 25 ms between polls. The
 * synchronous overloads block on the async path.
 */
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

internal sealed class NativeMxcLinuxAppendTailStream(SafeFileHandle handle, Func<CancellationToken, NativeMxcLinuxSupervisorStatus> readStatus, Func<NativeMxcLinuxOperationLease.EmptyDocument?> readEmptyDocument, long maximumBytes) : Stream
{
    private long _offset;
    private bool _disposed;
    public override bool CanRead => !_disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => RandomAccess.GetLength(handle);
    public override long Position { get => _offset; set => throw new NotSupportedException(); }
    /// <summary>
    /// The uint casts reject negative values in the same comparison; for example, offset -1 becomes
    /// 4294967295 and fails the check.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) { ArgumentNullException.ThrowIfNull(buffer); if ((uint)offset > (uint)buffer.Length || (uint)count > (uint)(buffer.Length - offset)) throw new ArgumentOutOfRangeException(); return ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult(); }
    /// <summary>
    /// Reads into a temporary array because a Span cannot live across an await, then copies back
    /// only the bytes actually read.
    /// </summary>
    public override int Read(Span<byte> buffer) { var data = new byte[buffer.Length]; var count = ReadAsync(data, CancellationToken.None).AsTask().GetAwaiter().GetResult(); data.AsSpan(0, count).CopyTo(buffer); return count; }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.Length == 0) return 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentLength = RandomAccess.GetLength(handle);
            // A length below the offset means the file shrank, so this throws instead of
            // rereading; for example, offset 100 with length 80 throws, as does any length past
            // maximumBytes.
            if (currentLength < _offset || currentLength > maximumBytes) throw new IOException("mxc_output_size_invalid");
            if (_offset < currentLength)
            {
                var read = await RandomAccess.ReadAsync(handle, buffer, _offset, cancellationToken).ConfigureAwait(false);
                if (read > 0) { _offset += read; return read; }
            }
            var status = readStatus(cancellationToken);
            // Bytes may land between the length check and the status poll, so a terminal state
            // loops once more while unread data remains; it returns 0, meaning end of stream, only
            // when none is left.
            if (status.State is "completed" or "failed") { if (RandomAccess.GetLength(handle) > _offset) continue; return 0; }
            if (status.State is not "ready-gated" and not "released") throw new IOException("mxc_status_state_invalid");
            // A non-null empty document ends the stream even though the state is still live.
            if (readEmptyDocument() is not null) return 0;
            await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken).ConfigureAwait(false);
        }
    }
    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    /// <summary>
    /// The stream owns the handle and releases it at most once.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        { _disposed = true; handle.Dispose(); }
        base.Dispose(disposing);
    }
}
