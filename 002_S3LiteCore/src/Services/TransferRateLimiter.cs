/*
 * Paces transfers with one shared time at which all bytes charged so far would finish. Each
 * Throttle call pushes that time forward and sleeps until it, so concurrent callers queue behind
 * each other.
 */
using System.Diagnostics;

namespace S3Lite.Core.Services;

/// <summary>
/// 传输限速器（字节/秒，0 = 不限速）。同一方向的所有传输共享一个实例，
/// 速率预算按调用顺序排队分配，线程安全；UpdateLimit 对进行中的传输立即生效。
/// </summary>
public class TransferRateLimiter
{
    private readonly object _lock = new();
    private double _limitBytesPerSecond;
    /// <summary>下一段字节可以“发完”的时刻（Stopwatch 秒）。</summary>
    private double _nextFreeAt;

    public TransferRateLimiter(double limitBytesPerSecond)
    {
        _limitBytesPerSecond = Math.Max(0, limitBytesPerSecond);
    }

    public double LimitBytesPerSecond
    {
        get { lock (_lock) return _limitBytesPerSecond; }
    }

    public void UpdateLimit(double limitBytesPerSecond)
    {
        lock (_lock)
        {
            _limitBytesPerSecond = Math.Max(0, limitBytesPerSecond);
            // Resetting to now drops any backlog, so waits booked under the old limit do not carry
            // over to new calls.
            _nextFreeAt = Now;
        }
    }

    /// <summary>
    /// 每次读取的块大小：约 1/10 秒的预算，使小限速下等待粒度仍然细；不限速时为 80 KiB。
    /// </summary>
    public static int SliceBytesForLimit(double limitBytesPerSecond)
    {
        if (limitBytesPerSecond <= 0) return 81920;
        // Example: 1048576 bytes/s gives slices of 104857 bytes; 5 bytes/s would give 0.5, which
        // is raised to 1.
        return (int)Math.Clamp(limitBytesPerSecond / 10, 1, 1024 * 1024);
    }

    /// <summary>
    /// 记入刚传输的 bytes，并阻塞到这些字节在限速下应当完成的时刻。
    /// </summary>
    public void Throttle(int bytes, CancellationToken cancellationToken)
    {
        if (bytes <= 0) return;
        double wait;
        lock (_lock)
        {
            if (_limitBytesPerSecond <= 0) return;
            var now = Now;
            // Idle time is not saved up: a past start moves to now. Example: at 100000 bytes/s,
            // two 10000-byte calls at the same moment wait 0.1 s and 0.2 s.
            if (_nextFreeAt < now) _nextFreeAt = now;
            _nextFreeAt += bytes / _limitBytesPerSecond;
            wait = _nextFreeAt - now;
        }
        if (wait > 0)
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
