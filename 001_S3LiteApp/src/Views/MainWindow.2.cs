/*
 * Routes window-wide keyboard shortcuts to the workspace tabs and drives the path-jump overlay.
 * OnKeyDown tests shortcuts in a fixed order and returns after the first one that matches, and the
 * shortcuts after the Ctrl+L check run only when a session tab is selected. Ctrl+Tab cycling only
 * moves the IsPreviewSelected highlight while _tabPreviewMode is set. OnKeyUp turns that highlight
 * into the real SelectedTab when Ctrl or a Windows key is released. ShowJumpLayer fills the path
 * box from the current prefix, each edit starts RefreshJumpCompletionsAsync, and Enter or the Go
 * button runs ExecuteJumpAsync, which closes the overlay on success or shows the returned error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // 任意按键视为用户交互
        vm.NotifyUserInteraction();

        // Control and Meta both count, so each shortcut tested with ctrl also answers to Cmd.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        if (e.Key == Key.N && ctrl)
        {
            vm.AddTabCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // With no selected tab, Ctrl+W is left unhandled but still stops the remaining shortcut
        // checks.
        if (e.Key == Key.W && ctrl)
        {
            if (vm.SelectedTab != null)
            {
                vm.CloseTabCommand.Execute(vm.SelectedTab);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Tab)
        {
            var tabCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                || (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX));
            if (ctrl || tabCtrl)
            {
                // With a single tab there is nothing to cycle, and the key is left unhandled.
                if (vm.Tabs.Count > 1)
                {
                    // 进入预览模式: 首次按下时冻结焦点高亮
                    if (!_tabPreviewMode)
                    {
                        // Clearing every flag first means a highlight left from an earlier cycle
                        // cannot be taken as the starting point.
                        _tabPreviewMode = true;
                        foreach (var t in vm.Tabs)
                        {
                            t.IsPreviewSelected = false;
                        }
                        // 确保当前选中的 tab 是预览起点
                        if (vm.SelectedTab != null)
                        {
                            vm.SelectedTab.IsPreviewSelected = true;
                        }
                    }

                    // Later presses in the same hold start from the highlighted tab. If no tab is
                    // marked, the selected tab is used, and with neither the count starts at index
                    // 0.
                    var currentPreview = vm.Tabs.FirstOrDefault(t => t.IsPreviewSelected) ?? vm.SelectedTab;
                    var currentIndex = currentPreview != null ? vm.Tabs.IndexOf(currentPreview) : 0;
                    var reverse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                    // Wraps in both directions: with 3 tabs, Shift from index 0 gives (0 - 1 + 3)
                    // % 3 = 2, and forward from 2 gives (2 + 1) % 3 = 0.
                    var nextIndex = reverse
                        ? (currentIndex - 1 + vm.Tabs.Count) % vm.Tabs.Count
                        : (currentIndex + 1) % vm.Tabs.Count;

                    // 只更新预览高亮, 不触发加载
                    foreach (var t in vm.Tabs)
                    {
                        t.IsPreviewSelected = false;
                    }
                    // SelectedTab is not changed here; OnKeyUp commits the highlighted tab when
                    // the modifier is released.
                    vm.Tabs[nextIndex].IsPreviewSelected = true;
                    ScrollTabIntoView(vm.Tabs[nextIndex]);
                    e.Handled = true;
                }
                return;
            }
        }

        if (e.Key == Key.F && ctrl)
        {
            FocusActiveSearchBox();
            e.Handled = true;
            return;
        }

        // Ctrl+L / Cmd+L 路径跳转
        if (e.Key == Key.L && ctrl)
        {
            // Only a connected tab reacts. In the bucket list the jump is refused with a status
            // message, since the overlay takes a path inside the current bucket.
            var active = vm.SelectedSessionTab;
            if (active?.IsConnected == true)
            {
                if (active.IsBucketView)
                {
                    active.ShowStatusMessage("请先进入桶后再使用路径跳转 (Ctrl+L)");
                    e.Handled = true;
                    return;
                }

                // The same shortcut both opens and closes the overlay.
                if (active.IsJumpLayerOpen)
                {
                    HideJumpLayer();
                }
                else
                {
                    ShowJumpLayer();
                }
                e.Handled = true;
            }
            return;
        }

        // Every shortcut below acts on the selected session tab, so without one the key passes
        // through.
        if (vm.SelectedSessionTab == null)
        {
            return;
        }

        // Refresh runs only while the tab is connected.
        if (e.Key == Key.F5)
        {
            if (vm.SelectedSessionTab.IsConnected)
            {
                vm.SelectedSessionTab.RefreshCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.A && ctrl)
        {
            // 若焦点在 TextBox 内, 让 TextBox 自己处理"全选文本"
            if (e.Source is TextBox)
            {
                return;
            }
            if (vm.SelectedSessionTab.IsConnected && !vm.SelectedSessionTab.IsBucketView)
            {
                // The object list is found by searching the visual tree for the first ListBox
                // whose ItemsSource is the tab's Objects collection. A missing or empty list
                // leaves the key unhandled.
                var listBox = this.GetVisualDescendants()
                    .OfType<ListBox>()
                    .FirstOrDefault(lb => lb.ItemsSource == vm.SelectedSessionTab.Objects);
                if (listBox != null && listBox.ItemCount > 0)
                {
                    listBox.SelectAll();
                    e.Handled = true;
                }
            }
            return;
        }

        if (e.Key == Key.Delete)
        {
            // 若焦点在 TextBox 内, 让 TextBox 自己处理 BackSpace/Delete
            if (e.Source is TextBox)
            {
                return;
            }
            // Delete acts only in an object listing that has at least one selected object.
            if (vm.SelectedSessionTab.IsConnected
                && !vm.SelectedSessionTab.IsBucketView
                && vm.SelectedSessionTab.SelectedObjects.Count > 0)
            {
                vm.SelectedSessionTab.DeleteSelectedCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Only releasing Ctrl or a Windows key ends a Tab preview; other key releases are ignored.
        if (e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl && e.Key != Key.LWin && e.Key != Key.RWin)
        {
            return;
        }

        if (_tabPreviewMode)
        {
            _tabPreviewMode = false;
            // 确认切换: 找到预览选中的 tab 并正式选中
            if (DataContext is MainWindowViewModel vm && vm.Tabs.Count > 1)
            {
                var previewTab = vm.Tabs.FirstOrDefault(t => t.IsPreviewSelected);
                // 清除所有选中和预览状态, 由 SelectedTab setter 统一驱动
                foreach (var t in vm.Tabs)
                {
                    t.IsPreviewSelected = false;
                }
                // If no tab carries the highlight, the selection stays as it was.
                if (previewTab != null)
                {
                    vm.SelectedTab = previewTab;
                }
                e.Handled = true;
            }
            else if (DataContext is MainWindowViewModel vm1)
            {
                foreach (var t in vm1.Tabs)
                {
                    t.IsPreviewSelected = false;
                }
            }
        }
    }

    private void FocusActiveSearchBox()
    {
        // Picks the first visible TextBox whose placeholder contains 搜索. When none is found, focus
        // does not move.
        var box = this.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(t => t.IsEffectivelyVisible && (t.PlaceholderText?.Contains("搜索") ?? false));
        box?.Focus();
    }

    private void OnFocusSearchRequested()
    {
        FocusActiveSearchBox();
    }

    private void ShowJumpLayer()
    {
        // The overlay state lives on the selected session tab, so without that tab or the path box
        // nothing opens.
        var vm = _viewModel?.SelectedSessionTab;
        if (vm == null || JumpPathBoxRoot == null)
        {
            return;
        }

        vm.IsJumpLayerOpen = true;
        // Clears any error left over from an earlier failed jump.
        if (JumpErrorBoxRoot != null)
        {
            JumpErrorBoxRoot.IsVisible = false;
        }

        if (JumpErrorTextRoot != null)
        {
            JumpErrorTextRoot.Text = "";
        }

        if (JumpHintTextRoot != null)
        {
            JumpHintTextRoot.Text = $"输入 {vm.CurrentBucketName} 桶内的路径，回车跳转";
        }

        // The box starts at the current folder with all trailing slashes removed, so the prefix
        // "logs/app/" becomes "logs/app". A null prefix gives an empty box.
        vm.JumpPathText = (vm.CurrentPrefix ?? "").TrimEnd('/');
        JumpPathBoxRoot.Focus();
        var len = vm.JumpPathText?.Length ?? 0;
        // Puts the caret after the filled-in text so that typing continues the path.
        if (len > 0)
        {
            JumpPathBoxRoot.CaretIndex = len;
        }
    }

    private void HideJumpLayer()
    {
        var vm = _viewModel?.SelectedSessionTab;
        if (vm != null)
        {
            vm.IsJumpLayerOpen = false;
        }

        if (JumpErrorBoxRoot != null)
        {
            JumpErrorBoxRoot.IsVisible = false;
        }

        // Dropping ItemsSource and closing the popup keeps old suggestions from showing again when
        // the overlay reopens.
        JumpCompletionListRoot.ItemsSource = null;
        JumpCompletionPopupRoot.IsOpen = false;

        // Once the overlay is gone, focus returns to the search box.
        FocusActiveSearchBox();
    }

    private void OnJumpLayerButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ShowJumpLayer();
    }

    private void OnJumpPathTextChanged(object? sender, TextChangedEventArgs e)
    {
        var vm = _viewModel?.SelectedSessionTab;
        if (vm == null)
        {
            return;
        }

        var text = JumpPathBoxRoot?.Text ?? "";
        // Not awaited. Each edit starts its own lookup, and RefreshJumpCompletionsAsync drops any
        // result that no longer matches the box.
        _ = RefreshJumpCompletionsAsync(vm, text);
    }

    private async Task RefreshJumpCompletionsAsync(SessionTabViewModel vm, string text)
    {
        var items = new List<string>();
        // Blank or whitespace text skips the lookup and yields an empty list, which closes the
        // popup.
        if (!string.IsNullOrWhiteSpace(text))
        {
            items = await vm.GetPathCompletionsAsync(text);
        }

        // The box may have changed while the lookup ran. Without this check, an older request that
        // returns late would overwrite newer suggestions.
        if (JumpPathBoxRoot?.Text != text)
        {
            return;
        }

        JumpCompletionListRoot.ItemsSource = items;
        // Nothing is preselected, so Enter without arrow keys runs the jump instead of taking the
        // first suggestion.
        JumpCompletionListRoot.SelectedIndex = -1;
        var origin = (vm.CurrentPrefix ?? "").TrimEnd('/');
        // The popup stays closed while the text still equals the starting prefix, so opening the
        // overlay shows no suggestions right away. The comparison is ordinal and case-sensitive.
        JumpCompletionPopupRoot.IsOpen = items.Count > 0 && !string.Equals(text, origin, StringComparison.Ordinal);
    }

    private void OnJumpCompletionTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        // Walks up from the tapped element to its ListBoxItem and uses that item's string data.
        // Taps outside an item do nothing.
        var item = (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>()?.DataContext as string;
        if (item != null)
        {
            ApplyJumpCompletion(item);
        }
    }

    private void ApplyJumpCompletion(string item)
    {
        if (JumpPathBoxRoot == null)
        {
            return;
        }
        // Replaces the whole text and moves the caret to the end so typing can continue after the
        // chosen suggestion. The popup is then closed and its items dropped.
        JumpPathBoxRoot.Text = item;
        JumpPathBoxRoot.CaretIndex = item.Length;
        JumpCompletionPopupRoot.IsOpen = false;
        JumpCompletionListRoot.ItemsSource = null;
        JumpPathBoxRoot.Focus();
    }

    private void OnJumpPathKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (JumpCompletionPopupRoot.IsOpen && JumpCompletionListRoot != null)
        {
            // While the popup is open, Up, Down and Enter go to the suggestion list instead of the
            // box.
            if (e.Key == Avalonia.Input.Key.Down || e.Key == Avalonia.Input.Key.Up || e.Key == Avalonia.Input.Key.Enter)
            {
                var count = JumpCompletionListRoot.Items?.Count ?? 0;
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    e.Handled = true;
                    // Enter with a highlighted suggestion only fills it into the box. With none
                    // highlighted, it jumps to the typed text.
                    if (JumpCompletionListRoot.SelectedItem is string selected)
                    {
                        ApplyJumpCompletion(selected);
                    }
                    else
                    {
                        _ = ExecuteJumpAsync();
                    }
                    return;
                }

                // With no items, the arrow keys are left unhandled but still return before the
                // Enter and Escape checks.
                if (count > 0)
                {
                    e.Handled = true;
                    var idx = JumpCompletionListRoot.SelectedIndex;
                    if (e.Key == Avalonia.Input.Key.Down)
                    {
                        // Down wraps from the last item to the first. From -1, meaning nothing is
                        // selected, it goes to 0.
                        idx = (idx + 1) % count;
                    }
                    else
                    {
                        // Up from nothing selected or from the first item goes to the last: with 4
                        // items, index -1 or 0 becomes 3.
                        idx = idx <= 0 ? count - 1 : idx - 1;
                    }
                    JumpCompletionListRoot.SelectedIndex = idx;
                    var selectedItem = JumpCompletionListRoot.SelectedItem;
                    if (selectedItem != null)
                    {
                        JumpCompletionListRoot.ScrollIntoView(selectedItem);
                    }
                }
                return;
            }
        }

        // Without the popup, Enter jumps and Escape closes the overlay.
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            _ = ExecuteJumpAsync();
            return;
        }

        if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            HideJumpLayer();
        }
    }

    private void OnJumpCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        HideJumpLayer();
    }

    private async void OnJumpGoClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ExecuteJumpAsync();
    }

    /// <summary>
    /// 跳转到输入的路径：JumpToPathAsync 返回 null 表示成功并关闭跳转层，否则在层内显示错误。
    /// </summary>
    private async Task ExecuteJumpAsync()
    {
        var vm = _viewModel?.SelectedSessionTab;
        if (vm == null)
        {
            return;
        }

        JumpCompletionPopupRoot.IsOpen = false;
        // The box text is used first. JumpPathText and then an empty string are the fallbacks when
        // the box or its text is null.
        var error = await vm.JumpToPathAsync(JumpPathBoxRoot?.Text ?? vm.JumpPathText ?? "");
        if (error == null)
        {
            HideJumpLayer();
            return;
        }

        // On failure the overlay stays open with the error so the path can be corrected.
        JumpErrorTextRoot.Text = error;
        JumpErrorBoxRoot.IsVisible = true;
    }
}
