/*
 * Queues uploads and downloads on TransferService against a live S3 server, in both addressing
 * styles, and waits for each task to reach an end state. Each test instance works in its own
 * temporary folder for local files and removes it on disposal. FinishAsync polls a task's status
 * until it ends and then requires Completed. The tests cover the progress total, resuming a failed
 * download from a partial temporary file, and speed limits, by timing the same transfer with and
 * without a limit.
 */
using System.Diagnostics;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>Uploads and downloads queued on TransferService against the S3 stand-in, in both addressing styles.</summary>
[Collection(S3TestServer.Collection)]
public sealed class TransferJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test case, so each case gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("s3lite-transfer-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteLocal(string name, int size)
    {
        var bytes = new byte[size];
        // Random content makes a byte-for-byte compare catch misplaced or repeated chunks.
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static async Task WaitForAsync(Func<bool> condition, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // The 60-second limit is checked on every 10 ms poll, so a task that hangs fails with
            // the given description instead of blocking the run.
            if (sw.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException(what);
            await Task.Delay(10);
        }
    }

    private static async Task FinishAsync(TransferTask task)
    {
        // Waits for any end state, so a failed or cancelled task stops the wait. The assert below
        // then reports its status and error message.
        await WaitForAsync(() => task.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled,
            $"{task.Type} of {task.ObjectKey}");
        Assert.True(task.Status == TransferStatus.Completed, $"{task.Type} ended {task.Status}: {task.ErrorMessage}");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UploadsSmallAndMultipartFilesWithProgressToTheTotal(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        using var transfers = new TransferService();
        // Progress events can arrive from other threads. Keeping the highest count per task makes
        // the check independent of their order.
        var reached = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();
        transfers.TaskChanged += (_, e) =>
        {
            if (e.Kind == TransferChangeKind.Progress)
                reached.AddOrUpdate(e.Task.Id, e.Task.TransferredBytes, (_, v) => Math.Max(v, e.Task.TransferredBytes));
        };

        // 6 MiB is above the Minio SDK's 5 MiB part size, so the path-style upload is multipart.
        foreach (var (name, size) in new[] { ("small.txt", 1000), ("big.bin", 6 * 1024 * 1024 + 5) })
        {
            var local = WriteLocal(name, size);
            var task = transfers.QueueUpload(s3, "acc", bucket, "up/" + name, local, size);
            await FinishAsync(task);
            // The last progress report must reach the file's full size: 1000 bytes, or 6291461
            // bytes for the multipart file.
            await WaitForAsync(() => reached.GetValueOrDefault(task.Id) == size, $"progress of {name} reaching {size}");
            // maxBytes is the file size, so the compare covers the whole object.
            Assert.Equal(File.ReadAllBytes(local), await s3.ReadObjectBytesAsync(bucket, "up/" + name, maxBytes: size));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedDownloadRetriedResumesToAnIdenticalFile(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        const int size = 3 * 1024 * 1024;
        var source = WriteLocal("source.bin", size);
        using var transfers = new TransferService();
        // The "out" folder does not exist yet, so the download must create it.
        var target = Path.Combine(_dir, "out", "data.bin");

        // The key does not exist yet, so the download fails (NoSuchKey).
        var task = transfers.QueueDownload(s3, "acc", bucket, "dl/data.bin", target, size);
        await WaitForAsync(() => task.Status is TransferStatus.Failed or TransferStatus.Completed, "download of a missing key");
        Assert.Equal(TransferStatus.Failed, task.Status);

        await s3.UploadFileAsync(bucket, "dl/data.bin", source);
        // kept is 1048576 bytes, a third of the 3 MiB source.
        const int kept = size / 3;
        // The partial file sits beside the target with the ".s3lite_tmp" suffix, holding the first
        // third of the source.
        File.WriteAllBytes(target + ".s3lite_tmp", File.ReadAllBytes(source)[..kept]);
        // Retrying reads the partial file right away, so ResumeOffsetBytes can be checked before
        // the task ends.
        transfers.RetryTask(task.Id);
        // Path-style (Minio SDK) downloads do not support Range resume and start again from 0.
        Assert.Equal(s3.SupportsResumableDownload ? kept : 0, task.ResumeOffsetBytes);
        await FinishAsync(task);

        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".s3lite_tmp"));

        // A partial file longer than the offset the download resumes from is written from that offset.
        File.WriteAllBytes(target + ".s3lite_tmp", File.ReadAllBytes(source)[..(kept + 1000)]);
        await s3.DownloadFileAsync(bucket, "dl/data.bin", target, resumeOffset: kept);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SpeedLimitSlowsUploadAndDownload(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        using var transfers = new TransferService();
        // The limit passed below equals the file size, 524288, so the limited transfer takes
        // clearly longer than the unlimited one.
        const int size = 512 * 1024;
        var local = WriteLocal("limit.bin", size);

        async Task<double> TimeAsync(TransferType type, double limit)
        {
            transfers.UpdateSpeedLimits(limit, limit);
            var sw = Stopwatch.StartNew();
            var task = type == TransferType.Upload
                ? transfers.QueueUpload(s3, "acc", bucket, "limit.bin", local, size)
                : transfers.QueueDownload(s3, "acc", bucket, "limit.bin", Path.Combine(_dir, "limit-" + Guid.NewGuid()), size);
            await FinishAsync(task);
            return sw.Elapsed.TotalSeconds;
        }

        foreach (var type in new[] { TransferType.Upload, TransferType.Download })
        {
            // A limit of 0 is the unlimited baseline for the same file and transfer type.
            var unlimited = await TimeAsync(type, 0);
            var limited = await TimeAsync(type, size);
            Assert.True(limited > unlimited * 2, $"{type}: limited {limited:0.000}s vs unlimited {unlimited:0.000}s");
        }
    }
}
