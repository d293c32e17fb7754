/*
 * Holds byte limits and the per-tab cache size used for previews. Clone copies all five values
 * into a new instance, so changing the copy leaves the original as it was.
 */
namespace S3Lite.Core.Models;

/// <summary>
/// 预览相关参数（字节上限与缓存大小）。
/// </summary>
public class PreviewSettings
{
    /// <summary>
    /// Defaults: 200 KiB is 204,800 bytes, 1 MiB is 1,048,576 bytes, 10 MiB is 10,485,760 bytes,
    /// and 256 MiB per tab.
    /// </summary>
    public long TextInitialBytes { get; set; } = 200L * 1024;
    public long TextChunkBytes { get; set; } = 1L * 1024 * 1024;
    public long ImageMaxBytes { get; set; } = 10L * 1024 * 1024;
    public long GifMaxBytes { get; set; } = 2L * 1024 * 1024;
    public long CacheBytesPerTab { get; set; } = 256L * 1024 * 1024;

    public PreviewSettings Clone() => new()
    {
        TextInitialBytes = TextInitialBytes,
        TextChunkBytes = TextChunkBytes,
        ImageMaxBytes = ImageMaxBytes,
        GifMaxBytes = GifMaxBytes,
        CacheBytesPerTab = CacheBytesPerTab
    };
}
