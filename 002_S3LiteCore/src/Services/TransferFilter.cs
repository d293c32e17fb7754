/*
 * Decides whether a task appears under a list filter. The Failed view also lists cancelled tasks,
 * and any other kind shows every task.
 */
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

/// <summary>传输列表的筛选规则，见 <see cref="TransferFilterKind"/>。</summary>
public static class TransferFilter
{
    public static bool Matches(TransferTask task, TransferFilterKind kind) => kind switch
    {
        TransferFilterKind.Active => task.Status is TransferStatus.Queued or TransferStatus.InProgress,
        TransferFilterKind.Completed => task.Status == TransferStatus.Completed,
        TransferFilterKind.Failed => task.Status is TransferStatus.Failed or TransferStatus.Cancelled,
        _ => true
    };
}
