using System.Diagnostics;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

public class TransferRulesTests
{
    private static double TimePush(TransferRateLimiter limiter, int threads, int bytesPerThread)
    {
        var sw = Stopwatch.StartNew();
        Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, _ =>
        {
            var slice = TransferRateLimiter.SliceBytesForLimit(limiter.LimitBytesPerSecond);
            for (var sent = 0; sent < bytesPerThread; sent += slice)
                limiter.Throttle(slice, CancellationToken.None);
        });
        return sw.Elapsed.TotalSeconds;
    }

    [Fact]
    public void RateLimiterSharesOneBudgetAndAppliesLimitChangesLive()
    {
        // Sleeping can only overshoot, so the budget gives lower bounds that hold on a loaded machine:
        // two transfers on one limiter share 400 KB/s and need twice the time of one.
        var limiter = new TransferRateLimiter(400_000);
        var one = TimePush(limiter, 1, 200_000);
        var two = TimePush(limiter, 2, 200_000);
        Assert.True(one >= 0.45, $"one transfer of 200 KB at 400 KB/s took {one:0.000}s");
        Assert.True(two >= 0.9, $"two transfers of 200 KB sharing 400 KB/s took {two:0.000}s");

        limiter.UpdateLimit(0);
        var unlimited = TimePush(limiter, 1, 200_000);
        Assert.True(unlimited < one / 4, $"unlimited took {unlimited:0.000}s vs {one:0.000}s limited");
    }

    [Fact]
    public void RateLimiterSlicesAndCancellation()
    {
        Assert.Equal(1, TransferRateLimiter.SliceBytesForLimit(3));
        Assert.True(TransferRateLimiter.SliceBytesForLimit(1_000_000) <= 1_000_000);
        Assert.True(TransferRateLimiter.SliceBytesForLimit(0) > 0);

        var slow = new TransferRateLimiter(10);
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => slow.Throttle(1000, cts.Token));
    }

    [Fact]
    public void ResumePolicyDecisions()
    {
        // A partial download that failed or was cancelled resumes from the temp file's length.
        Assert.Equal(new ResumeDecision(400, false), TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Failed, 400, 1000));
        Assert.Equal(new ResumeDecision(400, false), TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Cancelled, 400, 1000));
        // Unknown total: the partial is still kept.
        Assert.Equal(400, TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Failed, 400, 0).ResumeOffset);
        // A temp file as long as the object, or longer, is stale: discarded, start over.
        Assert.Equal(new ResumeDecision(0, true), TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Failed, 1000, 1000));
        Assert.Equal(new ResumeDecision(0, true), TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Failed, 1500, 1000));
        // No temp file, or an upload: from the start, nothing to discard.
        Assert.Equal(new ResumeDecision(0, false), TransferResumePolicy.Evaluate(TransferType.Download, TransferStatus.Failed, 0, 1000));
        Assert.Equal(new ResumeDecision(0, false), TransferResumePolicy.Evaluate(TransferType.Upload, TransferStatus.Failed, 400, 1000));
    }

    [Fact]
    public void TransferFilterGroupsStatuses()
    {
        bool M(TransferStatus s, TransferFilterKind k) => TransferFilter.Matches(new TransferTask { Status = s }, k);
        foreach (var s in Enum.GetValues<TransferStatus>())
            Assert.True(M(s, TransferFilterKind.All));
        Assert.True(M(TransferStatus.Queued, TransferFilterKind.Active));
        Assert.True(M(TransferStatus.InProgress, TransferFilterKind.Active));
        Assert.False(M(TransferStatus.Completed, TransferFilterKind.Active));
        Assert.True(M(TransferStatus.Completed, TransferFilterKind.Completed));
        Assert.False(M(TransferStatus.Failed, TransferFilterKind.Completed));
        Assert.True(M(TransferStatus.Failed, TransferFilterKind.Failed));
        Assert.True(M(TransferStatus.Cancelled, TransferFilterKind.Failed));
        Assert.False(M(TransferStatus.InProgress, TransferFilterKind.Failed));
    }
}
