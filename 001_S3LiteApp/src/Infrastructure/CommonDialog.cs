/*
 * Builds modal dialogs in code and returns the user's choice as a task. Each public method
 * assembles a body control and a list of (text, value, isDefault) buttons, then passes them to the
 * last ShowAsync overload. That overload creates the window, maps each button click to its value
 * and awaits ShowDialog. Input readers inspect their controls after the await, since those objects
 * are still reachable after the window closes. Closing with Esc or the title bar returns the
 * closedValue each caller chooses.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using S3Lite.App.ViewModels;
using S3Lite.Core.Services;

namespace S3Lite.App.Infrastructure;

/// <summary>新建文件夹对话框的结果：名称（可含 a/b/c 多级）与是否写入占位对象。</summary>
public sealed record FolderInputResult(string Name, bool WithPlaceholder);

/// <summary>传输设置对话框的结果：最大并发数与上传 / 下载限速（KB/s，0 表示不限速）。</summary>
public sealed record TransferSettingsResult(int MaxConcurrent, double UploadLimitKBs, double DownloadLimitKBs);

/// <summary>
/// 通用对话框（与 McpPanelDialog 一样在代码中构建）：确认、提示、输入、删除确认、保存确认与传输设置。
/// </summary>
public static class CommonDialog
{
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText, DialogKind kind)
        => await ShowAsync(owner, title, Message(message), false, kind, ("取消", false, false), (confirmText, true, true));

    public static Task InfoAsync(Window owner, string title, string message)
        => ShowAsync(owner, title, Message(message), true, DialogKind.Info, ("确定", true, true));

    public static Task<bool> ConfirmDeleteAsync(Window owner, string title, string message, List<string> names)
    {
        // The list is capped at 180 pixels high, so a long selection does not make the dialog
        // grow.
        var list = new ListBox { ItemsSource = names, MaxHeight = 180, Margin = new Thickness(0, 10, 0, 0) };
        var body = new StackPanel { Children = { Message(message), list } };
        return ShowAsync(owner, title, body, false, DialogKind.Danger, ("取消", false, false), ("删除", true, true));
    }

    public static async Task<FolderInputResult?> InputFolderAsync(Window owner, string title, string watermark)
    {
        var box = new TextBox { PlaceholderText = watermark };
        var placeholder = new CheckBox { Content = "创建占位对象（空目录也保留）", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        var ok = await ShowAsync(owner, title, new StackPanel { Children = { box, placeholder } }, false, DialogKind.Info,
            ("取消", false, false), ("创建", true, true), box);
        // Surrounding spaces and slashes are removed, so " /a/b/ " becomes "a/b". A name that
        // trims to empty returns null even after Create.
        var name = box.Text?.Trim().Trim('/');
        return ok && !string.IsNullOrEmpty(name) ? new FolderInputResult(name, placeholder.IsChecked == true) : null;
    }

    public static async Task<string?> InputAsync(Window owner, string title, string prompt, string watermark)
    {
        var box = new TextBox { PlaceholderText = watermark, Margin = new Thickness(0, 10, 0, 0) };
        var ok = await ShowAsync(owner, title, new StackPanel { Children = { Message(prompt), box } }, false, DialogKind.Info,
            ("取消", false, false), ("确定", true, true), box);
        // Unlike folder input, an empty trimmed string is returned as is, so callers must handle
        // "" themselves.
        return ok ? box.Text?.Trim() : null;
    }

    /// <summary>保存 / 不保存 / 取消：true 保存，false 放弃更改，null 取消（窗口关闭也算取消）。</summary>
    public static Task<bool?> ConfirmSaveAsync(Window owner, string title, string message, DialogKind kind)
        => ShowAsync<bool?>(owner, title, Message(message), null, kind, ("取消", null, false), ("不保存", false, false), ("保存", true, true));

    public static async Task<TransferSettingsResult?> ShowTransferSettingsAsync(Window owner, int maxConcurrent, double uploadKBs, double downloadKBs)
    {
        // The spinner keeps concurrency within 1 to 10; the speed limits are free text and are
        // checked only after Save.
        var concurrent = new NumericUpDown { Minimum = 1, Maximum = 10, Increment = 1, Value = maxConcurrent, FormatString = "0" };
        var upload = new TextBox { Text = TransferSpeedPolicy.FormatLimit(uploadKBs) };
        var download = new TextBox { Text = TransferSpeedPolicy.FormatLimit(downloadKBs) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        AddRow(grid, 0, "最大并发数", concurrent);
        AddRow(grid, 1, "上传限速 (KB/s)", upload);
        AddRow(grid, 2, "下载限速 (KB/s)", download);
        var hint = Message("限速为 0 表示不限速");
        Grid.SetRow(hint, 3);
        Grid.SetColumnSpan(hint, 2);
        grid.Children.Add(hint);

        // Cancel or closing returns null before any parsing.
        var ok = await ShowAsync(owner, "传输设置", grid, false, DialogKind.Info, ("取消", false, false), ("保存", true, true));
        if (!ok) return null;
        // Text that is not a number reads as NaN, which the policy refuses with its own message.
        var limits = new[] { upload, download }.Select(box =>
            double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var kbs) ? kbs : double.NaN).ToArray();
        // Limits are checked in order, upload first. Only the first invalid one is reported, and
        // the method then returns null with nothing applied.
        foreach (var kbs in limits)
        {
            if (!TransferSpeedPolicy.IsValidLimit(kbs, out var error))
            {
                await InfoAsync(owner, "传输设置", error!);
                return null;
            }
        }
        // Value is a nullable decimal; an empty spinner falls back to the passed-in count, and the
        // cast drops any fraction.
        return new TransferSettingsResult((int)(concurrent.Value ?? maxConcurrent), limits[0], limits[1]);
    }

    /// <summary>端口被占用时的选择：自动分配可用端口 / 改用其他端口 / 取消。</summary>
    public static Task<McpPortConflictChoice> PortConflictAsync(Window owner, int port)
        => ShowAsync(owner, "端口被占用", Message($"端口 {port} 已被其他程序占用。\n\n可自动分配一个可用端口，或手动改用其他端口。"),
            McpPortConflictChoice.Cancel, DialogKind.Warning,
            ("取消", McpPortConflictChoice.Cancel, false), ("更改端口", McpPortConflictChoice.ChangePort, false),
            ("自动分配", McpPortConflictChoice.AutoAssign, true));

    /// <summary>
    /// The label goes in the auto-width first column and the editor in the star column, so editors
    /// stretch over the remaining width.
    /// </summary>
    private static void AddRow(Grid grid, int row, string label, Control editor)
    {
        var text = Message(label);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 4, 16, 4);
        editor.Margin = new Thickness(0, 4);
        Grid.SetRow(text, row);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(text);
        grid.Children.Add(editor);
    }

    private static TextBlock Message(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        // Foreground comes through a binding to the TextPrimaryBrush resource, so a theme switch
        // recolors open dialogs.
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("TextPrimaryBrush"));
        return block;
    }

    /// <summary>
    /// 构建并模态显示对话框；按钮从左到右排列，最后一个 isDefault 的按钮响应回车，Esc / 关闭窗口返回 closedValue。
    /// </summary>
    private static async Task<T> ShowAsync<T>(Window owner, string title, Control body, T closedValue, DialogKind kind,
        params (string Text, T Value, bool IsDefault)[] buttons)
        => await ShowAsync(owner, title, body, closedValue, kind, buttons, null);

    /// <summary>
    /// Two-button form that also names the control to focus; the input dialogs use it to put the
    /// caret in their text box.
    /// </summary>
    private static Task<T> ShowAsync<T>(Window owner, string title, Control body, T closedValue, DialogKind kind,
        (string, T, bool) cancel, (string, T, bool) confirm, Control? focus)
        => ShowAsync(owner, title, body, closedValue, kind, new[] { cancel, confirm }, focus);

    private static async Task<T> ShowAsync<T>(Window owner, string title, Control body, T closedValue, DialogKind kind,
        (string Text, T Value, bool IsDefault)[] buttons, Control? focus)
    {
        // Starts as closedValue and changes only on a button click, so any close without a click
        // returns closedValue.
        var result = closedValue;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Bind(Window.BackgroundProperty, dialog.GetResourceObservable("BackgroundBrush"));

        // The heading uses ErrorBrush for Danger and WarningBrush for Warning; every other kind
        // uses PrimaryBrush.
        var accent = kind switch { DialogKind.Danger => "ErrorBrush", DialogKind.Warning => "WarningBrush", _ => "PrimaryBrush" };
        var heading = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable(accent));

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        foreach (var (text, value, isDefault) in buttons)
        {
            var button = new Button { Content = text, MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = isDefault };
            // Only default buttons get a style class: danger on Danger dialogs, primary otherwise.
            if (isDefault) button.Classes.Add(kind == DialogKind.Danger ? "danger" : "primary");
            // The handler writes result through the closure before Close, so the value is set by
            // the time ShowDialog completes.
            button.Click += (_, _) => { result = value; dialog.Close(); };
            buttonRow.Children.Add(button);
        }

        dialog.Content = new StackPanel { Margin = new Thickness(22, 18), Children = { heading, body, buttonRow } };
        dialog.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) dialog.Close(); };
        // Without a focus control, the rightmost button takes focus; in every dialog here that is
        // the confirming choice.
        dialog.Opened += (_, _) => (focus ?? buttonRow.Children.LastOrDefault())?.Focus();
        // The owner accepts no input until the dialog closes, and the await returns after any kind
        // of close.
        await dialog.ShowDialog(owner);
        return result;
    }
}
