/*
 * Abstracts the transfer operations that a storage backend offers its callers: downloading one
 * object with an optional resume offset and rate limit, uploading, server-side copy and delete.
 * Two flags tell callers whether the backend is connected and whether it honours resumed
 * downloads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using S3Lite.Core.Models;

namespace S3Lite.Core.Services
{
    /// <summary>
    /// 存储后端能力抽象：S3Service（对象存储）等实现本接口。
    /// </summary>
    public interface ITransferTarget
    {
        bool IsConnected { get; }
        /// <summary>下载单个对象。resumeOffset>0 时启用 Range 断点续传；throttler 非空时限速。</summary>
        Task DownloadFileAsync(string bucketName, string key, string localPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default, long resumeOffset = 0, TransferRateLimiter? throttler = null);
        Task UploadFileAsync(string bucketName, string key, string localPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default, TransferRateLimiter? throttler = null);
        /// <summary>
        /// Source bucket and key come first, then the destination bucket and key.
        /// </summary>
        Task CopyObjectAsync(string bucketName, string key, string destBucketName, string destKey);
        Task DeleteObjectAsync(string bucketName, string key);
        /// <summary>为 true 时表示支持 HEAD 查询远程大小与断点续传。</summary>
        bool SupportsResumableDownload { get; }
    }
}
