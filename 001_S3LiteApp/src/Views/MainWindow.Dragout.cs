/*
 * Stages S3 objects dragged out of the window as downloads into temporary files. The helpers share
 * two maps keyed by object key: dragMap holds each temp path with its TransferTask, and fulfilled
 * records which keys have had their data read. ReadDragOutTempStream marks a key, waits for its
 * download and returns a stream over the temp file. ScheduleRejectCancel cancels running downloads
 * that were never read, and ScheduleDragOutCleanup deletes the temp directory once transfers
 * settle. The remaining helpers show or hide the drag tip, reset the press and drag fields, clean
 * file names and read a native window handle through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using S3Lite.App.ViewModels;
using S3Lite.App.DragOut;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.App.Views;

public partial class MainWindow
{
    private Stream ReadDragOutTempStream(SessionTabViewModel tab,
        S3ObjectItem item,
        ConcurrentDictionary<string, (string tempPath, TransferTask task)> dragMap,
        ConcurrentDictionary<string, byte> fulfilled)
    {
        // A key that is missing from dragMap has no download set up, and the read fails.
        if (!dragMap.TryGetValue(item.Key, out var entry))
        {
            throw new InvalidOperationException("拖出下载未注册");
        }

        // Marking the key before waiting tells ScheduleRejectCancel that this download was asked
        // for, so it is not cancelled.
        fulfilled[item.Key] = 1;
        var wait = System.Diagnostics.Stopwatch.StartNew();
        // Blocks the calling thread, polling every 120 ms for up to 30 minutes while the download
        // is queued or running.
        while ((entry.task.Status == TransferStatus.Queued || entry.task.Status == TransferStatus.InProgress)
               && wait.Elapsed < TimeSpan.FromMinutes(30))
        {
            Thread.Sleep(120);
        }

        // Any end state other than Completed, including a timeout, fails with the task's error
        // message or a generic one.
        if (entry.task.Status != TransferStatus.Completed)
        {
            throw new InvalidOperationException(entry.task.ErrorMessage ?? "拖出下载未完成");
        }

        Log.Information("拖出文件就绪, 交给 Explorer 写入目标: {Name} size={Size}", item.Name, entry.task.TransferredBytes);
        // The file stream is wrapped together with a callback that deletes the temp file.
        return new ActionDisposeStream(File.OpenRead(entry.tempPath), () => TryDeleteFile(entry.tempPath));
    }

    private static void TryDeleteFile(string path)
    {
        // Any error while deleting is swallowed, so cleanup does not throw.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void ScheduleDragOutCleanup(string tempDir,
        ConcurrentDictionary<string, (string tempPath, TransferTask task)> dragMap)
    {
        // Runs in the background and is not awaited.
        _ = Task.Run(async () =>
        {
            try
            {
                var deadline = DateTime.UtcNow.AddMinutes(30);
                // Polls every 500 ms until no transfer in dragMap is queued or running, for at
                // most 30 minutes.
                while (DateTime.UtcNow < deadline)
                {
                    if (!dragMap.Values.Any(v =>
                            v.task.Status == TransferStatus.Queued || v.task.Status == TransferStatus.InProgress))
                    {
                        break;
                    }

                    await Task.Delay(500);
                }

                // Waits a further 30 seconds after transfers settle, then deletes the whole temp
                // directory recursively.
                await Task.Delay(TimeSpan.FromSeconds(30));
                TryDeleteDirectory(tempDir);
            }
            catch
            {
            }
        });
    }

    private static void ScheduleRejectCancel(ConcurrentDictionary<string, (string tempPath, TransferTask task)> dragMap,
        ConcurrentDictionary<string, byte> fulfilled)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The first check comes 5 seconds after scheduling and then repeats every 5
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(5));
                while (true)
                {
                    var hasActive = false;
                    foreach (var kv in dragMap)
                    {
                        var task = kv.Value.task;
                        if (task.Status == TransferStatus.Queued || task.Status == TransferStatus.InProgress)
                        {
                            hasActive = true;
                            // A running download whose key was never read through
                            // ReadDragOutTempStream is cancelled. Queued ones are not cancelled
                            // but keep the loop going.
                            if (!fulfilled.ContainsKey(kv.Key) && task.Status == TransferStatus.InProgress)
                            {
                                Log.Information("拖出文件被跳过(未索流), 取消下载: {Key}", kv.Key);
                                App.TransferService.CancelTask(task.Id);
                            }
                        }
                    }

                    // The loop ends only when no task is queued or running, with no time limit.
                    if (!hasActive)
                    {
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
            catch
            {
            }
        });
    }

    private void ShowDragTip(string text)
    {
        // The tip controls are looked up by name; if the border is missing, nothing is shown.
        var tip = this.FindControl<Border>("DragDownloadTip");
        if (tip == null) return;
        if (tip.FindControl<TextBlock>("DragDownloadTipText") is { } tb)
        {
            tb.Text = text;
        }
        tip.IsVisible = true;
    }

    private void HideDragTip()
    {
        if (this.FindControl<Border>("DragDownloadTip") is { } tip)
        {
            tip.IsVisible = false;
        }
    }

    private void ResetDragState()
    {
        _dragFromObject = false;
        _dragStarted = false;
        _pressedDragItem = null;
        _pressedSelection = [];
    }

    private static string SanitizeDragOutName(string name)
    {
        // Null or empty names are returned unchanged.
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes an underscore, so "a/b.txt" becomes "a_b.txt".
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// 通过平台句柄兜底拿窗口 HWND; 非 Windows 下通常为 IntPtr.Zero。
    /// </summary>
    private static IntPtr TryGetWindowHandle(Window w)
    {
        try
        {
            // Reads TopLevel.PlatformImpl through reflection, then that object's Handle, then the
            // Handle of the result.
            var impl = typeof(TopLevel).GetProperty("PlatformImpl",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(w);
            if (impl == null)
            {
                return IntPtr.Zero;
            }

            var tlh = impl.GetType()
                .GetProperty("Handle", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Instance)
                ?.GetValue(impl);
            if (tlh == null)
            {
                return IntPtr.Zero;
            }

            // The final value is unboxed to IntPtr. A missing property returns IntPtr.Zero, and so
            // does any exception, including a failed cast.
            return (IntPtr)(tlh.GetType()
                    .GetProperty("Handle", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                                            System.Reflection.BindingFlags.Instance)
                    ?.GetValue(tlh) ?? IntPtr.Zero);
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
}
