/*
 * Exposes a managed stream to COM callers as an IStream. Read, Seek, SetSize and Commit forward to
 * the wrapped stream, Stat reports its length, and Write and CopyTo throw NotSupportedException.
 * The constructor aggregates a free-threaded marshaler, and its pointer is held until Dispose
 * releases it along with the wrapped stream. The finalizer runs the same Dispose once the object
 * is collected.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using COMIStream = System.Runtime.InteropServices.ComTypes.IStream;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace S3Lite.App.DragOut;

/// <summary>
/// 把托管 <see cref="Stream"/> 包装成 COM <c>IStream</c>，作为 <c>FileContents</c> 数据回调返回的 STGMEDIUM.pstm
/// 交给资源管理器。资源管理器拖放落地时会用 <c>IStream::Read</c> 拷贝字节，落地的是 <see cref="Stream"/> 当前内容。
/// <para>
/// 构造时通过 <c>ole32!CoCreateFreeThreadedMarshaler</c> 创建 free-threaded marshaler 并聚合到本对象。
/// </para>
/// </summary>
public sealed class ComStream : COMIStream, IDisposable
{
    private readonly Stream _inner;
    private bool _disposed;
    private IntPtr _ftm;

    [DllImport("ole32.dll")]
    private static extern int CoCreateFreeThreadedMarshaler(
        [MarshalAs(UnmanagedType.IUnknown)] object punkOuter,
        out IntPtr ppunkMarshal);

    public ComStream(Stream inner)
    {
        _inner = inner;
        // Passing this as the outer unknown aggregates the marshaler. On a failing HRESULT the
        // pointer is reset to zero, so Dispose skips the release.
        if (CoCreateFreeThreadedMarshaler(this, out _ftm) != 0) _ftm = IntPtr.Zero;
    }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        // Bytes always land at offset 0 of pv. Returning fewer than cb bytes, down to 0, tells the
        // caller the stream is exhausted.
        int read = _inner.Read(pv, 0, cb);
        // pcbRead may be a null pointer, and then the count is not reported.
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        // The STREAM_SEEK_SET, CUR and END values 0, 1 and 2 match SeekOrigin's Begin, Current and
        // End, so the cast maps them directly.
        long pos = _inner.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, pos);
    }

    public void SetSize(long libNewSize) => _inner.SetLength(libNewSize);

    public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb,
        IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();

    public void Commit(int grfCommitFlags) => _inner.Flush();
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) { }
    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        long length;
        // A stream that cannot report its length, or reports a negative one, is described as size
        // 0 instead of making Stat fail.
        try { length = _inner.Length; } catch { length = 0; }
        if (length < 0) length = 0;
        // Times are left zero and the name is always null, whatever grfStatFlag asks for.
        pstatstg = new STATSTG
        {
            type = 2, // STGTY_STREAM
            cbSize = length,
            mtime = new FILETIME(),
            ctime = new FILETIME(),
            atime = new FILETIME(),
            pwcsName = null,
            grfMode = 0,
            grfLocksSupported = 0,
            grfStateBits = 0,
            reserved = 0,
        };
    }

    public void Clone(out COMIStream ppstm) => ppstm = new ComStream(_inner);

    /// <summary>
    /// The drop target only releases the IStream and never calls Dispose, so the wrapper closes the
    /// stream and frees the marshaler once it is collected.
    /// </summary>
    ~ComStream() => Dispose();

    public void Dispose()
    {
        // The flag makes repeated calls a no-op, including the finalizer after an explicit
        // Dispose.
        if (_disposed) return;
        _disposed = true;
        GC.SuppressFinalize(this);
        if (_ftm != IntPtr.Zero)
        {
            Marshal.Release(_ftm);
            _ftm = IntPtr.Zero;
        }
        _inner.Dispose();
    }
}
