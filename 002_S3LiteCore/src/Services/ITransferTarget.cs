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
        Task DownloadFileAsync(string bucketName, string key, string localPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default, long resumeOffset = 0, TransferRateLimiter? throttler = null);
        Task UploadFileAsync(string bucketName, string key, string localPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default, TransferRateLimiter? throttler = null);
        Task CopyObjectAsync(string bucketName, string key, string destBucketName, string destKey);
        Task DeleteObjectAsync(string bucketName, string key);
        bool SupportsResumableDownload { get; }
    }
}
