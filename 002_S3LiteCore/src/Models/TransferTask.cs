/*
 * Holds the state of one transfer as observable properties and derives its display text from them:
 * progress, speed, remaining time, location line and completion summary. Each generated On…Changed
 * hook raises notifications for the computed properties that read the changed value, so bound
 * views refresh. UpdateSpeed fills a throttled, time-windowed list of byte-count samples and turns
 * it into SpeedBytesPerSecond. It does nothing until StartedAt is set. The cancellation source is
 * kept out of JSON so only plain task data is persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using S3Lite.Core.Utils;

namespace S3Lite.Core.Models;

public partial class TransferTask : ObservableObject
{
    /// <summary>
    /// Each new instance gets a freshly generated GUID string as its id.
    /// </summary>
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString();

    [ObservableProperty]
    private TransferType _type;

    [ObservableProperty]
    private TransferStatus _status;

    [ObservableProperty]
    private string _accountId = string.Empty;

    [ObservableProperty]
    private string _bucketName = string.Empty;

    [ObservableProperty]
    private string _objectKey = string.Empty;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private long _totalBytes;

    /// <summary>
    /// Feeds both Progress and the speed samples; a value lower than the oldest sample in the
    /// window is treated by UpdateSpeed as a counter reset.
    /// </summary>
    [ObservableProperty]
    private long _transferredBytes;

    [ObservableProperty]
    private double _speedBytesPerSecond;

    [ObservableProperty]
    private DateTime? _startedAt;

    [ObservableProperty]
    private DateTime? _completedAt;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Ignored by both System.Text.Json and Newtonsoft.Json, so the token source is never written
    /// out with the task.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public CancellationTokenSource? Cts { get; set; }

    [ObservableProperty]
    private long _resumeOffsetBytes;

    /// <summary>
    /// Set from outside this class; shown only while InProgress and the measured speed is zero or
    /// negative.
    /// </summary>
    [ObservableProperty]
    private double _fallbackSpeedBytesPerSecond;

    /// <summary>
    /// Example: InProgress with SpeedBytesPerSecond 0 and FallbackSpeedBytesPerSecond 500000 gives
    /// 500000; once a measured speed above 0 exists it takes over.
    /// </summary>
    public double DisplaySpeedBps =>
        IsTransferring && SpeedBytesPerSecond <= 0
            ? FallbackSpeedBytesPerSecond
            : SpeedBytesPerSecond;

    // Speed calculation state (window + sample throttle)
    private readonly List<SpeedSample> _speedSamples = new();
    /// <summary>
    /// MinValue makes the first UpdateSpeed call always pass the throttle check.
    /// </summary>
    private DateTime _lastSampleTime = DateTime.MinValue;

    private const int SpeedWindowSeconds = 3;
    private const int MinSampleIntervalMs = 200;

    private record struct SpeedSample(DateTime Time, long Bytes);

    /// <summary>
    /// Example: 250 of 1000 bytes gives 25; TotalBytes of 0 or less gives 0 instead of dividing by
    /// zero.
    /// </summary>
    public double Progress => TotalBytes <= 0 ? 0 : (double)TransferredBytes / TotalBytes * 100;

    public string FormattedSpeed => FileSizeFormatter.FormatSpeed(DisplaySpeedBps);

    /// <summary>
    /// Remaining bytes divided by DisplaySpeedBps, e.g. 6,000,000 left at 2,000,000 B/s gives 3
    /// seconds; null when not InProgress, no speed is known, or nothing remains.
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining =>
        Status == TransferStatus.InProgress && DisplaySpeedBps > 0 && TotalBytes - TransferredBytes > 0
            ? TimeSpan.FromSeconds((TotalBytes - TransferredBytes) / DisplaySpeedBps)
            : null;

    public string FormattedEta =>
        EstimatedTimeRemaining is { } eta
            ? eta.TotalHours >= 1
                ? eta.ToString(@"hh\:mm\:ss")
                : eta.ToString(@"mm\:ss")
            : string.Empty;

    /// <summary>
    /// Last path segment of the object key, used as the row title.
    /// </summary>
    public string DisplayName => Path.GetFileName(ObjectKey);

    public string FormattedTotalSize => FileSizeFormatter.Format(TotalBytes);

    /// <summary>
    /// Error message, or the primary location line (remote
    /// bucket/key for downloads, local directory otherwise).
    /// </summary>
    public string SubLineText =>
        !string.IsNullOrEmpty(ErrorMessage)
            ? ErrorMessage!
            : Type == TransferType.Download
                ? $"{BucketName}/{ObjectKey}"
                : Path.GetDirectoryName(LocalPath) is { } dir
                    ? dir
                    : LocalPath;

    /// <summary>Top-right line: percentage while transferring, size once complete.</summary>
    public string RightTopText => Status switch
    {
        TransferStatus.InProgress => $"{Progress:F0}%",
        TransferStatus.Queued     => "排队中",
        TransferStatus.Completed  => FormattedTotalSize,
        TransferStatus.Failed     => "失败",
        TransferStatus.Cancelled  => "已取消",
        _ => string.Empty,
    };

    /// <summary>Elapsed wall-clock seconds between StartedAt and CompletedAt.</summary>
    public double? ElapsedSeconds
    {
        get
        {
            // Null until both timestamps are present.
            if (StartedAt is null || CompletedAt is null)
                return null;
            var span = CompletedAt.Value - StartedAt.Value;
            // A CompletedAt earlier than StartedAt yields 0, not a negative duration.
            return span.TotalSeconds > 0 ? span.TotalSeconds : 0;
        }
    }

    /// <summary>Average speed for the completed task: bytes / elapsed seconds.</summary>
    public double AverageSpeedBps =>
        Status == TransferStatus.Completed
        && ElapsedSeconds is { } secs
        && secs > 0
        && TotalBytes > 0
            ? TotalBytes / secs
            : 0;

    /// <summary>"均速 3.2 MB/s · 用时 00:18" for a completed task, otherwise empty.</summary>
    public string CompletedSummaryText
    {
        get
        {
            if (Status != TransferStatus.Completed)
                return string.Empty;

            // Either part may be absent: with an average of 0 only the elapsed time is shown, and
            // the parts are joined with " · ".
            var parts = new List<string>();
            var avg = AverageSpeedBps;
            if (avg > 0)
                parts.Add("均速 " + FileSizeFormatter.FormatSpeed(avg));

            if (ElapsedSeconds is { } secs)
                parts.Add("用时 " + FormatElapsed(secs));

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Same hh:mm:ss or mm:ss rule as FormattedEta, e.g. 75 seconds gives "01:15".
    /// </summary>
    private static string FormatElapsed(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1
            ? ts.ToString(@"hh\:mm\:ss")
            : ts.ToString(@"mm\:ss");
    }

    /// <summary>Bottom-right line: formatted speed while transferring (with remaining time once a speed is measured), summary once complete.</summary>
    public string RightBottomText => Status switch
    {
        TransferStatus.InProgress =>
            SpeedBytesPerSecond <= 0
                ? FormattedSpeed
                : FormattedSpeed + " · " + FormattedEta + " 剩余",
        TransferStatus.Completed => CompletedSummaryText,
        _ => string.Empty,
    };

    public bool IsTransferring => Status == TransferStatus.InProgress;

    public bool IsCompleted => Status == TransferStatus.Completed;

    /// <summary>
    /// Uses local wall-clock time; the overload taking a time lets tests supply fixed instants.
    /// </summary>
    public void UpdateSpeed()
    {
        UpdateSpeed(DateTime.Now);
    }

    internal void UpdateSpeed(DateTime now)
    {
        // Not started yet -> no speed to report.
        if (StartedAt is null)
            return;

        // Sample throttle: at most once every MinSampleIntervalMs.
        if ((now - _lastSampleTime).TotalMilliseconds < MinSampleIntervalMs)
            return;

        // The throttle timestamp moves only when a sample is actually taken.
        _lastSampleTime = now;

        _speedSamples.Add(new SpeedSample(now, TransferredBytes));

        // Evict samples older than the window, but keep at least two
        // so that a finite diff is always available.
        var cutoff = now.AddSeconds(-SpeedWindowSeconds);
        // Example: samples at 0, 1, 2 and 4 s with cutoff 1 s drop only the 0 s sample; at least
        // two samples always stay, however old.
        while (_speedSamples.Count > 2 && _speedSamples[0].Time < cutoff)
            _speedSamples.RemoveAt(0);

        // Happens on the first sample and right after a counter reset.
        if (_speedSamples.Count < 2)
        {
            // Fewer than two samples: fall back to the average since start.
            if (StartedAt is { } start)
            {
                var elapsedSinceStart = (now - start).TotalSeconds;
                // Needs more than one second since start to avoid spikes; e.g. 3,000,000 bytes
                // after 2 s gives 1,500,000 B/s.
                if (elapsedSinceStart > 1 && TransferredBytes > 0)
                {
                    var speed = TransferredBytes / elapsedSinceStart;
                    SpeedBytesPerSecond = speed;
                }
            }
            return;
        }

        var earliest = _speedSamples[0];
        var latest = _speedSamples[^1];

        // Example: earliest (0 s, 1,000,000) and latest (2.5 s, 6,000,000) give 2,000,000 B/s over
        // the window.
        var deltaBytes = latest.Bytes - earliest.Bytes;
        var deltaSeconds = (latest.Time - earliest.Time).TotalSeconds;

        // Counter reset (e.g. retry) -> discard history and restart with latest.
        if (deltaBytes < 0)
        {
            // Keeps only the newest sample, so the next accepted call has two samples again; the
            // previous speed stays until then.
            _speedSamples.Clear();
            _speedSamples.Add(latest);
            return;
        }

        // A zero time span leaves the previous speed unchanged.
        if (deltaSeconds > 0)
            SpeedBytesPerSecond = deltaBytes / deltaSeconds;
    }

    public void ResetSpeedSamples()
    {
        // Clears the window and the throttle time so the next UpdateSpeed call samples at once;
        // setting speed to 0 raises the dependent notifications.
        _speedSamples.Clear();
        _lastSampleTime = DateTime.MinValue;
        SpeedBytesPerSecond = 0;
    }

    private void ClearSpeed()
    {
        if (SpeedBytesPerSecond != 0)
            SpeedBytesPerSecond = 0;
    }

    /// <summary>
    /// SubLineText picks bucket/key or the local directory based on Type.
    /// </summary>
    partial void OnTypeChanged(TransferType value) => OnPropertyChanged(nameof(SubLineText));

    /// <summary>
    /// Every property that reads Status, directly or through IsTransferring or DisplaySpeedBps, is
    /// re-announced here.
    /// </summary>
    partial void OnStatusChanged(TransferStatus value)
    {
        // Clear speed whenever the task leaves the running state.
        if (value != TransferStatus.InProgress)
            ClearSpeed();

        OnPropertyChanged(nameof(FormattedSpeed));
        OnPropertyChanged(nameof(DisplaySpeedBps));
        OnPropertyChanged(nameof(FormattedEta));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(IsTransferring));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(AverageSpeedBps));
        OnPropertyChanged(nameof(CompletedSummaryText));
        OnPropertyChanged(nameof(RightTopText));
        OnPropertyChanged(nameof(RightBottomText));
        OnPropertyChanged(nameof(SubLineText));
    }

    /// <summary>
    /// Total size affects percentage, remaining time, size text and both right-hand lines.
    /// </summary>
    partial void OnTotalBytesChanged(long value)
    {
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(FormattedEta));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(FormattedTotalSize));
        OnPropertyChanged(nameof(RightTopText));
        OnPropertyChanged(nameof(RightBottomText));
    }

    /// <summary>
    /// Fires on every progress update, so only properties that read the byte count are
    /// re-announced.
    /// </summary>
    partial void OnTransferredBytesChanged(long value)
    {
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(FormattedEta));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(RightTopText));
        OnPropertyChanged(nameof(RightBottomText));
    }

    /// <summary>
    /// DisplaySpeedBps and the remaining time depend on the measured speed, so they are refreshed
    /// with it.
    /// </summary>
    partial void OnSpeedBytesPerSecondChanged(double value)
    {
        OnPropertyChanged(nameof(FormattedSpeed));
        OnPropertyChanged(nameof(FormattedEta));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(DisplaySpeedBps));
        OnPropertyChanged(nameof(RightBottomText));
    }

    /// <summary>
    /// Elapsed time and average speed need both timestamps, so each timestamp change refreshes the
    /// completion summary.
    /// </summary>
    partial void OnStartedAtChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(ElapsedSeconds));
        OnPropertyChanged(nameof(AverageSpeedBps));
        OnPropertyChanged(nameof(CompletedSummaryText));
        OnPropertyChanged(nameof(RightBottomText));
    }

    partial void OnCompletedAtChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(ElapsedSeconds));
        OnPropertyChanged(nameof(AverageSpeedBps));
        OnPropertyChanged(nameof(CompletedSummaryText));
        OnPropertyChanged(nameof(RightBottomText));
    }

    /// <summary>
    /// An error message replaces the location line whenever it is non-empty.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(SubLineText));

    /// <summary>
    /// Mirrors the measured-speed hook, because DisplaySpeedBps may return this value instead.
    /// </summary>
    partial void OnFallbackSpeedBytesPerSecondChanged(double value)
    {
        OnPropertyChanged(nameof(FormattedSpeed));
        OnPropertyChanged(nameof(FormattedEta));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(DisplaySpeedBps));
        OnPropertyChanged(nameof(RightBottomText));
    }
}
