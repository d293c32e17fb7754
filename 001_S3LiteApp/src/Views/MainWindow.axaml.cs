/*
 * Code-behind for the main window: it wires the custom title bar buttons, keeps the preview
 * panel's width proportional to the object grid, and hides file list columns as the file column
 * narrows. It rotates the logo every 6 seconds and turns view-model events into dialogs and
 * toasts. The splitter handlers record _detailRatio, and window resizes reuse it to rescale the
 * preview panel. Whenever DataContext becomes a MainWindowViewModel, the window moves its event
 * subscriptions to it, starts deferred initialization and starts the update-check loop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;
using Serilog;

namespace S3Lite.App.Views;

/// <summary>
/// 主窗口。Logo 由本类循环切换，预览面板宽度与文件列表列随窗口尺寸联动。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The current DataContext cast to MainWindowViewModel, or null otherwise; timer and event
    /// handlers reach it through null-conditional access.
    /// </summary>
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// The open MCP panel window, cleared on its Closed event; while it is visible it owns the MCP
    /// error and port-conflict prompts.
    /// </summary>
    private Window? _mcpPanelDialog;
    /// <summary>
    /// Written by the logo timer on a thread-pool thread and read on the UI thread by UpdateLogo.
    /// </summary>
    private int _logoIndex = 1;
    /// <summary>
    /// A System.Threading.Timer, whose callback runs off the UI thread, so it only advances the
    /// index and posts the visual update.
    /// </summary>
    private Timer? _logoTimer;
    private bool _tabPreviewMode;
    private DispatcherTimer? _fallbackSpeedTimer;
    /// <summary>
    /// Preview width divided by grid width, captured by the splitter handlers; it stays 0 until the
    /// first drag, and ResizePreviewToRatio then falls back to the panel's current width.
    /// </summary>
    private double _detailRatio;
    /// <summary>
    /// Set to -1 at each drag start as a "not captured yet" marker; the first delta stores the
    /// detail column's starting width.
    /// </summary>
    private double _splitStartDetailWidth;
    /// <summary>
    /// Replaced on every failure, so a new failure restarts the 3-second countdown instead of
    /// adding a second timer.
    /// </summary>
    private DispatcherTimer? _transferFailToastTimer;
    /// <summary>
    /// Ensures repeated settings clicks open only one transfer settings dialog at a time; the flag
    /// is cleared in a finally block.
    /// </summary>
    private bool _transferSettingsOpen;

    private Point _dragStartPoint;
    private bool _dragStarted;
    private bool _dragFromObject;
    private S3ObjectItem? _pressedDragItem;
    private List<S3ObjectItem> _pressedSelection = new List<S3ObjectItem>();
    private const double DragThreshold = 5d;
    /// <summary>
    /// Folder name under the system temp directory used for drag-out files.
    /// </summary>
    private const string DragOutTempRoot = "s3lite-dragout";
    private CancellationTokenSource? _dragOutCts;
    private const double FitPadding = 26d;

    public MainWindow()
    {
        InitializeComponent();
        TitleBar.PointerPressed += OnTitleBarPointerPressed;
        MinimizeBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        MaximizeBtn.Click += (_, _) => ToggleMaximize();
        CloseBtn.Click += (_, _) => Close();
        WireCodeBuiltTemplates();
        DataContextChanged += OnDataContextChanged;
        // Deletes that drag-out folder each time the window is constructed.
        TryDeleteDirectory(Path.Combine(Path.GetTempPath(), DragOutTempRoot));

        _fallbackSpeedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // Every 400 ms the transfer panel recomputes its fallback speeds; the timer runs for the
        // window's lifetime and does nothing until a view model is attached.
        _fallbackSpeedTimer.Tick += (_, _) => { _viewModel?.TransferPanel.RefreshFallbackSpeeds(); };
        _fallbackSpeedTimer.Start();

        // 详情 Panel 显示状态与尺寸联动：当从隐藏变为可见且宽度未设置（不大于 0）时，按比例恢复宽度
        var previewPanel = this.FindControl<Border>("PreviewPanelBorder");
        // FindControl returns null when the name is not in this window's name scope, and then no
        // visibility hook is attached.
        if (previewPanel is not null)
            previewPanel.PropertyChanged += OnPreviewPanelPropertyChanged;
        // The object list is hidden (zero width) outside a bucket, so its columns are re-fitted
        // whenever the list's grid gets its real size.
        if (previewPanel?.Parent is Grid objectGrid)
            objectGrid.SizeChanged += (_, _) => UpdateFileListColumns();

        SizeChanged += OnMainWindowSizeChanged;

        // Tunnel routing gives the window the key events before the focused child sees them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        // handledEventsToo: true keeps these window handlers running even after a child control
        // has marked the event handled.
        AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(InputElement.PointerWheelChangedEvent, OnWindowPointerWheelChanged, RoutingStrategies.Bubble, handledEventsToo: true);
        // This tunnel-phase press handler is added alongside the bubble-phase one, so a single
        // press reaches both.
        AddHandler(InputElement.PointerPressedEvent, OnObjectItemPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerMovedEvent, OnWindowPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerReleasedEvent, OnWindowPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Tunnel routing lets the wheel zoom the preview image before the ScrollViewer scrolls it.
        PreviewImageScroller.AddHandler(InputElement.PointerWheelChangedEvent, OnPreviewImageWheel, RoutingStrategies.Tunnel);

        Activated += (_, _) => _viewModel?.SetWindowActive(true);
        Deactivated += (_, _) => _viewModel?.SetWindowActive(false);

        // Logo 每 6 秒切换一次，在 UI 线程更新
        _logoTimer = new Timer(_ =>
        {
            // Wraps around, e.g. with three logo names an index of 2 becomes (2 + 1) % 3 = 0.
            _logoIndex = (_logoIndex + 1) % LogoResources.Length;
            Dispatcher.UIThread.Post(() =>
            {
                UpdateLogo();
            });
        }, null, TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// When the panel becomes visible with a width of zero or less, it gets 55% of the grid width
    /// (1200 if the grid is unmeasured), with a floor of 360: grid 800 gives 440, and grid 600
    /// gives 330, raised to 360.
    /// </summary>
    private void OnPreviewPanelPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty) return;
        if (sender is not Border border) return;
        if ((bool)(e.NewValue ?? false) && border.Width <= 0)
        {
            var grid = border.Parent as Grid;
            var total = grid is not null && grid.Bounds.Width > 0 ? grid.Bounds.Width : 1200;
            border.Width = Math.Max(360, total * 0.55);
        }
        // Posted instead of called directly, so the column widths are read on a later dispatcher
        // pass after the visibility change has been laid out.
        Dispatcher.UIThread.Post(UpdateFileListColumns);
    }

    /// <summary>
    /// The file list width is column 0 of the preview panel's parent grid; for example 500 shows
    /// both columns, 400 hides only the time column, and 300 hides both.
    /// </summary>
    private void UpdateFileListColumns()
    {
        var tab = _viewModel?.SelectedSessionTab;
        if (tab is null) return;

        var previewPanel = FindPreviewPanelBorder();
        var grid = previewPanel?.Parent as Grid;
        if (grid is null || grid.ColumnDefinitions.Count < 1) return;

        var filePanelWidth = grid.ColumnDefinitions[0].ActualWidth;

        // 从右往左：先隐藏最右侧「修改时间」，再隐藏「大小」
        tab.ShowTimeColumn = filePanelWidth >= 480;
        tab.ShowSizeColumn = filePanelWidth >= 330;
    }

    private Border? FindPreviewPanelBorder()
    {
        // Searches the whole visual tree on each call and returns null until the panel has been
        // attached to it.
        return this.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Name == "PreviewPanelBorder");
    }

    private void OnSplitterDragStarted(object? sender, VectorEventArgs e)
    {
        _splitStartDetailWidth = -1;
    }

    /// <summary>
    /// The detail width is copied into the panel only while at least 200 px stay on each side; with
    /// a total of 1000, widths 150 and 850 are ignored, and 500 is applied, giving a ratio of 0.5.
    /// </summary>
    private void OnSplitterDragDelta(object? sender, VectorEventArgs e)
    {
        var grid = (sender as Visual)?.Parent as Grid;
        if (grid is null || grid.ColumnDefinitions.Count < 3) return;

        var previewPanel = FindPreviewPanelBorder();
        if (previewPanel is null) return;

        var detailWidth = grid.ColumnDefinitions[2].ActualWidth;
        // 1200 is used as the width while the grid has not been measured yet.
        var totalWidth = (grid.Bounds.Width > 0 ? grid.Bounds.Width : 1200d);

        // 第一次拖拽时记下起始宽度，用于计算 ratio
        if (_splitStartDetailWidth < 0)
            _splitStartDetailWidth = detailWidth;

        // 实时更新预览板宽度
        if (detailWidth >= 200 && detailWidth <= totalWidth - 200)
            previewPanel.Width = detailWidth;

        // 实时更新比例
        _detailRatio = totalWidth > 0 ? previewPanel.Width / totalWidth : 0.55;
        UpdateFileListColumns();
    }

    /// <summary>
    /// GridSplitter leaves fixed widths on the columns, so after taking the final ratio the columns
    /// are reset to Star/Auto/Auto, letting column 2 follow the panel's Width and column 0 take the
    /// rest.
    /// </summary>
    private void OnSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        var grid = (sender as Visual)?.Parent as Grid;
        if (grid is null || grid.ColumnDefinitions.Count < 3) return;

        var previewPanel = FindPreviewPanelBorder();
        var totalWidth = grid.Bounds.Width > 0 ? grid.Bounds.Width : 1200d;

        // 用 Width（已在 drag delta 中实时更新）算最终比例
        if (previewPanel is not null)
        {
            var detailWidth = grid.ColumnDefinitions[2].ActualWidth;
            if (detailWidth >= 200 && detailWidth <= totalWidth - 200)
                previewPanel.Width = detailWidth;

            _detailRatio = totalWidth > 0 ? previewPanel.Width / totalWidth : 0.55;
        }

        // 重置分栏列，Panel 宽度保持用户拖拽的值
        grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Auto);
        grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Auto);

        Dispatcher.UIThread.Post(UpdateFileListColumns);
    }

    /// <summary>
    /// A stored ratio outside (0, 1) is replaced by the current width share, then clamped to
    /// 0.25–0.75 with a 280 px minimum: total 1000 with Width 400 gives 400, a ratio of 0.9 becomes
    /// 750, and total 300 at 0.5 becomes 280.
    /// </summary>
    private void ResizePreviewToRatio(double totalWidth)
    {
        if (totalWidth <= 0) return;
        var previewPanel = FindPreviewPanelBorder();
        if (previewPanel is null || !previewPanel.IsVisible) return;

        var ratio = _detailRatio;
        if (ratio <= 0 || ratio >= 1)
            ratio = previewPanel.Width / totalWidth;
        ratio = Math.Clamp(ratio, 0.25, 0.75);
        previewPanel.Width = Math.Max(280, totalWidth * ratio);
    }

    private void OnMainWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // 主窗口变化后实时刷新文件列表列，保证侧边预览板开关时列数自动调整
        var previewPanel = FindPreviewPanelBorder();
        var grid = previewPanel?.Parent as Grid;
        // Prefers the object grid's width and falls back to the window's new width while the grid
        // is unmeasured.
        var width = grid is not null && grid.Bounds.Width > 0 ? grid.Bounds.Width : e.NewSize.Width;
        ResizePreviewToRatio(width);
        Dispatcher.UIThread.Post(UpdateFileListColumns);

        // 传输面板最大高度随窗口高度变化，限制在 220 到 340 之间
        var transferRoot = this.FindControl<Border>("TransferPanelRoot");
        if (transferRoot is not null)
        {
            var h = e.NewSize.Height > 0 ? e.NewSize.Height : Bounds.Height;
            // Half the window height, limited to 220–340: height 500 gives 275, 300 gives 220, and
            // 800 gives 340.
            var expandedMaxHeight = Math.Max(220, Math.Min(340, h * 0.55));
            // Only assigns when the value moves by more than half a pixel, so small resizes do not
            // reset MaxHeight every time.
            if (Math.Abs(transferRoot.MaxHeight - expandedMaxHeight) > 0.5)
                transferRoot.MaxHeight = expandedMaxHeight;
        }
    }

    /// <summary>
    /// Loads the asset named by the current index and gives the same bitmap to the nav logo, the
    /// status logo and every Image with the heroLogo class; any exception is swallowed, which
    /// leaves the previous logo in place.
    /// </summary>
    private void UpdateLogo()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://S3Lite.App/Assets/{LogoResources[_logoIndex]}.png"));
            var bitmap = new Bitmap(stream);
            // 替换后释放旧的位图引用
            var old = NavLogo?.Source as Bitmap;
            if (NavLogo is not null)
            {
                NavLogo.Source = bitmap;
            }
            if (StatusLogo is not null)
            {
                StatusLogo.Source = bitmap;
            }
            foreach (var image in this.GetVisualDescendants().OfType<Image>().Where(i => i.Classes.Contains("heroLogo")))
            {
                image.Source = bitmap;
            }
            // The old bitmap is taken from NavLogo and disposed only after every listed image has
            // been switched to the new one.
            old?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detaching from the previous view model first keeps handlers from running twice and stops the
    /// old model from holding references to this window.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.AccountsTabCreated -= OnAccountsTabCreated;
            _viewModel.TabCreated -= OnTabCreated;
            _viewModel.TabClosed -= OnTabClosed;
            _viewModel.RestoreConnectionRequested -= OnRestoreConnectionRequested;
            _viewModel.McpErrorOccurred -= OnMcpErrorOccurred;
            _viewModel.McpPanelRequested -= OnMcpPanelRequested;
            _viewModel.PortConflictRequested -= OnPortConflictRequested;
            _viewModel.ExternalLinkRequested -= OnExternalLinkRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.TransferPanel.TransferFailed -= OnTransferFailed;
            _viewModel.TransferPanel.TransferSettingsRequested -= OnTransferSettingsRequested;
        }

        _viewModel = DataContext as MainWindowViewModel;
        if (_viewModel is not null)
        {
            _viewModel.AccountsTabCreated += OnAccountsTabCreated;
            _viewModel.TabCreated += OnTabCreated;
            _viewModel.TabClosed += OnTabClosed;
            _viewModel.RestoreConnectionRequested += OnRestoreConnectionRequested;
            _viewModel.McpErrorOccurred += OnMcpErrorOccurred;
            _viewModel.McpPanelRequested += OnMcpPanelRequested;
            _viewModel.PortConflictRequested += OnPortConflictRequested;
            _viewModel.ExternalLinkRequested += OnExternalLinkRequested;

            // 传输面板：失败时弹 3 秒提醒；设置齿轮点击弹传输设置窗
            _viewModel.TransferPanel.TransferFailed += OnTransferFailed;
            _viewModel.TransferPanel.TransferSettingsRequested += OnTransferSettingsRequested;

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // 页面加载后执行初始化操作，确保会话恢复逻辑被执行
            _ = InitializeOnLoadAsync();
            _viewModel.StartUpdateCheckLoop();
        }
    }

    /// <summary>
    /// The toast's bottom margin is 356 when the transfer panel is expanded and 42 otherwise, so it
    /// sits just above the panel in both states.
    /// </summary>
    private void OnTransferFailed(S3Lite.Core.Models.TransferTask task)
    {
        var opLabel = task.Type == S3Lite.Core.Models.TransferType.Upload ? "上传" : "下载";
        // Only the toast content depends on this check; the hide timer below is started in either
        // case.
        if (TransferFailToastTitle is not null)
        {
            TransferFailToastTitle.Text = $"{opLabel}失败 · {task.DisplayName}";
            TransferFailToastMsg.Text = string.IsNullOrEmpty(task.ErrorMessage) ? "未知错误" : task.ErrorMessage;
            TransferFailToast.Margin = new Thickness(0, 0, 14,
                (_viewModel?.TransferPanel.IsExpanded ?? false) ? 356 : 42);
            TransferFailToast.IsVisible = true;
        }

        _transferFailToastTimer?.Stop();
        _transferFailToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Acts as a one-shot timer, because HideTransferFailToast stops the timer and clears the
        // field on the first tick.
        _transferFailToastTimer.Tick += (_, _) => HideTransferFailToast();
        _transferFailToastTimer.Start();
    }

    private void HideTransferFailToast()
    {
        _transferFailToastTimer?.Stop();
        _transferFailToastTimer = null;
        if (TransferFailToast is not null) TransferFailToast.IsVisible = false;
    }

    private void OnTransferFailToastPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        HideTransferFailToast();
    }

    /// <summary>
    /// Declared async void as an event handler, so every failure is caught and logged here rather
    /// than escaping.
    /// </summary>
    private async void OnTransferSettingsRequested()
    {
        try
        {
            if (_transferSettingsOpen || _viewModel is null) return;
            _transferSettingsOpen = true;
            var panel = _viewModel.TransferPanel;
            var result = await CommonDialog.ShowTransferSettingsAsync(
                this, panel.MaxConcurrentTransfers, panel.UploadSpeedLimitKBs, panel.DownloadSpeedLimitKBs);
            // A null result means the dialog was dismissed, and the current settings stay as they
            // are.
            if (result is not null)
                panel.ApplySettings(result.MaxConcurrent, result.UploadLimitKBs, result.DownloadLimitKBs);
        }
        catch (Exception ex) { Log.Error(ex, "打开传输设置失败"); }
        finally { _transferSettingsOpen = false; }
    }

    private async Task InitializeOnLoadAsync()
    {
        try
        {
            // 【优化】延迟启动初始化，让 UI 先完成首次渲染
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The 100 ms delay lets the first frame render before the view model's
                // initialization starts.
                await Task.Delay(100); // 给 UI 时间完成渲染
                if (_viewModel is not null)
                    await _viewModel.InitializeAsync();
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "启动初始化失败");
        }
    }

    /// <summary>
    /// Answers the view model's request with the user's choice from a warning-style confirmation
    /// that names the account.
    /// </summary>
    private async Task<bool> OnRestoreConnectionRequested(string accountName)
    {
        return await CommonDialog.ConfirmAsync(
            this,
            "恢复连接",
            $"是否继续连接到上次使用的账户？\n\n{accountName}",
            "连接",
            DialogKind.Warning);
    }

    /// <summary>
    /// Subscribes to six tab events; OnTabClosed must remove the same six, so the two lists have to
    /// change together.
    /// </summary>
    private void OnTabCreated(SessionTabViewModel tab)
    {
        tab.UploadRequested += OnUploadRequested;
        tab.UploadFolderRequested += OnUploadFolderRequested;
        tab.DownloadRequested += OnDownloadRequested;
        tab.DeleteConfirmRequested += OnDeleteConfirmRequested;
        tab.FocusSearchRequested += OnFocusSearchRequested;
        tab.ErrorOccurred += OnTabErrorOccurred;

        Dispatcher.UIThread.Post(() =>
        {
        }, DispatcherPriority.Background);
    }

    private void OnTabClosed(SessionTabViewModel tab)
    {
        tab.UploadRequested -= OnUploadRequested;
        tab.UploadFolderRequested -= OnUploadFolderRequested;
        tab.DownloadRequested -= OnDownloadRequested;
        tab.DeleteConfirmRequested -= OnDeleteConfirmRequested;
        tab.FocusSearchRequested -= OnFocusSearchRequested;
        tab.ErrorOccurred -= OnTabErrorOccurred;
    }

    /// <summary>
    /// Shows tab errors in an info dialog; a failure to show the dialog is only logged.
    /// </summary>
    private async void OnTabErrorOccurred(string message)
    {
        try
        {
            await CommonDialog.InfoAsync(this, "操作失败", message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "显示错误弹窗失败");
        }
    }

    private async void OnMcpErrorOccurred(string message)
    {
        try
        {
            // Like the port prompt, the error shows above the MCP panel when it is open.
            await CommonDialog.InfoAsync(_mcpPanelDialog is { IsVisible: true } panel ? panel : this, "MCP 服务", message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "显示 MCP 错误弹窗失败");
        }
    }

    private Task<McpPortConflictChoice> OnPortConflictRequested(int port)
    {
        // The MCP panel, when open, owns the prompt so it shows above the panel.
        return CommonDialog.PortConflictAsync(_mcpPanelDialog is { IsVisible: true } panel ? panel : this, port);
    }

    /// <summary>
    /// Keeps a single panel open: a visible one is brought to the front, otherwise a new one is
    /// created and shown modally to this window; ShowDialog is not awaited, so the method returns
    /// right away.
    /// </summary>
    private void OnMcpPanelRequested()
    {
        try
        {
            if (_mcpPanelDialog is not null && _mcpPanelDialog.IsVisible)
            {
                _mcpPanelDialog.Activate();
                return;
            }
            if (_viewModel is null) return;

            _mcpPanelDialog = new S3Lite.App.Infrastructure.McpPanelDialog
            {
                DataContext = _viewModel.McpPanel
            };
            _mcpPanelDialog.Closed += (_, _) => _mcpPanelDialog = null;
            _mcpPanelDialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "打开 MCP 管理面板失败");
        }
    }

    /// <summary>
    /// 安全获取资源 StreamGeometry（Application.Resources 有时未及时解析）。
    /// </summary>
    private static StreamGeometry? GetResourceGeometrySafe(string key)
    {
        // Returns null when the key is missing or the resource is not a StreamGeometry.
        if (Avalonia.Application.Current?.TryGetResource(key, null, out var res) == true)
            if (res is StreamGeometry sg) return sg;
        return null;
    }
}
