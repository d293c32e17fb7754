/*
 * Runs the app's main window headlessly through uploads, downloads, the transfer panel, the
 * transfer settings dialog, the failure toast and dragging objects out, against a local S3 test
 * server. Every test starts with OpenBucketAsync, which builds the window on a config folder under
 * the per-test temp directory, seeds a fresh bucket and enters it. Select and the tab's Handle*
 * methods then start transfers, and UiWait.Until polls the panel's tasks until they settle. The
 * window and S3 client live in fields so that Dispose can close them and delete the temp
 * directory. FolderPicker replaces the window's storage provider so the drag-out path gets a
 * folder without a dialog.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>
/// Issue 8: uploads, downloads and the transfer panel in the app's own window, against the S3 stand-in.
/// The pickers can't be driven headlessly; the tests call the view-model entry points the pickers hand their paths to.
/// </summary>
[Collection(nameof(UiCollection))]
public sealed class TransferPanelAppTests : IDisposable
{
    /// <summary>
    /// Scratch directory for local files, the config folder and download targets. xUnit builds a
    /// new instance for each test, so each test gets its own directory, and Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("s3lite-transfer-ui-").FullName;
    /// <summary>
    /// Set by OpenBucketAsync. It stays null if a test fails before that, which is why Dispose uses
    /// null-conditional calls.
    /// </summary>
    private MainWindow? _window;
    private S3Service? _s3;

    public void Dispose()
    {
        _window?.Close();
        _s3?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Bundles what the tests reach for: the window, its view model, the session tab, the client
    /// that seeded the bucket, and the bucket's name.
    /// </summary>
    private sealed record Session(MainWindow Window, MainWindowViewModel Vm, SessionTabViewModel Tab, S3Service S3, string Bucket)
    {
        public TransferPanelViewModel Panel => Vm.TransferPanel;
        /// <summary>
        /// Finds the object list by checking that its ItemsSource is the tab's own Objects
        /// collection, not by control name. First throws if the list is not yet in the visual tree.
        /// </summary>
        public ListBox ObjectList => Window.GetVisualDescendants().OfType<ListBox>().First(l => ReferenceEquals(l.ItemsSource, Tab.Objects));
    }

    /// <summary>
    /// Writes text to a path under _dir and creates any missing parent folders. For example,
    /// Local("pick/folder/sub/c.txt", "c") creates pick/folder/sub first. Returns the full path.
    /// </summary>
    private string Local(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The window as the app builds it on a fresh config folder holding one account; its session tab connects and opens a new bucket holding the given objects.</summary>
    private async Task<Session> OpenBucketAsync(bool pathStyle = true, params (string Key, byte[] Body)[] objects)
    {
        // XDG_CONFIG_HOME is redirected to _dir/config only while the account is written and the
        // window reads its config, then restored. This keeps the app's config inside the scratch
        // directory without changing the environment for later code.
        var shared = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        var account = new AccountService().AddAccount(S3TestServer.Account(pathStyle));
        _window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", shared);
        _window.Show();
        var vm = (MainWindowViewModel)_window.DataContext!;
        // The session tab appears asynchronously after Show, so the test polls for it rather than
        // reading it at once.
        await UiWait.Until(() => vm.SelectedSessionTab is not null, "session tab");

        // Each call gets a new bucket, so objects from other tests never show up in the list.
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        _s3 = s3;
        foreach (var (key, body) in objects)
        {
            // UploadFileAsync takes a path, so each body goes through the same seed.bin file,
            // which is overwritten once the previous upload has been awaited.
            var file = Path.Combine(_dir, "seed.bin");
            File.WriteAllBytes(file, body);
            await s3.UploadFileAsync(bucket, key, file);
        }
        var tab = vm.SelectedSessionTab!;
        await tab.DoConnectAsync(account);
        Assert.True(await tab.EnterBucketAsync(bucket));
        // Flushes queued dispatcher work so the list shows the bucket's objects before a test
        // selects rows.
        Dispatcher.UIThread.RunJobs();
        return new Session(_window, vm, tab, s3, bucket);
    }

    /// <summary>Selects the named objects in the object list, as clicking them does.</summary>
    private static void Select(Session s, params string[] names)
    {
        // Clears the ListBox's SelectedItems and adds the matching items, so the tab's
        // SelectedObjects updates through the binding as it does after a click. The count check
        // catches a misspelled name. Top-level names are used, such as "docs" for the folder
        // holding docs/a.txt.
        var list = s.ObjectList;
        list.SelectedItems!.Clear();
        foreach (var item in s.Tab.Objects.Where(o => names.Contains(o.Name)))
            list.SelectedItems.Add(item);
        Assert.Equal(names.Length, s.Tab.SelectedObjects.Count);
    }

    /// <summary>
    /// Assert.Single with a predicate fails on zero or on several tasks with the name. This is how
    /// a dropped file is shown to be queued only once.
    /// </summary>
    private static TransferTask Only(Session s, string name) => Assert.Single(s.Panel.Tasks, t => t.DisplayName == name);

    /// <summary>
    /// Centre of a control in window coordinates, used for pointer and drag input. The .Value
    /// throws if TranslatePoint finds no common visual root.
    /// </summary>
    private static Point Center(Visual v, Visual window) => v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), window)!.Value;

    /// <summary>
    /// Random content, so that comparing bytes after a download catches any corruption or
    /// truncation.
    /// </summary>
    private static byte[] Bytes(int size)
    {
        var b = new byte[size];
        Random.Shared.NextBytes(b);
        return b;
    }

    [AvaloniaFact]
    public async Task Files_and_a_folder_from_the_pickers_and_a_file_dropped_on_the_list_upload_and_appear()
    {
        var s = await OpenBucketAsync();
        var a = Local("pick/a.txt", "a");
        Local("pick/folder/b.txt", "b");
        Local("pick/folder/sub/c.txt", "c");
        // One picked file plus one picked folder. The folder expands to b.txt and sub/c.txt, so
        // together with the drop four tasks are expected.
        await s.Tab.HandleUploadPaths([a, Path.Combine(_dir, "pick/folder")]);

        // A file dragged in from the desktop and dropped on the object list.
        var dropped = Local("drop/dropped.txt", "dropped");
        // A drop carries storage items, so the file is first turned into an IStorageFile through
        // the window's storage provider.
        var file = await s.Window.StorageProvider.TryGetFileFromPathAsync(new Uri(dropped));
        Assert.NotNull(file);
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        var at = Center(s.ObjectList, s.Window);
        // Enter, over and drop are sent in that order, as a real drag would send them, all at the
        // list's centre.
        foreach (var kind in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            s.Window.DragDrop(at, kind, data, DragDropEffects.Copy, RawInputModifiers.None);

        // Four tasks means one per file: a.txt, folder/b.txt, folder/sub/c.txt and dropped.txt.
        // The folder produces no task of its own.
        await UiWait.Until(() => s.Panel.Tasks.Count == 4 && s.Panel.Tasks.All(t => t.Status == TransferStatus.Completed), "four uploads");
        // The uploaded folder shows in the list as a single entry named "folder".
        await UiWait.Until(() => new[] { "a.txt", "folder", "dropped.txt" }.All(n => s.Tab.Objects.Any(o => o.Name == n)), "objects listed");
        // The drop reaches the list and the page under it; it is uploaded once.
        Only(s, "dropped.txt");
        var keys = await s.S3.ListAllObjectKeysAsync(s.Bucket, "");
        // Assert.Subset takes the bucket's keys as the superset, so each of the four uploaded keys
        // must be present.
        Assert.Subset(keys.ToHashSet(), new HashSet<string> { "a.txt", "folder/b.txt", "folder/sub/c.txt", "dropped.txt" });
        Assert.Equal("c"u8.ToArray(), await s.S3.ReadObjectBytesAsync(s.Bucket, "folder/sub/c.txt"));
    }

    [AvaloniaFact]
    public async Task Selected_files_and_a_folder_download_into_the_picked_folder_and_a_clashing_name_is_renamed()
    {
        var s = await OpenBucketAsync(true, ("hello.txt", "remote hello"u8.ToArray()), ("Report.txt", "remote report"u8.ToArray()),
            ("docs/a.txt", "aaa"u8.ToArray()), ("docs/sub/b.txt", "bbb"u8.ToArray()));
        var target = Path.Combine(_dir, "target");
        // Local clashes: hello.txt matches a remote name exactly, while report.txt differs from
        // Report.txt only in letter case.
        Local("target/hello.txt", "local hello");
        Local("target/report.txt", "local report");

        Select(s, "hello.txt", "Report.txt", "docs");
        await s.Tab.HandleDownloadPath(target);
        // Four tasks: hello.txt, Report.txt, docs/a.txt and docs/sub/b.txt. The selected docs
        // folder expands to its two files.
        await UiWait.Until(() => s.Panel.Tasks.Count == 4 && s.Panel.Tasks.All(t => t.Status == TransferStatus.Completed), "four downloads");

        string Read(string rel) => File.ReadAllText(Path.Combine(target, rel));
        Assert.Equal("local hello", Read("hello.txt"));
        // The clashing download is written as hello(1).txt, with the counter before the extension,
        // and the local file is left alone.
        Assert.Equal("remote hello", Read("hello(1).txt"));
        // Names differing only by case are distinct files here (case-sensitive file system): nothing is overwritten.
        Assert.Equal("local report", Read("report.txt"));
        Assert.Equal("remote report", Read("Report.txt"));
        Assert.Equal("aaa", Read("docs/a.txt"));
        Assert.Equal("bbb", Read("docs/sub/b.txt"));
    }

    [AvaloniaFact]
    public async Task Panel_cancels_retries_filters_removes_clears_and_folds()
    {
        // Virtual-hosted style: a cancelled download discards its partial file and the retry starts again from 0.
        var body = Bytes(3 * 1024 * 1024);
        // Passing false selects virtual-hosted addressing. The 3 MiB body is big enough to still
        // be in progress while throttled.
        var s = await OpenBucketAsync(false, ("big.bin", body), ("gone.txt", "back"u8.ToArray()), ("small.txt", "small"u8.ToArray()));
        var target = Path.Combine(_dir, "target");
        Directory.CreateDirectory(target);
        // The third value throttles downloads so the cancel lands mid-transfer. Setting it back to
        // 0 further down lets the retry finish.
        s.Panel.ApplySettings(3, 0, 1024);

        Select(s, "big.bin");
        await s.Tab.HandleDownloadPath(target);
        // Waits for the first bytes, so the cancel hits a partial download rather than a queued
        // task.
        await UiWait.Until(() => s.Panel.Tasks.Count == 1 && s.Panel.Tasks[0].TransferredBytes > 0, "download under way");
        var big = s.Panel.Tasks[0];
        Assert.EndsWith("%", big.RightTopText);
        s.Panel.CancelTaskCommand.Execute(big.Id);
        // A cancelled task counts in FailedCount, in line with the Failed filter, which also
        // matches Cancelled.
        await UiWait.Until(() => big.Status == TransferStatus.Cancelled && s.Panel.FailedCount == 1, "cancelled");
        // The partial file lives at LocalPath plus ".s3lite_tmp". It is gone after the cancel, so
        // nothing is left to resume from.
        Assert.False(File.Exists(big.LocalPath + ".s3lite_tmp"));
        s.Panel.RetryTaskCommand.Execute(big.Id);
        // With no temp file kept, the retry starts from offset 0.
        Assert.Equal(0, big.ResumeOffsetBytes);
        s.Panel.ApplySettings(3, 0, 0);
        await UiWait.Until(() => big.Status == TransferStatus.Completed, "download again");
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(target, "big.bin")));
        Assert.False(File.Exists(big.LocalPath + ".s3lite_tmp"));

        // gone.txt is deleted on the server after listing: its download fails; put back, "retry all" fetches it.
        await s.S3.DeleteObjectAsync(s.Bucket, "gone.txt");
        Select(s, "gone.txt", "small.txt");
        await s.Tab.HandleDownloadPath(target);
        // Three tasks now: big.bin from before, plus gone.txt (failed) and small.txt (completed).
        await UiWait.Until(() => s.Panel.Tasks.Count == 3 && s.Panel.FailedCount == 1 && s.Panel.CompletedCount == 2, "one failed");
        var gone = Only(s, "gone.txt");
        Assert.Equal("失败", gone.RightTopText);
        var counts = () => s.Panel.FilterOptions.ToDictionary(o => o.Kind, o => o.Count);
        // Expected filter counts: All 3; Active 0, since nothing is queued or running; Completed 2
        // (big.bin, small.txt); Failed 1 (gone.txt).
        Assert.Equal(new Dictionary<TransferFilterKind, int> { [TransferFilterKind.All] = 3, [TransferFilterKind.Active] = 0,
            [TransferFilterKind.Completed] = 2, [TransferFilterKind.Failed] = 1 }, counts());
        s.Panel.SetFilterCommand.Execute(TransferFilterKind.Failed);
        // FilteredTasks follows the filter chosen by SetFilterCommand.
        Assert.Equal([gone], s.Panel.FilteredTasks);
        s.Panel.SetFilterCommand.Execute(TransferFilterKind.Completed);
        Assert.Equal(2, s.Panel.FilteredTasks.Count);

        // Putting the object back under the same key lets the retried download succeed.
        await s.S3.UploadFileAsync(s.Bucket, "gone.txt", Local("back.txt", "back"));
        s.Panel.RetryAllCommand.Execute(null);
        await UiWait.Until(() => gone.Status == TransferStatus.Completed && s.Panel.CompletedCount == 3, "retried");
        Assert.Equal("back", File.ReadAllText(Path.Combine(target, "gone.txt")));

        // Rows render in the panel once it unfolds; the panel folds again.
        s.Panel.SetFilterCommand.Execute(TransferFilterKind.All);
        // The panel is found by control name, and only text blocks inside it count as rows.
        var root = s.Window.FindControl<Border>("TransferPanelRoot")!;
        // IsEffectivelyVisible is checked so text still in the tree of a folded panel does not
        // count as shown.
        bool RowShown(string text) => root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);
        // The panel starts folded, so rows appear only after the toggle.
        Assert.False(s.Panel.IsExpanded);
        s.Panel.TogglePanelCommand.Execute(null);
        await UiWait.Until(() => RowShown("small.txt") && RowShown(gone.RightBottomText), "rows shown");
        s.Panel.TogglePanelCommand.Execute(null);
        await UiWait.Until(() => !RowShown("small.txt"), "panel folded");

        // Removes the single finished big.bin row by its Id, leaving gone.txt and small.txt.
        s.Panel.RemoveTaskCommand.Execute(big.Id);
        await UiWait.Until(() => s.Panel.Tasks.Count == 2 && !s.Panel.Tasks.Contains(big), "row removed");
        // The two rows left are both completed, so clearing completed tasks empties the list and
        // ShowNoTasks becomes true.
        s.Panel.ClearCompletedCommand.Execute(null);
        await UiWait.Until(() => s.Panel.Tasks.Count == 0 && s.Panel.ShowNoTasks, "cleared");
    }

    [AvaloniaFact]
    public async Task Transfer_settings_dialog_applies_concurrency_and_limits_and_keeps_them_in_preferences()
    {
        var s = await OpenBucketAsync();
        // Opens the dialog, fills in the concurrency and both limits, and clicks save. It returns
        // the dialog so the caller can tell it apart from any window that opens next.
        async Task<Window> SaveSettingsAsync(int concurrent, string upload, string download)
        {
            s.Panel.OpenTransferSettingsCommand.Execute(null);
            await UiWait.Until(() => s.Window.OwnedWindows.Count == 1, "settings dialog");
            var dialog = s.Window.OwnedWindows[0];
            // Three text boxes means the NumericUpDown's inner box plus the two limit boxes. The
            // inner one is filtered out below by its TemplatedParent.
            await UiWait.Until(() => dialog.GetVisualDescendants().OfType<TextBox>().Count() == 3, "dialog fields");
            dialog.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = concurrent;
            var limits = dialog.GetVisualDescendants().OfType<TextBox>().Where(t => t.TemplatedParent is not NumericUpDown).ToList();
            // The limits are taken in visual order: upload first, download second.
            limits[0].Text = upload;
            limits[1].Text = download;
            // The save button is found by its caption, and Click is raised directly on it.
            dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "保存")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return dialog;
        }
        (int, double, double) Preferences()
        {
            // Reads the preferences back from the same config folder by redirecting
            // XDG_CONFIG_HOME as OpenBucketAsync does.
            var shared = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            var prefs = new AccountService().GetPreferences();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", shared);
            return (prefs.MaxConcurrentTransfers, prefs.UploadSpeedLimitKBs, prefs.DownloadSpeedLimitKBs);
        }

        await SaveSettingsAsync(5, "300", "0.5");
        await UiWait.Until(() => s.Panel.MaxConcurrentTransfers == 5, "settings applied");
        var service = S3Lite.App.App.TransferService;
        Assert.Equal(5, service.MaxConcurrent);
        // Limits are entered in KB/s and applied in bytes per second: 300 becomes 300 × 1024 =
        // 307200, and 0.5 becomes 512.
        Assert.Equal(300 * 1024, service.UploadLimiter.LimitBytesPerSecond);
        Assert.Equal(512, service.DownloadLimiter.LimitBytesPerSecond);
        // The preferences keep the decimal 0.5 exactly as entered, not the converted byte rate.
        Assert.Equal((5, 300d, 0.5d), Preferences());

        // A limit over the policy's maximum is refused with its message, and nothing is saved.
        var refused = await SaveSettingsAsync(4, "20000000", "0.5");
        // The refusal is a new owned window, told apart from the settings dialog returned by the
        // helper.
        await UiWait.Until(() => s.Window.OwnedWindows.Count == 1 && s.Window.OwnedWindows[0] != refused, "refusal shown");
        var message = s.Window.OwnedWindows[0];
        Assert.Contains(message.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "限速最大为 9,999,999 KB/s");
        message.Close();
        // Lets the close finish before the preferences are read.
        Dispatcher.UIThread.RunJobs();
        // The refused save left everything unchanged: concurrency is still 5, not the 4 entered.
        Assert.Equal((5, 300d, 0.5d), Preferences());
        Assert.Equal(5, service.MaxConcurrent);

        // The kept decimal limit is shown again as it was saved.
        s.Panel.OpenTransferSettingsCommand.Execute(null);
        // On reopening, a limit box shows "0.5" again, meaning the saved decimal value
        // round-trips.
        await UiWait.Until(() => s.Window.OwnedWindows.Count == 1 && s.Window.OwnedWindows[0] != message
            && s.Window.OwnedWindows[0].GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == "0.5"), "0.5 shown again");
        s.Window.OwnedWindows[0].Close();
    }

    [AvaloniaFact]
    public async Task A_failed_transfer_shows_the_toast_which_hides_by_itself_or_when_tapped()
    {
        // The object is seeded and then deleted, so its download fails and raises the toast.
        var s = await OpenBucketAsync(true, ("gone.txt", "x"u8.ToArray()));
        await s.S3.DeleteObjectAsync(s.Bucket, "gone.txt");
        var toast = s.Window.FindControl<Border>("TransferFailToast")!;
        Select(s, "gone.txt");
        await s.Tab.HandleDownloadPath(Path.Combine(_dir, "target"));
        await UiWait.Until(() => toast.IsVisible, "toast shown");
        Assert.Equal("下载失败 · gone.txt", s.Window.FindControl<TextBlock>("TransferFailToastTitle")!.Text);
        // The toast hides after a delay without any input, so the test polls instead of asserting
        // at once.
        await UiWait.Until(() => !toast.IsVisible, "toast hidden by itself");

        // The object is still missing, so the retry fails again and shows the toast again.
        s.Panel.RetryTaskCommand.Execute(Only(s, "gone.txt").Id);
        await UiWait.Until(() => toast.IsVisible, "toast shown again");
        var at = Center(toast, s.Window);
        // A press and release on the toast hides it right away. The assertion after it does not
        // wait.
        s.Window.MouseDown(at, MouseButton.Left);
        s.Window.MouseUp(at, MouseButton.Left);
        Assert.False(toast.IsVisible);
    }

    [AvaloniaFact]
    public async Task Dragging_objects_out_of_the_list_takes_the_folder_picker_path_off_Windows()
    {
        var s = await OpenBucketAsync(true, ("a.txt", "a"u8.ToArray()), ("docs/b.txt", "b"u8.ToArray()));
        var target = Directory.CreateDirectory(Path.Combine(_dir, "dropped")).FullName;
        // Swaps in a provider whose folder picker answers with target, so the drag-out path can
        // finish headlessly.
        FolderPicker.Install(s.Window, target);
        Select(s, "a.txt", "docs");
        // Lets the list create its rows, so the ListBoxItem for a.txt can be found.
        Dispatcher.UIThread.RunJobs();
        var row = s.ObjectList.GetVisualDescendants().OfType<ListBoxItem>().First(i => (i.DataContext as S3ObjectItem)?.Name == "a.txt");
        var at = Center(row, s.Window);
        var tip = s.Window.FindControl<Border>("DragDownloadTip")!;
        s.Window.MouseDown(at, MouseButton.Left);
        // Moving 40 pixels down and right with the left button held turns the press into a drag.
        s.Window.MouseMove(at + new Point(40, 40), RawInputModifiers.LeftMouseButton);
        // No OLE virtual-file drag here: the tip asks the user to release and pick a folder.
        Assert.True(tip.IsVisible);
        Assert.Equal("松开鼠标选择保存位置", s.Window.FindControl<TextBlock>("DragDownloadTipText")!.Text);
        // Releasing asks the installed picker for a folder and downloads the selection into it,
        // then hides the tip.
        s.Window.MouseUp(at + new Point(40, 40), MouseButton.Left);
        Assert.False(tip.IsVisible);
        // Both objects selected at the press are downloaded into the picked folder, though the list narrowed its selection.
        await UiWait.Until(() => s.Panel.CompletedCount == 2, "both downloads");
        Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(target, "docs", "b.txt")));
    }

    /// <summary>The folder picker, which has no headless implementation: it answers with one folder.</summary>
    public class FolderPicker : DispatchProxy
    {
        /// <summary>
        /// The value returned for every intercepted call that is answered.
        /// </summary>
        private object? _answer;

        /// <summary>
        /// Builds two proxies: an IStorageFolder whose Path getter returns the folder as a Uri, and
        /// an IStorageProvider whose OpenFolderPickerAsync returns a finished task holding that
        /// folder. It then writes the provider into TopLevel's private _storageProvider field by
        /// reflection, so StorageProvider returns it.
        /// </summary>
        public static void Install(TopLevel top, string folder)
        {
            // DispatchProxy.Create returns the interface type, so a cast through object is needed
            // to reach the proxy instance and set its answer.
            var picked = Create<IStorageFolder, FolderPicker>();
            ((FolderPicker)(object)picked)._answer = new Uri(folder);
            var provider = Create<IStorageProvider, FolderPicker>();
            ((FolderPicker)(object)provider)._answer = Task.FromResult<IReadOnlyList<IStorageFolder>>([picked]);
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(top, provider);
        }

        /// <summary>
        /// Only the folder picker call and the Path getter are answered. Any other member throws
        /// NotSupportedException with its name, so an unexpected call shows up in the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => method!.Name is "OpenFolderPickerAsync" or "get_Path" ? _answer : throw new NotSupportedException(method.Name);
    }
}
