/*
 * Handles main-window events in code-behind. It keeps a workspace tab scrolled into view, closes
 * tabs, zooms and fits the image preview, and redraws each tab's background outline when the tab
 * resizes. It also runs bucket create, enter and delete through dialogs and the selected session
 * tab. UI handlers find their view model through DataContext and return early when it is missing.
 * Timer and activation handlers forward to the `_viewModel` field, and the logo tick advances a
 * shared index before posting the logo update to the UI dispatcher.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Serilog;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;
using Path = Avalonia.Controls.Shapes.Path;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// 将 id 指定的 TabItem 横向滚动到可视范围内。
    /// </summary>
    private void ScrollTabIntoView(WorkspaceTab? tab)
    {
        if (tab is null || TabScrollViewer is null || TabItemsControl is null)
        {
            return;
        }

        // 定位 DataContext 为该 tab 的 Border
        var border = TabItemsControl.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => ReferenceEquals(b.DataContext, tab));
        if (border is null)
        {
            return;
        }

        // The position is in scroll-viewer coordinates, so a negative X means the tab is cut off
        // on the left.
        var pos = border.TranslatePoint(new Point(0, 0), TabScrollViewer);
        if (pos is null)
        {
            return; // 未渲染,无需处理
        }

        double left = pos.Value.X;
        double right = left + border.Bounds.Width;
        double viewport = TabScrollViewer.Bounds.Width;
        double current = TabScrollViewer.Offset.X;

        // Example: the viewport is 300 wide, the offset is 100, and the tab spans 250 to 330. The
        // overflow of 30 raises the offset to 130. A left edge of -20 would instead lower the
        // offset to 80.
        if (left < 0)
        {
            current += left;            // tab 左侧被遮挡
        }
        else if (right > viewport)
        {
            current += right - viewport; // tab 右侧被遮挡
        }

        // 钳制到合法滚动范围。
        current = Math.Max(0, current);
        // When the content is narrower than the viewport, extent minus viewport is negative, so
        // the maximum is floored at 0.
        double maxOffset = Math.Max(0, TabScrollViewer.Extent.Width - viewport);
        current = Math.Min(current, maxOffset);

        // The half-pixel threshold skips writes that differ only by rounding.
        if (Math.Abs(current - TabScrollViewer.Offset.X) > 0.5)
        {
            TabScrollViewer.Offset = new Vector(current, 0);
        }
    }

    private void OnTabCloseClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm is not null)
            {
                // Only a WorkspaceTab data context gives a target, and any other data context
                // closes nothing.
                var target = ResolveCloseTarget(button.DataContext);
                if (target is not null)
                {
                    vm.CloseTabCommand.Execute(target);
                }
            }
        }
        e.Handled = true; // 防止事件继续冒泡
    }

    internal static WorkspaceTab? ResolveCloseTarget(object? clickedDataContext)
        => clickedDataContext as WorkspaceTab;

    private void OnPreviewImageWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not Control { } control)
        {
            return;
        }

        var preview = PreviewOf(control);
        if (preview is null || !preview.CanZoom)
        {
            return;
        }

        // A positive vertical delta zooms in and a negative one zooms out. A zero delta, as with
        // horizontal-only scrolling, changes nothing, but the event is still marked handled.
        if (e.Delta.Y > 0)
        {
            preview.ZoomInCommand.Execute(null);
        }
        else if (e.Delta.Y < 0)
        {
            preview.ZoomOutCommand.Execute(null);
        }

        e.Handled = true;
    }

    // 解析控件所属 Preview 面板：挂在 SessionTabViewModel 上或
    // 直接为 PreviewPanelViewModel。
    private static PreviewPanelViewModel? PreviewOf(Control control) => control.DataContext switch
    {
        SessionTabViewModel session => session.Preview,
        PreviewPanelViewModel preview => preview,
        _ => null
    };

    private void OnPreviewContentAreaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Control { } control)
        {
            return;
        }

        var preview = PreviewOf(control);
        if (preview is null || !preview.CanZoom)
        {
            return;
        }

        // FitPadding is taken off each side, with a floor of 1 so the fit area never goes to zero
        // or below. For example, a width of 10 with a padding of 20 gives 1.
        preview.FitIfNeeded(Math.Max(1, e.NewSize.Width - FitPadding), Math.Max(1, e.NewSize.Height - FitPadding));
    }

    private void OnTabSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Border tab)
        {
            return;
        }

        var width = e.NewSize.Width;
        var height = e.NewSize.Height;
        // Zero sizes can occur before layout completes, and no outline is drawn for them.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var bgPath = tab.GetVisualDescendants().OfType<Path>()
            .FirstOrDefault(p => p.Classes.Contains("tabBg"));
        if (bgPath is null)
        {
            return;
        }

        // Example for width 120 and height 32: the path starts at (4,32.0) and rises to (10,14.0).
        // It curves to (20,4.0), runs to (100,4.0), curves to (110,14.0), drops to (116,32.0) and
        // closes. InvariantCulture keeps a '.' decimal separator for Geometry.Parse.
        var inset = 4d;
        var top = 4d;
        var radius = 10d;
        var bottomY = height;
        var d = string.Create(CultureInfo.InvariantCulture,
                $"M{inset},{bottomY:F1} " +
                $"L{inset + 6},{top + radius:F1} " +
                $"Q{inset + 6},{top:F1} {inset + 6 + radius},{top:F1} " +
                $"L{width - (inset + 6) - radius:F1},{top:F1} " +
                $"Q{width - (inset + 6):F1},{top:F1} {width - (inset + 6):F1},{top + radius:F1} " +
                $"L{width - inset:F1},{bottomY:F1} Z");

        bgPath.Data = Geometry.Parse(d);
    }

    /// <summary>
    /// This is async void, so the catch logs failures that would otherwise go unobserved.
    /// </summary>
    private async void OnCreateBucketClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm?.SelectedSessionTab is null)
            {
                return;
            }

            string? bucketName = await CommonDialog.InputAsync(this, "新建桶",
                "请输入桶名称 (3-63个字符, 仅小写字母/数字/连字符):", "my-bucket");

            // A cancelled dialog or blank text ends the flow. Name validation is left to
            // CreateBucketAsync, and the success dialog shows only when it returns true.
            if (string.IsNullOrWhiteSpace(bucketName))
            {
                return;
            }

            bool ok = await vm.SelectedSessionTab.CreateBucketAsync(bucketName);
            if (ok)
            {
                await CommonDialog.InfoAsync(this, "新建桶", "桶 '" + bucketName + "' 创建成功!");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnBucketEnterClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm?.SelectedSessionTab is null)
            {
                return;
            }

            // The bucket comes from the clicked menu item's data context, and any other sender is
            // ignored.
            if (sender is MenuItem { DataContext: S3Bucket bucket })
            {
                await vm.SelectedSessionTab.EnterBucketAsync(bucket.Name);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    private async void OnBucketDeleteClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm?.SelectedSessionTab is null)
            {
                return;
            }

            if (sender is not MenuItem { DataContext: S3Bucket bucket })
            {
                return;
            }

            // Deletion runs only after the user confirms.
            bool confirm = await CommonDialog.ConfirmAsync(this, "删除桶",
                "确定要删除桶 '" + bucket.Name + "' 吗？\n\n注意: S3 协议要求桶必须为空才能删除。\n如果桶内有对象, 请先清空所有对象和文件夹。", "删除", DialogKind.Warning);

            if (!confirm)
            {
                return;
            }

            // The "deleted" dialog appears only when DeleteBucketAsync reports success.
            bool ok = await vm.SelectedSessionTab.DeleteBucketAsync(bucket.Name);
            if (ok)
            {
                await CommonDialog.InfoAsync(this, "删除桶", "桶 '" + bucket.Name + "' 已删除!");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "操作异常");
        }
    }

    /// <summary>
    /// These are the resource names the logo timer cycles through, in order.
    /// </summary>
    private static readonly string[] LogoResources =
    {
        "logo-1",
        "logo-2",
        "logo-3",
        "logo-4",
        "logo-5",
        "logo-6",
        "logo-7",
        "logo-8",
        "logo-9"
    };

    private void OnSpeedRefreshTick(object? sender, EventArgs e)
    {
        _viewModel?.TransferPanel.RefreshFallbackSpeeds();
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        _viewModel?.SetWindowActive(true);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        _viewModel?.SetWindowActive(false);
    }

    private void OnLogoTimerTick(object? state)
    {
        // The index wraps modulo the array length, so with nine entries index 8 goes back to 0.
        _logoIndex = (_logoIndex + 1) % LogoResources.Length;
        // The logo update is posted to the UI thread rather than run directly from the timer
        // callback.
        Dispatcher.UIThread.Post(() => UpdateLogo());
    }
}
