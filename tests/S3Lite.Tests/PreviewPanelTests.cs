/*
 * Exercises the preview panel in the real main window under Avalonia's headless platform, with
 * objects uploaded to a fresh bucket on the test S3 server. PanelSession uploads the objects,
 * points XDG_CONFIG_HOME at a temporary directory just long enough to save one account and the
 * preview settings and to build the window, then connects the session tab and enters the bucket.
 * SelectAsync changes the object ListBox's selection the way clicks would. Loading is
 * asynchronous, so each check first waits on the view model with UiWait.Until, then asserts.
 */
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>Issue 9: the preview panel as the main window joins it, objects in a bucket of the S3 stand-in.</summary>
[Collection(nameof(UiCollection))]
public class PreviewPanelTests
{
    [AvaloniaFact]
    public async Task Text_file_shows_its_first_part_and_load_more_appends_the_rest()
    {
        var big = string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i:D4}\n"));
        // Each '中' takes 3 UTF-8 bytes, so 300 of them make 900 bytes, and 512 = 3 × 170 + 2 cuts
        // the 171st character.
        var readme = new string('中', 300); // the 512-byte sniff window ends inside a character
        // The settings callback runs before the window is created, so the 1000-byte initial read
        // is in effect for this session.
        await using var s = await PanelSession.OpenAsync(new() { ["hello.txt"] = U("你好, S3Lite!\n"), ["big.log"] = U(big), ["README"] = U(readme) },
            p => p.TextInitialBytes = 1000);

        await s.SelectAsync("hello.txt");
        await UiWait.Until(() => s.Preview.TextContent == "你好, S3Lite!\n");
        Assert.True(s.PanelBorder.IsVisible);

        await s.SelectAsync("big.log");
        await UiWait.Until(() => s.Preview.HasMore);
        // xUnit's StartsWith takes the expected start first, so this checks that the shown text is
        // a prefix of the file.
        Assert.StartsWith(s.Preview.TextContent, big);
        Assert.True(s.Preview.TextContent.Length < big.Length);
        await s.Preview.LoadMoreCommand.ExecuteAsync(null);
        await UiWait.Until(() => !s.Preview.HasMore);
        Assert.Equal(big, s.Preview.TextContent);

        await s.SelectAsync("README");
        // Waits for either outcome, so a decode failure ends the wait at once and fails on the
        // Equal instead of timing out.
        await UiWait.Until(() => s.Preview.TextContent == readme || s.Preview.ErrorText != null);
        Assert.Equal(readme, s.Preview.TextContent);
    }

    [AvaloniaFact]
    public async Task Json_file_pretty_print_toggles_and_copy_puts_the_text_on_the_clipboard()
    {
        // Compact JSON with non-ASCII text, to check that formatting keeps the characters as they
        // are.
        const string raw = "{\"name\":\"S3Lite\",\"tags\":[\"a\",\"中文\"]}";
        await using var s = await PanelSession.OpenAsync(new() { ["data.json"] = U(raw) });
        await s.SelectAsync("data.json");
        await UiWait.Until(() => s.Preview.TextContent == raw);
        Assert.True(s.Preview.CanPretty);

        await s.Preview.PrettyCommand.ExecuteAsync(null);
        Assert.True(s.Preview.IsPretty);
        // Two-space indentation with the Chinese text unescaped; ReplaceLineEndings makes the
        // check independent of the platform's newline.
        Assert.Equal("{\n  \"name\": \"S3Lite\",\n  \"tags\": [\n    \"a\",\n    \"中文\"\n  ]\n}", s.Preview.TextContent.ReplaceLineEndings("\n"));
        // A second toggle restores the exact original text, not a re-serialised version of it.
        await s.Preview.PrettyCommand.ExecuteAsync(null);
        Assert.False(s.Preview.IsPretty);
        Assert.Equal(raw, s.Preview.TextContent);

        // The app runs under the desktop lifetime whose main window owns the clipboard the copy uses; the headless
        // platform has none and refuses setting one once started, so its field is set for this step.
        var field = typeof(Application).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        var lifetime = field.GetValue(Application.Current);
        // The desktop lifetime with this window as MainWindow gives the copy command a clipboard
        // to use.
        field.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = s.Window });
        try
        {
            await s.Preview.CopyCommand.ExecuteAsync(null);
            Assert.Equal(raw, await s.Window.Clipboard!.TryGetTextAsync());
        }
        finally { field.SetValue(Application.Current, lifetime); }
    }

    [AvaloniaFact]
    public async Task Png_jpeg_and_gif_show_with_their_size_and_zoom_by_buttons_and_wheel()
    {
        // The PNG and JPEG are drawn at runtime at known sizes; the GIF is given as fixed bytes.
        await using var s = await PanelSession.OpenAsync(new()
        {
            ["pic.png"] = Encode(800, 600, PngBitmapEncoderOptions.Default), ["photo.jpg"] = Encode(320, 200, JpegBitmapEncoderOptions.Default),
            ["anim.gif"] = Convert.FromBase64String("R0lGODlhBAADAPAAAP8AAAAAACH5BAAAAAAALAAAAAAEAAMAAAIDhI9WADs="),
        });
        var p = s.Preview;
        await s.SelectAsync("pic.png");
        await UiWait.Until(() => p.Image != null);
        Assert.Equal(("800 × 600", "图片"), (p.ImageInfo, p.TypeBadge));

        // An 800 × 600 image opens fitted to the panel, so the starting zoom is below 1 and is
        // kept as the fit value.
        var fit = p.ZoomFactor;
        Assert.True(fit < 1);
        p.ZoomInCommand.Execute(null);
        // Zoom in multiplies by 1.25; comparing to 6 decimals absorbs floating-point drift, and
        // zoom out divides it back.
        Assert.Equal(fit * 1.25, p.ZoomFactor, 6);
        p.ZoomOutCommand.Execute(null);
        Assert.Equal(fit, p.ZoomFactor, 6);
        p.ZoomResetCommand.Execute(null);
        Assert.Equal(1.0, p.ZoomFactor);
        p.ZoomFitCommand.Execute(null);
        Assert.Equal(fit, p.ZoomFactor, 6);

        // The wheel over the image zooms (the window's handler), also while the ScrollViewer could scroll.
        var scroller = s.Window.GetVisualDescendants().OfType<ScrollViewer>().Single(v => v.Name == "PreviewImageScroller");
        // The scroller's centre in window coordinates, where the wheel events are sent.
        var over = scroller.TranslatePoint(new Point(scroller.Bounds.Width / 2, scroller.Bounds.Height / 2), s.Window)!.Value;
        p.ZoomResetCommand.Execute(null);
        // From 1.0 one wheel step up gives 1.25, and one step down returns to 1.0.
        s.Window.MouseWheel(over, new Vector(0, 1));
        Assert.Equal(1.25, p.ZoomFactor, 6);
        s.Window.MouseWheel(over, new Vector(0, -1));
        Assert.Equal(1.0, p.ZoomFactor, 6);

        await s.SelectAsync("photo.jpg");
        await UiWait.Until(() => p.ImageInfo == "320 × 200");
        Assert.Equal("图片", p.TypeBadge);
        await s.SelectAsync("anim.gif");
        await UiWait.Until(() => p.ImageInfo == "4 × 3");
        Assert.True(p.IsAnimatedGif);
        Assert.Equal("GIF 动图", p.TypeBadge);
    }

    [AvaloniaFact]
    public async Task Binary_and_unsupported_files_show_the_text_for_their_kind()
    {
        // Non-text bytes under .zip, and Latin-1 text under an unknown extension; é and the other
        // accented letters are not valid UTF-8 in that encoding.
        await using var s = await PanelSession.OpenAsync(new()
        {
            ["archive.zip"] = [0x50, 0x4B, 3, 4, 0, 1, 2, 3],
            ["notes.xyz"] = Encoding.Latin1.GetBytes("Caf\u00e9 cr\u00e8me br\u00fbl\u00e9e, na\u00efve fa\u00e7ade"),
        });
        await s.SelectAsync("archive.zip");
        await UiWait.Until(() => s.Preview.ErrorText != null);
        // Binary content and an unsupported type each get their own message and badge pair.
        Assert.Equal(("此文件为二进制文件，暂不支持预览", "二进制文件"), (s.Preview.ErrorText, s.Preview.TypeBadge));
        await s.SelectAsync("notes.xyz");
        await UiWait.Until(() => s.Preview.ErrorText != null);
        Assert.Equal(("此文件类型不支持预览", "不支持"), (s.Preview.ErrorText, s.Preview.TypeBadge));
    }

    [AvaloniaFact]
    public async Task Several_selected_show_the_summary_splitter_resizes_ratio_follows_window_and_close_hides()
    {
        // 4 + 6 bytes give the 10 B total in the selection summary.
        await using var s = await PanelSession.OpenAsync(new() { ["a.txt"] = U("aaaa"), ["b.txt"] = U("bbbbbb") });
        await s.SelectAsync("a.txt", "b.txt");
        await UiWait.Until(() => s.Preview.IsSelectionMode);
        Assert.Equal("已选 2 个文件 · 共 10 B", s.Preview.SelectionSummary);
        Assert.True(s.PanelBorder.IsVisible);

        // The splitter dragged 100 px to the left widens the panel by as much.
        var grid = (Grid)s.PanelBorder.Parent!;
        await UiWait.Until(() => s.PanelBorder.Bounds.Width > 0);
        var before = s.PanelBorder.Width;
        // The panel opens at 55 % of the grid width, but never below 360; the 0 means rounding to
        // whole pixels.
        Assert.Equal(Math.Max(360, grid.Bounds.Width * 0.55), before, 0); // opened at 55 % of the list area
        var splitter = grid.Children.OfType<GridSplitter>().Single();
        // Two pixels into the splitter, at half its height, so the press lands on it.
        var at = splitter.TranslatePoint(new Point(2, splitter.Bounds.Height / 2), s.Window)!.Value;
        s.Window.MouseMove(at);
        s.Window.MouseDown(at, MouseButton.Left);
        // The drag goes in two moves, then releases 100 px to the left; since that widens the
        // panel, the panel lies right of the splitter.
        s.Window.MouseMove(at - new Point(50, 0));
        s.Window.MouseMove(at - new Point(100, 0));
        s.Window.MouseUp(at - new Point(100, 0), MouseButton.Left);
        Assert.Equal(before + 100, s.PanelBorder.Width, 0);

        // A wider window keeps the panel's share of the width.
        var ratio = s.PanelBorder.Width / grid.Bounds.Width;
        s.Window.Width += 300;
        // Waits until the share is within 0.01 of before and the panel has actually grown by more
        // than 150 px of the extra 300.
        await UiWait.Until(() => Math.Abs(s.PanelBorder.Width / grid.Bounds.Width - ratio) < 0.01 && s.PanelBorder.Width > before + 150);

        s.Preview.CloseCommand.Execute(null);
        await UiWait.Until(() => !s.PanelBorder.IsVisible);
    }

    [AvaloniaFact]
    public async Task Preview_of_an_object_deleted_meanwhile_shows_the_error_text()
    {
        await using var s = await PanelSession.OpenAsync(new() { ["gone.txt"] = U("soon deleted") });
        // Deleted after the list was loaded, so the key is still shown but the object is gone from
        // the server.
        await s.S3.DeleteObjectAsync(s.Bucket, "gone.txt");
        await s.SelectAsync("gone.txt");
        await UiWait.Until(() => s.Preview.ErrorText != null);
        Assert.Equal("对象不存在或已被删除", s.Preview.ErrorText);
        // The error has to be rendered visibly inside the panel, not only set on the view model.
        Assert.Contains(s.PanelBorder.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == s.Preview.ErrorText);
    }

    private static byte[] U(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Fills a solid rectangle and encodes it with the given options, giving an image of exactly w
    /// × h pixels.
    /// </summary>
    private static byte[] Encode(int w, int h, BitmapEncoderOptions format)
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize(w, h));
        using (var ctx = bitmap.CreateDrawingContext())
            ctx.FillRectangle(Brushes.SteelBlue, new Rect(0, 0, w, h));
        using var ms = new MemoryStream();
        bitmap.Save(ms, format);
        return ms.ToArray();
    }

    /// <summary>The main window of a fresh config with one account on the stand-in, inside a bucket of its own.</summary>
    private sealed class PanelSession : IAsyncDisposable
    {
        public required MainWindow Window { get; init; }
        public required SessionTabViewModel Tab { get; init; }
        public required S3Service S3 { get; init; }
        public required string Bucket { get; init; }
        public PreviewPanelViewModel Preview => Tab.Preview;
        /// <summary>
        /// Looked up by name on each access, so it always reflects the live visual tree.
        /// </summary>
        public Border PanelBorder => Window.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PreviewPanelBorder");

        public static async Task<PanelSession> OpenAsync(Dictionary<string, byte[]> objects, Action<PreviewSettings>? settings = null)
        {
            var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle: true);
            foreach (var (key, bytes) in objects)
                await s3.WriteObjectBytesAsync(bucket, key, bytes);

            // The shared value is saved so it can go back once this session's config is written
            // and the window is built.
            var sharedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A fresh temporary config directory gives the new AccountService an empty store, so
            // only this session's account exists.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("s3lite-preview-").FullName);
            var accounts = new AccountService();
            var account = accounts.AddAccount(S3TestServer.Account(pathStyle: true));
            var prefs = accounts.GetPreferences();
            settings?.Invoke(prefs.Preview);
            accounts.SavePreferences(prefs);
            // The window is created while the temporary config is in effect, so it loads this
            // account and the preview settings.
            var window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sharedConfig);
            window.Show();

            var vm = (MainWindowViewModel)window.DataContext!;
            // The session tab appears asynchronously after Show.
            await UiWait.Until(() => vm.SelectedSessionTab != null);
            var tab = vm.SelectedSessionTab!;
            await tab.DoConnectAsync(account);
            Assert.True(await tab.EnterBucketAsync(bucket));
            // The list is filled asynchronously; waiting for the full count ensures SelectAsync
            // can find every key.
            await UiWait.Until(() => tab.Objects.Count == objects.Count);
            return new PanelSession { Window = window, Tab = tab, S3 = s3, Bucket = bucket };
        }

        /// <summary>Selects the objects in the window's object list, as clicks would.</summary>
        public async Task SelectAsync(params string[] keys)
        {
            // Picks the ListBox bound to Tab.Objects by reference, since the window contains other
            // lists.
            var list = Window.GetVisualDescendants().OfType<ListBox>().Single(l => ReferenceEquals(l.ItemsSource, Tab.Objects));
            // Clearing first keeps an earlier selection from adding to the new one.
            list.SelectedItems!.Clear();
            foreach (var key in keys)
                list.SelectedItems.Add(Tab.Objects.Single(o => o.Key == key));
            // Waits until the view model's selection has caught up with the ListBox.
            await UiWait.Until(() => Tab.SelectedObjects.Count == keys.Length);
        }

        public ValueTask DisposeAsync()
        {
            // Closes the window and disposes the S3 service; the bucket itself is left on the
            // server.
            Window.Close();
            S3.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
