/*
 * A view model that mirrors TransferService's task list for the transfer panel. Service events can
 * arrive off the UI thread. OnTaskChanged queues them under a lock, and one Dispatcher post drains
 * the whole queue on the UI thread, where it updates Tasks, rebuilds FilteredTasks for the current
 * filter and refreshes counts and speed. Batches that hold only progress events refresh stats at
 * most once per 200 ms. Commands only forward task ids to the service and rely on its later events
 * to change the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using S3Lite.Core.Utils;

namespace S3Lite.App.ViewModels;

public partial class TransferPanelViewModel : ObservableObject
{
    /// <summary>
    /// Commands only call the service here. Tasks changes only when the resulting TaskChanged
    /// events are drained.
    /// </summary>
    private readonly TransferService _transferService;

    [ObservableProperty]
    private TransferFilterKind _currentFilterKind;

    [ObservableProperty]
    private TransferFilterOption? _selectedFilterOption;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private int _activeTaskCount;

    [ObservableProperty]
    private int _uploadingCount;

    [ObservableProperty]
    private int _downloadingCount;

    [ObservableProperty]
    private int _completedCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private bool _hasFailures;

    [ObservableProperty]
    private bool _showClearButton;

    [ObservableProperty]
    private bool _showFilterEmpty;

    [ObservableProperty]
    private int _maxConcurrentTransfers;

    [ObservableProperty]
    private double _uploadSpeedLimitKBs;

    [ObservableProperty]
    private double _downloadSpeedLimitKBs;

    /// <summary>
    /// Set only by RefreshStats. Unlike TotalSpeedText, it raises no change notification.
    /// </summary>
    public double TotalSpeedBytesPerSecond { get; private set; }

    /// <summary>
    /// 任务失败时通知主界面弹出 Toast。
    /// </summary>
    public event Action<TransferTask>? TransferFailed;

    /// <summary>
    /// 传输设置请求事件（主界面打开 TransferSettingsDialog）。
    /// </summary>
    public event Action? TransferSettingsRequested;

    [RelayCommand]
    private void OpenTransferSettings()
    {
        TransferSettingsRequested?.Invoke();
    }

    public void ApplySettings(int maxConcurrent, double uploadLimitKBs, double downloadLimitKBs)
    {
        // The generated setter calls OnMaxConcurrentTransfersChanged, which forwards to the
        // service, only when the value actually differs.
        MaxConcurrentTransfers = maxConcurrent;
        // Negative input is clamped, so -5 becomes 0. RefreshFallbackSpeeds treats a limit of 0 as
        // no split.
        UploadSpeedLimitKBs = Math.Max(0, uploadLimitKBs);
        DownloadSpeedLimitKBs = Math.Max(0, downloadLimitKBs);
        _transferService.UpdateSpeedLimits(
            TransferSpeedPolicy.ToBytesPerSecond(UploadSpeedLimitKBs),
            TransferSpeedPolicy.ToBytesPerSecond(DownloadSpeedLimitKBs));
        // SavePreferences catches and logs its own failures, so the information log below still
        // runs.
        SavePreferences();
        Log.Information("传输设置已保存: 并发={Max}, 上传限速={U} KB/s, 下载限速={D} KB/s",
            maxConcurrent, UploadSpeedLimitKBs, DownloadSpeedLimitKBs);
    }

    public void SavePreferences()
    {
        try
        {
            // Read-modify-write keeps every other preference field as it was.
            var prefs = App.AccountService.GetPreferences();
            prefs.MaxConcurrentTransfers = MaxConcurrentTransfers;
            prefs.UploadSpeedLimitKBs = UploadSpeedLimitKBs;
            prefs.DownloadSpeedLimitKBs = DownloadSpeedLimitKBs;
            App.AccountService.SavePreferences(prefs);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "保存传输设置失败");
        }
    }

    public ObservableCollection<TransferTask> Tasks { get; } = new();

    public ObservableCollection<TransferTask> FilteredTasks { get; } = new();

    public ObservableCollection<TransferFilterOption> FilterOptions { get; } = new()
    {
        new TransferFilterOption(TransferFilterKind.All, "全部"),
        new TransferFilterOption(TransferFilterKind.Active, "进行中"),
        new TransferFilterOption(TransferFilterKind.Completed, "已完成"),
        new TransferFilterOption(TransferFilterKind.Failed, "失败", isError: true),
    };

    [ObservableProperty]
    private string _totalSpeedText = "0 B/s";

    [ObservableProperty]
    private bool _showNoTasks = true;

    /// <summary>
    /// 事件批缓冲：TaskChanged 只负责入队并唤醒 UI，不再每次进度都信号。
    /// 多个事件合并在一次 Dispatcher 调用里批量处理，把 UI 压到每帧 1 次量级。
    /// </summary>
    private readonly object _batchGate = new();
    /// <summary>
    /// Filled by OnTaskChanged and emptied by DrainEventBatch, both guarded by _batchGate.
    /// </summary>
    private readonly List<(TransferChangeKind Kind, TransferTask? Task)> _eventBatch = new();
    /// <summary>
    /// Set when a drain is posted and cleared when it starts, so at most one post is queued at a
    /// time.
    /// </summary>
    private bool _uiScheduled;

    /// <summary>
    /// MinValue lets the first progress-only refresh pass the throttle.
    /// </summary>
    private DateTime _lastStatsUiUpdate = DateTime.MinValue;
    private const int ProgressThrottleMs = 200;

    public TransferPanelViewModel(TransferService transferService)
    {
        _transferService = transferService;
        _transferService.TaskChanged += OnTaskChanged;
        CurrentFilterKind = TransferFilterKind.All;

        try
        {
            var prefs = App.AccountService.GetPreferences();
            // These write the backing fields, so no change hooks run here and the service's
            // concurrency is not pushed from the constructor.
            _maxConcurrentTransfers = prefs.MaxConcurrentTransfers;
            _uploadSpeedLimitKBs = prefs.UploadSpeedLimitKBs;
            _downloadSpeedLimitKBs = prefs.DownloadSpeedLimitKBs;
        }
        catch
        {
            // If reading preferences fails, only concurrency gets a default. Both speed limits
            // stay 0.
            _maxConcurrentTransfers = 3;
        }
    }

    [RelayCommand]
    private void TogglePanel()
    {
        IsExpanded = !IsExpanded;
    }

    [RelayCommand]
    private void CancelTask(string taskId)
    {
        _transferService.CancelTask(taskId);
    }

    [RelayCommand]
    private void ClearCompleted()
    {
        _transferService.ClearCompletedTasks();
    }

    [RelayCommand]
    private void RemoveTask(string taskId)
    {
        _transferService.RemoveTask(taskId);
    }

    [RelayCommand]
    private void RetryTask(string taskId)
    {
        _transferService.RetryTask(taskId);
    }

    [RelayCommand]
    private void RetryAll()
    {
        // Failed and Cancelled tasks are both retried. The snapshot means the loop does not
        // enumerate Tasks while the service is being called.
        foreach (var task in Tasks.Where(t => t.Status is TransferStatus.Failed or TransferStatus.Cancelled).ToList())
        {
            _transferService.RetryTask(task.Id);
        }
    }

    [RelayCommand]
    private void SetFilter(TransferFilterKind kind)
    {
        CurrentFilterKind = kind;
    }

    /// <summary>
    /// Keeps each option's IsSelected flag, SelectedFilterOption and FilteredTasks in step with the
    /// filter kind.
    /// </summary>
    partial void OnCurrentFilterKindChanged(TransferFilterKind value)
    {
        foreach (var option in FilterOptions)
        {
            option.IsSelected = option.Kind == value;
        }

        // Picking the Failed option sets CurrentFilterKind to Failed. This line then assigns the
        // same option back, which is no change, so the two hooks stop.
        SelectedFilterOption = FilterOptions.FirstOrDefault(option => option.Kind == value);
        RebuildFiltered();
    }

    partial void OnSelectedFilterOptionChanged(TransferFilterOption? value)
    {
        // Only a differing kind is written back, which is what ends the round trip with
        // OnCurrentFilterKindChanged.
        if (value is not null && value.Kind != CurrentFilterKind)
        {
            CurrentFilterKind = value.Kind;
        }
    }

    partial void OnMaxConcurrentTransfersChanged(int value)
    {
        _transferService.UpdateMaxConcurrent(value);
    }

    /// <summary>
    /// TaskChanged 后台事件：仅入队 + 唤醒（至多排一次 Dispatcher）。
    /// </summary>
    private void OnTaskChanged(object? sender, TransferTaskEventArgs e)
    {
        // Only the list add is locked, since this handler can run on a background thread.
        lock (_batchGate)
            _eventBatch.Add((e.Kind, e.Task));

        // For example, if 50 progress events arrive before the UI thread runs, they cause one post
        // and are handled as one batch.
        if (_uiScheduled) return;
        _uiScheduled = true;
        Dispatcher.UIThread.Post(DrainEventBatch);
    }

    private void DrainEventBatch()
    {
        // Cleared before the queue is copied, so events arriving during the drain schedule a new
        // post instead of waiting unseen.
        _uiScheduled = false;
        List<(TransferChangeKind Kind, TransferTask? Task)> batch;
        lock (_batchGate)
        {
            // The batch is copied and emptied under the lock and processed outside it, so
            // producers are blocked only briefly.
            batch = new List<(TransferChangeKind, TransferTask?)>(_eventBatch);
            _eventBatch.Clear();
        }
        // A post can find the queue empty when an earlier drain already took the events it was
        // scheduled for.
        if (batch.Count == 0) return;

        var listDirty = false;
        var statsDirty = false;
        foreach (var (kind, task) in batch)
        {
            switch (kind)
            {
                case TransferChangeKind.Added:
                    // Duplicates are skipped by Id. New tasks go to the front, so lists show
                    // newest first.
                    if (task != null && !Tasks.Any(t => t.Id == task.Id))
                        Tasks.Insert(0, task);
                    listDirty = true;
                    break;
                case TransferChangeKind.Cleared:
                    // Every Completed, Failed or Cancelled task is removed locally, matching what
                    // ClearCompleted asks of the service.
                    foreach (var t in Tasks.Where(t => t.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled).ToList())
                        Tasks.Remove(t);
                    listDirty = true;
                    break;
                case TransferChangeKind.Removed:
                    if (task != null)
                    {
                        var existing = Tasks.FirstOrDefault(t => t.Id == task.Id);
                        if (existing != null) Tasks.Remove(existing);
                    }
                    listDirty = true;
                    break;
                // Progress changes no list membership, so only the stats need an update.
                case TransferChangeKind.Progress:
                    statsDirty = true;
                    break;
                // Any other kind may move a task between filters, so the list is rebuilt. Each
                // Failed event also raises TransferFailed once.
                default:
                    listDirty = true;
                    if (kind == TransferChangeKind.Failed && task != null)
                        TransferFailed?.Invoke(task);
                    break;
            }
        }

        if (listDirty)
            RebuildFiltered();
        // List changes refresh stats at once, bypassing the throttle, and do not reset its
        // timestamp.
        if (listDirty)
            RefreshStats();
        else if (statsDirty)
            RefreshStatsThrottled();
    }

    private void RefreshStatsThrottled()
    {
        var now = DateTime.UtcNow;
        // With the last refresh at 0 ms, progress drains at 150 ms and 250 ms give one refresh at
        // 250. The 150 ms update is dropped, not replayed.
        if ((now - _lastStatsUiUpdate).TotalMilliseconds < ProgressThrottleMs)
            return;

        _lastStatsUiUpdate = now;
        RefreshStats();
    }

    private void RebuildFiltered()
    {
        // Rebuilt from scratch, which keeps the newest-first order of Tasks.
        FilteredTasks.Clear();

        foreach (var task in Tasks)
        {
            if (TransferFilter.Matches(task, CurrentFilterKind))
            {
                FilteredTasks.Add(task);
            }
        }

        // The two flags never both hold. One means nothing at all, the other means nothing matches
        // the filter.
        ShowNoTasks = Tasks.Count == 0;
        ShowFilterEmpty = Tasks.Count > 0 && FilteredTasks.Count == 0;
    }

    private void RefreshStats()
    {
        var stats = TransferStats.Compute(Tasks);

        ActiveTaskCount = stats.Active;
        UploadingCount = stats.Uploading;
        DownloadingCount = stats.Downloading;
        CompletedCount = stats.Completed;
        // Cancelled tasks count as failures, matching the Failed filter count and what RetryAll
        // retries.
        FailedCount = stats.Failed + stats.Cancelled;
        HasFailures = FailedCount > 0;
        ShowClearButton = stats.Completed > 0 || HasFailures;
        TotalSpeedBytesPerSecond = stats.TotalSpeedBytesPerSecond;
        TotalSpeedText = FileSizeFormatter.FormatSpeed(stats.TotalSpeedBytesPerSecond);

        var failedOrCancelled = stats.Failed + stats.Cancelled;
        SetFilterCount(TransferFilterKind.All, stats.Total);
        SetFilterCount(TransferFilterKind.Active, stats.Active);
        SetFilterCount(TransferFilterKind.Completed, stats.Completed);
        SetFilterCount(TransferFilterKind.Failed, failedOrCancelled);
    }

    private void SetFilterCount(TransferFilterKind kind, int count)
    {
        var option = FilterOptions.FirstOrDefault(o => o.Kind == kind);
        // Skips the assignment when the count is unchanged.
        if (option != null && option.Count != count)
        {
            option.Count = count;
        }
    }

    /// <summary>
    /// 节流限速下 SDK 不回调，活动任务速度按全局限速均分作为回退值。
    /// </summary>
    public void RefreshFallbackSpeeds()
    {
        // Only InProgress tasks get a fallback. Any task whose type is not Upload counts as a
        // download.
        var active = Tasks.Where(t => t.Status == TransferStatus.InProgress).ToList();
        if (active.Count == 0) return;

        var upCount = 0;
        var downCount = 0;
        foreach (var t in active)
        {
            if (t.Type == TransferType.Upload) upCount++;
            else downCount++;
        }

        double upFallback = 0, downFallback = 0;
        var upLimit = _transferService.UploadLimiter.LimitBytesPerSecond;
        var downLimit = _transferService.DownloadLimiter.LimitBytesPerSecond;
        // For example, an upload limit of 1,000,000 B/s split across 4 uploads gives 250,000 B/s
        // each. A limit of 0 leaves the fallback at 0.
        if (upLimit > 0 && upCount > 0) upFallback = upLimit / upCount;
        if (downLimit > 0 && downCount > 0) downFallback = downLimit / downCount;

        foreach (var t in active)
        {
            var fb = t.Type == TransferType.Upload ? upFallback : downFallback;
            // The 0.01 tolerance avoids writing back a value that is effectively the same.
            if (Math.Abs(t.FallbackSpeedBytesPerSecond - fb) > 0.01)
                t.FallbackSpeedBytesPerSecond = fb;
        }
    }
}
