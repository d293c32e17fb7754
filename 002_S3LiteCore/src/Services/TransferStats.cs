/*
 * Builds a snapshot of task counts per status, plus the number of running uploads and downloads
 * and their combined speed, from any task sequence the caller supplies.
 */
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

/// <summary>
/// 传输任务统计 = 纯 Core——从任务集合算分状态计数与总速度，
/// 供状态栏、传输页等统一取值（DRY）。
/// 纯函数：输入 任务集合 输出 统计快照，不自取 TransferService.GetTasks（调用方持有 TransferService 引用，
/// 调用 TransferStats.Compute(_transferService.GetTasks()) 后绑定 UI）。
/// </summary>
public sealed class TransferStats
{
    /// <summary>任务总数（含各状态）。</summary>
    public int Total { get; init; }

    /// <summary>进行中（InProgress）任务数。</summary>
    public int InProgress { get; init; }

    /// <summary>排队（Queued）任务数。</summary>
    public int Queued { get; init; }

    /// <summary>已完成（Completed）任务数。</summary>
    public int Completed { get; init; }

    /// <summary>失败（Failed）任务数。</summary>
    public int Failed { get; init; }

    /// <summary>已取消（Cancelled）任务数。</summary>
    public int Cancelled { get; init; }

    /// <summary>活跃 = 进行中 + 排队（展示「正在传输」计数可绑定）。</summary>
    public int Active => InProgress + Queued;

    /// <summary>进行中的上传任务数。</summary>
    public int Uploading { get; init; }

    /// <summary>进行中的下载任务数。</summary>
    public int Downloading { get; init; }

    /// <summary>进行中任务的总速度（字节/秒）。</summary>
    public double TotalSpeedBytesPerSecond { get; init; }

    /// <summary>
    /// 从任务列表算统计。纯函数无副作用：按 status 分组计数，进行中任务按 type 分上传/下载计
    /// 并累加速度。空集合返回全 0。
    /// </summary>
    public static TransferStats Compute(IEnumerable<TransferTask> tasks)
    {
        // Every counter starts at 0, so an empty sequence yields an all-zero snapshot.
        int active = 0, queued = 0, completed = 0, failed = 0, cancelled = 0, uploading = 0, downloading = 0;
        double totalSpeed = 0;
        int total = 0;
        foreach (var t in tasks)
        {
            total++;
            switch (t.Status)
            {
                case TransferStatus.InProgress:
                    active++;
                    totalSpeed += t.SpeedBytesPerSecond;
                    // Only InProgress tasks add speed. Any type other than Upload is counted as
                    // downloading, and a status outside the five cases raises only Total.
                    if (t.Type == TransferType.Upload) uploading++; else downloading++;
                    break;
                case TransferStatus.Queued: queued++; break;
                case TransferStatus.Completed: completed++; break;
                case TransferStatus.Failed: failed++; break;
                case TransferStatus.Cancelled: cancelled++; break;
            }
        }
        // Active is not stored, because it is derived from InProgress plus Queued.
        return new TransferStats
        {
            Total = total,
            InProgress = active,
            Queued = queued,
            Completed = completed,
            Failed = failed,
            Cancelled = cancelled,
            Uploading = uploading,
            Downloading = downloading,
            TotalSpeedBytesPerSecond = totalSpeed,
        };
    }
}
