/*
 * Forwards every stream operation to an inner stream and attaches one cleanup action to disposal.
 * Dispose closes the inner stream before running the action, so any file behind it is already
 * closed when the action runs.
 */
using System;
using System.IO;

namespace S3Lite.App.DragOut;

/// <summary>
/// 包装一个流，释放时先关闭内部流再执行 onDispose（如删除拖出用的临时文件）；其余调用原样转发。
/// </summary>
public sealed class ActionDisposeStream(Stream inner, Action onDispose) : Stream
{
    private bool _disposed;

    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }
    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => inner.SetLength(value);
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // Setting the flag first makes repeated Dispose calls close the inner stream and run
            // the action only once.
            _disposed = true;
            inner.Dispose();
            onDispose();
        }
        base.Dispose(disposing);
    }
}
