/*
 * Runs queued uploads and downloads against ITransferTarget instances and caps how many run at
 * once. QueueUpload and QueueDownload record each task in _tasks and its target in _taskServices
 * under _lock. They then raise TaskChanged and write the task into a bounded channel. A single
 * consumer loop, started in the constructor, reads the channel, waits until the running count is
 * below the cap, and starts ExecuteTransferAsync without awaiting it. Status values coordinate all
 * the public operations: only Queued tasks start, Cancel/Retry/Remove/Clear each act on specific
 * statuses, and Dispose completes the channel, cancels running work and deletes download temp
 * files.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using S3Lite.Core.Models;
using Serilog;

namespace S3Lite.Core.Services;

/// <summary>
/// 传输服务。支持上传和下载。
/// </summary>
public class TransferService : IDisposable
{
    /// <summary>最大并发数——支持运行时热更新（volatile 读写）</summary>
    private volatile int _maxConcurrent;
    /// <summary>
    /// The consumer loop increments this before it starts a transfer, and ExecuteTransferAsync
    /// decrements it in its finally block. Comparing it with _maxConcurrent is the only admission
    /// rule.
    /// </summary>
    private int _runningCount; // 当前实际运行中的任务数（Interlocked 操作）
    /// <summary>
    /// Holds tasks in every status until RemoveTask or ClearCompletedTasks drops them. It is read
    /// and written only under _lock.
    /// </summary>
    private readonly List<TransferTask> _tasks = new();
    private readonly object _lock = new();
    /// <summary>
    /// Maps a task Id to the target that runs it. Entries are removed only together with their
    /// terminal tasks, so a missing entry means the task was cleared or removed.
    /// </summary>
    private readonly Dictionary<string, ITransferTarget> _taskServices = new();
    private readonly Channel<TransferTask> _queue; // 有界入队队列（bounded(100)，FullMode.Wait 背压）
    /// <summary>
    /// Kept so Dispose can wait on it, including the loop's final wait for in-flight transfers.
    /// </summary>
    private readonly Task _consumerLoop; // 持久化消费任务（构造中启动）
    private volatile bool _disposed;
    /// <summary>
    /// Captured on the constructing thread. If that thread has a context, progress field writes are
    /// posted to it instead of being applied on the reporting thread.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;

    /// <summary>
    /// Raised synchronously on whichever thread made the change: the caller, a thread-pool
    /// transfer, or the progress reporter. CancelTask raises it while holding _lock.
    /// </summary>
    public event EventHandler<TransferTaskEventArgs>? TaskChanged;

    /// <summary>上传全局限速器——由本服务 UpdateSpeedLimits 热更新。传输层只做本地节流，不依赖 S3Service。</summary>
    public TransferRateLimiter UploadLimiter { get; }

    /// <summary>下载全局限速器——同上，上传与下载各用独立的限速器。</summary>
    public TransferRateLimiter DownloadLimiter { get; }

    /// <summary>当前最大并发数（只读）。</summary>
    public int MaxConcurrent => _maxConcurrent;

    /// <summary>
    /// 创建传输服务。
    /// uploadLimitBytesPerSecond / downloadLimitBytesPerSecond：限速的【初始值】（字节/秒，0=不限速，负数按 0 处理）。
    /// 运行时经 UpdateSpeedLimits 调 UploadLimiter/DownloadLimiter.UpdateLimit（热生效，不重启任务）。
    /// 本层不读配置，数值由调用方传入。
    /// </summary>
    public TransferService(int maxConcurrent = 3, double uploadLimitBytesPerSecond = 0, double downloadLimitBytesPerSecond = 0)
    {
        // Stored as given. The 1..10 clamp applies only in UpdateMaxConcurrent.
        _maxConcurrent = maxConcurrent;
        UploadLimiter = new TransferRateLimiter(Math.Max(0, uploadLimitBytesPerSecond));
        DownloadLimiter = new TransferRateLimiter(Math.Max(0, downloadLimitBytesPerSecond));
        _uiContext = SynchronizationContext.Current;

        // SingleReader matches the one consumer loop. With FullMode.Wait, a write pends once 100
        // tasks are buffered and no entry is dropped.
        _queue = Channel.CreateBounded<TransferTask>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });

        // Started before any task can be queued, so no write reaches the channel without a reader.
        _consumerLoop = Task.Run(ConsumeLoopAsync);

        Log.Information("传输服务初始化, 最大并发: {Max}, 上传限速: {U} B/s, 下载限速: {D} B/s", maxConcurrent, uploadLimitBytesPerSecond, downloadLimitBytesPerSecond);
    }

    /// <summary>
    /// 热更新限速：改 UploadLimiter/DownloadLimiter 的 limit，无需重启传输任务。
    /// 参数是字节/秒（0=不限速）；≤0 clamp 到 0=不限速。
    /// </summary>
    public void UpdateSpeedLimits(double uploadBytesPerSecond, double downloadBytesPerSecond)
    {
        UploadLimiter.UpdateLimit(Math.Max(0, uploadBytesPerSecond));
        DownloadLimiter.UpdateLimit(Math.Max(0, downloadBytesPerSecond));
        Log.Information("传输限速已更新: 上传 {U} B/s, 下载 {D} B/s",
            Math.Max(0, uploadBytesPerSecond), Math.Max(0, downloadBytesPerSecond));
    }

    /// <summary>
    /// 热更新最大并发数：只改 _maxConcurrent（限制在 1..10），不重建传输服务。
    /// 新值被消费循环在下次准入检查时读到（消费循环等待间隔 50ms）；
    /// 已在运行中的传输不受影响，仅限制新任务准入。
    /// </summary>
    public void UpdateMaxConcurrent(int maxConcurrent)
    {
        // Example: 0 becomes 1, 25 becomes 10, and 4 stays 4.
        var clamped = Math.Max(1, Math.Min(10, maxConcurrent));
        // An unchanged value skips the write and the log line.
        if (clamped == _maxConcurrent) return;
        _maxConcurrent = clamped;
        Log.Information("最大并发数已更新: {New}", clamped);
    }

    public IReadOnlyList<TransferTask> GetTasks()
    {
        // Returns a copy so callers can enumerate without the lock. The task objects themselves
        // are shared and keep changing.
        lock (_lock) return _tasks.ToList().AsReadOnly();
    }

    public TransferTask QueueUpload(ITransferTarget target, string accountId, string bucketName, string objectKey, string localPath, long fileSize)
    {
        return QueueTransfer(TransferType.Upload, target, accountId, bucketName, objectKey, localPath, fileSize);
    }

    public TransferTask QueueDownload(ITransferTarget target, string accountId, string bucketName, string objectKey, string localPath, long fileSize)
    {
        return QueueTransfer(TransferType.Download, target, accountId, bucketName, objectKey, localPath, fileSize);
    }

    /// <summary>
    /// 入队上传/下载任务。单一消费者——Task.Run(ConsumeLoopAsync) 有界（<=_maxConcurrent）消费；
    /// 入队经 Channel（有界 100，满则 WriteAsync 内部等待 → 背压）。
    /// 上传、下载两种传输类型通用；下载取消会清理 localPath + ".s3lite_tmp" 断点临时文件。
    /// </summary>
    private TransferTask QueueTransfer(TransferType type, ITransferTarget target,
        string accountId, string bucketName, string objectKey, string localPath, long fileSize)
    {
        var task = new TransferTask
        {
            Type = type,
            AccountId = accountId,
            BucketName = bucketName,
            ObjectKey = objectKey,
            LocalPath = localPath,
            TotalBytes = fileSize,
            Status = TransferStatus.Queued
        };

        // List entry and target are added together so the consumer and RetryTask never see one
        // without the other.
        lock (_lock)
        {
            _tasks.Add(task);
            _taskServices[task.Id] = target;
        }

        Log.Information("{Type}任务已入队: {Detail}", type == TransferType.Upload ? "上传" : "下载",
            type == TransferType.Upload ? $"{localPath} -> {bucketName}/{objectKey}" : $"{bucketName}/{objectKey} -> {localPath}");
        // Added is raised before the channel write, so listeners see it before Started.
        OnTaskChanged(task, TransferChangeKind.Added);

        // After Dispose the task stays in the list as Queued but never enters the channel.
        if (!_disposed)
        {
            // Not awaited: when the channel is full the write waits in the background, and the
            // caller returns at once.
            Enqueue(task);
        }

        return task;
    }

    /// <summary>
    /// 有界队列消费循环（单一消费者模型：Task.Run(ConsumeLoopAsync) 一条持续读取）。
    /// 背压方案：_queue = bounded(100, FullMode.Wait) 入队满时 WriteAsync 自然等待；
    /// 并发：达 _maxConcurrent 即每 50ms 等待一次，取消路径由 ExecuteTransferAsync 内部 await 处捕获
    /// OperationCanceledException 走 Cancelled 分支。跳过 Cancelled 实例再取下一个；OperationCanceledException 捕获
    /// 以退出。ClearCompletedTasks 后 _tasks 移除任务但 _queue 中仍可能有其实例，找不到对应传输目标时跳过。
    /// </summary>
    private async Task ConsumeLoopAsync()
    {
        // Collects the continuation of each started transfer so shutdown can wait for unfinished
        // ones.
        var pending = new List<Task>();
        try
        {
            // Ends after Dispose calls TryComplete and the buffered entries are drained.
            await foreach (var task in _queue.Reader.ReadAllAsync())
            {
                if (_disposed) break;
                // Skips tasks that CancelTask marked Cancelled while they sat in the channel. The
                // same check repeats after the wait, because cancellation can also happen during
                // it.
                if (task.Status == TransferStatus.Cancelled) continue;

                // Polls every 50 ms. Example: with a cap of 3 and 3 running, the loop rechecks
                // until one finishes; a lowered cap takes effect here without touching running
                // transfers.
                while (Volatile.Read(ref _runningCount) >= _maxConcurrent && !_disposed)
                    await Task.Delay(50);
                if (_disposed) break;

                // 取消路径：跳过 Cancelled 实例
                if (task.Status == TransferStatus.Cancelled) continue;

                // 极端竞态：任务状态在入队后被取消（如 ClearCompletedTasks/CancelTask 与消费同步），按语义消费并保留既有取消行为
                ITransferTarget? target;
                // No target means the task was removed or cleared after being enqueued, so its
                // channel entry is ignored.
                lock (_lock) _taskServices.TryGetValue(task.Id, out target);
                if (target == null) continue;

                // Counted before starting, so the next iteration's admission check already
                // includes this transfer.
                Interlocked.Increment(ref _runningCount);

                // ExecuteTransferAsync catches its own exceptions. The continuation only logs what
                // still escapes.
                var t = ExecuteTransferAsync(target, task)
                    .ContinueWith(ct =>
                    {
                        if (ct.IsFaulted)
                        {
                            Log.Error(ct.Exception, "传输执行异常: {Key}", task.ObjectKey);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);

                lock (_lock)
                {
                    pending.Add(t);
                }
                // pending 中会累积已完成的任务，需边界检查防膨胀
                if (pending.Count > 50)
                {
                    // Once more than 50 entries accumulate, finished ones are pruned so the list
                    // does not grow without bound.
                    pending.RemoveAll(rt => rt.IsCompleted);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error(ex, "传输消费循环异常退出");
        }

        // 优雅退出：等待所有在途传输完成（Dispose 写端 TryComplete 后 ReadAllAsync 退出），异常忽略。
        try
        {
            // Only unfinished continuations are awaited, and any exception from them is swallowed
            // by the surrounding catch.
            var snapshot = new Task[0];
            lock (_lock)
            {
                snapshot = pending.Where(t => !t.IsCompleted).ToArray();
            }
            if (snapshot.Length > 0)
            {
                await Task.WhenAll(snapshot);
            }
        }
        catch { }
    }

    /// <summary>
    /// 执行中途触发取消=Cancelled（OperationCanceledException，取消预期，并清理下载临时文件），
    /// ObjectDisposedException（连接被释放）=Failed，其余异常=Failed。
    /// 
    /// 有界队列消费端（ConsumeLoopAsync）已保证 _runningCount ≤ _maxConcurrent，Interlocked.Decrement 始终在 finally 匹配。
    /// </summary>
    private async Task ExecuteTransferAsync(ITransferTarget target, TransferTask task)
    {
        try
        {
            // This check runs under the same lock CancelTask uses. A queued task cancelled at this
            // moment never starts. If RetryTask re-enqueued a task whose old channel entry was
            // still present, the second entry finds it no longer Queued and returns.
            lock (_lock)
            {
                if (task.Status != TransferStatus.Queued)
                    return;
                // A fresh token source is made on each run, because RetryTask runs the same task
                // object again.
                task.Cts = new CancellationTokenSource();
                task.Status = TransferStatus.InProgress;
            }
            task.StartedAt = DateTime.Now;
            OnTaskChanged(task, TransferChangeKind.Started);

            // Reports are handled on the reporting thread before the transfer returns, so none
            // arrives after Completed; a field write posted to the UI context that runs after the
            // task has left InProgress is dropped.
            var progress = new InlineProgress<TransferProgress>(p =>
            {
                if (_uiContext is not null)
                {
                    _uiContext.Post(_ =>
                    {
                        // A posted write that lands after the task left InProgress is discarded,
                        // so it cannot overwrite the final byte counts.
                        if (task.Status != TransferStatus.InProgress) return;
                        task.TransferredBytes = p.TransferredBytes;
                        task.TotalBytes = p.TotalBytes;
                        task.UpdateSpeed();
                    }, null);
                }
                else
                {
                    // Without a captured context, the fields are written directly on the reporting
                    // thread.
                    task.TransferredBytes = p.TransferredBytes;
                    task.TotalBytes = p.TotalBytes;
                    task.UpdateSpeed();
                }
                // Raised on the reporting thread in both branches, so with a UI context it can
                // fire before the posted field write is applied.
                OnTaskChanged(task, TransferChangeKind.Progress);
            });

            // Uploads use UploadLimiter. Downloads also pass ResumeOffsetBytes, which RetryTask
            // sets from the temp file.
            if (task.Type == TransferType.Upload)
                await target.UploadFileAsync(task.BucketName, task.ObjectKey, task.LocalPath, progress, task.Cts.Token, UploadLimiter);
            else
                await target.DownloadFileAsync(task.BucketName, task.ObjectKey, task.LocalPath, progress, task.Cts.Token, task.ResumeOffsetBytes, DownloadLimiter);

            task.Status = TransferStatus.Completed;
            task.CompletedAt = DateTime.Now;
            // Forces the byte count to the full size, even if the last progress report was lower.
            task.TransferredBytes = task.TotalBytes;
            Log.Information("{Type}完成: {Key}", task.Type == TransferType.Upload ? "上传" : "下载", task.ObjectKey);
            OnTaskChanged(task, TransferChangeKind.Completed);
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelTask or Dispose cancels the token. The partial temp file is
            // deleted, so a later retry starts from zero.
            task.Status = TransferStatus.Cancelled;
            task.CompletedAt = DateTime.Now;
            // 取消时清理下载断点临时文件
            TryDeleteTemp(task);
            Log.Warning("{Type}取消: {Key}", task.Type == TransferType.Upload ? "上传" : "下载", task.ObjectKey);
            OnTaskChanged(task, TransferChangeKind.Cancelled);
        }
        catch (ObjectDisposedException)
        {
            // 连接被释放导致，非用户主动取消 → 失败（可重试）
            task.Status = TransferStatus.Failed;
            // Treated as Failed rather than Cancelled, so RetryTask will accept the task.
            task.ErrorMessage = "连接已断开，传输中断";
            task.CompletedAt = DateTime.Now;
            Log.Warning("{Type}因连接断开中断: {Key}", task.Type == TransferType.Upload ? "上传" : "下载", task.ObjectKey);
            OnTaskChanged(task, TransferChangeKind.Failed);
        }
        catch (Exception ex)
        {
            task.Status = TransferStatus.Failed;
            // The exception message is kept for display. Failed tasks can be retried.
            task.ErrorMessage = ex.Message;
            task.CompletedAt = DateTime.Now;
            Log.Error(ex, "{Type}失败: {Key}", task.Type == TransferType.Upload ? "上传" : "下载", task.ObjectKey);
            OnTaskChanged(task, TransferChangeKind.Failed);
        }
        finally
        {
            // Pairs with the consumer's increment and also runs on the early return taken for a
            // task that is no longer Queued.
            Interlocked.Decrement(ref _runningCount);
            // The token source is detached before disposal. CancelTask then sees null, and it also
            // catches the disposal race.
            var cts = task.Cts;
            task.Cts = null;
            try { cts?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// An InProgress task only has its token signalled, and ExecuteTransferAsync later sets the
    /// status. A Queued task becomes Cancelled at once, and the consumer skips its channel entry.
    /// Other statuses and unknown ids are ignored.
    /// </summary>
    public void CancelTask(string taskId)
    {
        lock (_lock)
        {
            var task = _tasks.FirstOrDefault(t => t.Id == taskId);
            if (task is null) return;

            if (task.Status == TransferStatus.InProgress)
            {
                var cts = task.Cts;
                // A token that is already cancelled is not cancelled again.
                if (cts is { IsCancellationRequested: false })
                {
                    try { cts.Cancel(); }
                    catch (ObjectDisposedException) { /* 竞态：传输已完成 → CTS 已 Dispose */ }
                }
                Log.Information("任务取消请求已发送: {Key}", task.ObjectKey);
            }
            else if (task.Status == TransferStatus.Queued)
            {
                // Marked here because no run exists yet that would report the cancellation.
                task.Status = TransferStatus.Cancelled;
                task.CompletedAt = DateTime.Now;
                Log.Information("排队任务已取消: {Key}", task.ObjectKey);
                OnTaskChanged(task, TransferChangeKind.Cancelled);
            }
        }
    }

    public void ClearCompletedTasks()
    {
        lock (_lock)
        {
            // Covers every terminal status: Completed, Failed and Cancelled. Queued and InProgress
            // tasks stay.
            var cancelledIds = _tasks.Where(t => t.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled)
                .Select(t => t.Id).ToList();
            var cancelledTasks = _tasks.Where(t => t.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled).ToList();
            _tasks.RemoveAll(t => t.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled);

            // Dropping the targets makes RetryTask a no-op for these ids and lets the consumer
            // skip any stale channel entries.
            foreach (var id in cancelledIds)
                _taskServices.Remove(id);
            // Deleting a temp path that does not exist does nothing, so this is harmless for
            // uploads and completed downloads.
            foreach (var task in cancelledTasks)
                TryDeleteTemp(task);
        }
        Log.Information("已清除完成的传输任务");
        // Cleared carries a null task, so handlers must not read the Task property for this kind.
        OnTaskChanged(null!, TransferChangeKind.Cleared);
    }

    /// <summary>
    /// 移除单条已终态(已完成/已取消/已失败)的任务:从列表去掉 + 清理断点临时下载文件 + 触发变更事件;
    /// 传输进行中或排队中的任务返回 false 不做任何事(正在跑的取消请先 CancelTask)。
    /// </summary>
    public bool RemoveTask(string taskId)
    {
        TransferTask? removed;
        lock (_lock)
        {
            removed = _tasks.FirstOrDefault(t => t.Id == taskId);
            if (removed is null)
                return false;
            // Active tasks are refused. A running task must be cancelled and finish before it can
            // be removed.
            if (removed.Status is TransferStatus.InProgress or TransferStatus.Queued)
                return false;
            _tasks.Remove(removed);
            _taskServices.Remove(taskId);
            // The partial download is deleted with the record, since nothing can resume it
            // afterwards.
            TryDeleteTemp(removed);
        }
        Log.Information("已移除传输记录: {Key} ({Status})", removed.ObjectKey, removed.Status);
        OnTaskChanged(removed, TransferChangeKind.Removed);
        return true;
    }

    /// <summary>
    /// Accepts only a Failed or Cancelled task whose target still exists and is connected. It
    /// resets the task to Queued and re-enqueues the same object, so its Id and list position are
    /// kept.
    /// </summary>
    public void RetryTask(string taskId)
    {
        ITransferTarget? target;
        TransferTask? task;
        long resumeOffset = 0;
        lock (_lock)
        {
            // A missing target means the task was cleared or removed, so there is nothing to
            // retry.
            if (!_taskServices.TryGetValue(taskId, out target))
                return;

            // 检查连接状态：如果 S3Service 已断开，无法重试
            if (!target.IsConnected)
            {
                Log.Warning("重试失败: S3Service已断开连接, TaskId={TaskId}", taskId);
                return;
            }

            task = _tasks.FirstOrDefault(t => t.Id == taskId);
            if (task is null) return;
            if (task.Status != TransferStatus.Failed && task.Status != TransferStatus.Cancelled)
                return;

            // 可续传时由 TransferResumePolicy 根据临时文件大小决定续传偏移及是否丢弃残留临时文件。
            if (target.SupportsResumableDownload)
            {
                // TransferResumePolicy decides from the current temp file length and the total
                // size whether to resume from an offset and whether the partial file is unusable.
                var decision = TransferResumePolicy.Evaluate(task.Type, task.Status, TempLength(task), task.TotalBytes);
                resumeOffset = decision.ResumeOffset;
                if (decision.DiscardPartial) TryDeleteTemp(task);
            }
            else
            {
                // Without resume support any partial file is deleted, so the download restarts
                // from byte 0.
                if (TempLength(task) > 0) TryDeleteTemp(task); // 不支持续传：清理残留临时文件，从头重下
            }
            // resumeOffset 仅可续传时可能 >0，否则为 0 从头传输。
            task.ResumeOffsetBytes = resumeOffset;

            task.Status = TransferStatus.Queued;
            task.ErrorMessage = null;
            // Progress starts at the resume point. Example: an offset of 4096 shows 4096 bytes
            // already transferred.
            task.TransferredBytes = resumeOffset;
            task.StartedAt = null;
            task.CompletedAt = null;
            // Old speed samples would distort the speed readings for the new run.
            task.ResetSpeedSamples();
        }

        Log.Information("重试传输任务: {Key}{Resume}", task.ObjectKey,
            (resumeOffset > 0) ? $" (断点续传 offset={resumeOffset})" : "");
        // Retried is raised before the task is written to the channel.
        OnTaskChanged(task!, TransferChangeKind.Retried);

        if (!_disposed)
        {
            // After Dispose the task stays Queued in the list without entering the channel.
            Enqueue(task!);
        }
    }

    private void OnTaskChanged(TransferTask task, TransferChangeKind kind)
    {
        // Handlers run synchronously, and an exception they throw propagates to the code that
        // changed the task.
        TaskChanged?.Invoke(this, new TransferTaskEventArgs(task, kind));
    }

    /// <summary>
    /// 统一入队——Channel.WriteAsync（有界满则内部等待 → 背压）。附带 IsFaulted 观测（服务关闭时写入失败仅记录异常不崩）。
    /// </summary>
    private void Enqueue(TransferTask task)
    {
        // WriteAsync 返回 ValueTask，ContinueWith 需 Task → .AsTask()
        _queue.Writer.WriteAsync(task).AsTask()
            .ContinueWith(t =>
            {
                // Writes fail after Dispose completes the channel. The failure is only logged.
                if (t.IsFaulted) Log.Warning(t.Exception, "传输任务入队失败（服务可能已关闭）");
            }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>断点临时文件路径——与 DownloadFileAsync 的 tempPath 约定一致（LocalPath + ".s3lite_tmp"）。</summary>
    private static string TaskTempPath(TransferTask task) => task.LocalPath + ".s3lite_tmp";

    /// <summary>断点临时文件当前大小——文件不存在或读失败返回 0（用于重试时判定续传偏移）。</summary>
    private static long TempLength(TransferTask task)
    {
        try
        {
            var p = TaskTempPath(task);
            // A missing temp file yields 0, and so does any error reading it.
            return File.Exists(p) ? new FileInfo(p).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 删除下载断点临时文件 localPath + ".s3lite_tmp"——取消/清除/移除/重试/退出时清理，防止无人认领的临时文件堆积占用磁盘空间。
    /// 上传任务无临时文件，静默 no-op。
    /// </summary>
    private static void TryDeleteTemp(TransferTask task)
    {
        try
        {
            // Upload tasks normally have no such file, so this does nothing for them.
            var path = TaskTempPath(task);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so cleanup never interrupts cancel, clear, remove,
            // retry or shutdown.
            Log.Warning(ex, "清理断点临时文件失败: {Path}", TaskTempPath(task));
        }
    }

    /// <summary>
    /// Dispose 释放传输服务资源：
    /// - _queue.Writer.TryComplete() 停止入队（ConsumeLoopAsync 接收信号退出）
    /// - _consumerLoop.Wait(5s) 等消费循环完成
    /// - 清理 _tasks 中的下载临时文件（.s3lite_tmp），防止无人认领文件堆积
    /// - GC.SuppressFinalize 抑制终结器
    /// 幂等：_disposed 守卫重复 Dispose 安全。
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first so QueueTransfer and RetryTask stop enqueueing and the consumer loop breaks.
        _disposed = true;
        // Completing the writer ends ReadAllAsync and makes any later writes fail.
        _queue.Writer.TryComplete();
        // Running transfers are cancelled, so they stop before the cleanup below deletes their
        // temp files.
        foreach (var t in GetTasks().Where(t => t.Status == TransferStatus.InProgress))
            CancelTask(t.Id);
        // Waits at most 5 seconds for the loop and its in-flight transfers, then continues with
        // cleanup regardless.
        try { _consumerLoop.Wait(TimeSpan.FromSeconds(5)); } catch { }

        try
        {
            List<TransferTask> all;
            // Taken under the lock. Every task's temp path is then attempted, whatever its status.
            lock (_lock) all = _tasks.ToList();
            foreach (var t in all)
            {
                TryDeleteTemp(t);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "退出清理断点临时文件失败");
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>同步进度回调：Report 在调用线程上直接执行（Progress&lt;T&gt; 会异步排队，可能晚于传输结束才执行）。</summary>
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// The handler runs on the thread that reports, before Report returns.
        /// </summary>
        public void Report(T value) => handler(value);
    }
}
