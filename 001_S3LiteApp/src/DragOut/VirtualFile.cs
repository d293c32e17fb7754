using System;
using System.IO;

namespace S3Lite.App.DragOut;

/// <summary>
/// 一份虚拟文件描述：拖出到资源管理器时由 FILEDESCRIPTORW / FILECONTENTS 承载。
/// </summary>
public sealed class VirtualFile
{
    /// <summary>落地时显示的文件名（含扩展名）。</summary>
    public required string Name { get; init; }

    /// <summary>原始字节大小。</summary>
    public long Size { get; init; }

    /// <summary>按需打开内容流。</summary>
    public required Func<Stream?> ContentProvider { get; init; }
}
