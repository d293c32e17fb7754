/*
 * Wraps a readable stream so uploads are paced and reported. Each read is cut to the limiter's
 * slice size, the bytes read are charged to the shared limiter (which may block), and the running
 * total goes to the progress callback. The stream is forward-only even when the inner stream can
 * seek, and it disposes the inner stream unless leaveOpen is set.
 */
namespace S3Lite.Core.Services;

/// <summary>
/// 只读包装流：每次读取不超过限速块大小，读后经 <see cref="TransferRateLimiter"/> 节流，
/// 并以 (已读字节, 总字节) 回调上传进度。
/// </summary>
public class ThrottledReadStream : Stream
{
    private readonly Stream _inner;
    private readonly TransferRateLimiter _limiter;
    private readonly CancellationToken _ct;
    private readonly Action<long, long>? _onProgress;
    private readonly long _fileLength;
    private readonly bool _leaveOpen;
    private long _read;

    public ThrottledReadStream(Stream inner, TransferRateLimiter limiter, CancellationToken ct,
        Action<long, long>? onProgress = null, long fileLength = -1, bool leaveOpen = false)
    {
        _inner = inner;
        _limiter = limiter;
        _ct = ct;
        _onProgress = onProgress;
        // A negative fileLength means unknown. The inner length is used when the inner stream can
        // seek; otherwise it stays -1, and the progress callback receives -1 as the total.
        _fileLength = fileLength >= 0 ? fileLength : (inner.CanSeek ? inner.Length : -1);
        _leaveOpen = leaveOpen;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _fileLength >= 0 ? _fileLength : _inner.Length;
    public override long Position
    {
        get => _read;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = _inner.Read(buffer, offset, Slice(count));
        return Account(n);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The async path also throttles synchronously: Throttle blocks the current thread and
        // watches the constructor's token, not the one passed here.
        var n = await _inner.ReadAsync(buffer[..Slice(buffer.Length)], cancellationToken).ConfigureAwait(false);
        return Account(n);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Example: a limit of 204800 bytes/s caps each read at 20480 bytes, even when the caller asks
    /// for 81920.
    /// </summary>
    private int Slice(int count) => Math.Min(count, TransferRateLimiter.SliceBytesForLimit(_limiter.LimitBytesPerSecond));

    private int Account(int n)
    {
        // A zero-byte read marks the end of the stream and is neither charged nor reported.
        if (n > 0)
        {
            _read += n;
            _limiter.Throttle(n, _ct);
            _onProgress?.Invoke(_read, _fileLength);
        }
        return n;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen) _inner.Dispose();
        base.Dispose(disposing);
    }
}
