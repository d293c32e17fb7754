/*
 * Maps a transfer and the size of its leftover temp file to a resume offset. Only a failed or
 * cancelled download with a non-empty temp file resumes. Example: 400 of 1000 bytes resumes at
 * 400, 1000 of 1000 is discarded, and an unknown total of 0 resumes at the temp size.
 */
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

/// <summary>重试时的续传决定：从哪个偏移继续，以及是否丢弃残留的 .s3lite_tmp。</summary>
public readonly record struct ResumeDecision(long ResumeOffset, bool DiscardPartial);

/// <summary>
/// 依据 .s3lite_tmp 临时文件的大小决定下载重试的续传偏移。
/// 只有失败或取消的下载可续传；临时文件不短于对象总大小时视为失效，丢弃后从头下载。
/// </summary>
public static class TransferResumePolicy
{
    public static ResumeDecision Evaluate(TransferType type, TransferStatus status, long tempLength, long totalBytes)
    {
        if (type != TransferType.Download || tempLength <= 0
            || status is not (TransferStatus.Failed or TransferStatus.Cancelled))
            return new ResumeDecision(0, false);
        if (totalBytes > 0 && tempLength >= totalBytes)
            return new ResumeDecision(0, true);
        return new ResumeDecision(tempLength, false);
    }
}
