/*
 * Connects the main window to its view models and turns their requests into dialogs, file pickers
 * and drag-and-drop actions. Account-tab events open the account editor, a delete confirmation or
 * a new connected session tab. Session-tab events go through system pickers or confirm dialogs,
 * and the results are passed back to the selected session tab. Dragging out uses window-level
 * pointer tracking: a press on an object row stores the start point and selection in fields, a
 * move of 5 px starts the drag, and release resets the fields. On Windows the drag is a
 * virtual-file OLE drag. On other platforms a folder picker opens after release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using S3Lite.App.DragOut;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TransferStatus = S3Lite.Core.Models.TransferStatus;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tears down after the window closes: disposes the logo timer and logo bitmaps, detaches
    /// handlers from the view model and from each session tab, stops the update loop, closes the
    /// MCP panel if it is open, and starts stopping MCP.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _logoTimer?.Dispose();
        _logoTimer = null;

        // 释放 Logo 位图资源
        (NavLogo?.Source as Avalonia.Media.Imaging.Bitmap)?.Dispose();
        (StatusLogo?.Source as Avalonia.Media.Imaging.Bitmap)?.Dispose();

        if (_viewModel != null)
        {
            _viewModel.AccountsTabCreated -= OnAccountsTabCreated;
            _viewModel.TabCreated -= OnTabCreated;
            _viewModel.TabClosed -= OnTabClosed;
            _viewModel.RestoreConnectionRequested -= OnRestoreConnectionRequested;
            _viewModel.McpErrorOccurred -= OnMcpErrorOccurred;
            _viewModel.McpPanelRequested -= OnMcpPanelRequested;
            _viewModel.PortConflictRequested -= OnPortConflictRequested;
            _viewModel.ExternalLinkRequested -= OnExternalLinkRequested;
            _viewModel.StopUpdateCheckLoop();
            if (_mcpPanelDialog != null)
            {
                _mcpPanelDialog.Close();
                _mcpPanelDialog = null;
            }
            // Fire-and-forget: OnClosed returns without waiting for the MCP stop to finish.
            _ = _viewModel.StopMcpAsync();
        }

        // 取消订阅每个 tab 的事件
        var vm = _viewModel;
        if (vm != null)
        {
            // OfType keeps only session tabs, so any other tab kinds in Tabs are skipped here.
            foreach (var tab in vm.Tabs.OfType<SessionTabViewModel>())
            {
                tab.UploadRequested -= OnUploadRequested;
                tab.UploadFolderRequested -= OnUploadFolderRequested;
                tab.DownloadRequested -= OnDownloadRequested;
                tab.DeleteConfirmRequested -= OnDeleteConfirmRequested;
                tab.FocusSearchRequested -= OnFocusSearchRequested;
                tab.ErrorOccurred -= OnTabErrorOccurred;
            }
        }
    }

    #region AccountsTab 事件

    /// <summary>
    /// Wires one accounts tab to this window. The delete handler returns Task&lt;bool&gt;, so the
    /// tab can await the user's answer before acting.
    /// </summary>
    private void OnAccountsTabCreated(AccountsTabViewModel tab)
    {
        // The returned task is discarded, so HandleAccountEditAsync catches and logs its own
        // exceptions.
        tab.AccountEditRequested += account => _ = HandleAccountEditAsync(tab, account);
        tab.DeleteConfirmRequested += OnAccountDeleteConfirmAsync;
        tab.ConnectRequested += OnAccountConnectRequested;
    }

    /// <summary>
    /// Shows the editor modally. Only a true result refreshes the accounts tab and every session
    /// tab's account list. A false or null result, such as a closed dialog, changes nothing.
    /// </summary>
    private async Task HandleAccountEditAsync(AccountsTabViewModel tab, S3Account existingAccount)
    {
        try
        {
            var dialog = new AccountDialog(existingAccount);
            var result = await dialog.ShowDialog<bool?>(this);
            if (result == true)
            {
                tab.Refresh();
                // 账户编辑后，刷新所有会话标签的账户列表
                var vm = DataContext as MainWindowViewModel;
                if (vm != null)
                {
                    foreach (var sessionTab in vm.Tabs.OfType<SessionTabViewModel>())
                    {
                        sessionTab.RefreshAvailableAccounts();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "打开账户编辑对话框失败");
        }
    }

    private Task<bool> OnAccountDeleteConfirmAsync(string accountName)
    {
        var msg = $"确定要删除账户 \"{accountName}\" 吗？\n此操作不可撤销。";
        // Resolves to the user's choice. The accounts tab decides what to do with it.
        return CommonDialog.ConfirmAsync(this, "确认删除", msg, "删除", DialogKind.Warning);
    }

    private void OnAccountConnectRequested(S3Account account)
    {
        // Does nothing when DataContext is not a MainWindowViewModel; otherwise a new tab is
        // created for the account.
        if (DataContext is not MainWindowViewModel vm) return;
        vm.CreateTabAndConnect(account);
    }

    /// <summary>双击账户行编辑账户</summary>
    private void OnAccountRowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // 检查点击源是否在按钮内，如果是则不触发
        Avalonia.Visual? source = e.Source as Avalonia.Visual;
        // Walks up from the tapped element toward the row border, stopping at the sender or the
        // tree root. A double-tap that lands inside any Button in the row is ignored, so the
        // button's action does not also open the editor.
        while (source != null && source != sender)
        {
            if (source is Avalonia.Controls.Button)
                return;
            source = source.GetVisualParent();
        }

        Avalonia.Controls.Border? border = sender as Avalonia.Controls.Border;
        if (border?.DataContext is AccountRowViewModel row)
        {
            row.EditCommand.Execute(null);
        }
    }

    /// <summary>探测中状态下，探测圆点容器捕获按下事件 → 显示 Toast</summary>
    private void OnProbeButtonHostPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        Avalonia.Controls.Control? hostCtrl = sender as Avalonia.Controls.Control;
        // Acts only while probing. Marking the press handled keeps it from routing further.
        if (hostCtrl?.DataContext is AccountsTabViewModel tab && tab.IsProbing)
        {
            ShowToastNearControl(hostCtrl, tab.ProbeButtonTip);
            e.Handled = true;
        }
    }

    #endregion

    #region 文件操作事件

    /// <summary>
    /// Async void event handler: the catch is what stops an exception from escaping onto the UI
    /// thread. A cancelled picker returns an empty list, and the method then stops.
    /// </summary>
    private async void OnUploadRequested(object? sender, EventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择要上传的文件",
                AllowMultiple = true
            });

            if (files.Count == 0) return;

            // LocalPath turns each picked item's URI into a plain file-system path for the upload.
            var paths = files.Select(f => f.Path.LocalPath).ToArray();
            await vm.SelectedSessionTab.HandleUploadPaths(paths);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    /// <summary>
    /// Same flow as file upload, but picks one or more folders and passes their local paths to the
    /// same upload method.
    /// </summary>
    private async void OnUploadFolderRequested(object? sender, EventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "选择要上传的文件夹",
                AllowMultiple = true
            });

            if (folders.Count == 0) return;

            var paths = folders.Select(f => f.Path.LocalPath).ToArray();
            await vm.SelectedSessionTab.HandleUploadPaths(paths);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnDownloadRequested(object? sender, EventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;
            // With nothing selected, no picker is shown at all.
            if (vm.SelectedSessionTab.SelectedObjects.Count == 0) return;

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "选择下载保存位置",
                AllowMultiple = false
            });

            if (folders.Count == 0) return;

            // AllowMultiple is false, so at most one folder comes back. This overload is given
            // only the target path.
            var path = folders[0].Path.LocalPath;
            await vm.SelectedSessionTab.HandleDownloadPath(path);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnDeleteConfirmRequested(object? sender, DeleteConfirmEventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            var tab = vm.SelectedSessionTab;
            // The count and names are shown in the dialog. ExecuteDeleteAsync runs only when the
            // user confirms.
            int count = e.Items.Count;
            var objectNames = e.Items.Select(i => i.Name).ToList();

            if (await CommonDialog.ConfirmDeleteAsync(this, "确认删除", $"确定要删除以下 {count} 个对象吗？此操作不可撤销。", objectNames))
                await tab.ExecuteDeleteAsync(e.Items);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnCreateFolderClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            var result = await CommonDialog.InputFolderAsync(this, "新建文件夹", "folder-name (支持 a/b/c 多级)");

            // A cancelled dialog (null) or a blank name does nothing. The name may contain slashes
            // for nested folders, and WithPlaceholder is passed through unchanged.
            if (result != null && !string.IsNullOrWhiteSpace(result.Name))
            {
                await vm.SelectedSessionTab.CreateFolderAsync(result.Name, result.WithPlaceholder);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

        // 只保留 ListBox.Items（每次筛选重建）仍包含的条目。
        // 这样切对象类型或修改筛选条件时，已选项自动剔除，按钮可用性、
        // 上传对话框的拒绝列表等都能正确反映当前看到的对象。
        if (sender is ListBox lb)
        {
            // Example: the list now shows A and B, and the ListBox selection holds A and C, where
            // C was filtered out. SelectedObjects ends up holding only A.
            var currentlyVisible = lb.Items.OfType<S3ObjectItem>().ToHashSet();
            var visibleSelected = (lb.SelectedItems ?? Array.Empty<object?>())
                .OfType<S3ObjectItem>()
                .Where(currentlyVisible.Contains)
                .ToList();
            // The collection is rebuilt from the filtered selection each time, instead of applying
            // the event's added and removed items.
            vm.SelectedSessionTab.SelectedObjects.Clear();
            foreach (var item in visibleSelected)
            {
                vm.SelectedSessionTab.SelectedObjects.Add(item);
            }
        }
    }

    private async void OnBucketTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            // The property pattern matches only a Border whose DataContext is an S3Bucket; any
            // other sender is ignored.
            if (sender is Avalonia.Controls.Border { DataContext: S3Bucket bucket })
            {
                await vm.SelectedSessionTab.EnterBucketAsync(bucket.Name);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnObjectDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;

            // The item is read from SelectedItem before the multi-selection is cleared, so
            // clearing does not lose the double-clicked row.
            if (sender is ListBox lb && lb.SelectedItem is S3ObjectItem item)
            {
                // 清除多选，只保留双击的项
                lb.SelectedItems?.Clear();
                await vm.SelectedSessionTab.DoubleClickObjectCommand.ExecuteAsync(item);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    #endregion

    #region 拖拽

    /// <summary>
    /// True when any dragged item offers the File format. Both the drag effect and drop acceptance
    /// depend on this.
    /// </summary>
    private static bool HasFileDrop(DragEventArgs e)
        => e.DataTransfer.Items.Any(item =>
            item.Formats.Contains(Avalonia.Input.DataFormat.File));

    /// <summary>
    /// Collects local paths of dropped files and folders, skipping items of other types. Returns
    /// null rather than an empty array when nothing usable was found.
    /// </summary>
    private static string[]? GetDroppedFilePaths(DragEventArgs e)
    {
        var paths = new List<string>();
        foreach (var item in e.DataTransfer.Items)
        {
            if (item.Formats.Contains(Avalonia.Input.DataFormat.File))
            {
                var storageObj = item.TryGetRaw(Avalonia.Input.DataFormat.File);
                if (storageObj is IStorageFile file)
                    paths.Add(file.Path.LocalPath);
                else if (storageObj is IStorageFolder folder)
                    paths.Add(folder.Path.LocalPath);
            }
        }
        return paths.Count > 0 ? paths.ToArray() : null;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only file drops show the Copy cursor; every other payload shows None.
        e.DragEffects = HasFileDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;
            if (!HasFileDrop(e)) return;
            // 列表上的放下会继续冒泡到会话页的同一处理器：标记已处理，只上传一次
            e.Handled = true;

            var paths = GetDroppedFilePaths(e);
            if (paths != null && paths.Length > 0)
                await vm.SelectedSessionTab.HandleUploadPaths(paths);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    /// <summary>
    /// The object list reuses the window's drag-over and drop logic, so drops there also upload to
    /// the selected session tab.
    /// </summary>
    private void OnObjectDragOver(object? sender, DragEventArgs e) => OnDragOver(sender, e);
    private void OnObjectDrop(object? sender, DragEventArgs e) => OnDrop(sender, e);

    /// <summary>
    /// 按下时在对象列表项上记录拖拽起点（Window 级全局追踪，不自己吃掉事件）。
    /// 必须让事件继续冒泡，否则 ListBox 内置的左键点击选中机制就失效了。
    /// 若按在已选中行上，记下本次选中集合，以便移出容差时一起拖走。
    /// </summary>
    private void OnObjectItemPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a single left click records a drag origin. Double clicks and other buttons fall
        // through to the reset below.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.ClickCount == 1)
        {
            // 沿可视树向上查找真实的 S3ObjectItem 行。
            var item = (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>()?.DataContext as S3ObjectItem;
            if (item != null)
            {
                var lb = (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBox>();
                var currentSelection = new List<S3ObjectItem>();
                if (lb?.SelectedItems != null)
                    foreach (var si in lb.SelectedItems)
                        if (si is S3ObjectItem soi) currentSelection.Add(soi);
                // Example: with rows A and B selected, pressing B stores [A, B]. Pressing an
                // unselected row C stores only [C].
                _pressedSelection = currentSelection.Contains(item)
                    ? currentSelection : new List<S3ObjectItem> { item };
                _dragStartPoint = e.GetPosition(this);
                _dragStarted = false;
                _dragFromObject = true;
                _pressedDragItem = item;
                return;
            }
        }
        // Any other press clears the drag origin, so a later move cannot start a drag from stale
        // state.
        _dragFromObject = false;
        _pressedDragItem = null;
        _pressedSelection = new List<S3ObjectItem>();
    }

    /// <summary>
    /// 点击对象列表空白区域时清除选中（仅限对象列表，不影响会话管理界面）。
    /// </summary>
    private void OnObjectListTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Selection is cleared only when something is selected and the tap did not land inside a
        // ListBoxItem.
        if (sender is ListBox lb && lb.SelectedItems is { Count: > 0 })
        {
            if (e.Source is Avalonia.Visual visual && visual.FindAncestorOfType<ListBoxItem>() != null)
                return; // 点击的是列表项，不清除
            lb.SelectedItems.Clear();
        }
    }

    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        // Returns once a drag has started, so one press-and-move starts at most one drag.
        if (!_dragFromObject || _dragStarted) return;
        if (_viewModel == null) return;
        if (_pressedSelection.Count == 0 && _pressedDragItem == null) return;

        var currentPos = e.GetPosition(this);
        var delta = currentPos - _dragStartPoint;
        // 移出容差：鼠标按住后离开初始点 5px 即启动拖拽
        if (Math.Abs(delta.X) < 5 && Math.Abs(delta.Y) < 5) return;

        // Set before the platform branch, because release reads this flag on every platform to
        // decide whether a drag happened.
        _dragStarted = true;

        // macOS / Linux：不走虚拟文件拖出（OLE 仅 Windows 有），松手后弹出系统文件夹选择器直接下载到用户选择的目录。
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // 显示非 Windows 平台的提示
            if (this.FindControl<Avalonia.Controls.Border>("DragDownloadTip") is { } macTip)
            {
                // On non-Windows platforms this move only shows the tip. The download is started
                // later from the release handler.
                var macText = macTip.FindControl<Avalonia.Controls.TextBlock>("DragDownloadTipText");
                if (macText != null) macText.Text = "松开鼠标选择保存位置";
                macTip.IsVisible = true;
            }
            return;
        }

        // Windows：走虚拟文件拖出到 Explorer / 资源管理器
        if (_viewModel != null)
        {
            // The selection captured at press takes priority; the single pressed item is only a
            // fallback.
            var draggedItems = _pressedSelection.Count > 0
                ? _pressedSelection
                : (_pressedDragItem != null ? new List<S3ObjectItem> { _pressedDragItem } : new List<S3ObjectItem>());
            if (draggedItems.Count > 0)
            {
                Serilog.Log.Information("开始拖出 OLE 虚拟文件: {Count} 个", draggedItems.Count);
                StartVirtualDrag(draggedItems);
            }
        }
    }

    private void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Read before the flags below are reset. A plain click without a drag returns early at the
        // check further down.
        bool hadDrag = _dragStarted && _dragFromObject;
        _dragFromObject = false;
        _dragStarted = false;
        _pressedDragItem = null;

        // 隐藏拖拽下载提示
        if (this.FindControl<Avalonia.Controls.Border>("DragDownloadTip") is { } dtip)
            dtip.IsVisible = false;
        if (!hadDrag) return;

        // macOS / Linux：拖拽结束后弹出系统文件夹选择器，直接下载到用户选择的目录
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // _pressedSelection is not cleared on release, so the async download still sees the
            // selection captured at press.
            _ = StartDragDownloadAsync();
        }
    }

    private async Task StartDragDownloadAsync()
    {
        try
        {
            if (DataContext is not MainWindowViewModel vm || vm.SelectedSessionTab == null) return;
            // The selection captured at press is downloaded, since the ListBox narrows its own
            // selection to the pressed row.
            var draggedItems = _pressedSelection.ToList();
            // An empty capture returns before any picker is shown.
            if (draggedItems.Count == 0) return;

            // 弹出系统的文件夹选择器，用户选择下载保存位置
            var folders = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "选择下载保存位置",
                AllowMultiple = false
            });

            if (folders.Count == 0) return;

            var path = folders[0].Path.LocalPath;
            // Passes the captured items explicitly instead of relying on the tab's current
            // selection.
            await vm.SelectedSessionTab.HandleDownloadPath(path, draggedItems);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "拖拽下载异常");
        }
    }

    /// <summary>
    /// 将选中的对象以虚拟文件形式拖拽到资源管理器中。
    /// 用户可把文件放到资源管理器的任意目录，Shell 会自动 GET 数据。
    /// </summary>
    private void StartVirtualDrag(List<S3ObjectItem> items)
    {
        // 拖出路径映射与"是否已交付"标记。虚拟 IStream 只是一个懒拉取的
        // 句柄：数据真正拉取发生在 Explorer 放下之后、对某个路径/段做
        // Seek+Read 之时。因此不能在落点松手时立即清理路径映射，
        // 必须等拖放会话结束（Explorer 读完）再清理。
        var dragMap = new ConcurrentDictionary<string, (string TempPath, TransferTask Task)>();
        // Keyed by the download path that the OS asks for; records which paths have already been
        // served.
        var fulfilled = new ConcurrentDictionary<string, byte>(); // 已交付的 OS 下载路径

        try
        {
            if (_viewModel == null || _viewModel.SelectedSessionTab == null) return;

            var tab = _viewModel.SelectedSessionTab;
            // Folders are left out of the drag. If only folders were pressed, nothing is dragged,
            // but the finally block still runs.
            var fileItems = items.Where(i => !i.IsFolder).ToList();
            if (fileItems.Count == 0) return;

            // 提示
            ShowDragTip($"将拖出 {fileItems.Count} 个文件, 松手后开始下载");

            // 拖出下载取消源
            var dragCts = new CancellationTokenSource();
            // Kept in _dragOutCts only while this call runs; the finally block clears the field.
            _dragOutCts = dragCts;

            // 构建虚拟文件（延迟加载回调在 SHDoDragDrop 之前创建）
            var dataObj = new VirtualFileDataObject(
                fileItems.Select(f => new VirtualFile
                {
                    Name = SanitizeDragOutName(f.Name),
                    Size = f.Size,
                    ContentProvider = () => ReadDragOutTempStream(tab, f, dragMap, fulfilled)
                }).ToList());
            dataObj.SetAsyncMode(1);

            var dropSource = new OleDragDrop.DefaultDropSource();
            // 1 = DROPEFFECT_COPY
            int effect = OleDragDrop.SHDoDragDrop(
                TryGetWindowHandle(this),
                dataObj,
                dropSource,
                1);

            // The tip is hidden once the drag call returns, whether the drop succeeded or not.
            HideDragTip();

            // A result of 1 means Copy, the only effect that was offered.
            if (effect == 1)
            {
                // 拖放成功：将各文件排队下载到临时片段目录，供延迟读取回调使用。

                // 放入 %TEMP%\s3lite-dragout\<会话>\ 下的临时片段
                string seg = Path.Combine(Path.GetTempPath(), DragOutTempRoot, Guid.NewGuid().ToString("N"));
                // A failure to create the folder is swallowed here. Failures for individual items
                // are logged in the loop below.
                try { Directory.CreateDirectory(seg); } catch { }
                foreach (var item in fileItems)
                {
                    string temp = Path.Combine(seg, SanitizeDragOutName(item.Name));
                    try
                    {
                        // Keyed by item.Key. TryAdd keeps the first entry if a key repeats. The
                        // transfer is queued to write into the temp path.
                        dragMap.TryAdd(item.Key, (temp, tab.EnqueueDragOutDownload(item, temp)));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "拖出入队失败: {Name}", item.Name);
                    }
                }
                // Hands the segment folder and the map to delayed cleanup instead of deleting them
                // now.
                ScheduleDragOutCleanup(seg, dragMap);
            }
            else
            {
                // 拖放未成功：取消拖出下载及尚未开始的传输
                try { dragCts.Cancel(); } catch { }
                // Only transfers still Queued are cancelled through the transfer service; tasks in
                // any other state are left alone.
                foreach (var kv in dragMap)
                    if (kv.Value.Task.Status == TransferStatus.Queued)
                        App.TransferService.CancelTask(kv.Value.Task.Id);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "拖出到资源管理器异常");
            HideDragTip();
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions. It resets the drag
            // flags, clears the token field, and passes both maps to ScheduleRejectCancel whatever
            // the outcome.
            ResetDragState();
            _dragOutCts = null;
            ScheduleRejectCancel(dragMap, fulfilled);
        }
    }

    #endregion
}
