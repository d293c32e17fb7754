namespace S3Lite.Core.Preview;

/// <summary>统一远端预览数据来源抽象。</summary>
public interface IPreviewSource
{
    /// <summary>
    /// Gives size and type facts before deciding how much to read.
    /// </summary>
    Task<ObjectMetadata> GetMetadataAsync(string bucket, string key, CancellationToken ct = default);

    /// <summary>读取对象字节。offset/length 为 null 时只读头部 maxBytes；否则读取 [offset, offset+length) 区间（Range）。</summary>
    Task<byte[]> ReadBytesAsync(string bucket, string key, long maxBytes, long? offset = null, long? length = null, CancellationToken ct = default);
}
