/*
 * Drives the main window headlessly through Avalonia against a live S3 server. Each test builds
 * the window over a fresh config folder holding only the named accounts, connects a tab by
 * searching for one account card, and then works the tab with the keyboard, simulated clicks and
 * dialog buttons. The tests check both the view models (tabs, prefix, selection, loading state)
 * and what is on screen (cards, rows, breadcrumbs, tips). The static helpers at the end find
 * controls by placeholder, tooltip, class, name or data type. They poll through UiWait until the
 * UI settles, because every action updates the window asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.Controls;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>Session tabs (issue 7): each job driven through the main window against the S3 stand-in.</summary>
[Collection(nameof(UiCollection))]
public class SessionTabTests : IDisposable
{
    // Secrets are decrypted with the config folder's salt when used, so the folder stays set for the whole test.
    private readonly string? _sharedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// Puts back the config folder read when the test class was built, because OpenAsync points the
    /// variable at a new temporary folder for each test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _sharedConfig);

    [AvaloniaFact]
    public async Task New_tab_lists_searchable_accounts_a_card_connects_and_closing_the_last_tab_opens_another()
    {
        // Both names contain "moto-", so each card is told apart only by its full name when
        // ConnectAsync searches for it.
        var (w, vm) = await OpenAsync("moto-one", "moto-two");
        // Ctrl+N must add a second tab that again shows both account cards; the first tab keeps
        // its own copy.
        w.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        await UiWait.Until(() => vm.Tabs.Count == 2 && Cards(w).Count == 2, "Ctrl+N opens a tab with both account cards");
        // A disconnect while the connection is still being made leaves the tab unconnected, with no error.
        var attempt = vm.SelectedSessionTab!.DoConnectAsync(vm.SelectedSessionTab.AvailableAccounts[0]);
        await vm.SelectedSessionTab.DisconnectAsync();
        // Awaiting the abandoned attempt here makes any exception it throws fail the test.
        await attempt;
        // The two values are compared as one tuple, so a failure shows both of them together.
        Assert.Equal((true, "已断开"), (vm.SelectedSessionTab.IsUnconnected, vm.SelectedSessionTab.StatusBarText));
        var tab = await ConnectAsync(w, vm, "moto-two");
        Assert.Equal("moto-two", tab.TabTitle);
        // The tab header holds exactly one Ellipse, its status dot; Single throws if there are
        // none or several.
        var dot = TabHeader(w, tab).GetVisualDescendants().OfType<Ellipse>().Single();
        // A Fill that is not a solid brush gives null, which never matches, so the wait goes on
        // until the green brush is set.
        await UiWait.Until(() => (dot.Fill as ISolidColorBrush)?.Color == Color.Parse("#22C55E"), "the tab's dot turns green");

        // Ctrl+W closes the selected, connected tab and leaves the first, unconnected one.
        w.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        await UiWait.Until(() => vm.Tabs.Count == 1, "Ctrl+W closes the tab");
        // This closes the only remaining tab, which must be replaced instead of leaving the window
        // with no tabs.
        w.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        await UiWait.Until(() => vm.Tabs.Count == 1 && vm.SelectedSessionTab is { IsUnconnected: true } t && t != tab
            && !vm.Tabs.Contains(tab), "closing the last tab opens a new one");
        // Closing the window ends the UI state of this test before the collection's next test
        // starts.
        w.Close();
    }

    [AvaloniaFact]
    public async Task Buckets_list_search_create_enter_and_delete_from_the_page()
    {
        // The argument true selects path-style addressing. The bucket gets one object so that
        // deleting it later fails with the server's not-empty error.
        var (s3, full) = await S3TestServer.ConnectWithBucketAsync(true);
        await s3.WriteObjectBytesAsync(full, "k.txt", [1]);
        var (w, vm) = await OpenAsync("moto");
        var tab = await ConnectAsync(w, vm, "moto");
        await UiWait.Until(() => tab.Buckets.Any(b => b.Name == full), "the bucket list loads");
        // Searching by the bucket's full name narrows the cards to one, because other test buckets
        // may share the server.
        SearchBox(w, "搜索桶名称...").Text = full;
        await UiWait.Until(() => BucketCards(w).Count == 1, "search narrows the list");

        // An invalid name shows the program's message, each time it is entered; a valid one is created.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Each round opens the create dialog again, so the validation message must appear on
            // every attempt and not only on the first.
            Click(w, Find<Button>(w, b => b.Content as string == "新建桶"));
            Find<TextBox>(await DialogAsync(w), _ => true).Text = "Bad_Name";
            // The first press submits the name; the second press below closes the error dialog
            // that it opens.
            await PressAsync(w, "确定");
            Assert.Contains("桶名称只能包含小写字母、数字、连字符和点", Texts(await DialogAsync(w)));
            await PressAsync(w, "确定");
        }
        // A new unique name is used so that the create cannot collide with a bucket already on the
        // server.
        var fresh = S3TestServer.NewBucketName();
        Click(w, Find<Button>(w, b => b.Content as string == "新建桶"));
        Find<TextBox>(await DialogAsync(w), _ => true).Text = fresh;
        // The first press creates the bucket and the second closes the dialog that follows it. The
        // bucket list is already updated by the time both have closed.
        await PressAsync(w, "确定");
        await PressAsync(w, "确定");
        Assert.Contains(tab.Buckets, b => b.Name == fresh);

        // Enter by tap, back up, enter through the context menu.
        await EnterAsync(w, tab, fresh);
        // ToolButton finds the button by its tooltip text, because the toolbar buttons show no
        // text content.
        Click(w, ToolButton(w, "上一级"));
        await UiWait.Until(() => tab.IsBucketView, "up returns to the bucket list");
        SearchBox(w, "搜索桶名称...").Text = full;
        await UiWait.Until(() => BucketCards(w).Count == 1, "search finds the bucket");
        // MenuClick raises the menu item's Click directly and does not tap the card, so this
        // checks the "打开" path separately from the tap that EnterAsync uses.
        MenuClick(BucketCards(w)[0], "打开");
        await UiWait.Until(() => !tab.IsBucketView && tab.CurrentBucketName == full, "the context menu enters the bucket");
        Click(w, ToolButton(w, "上一级"));
        await UiWait.Until(() => tab.IsBucketView && BucketCards(w).Count == 1, "back on the bucket list");

        // A non-empty bucket's error is shown; an empty one goes after the confirmation.
        MenuClick(BucketCards(w)[0], "删除桶");
        // The first dialog is the confirmation; confirming sends the delete, and the server
        // refuses because the bucket still holds k.txt.
        await PressAsync(w, "删除");
        // "not empty" is matched inside the server's message, which the app shows as it is.
        Assert.Contains(Texts(await DialogAsync(w)), t => t.Contains("not empty"));
        await PressAsync(w, "确定");
        // The search is switched to the empty bucket so that the only card left is the one to
        // delete.
        SearchBox(w, "搜索桶名称...").Text = fresh;
        await UiWait.Until(() => BucketCards(w).Count == 1, "search finds the new bucket");
        MenuClick(BucketCards(w)[0], "删除桶");
        // Confirm, then close the result dialog. The delete is done before the second dialog
        // opens, so the asserts below can read Buckets directly.
        await PressAsync(w, "删除");
        await PressAsync(w, "确定");
        Assert.DoesNotContain(tab.Buckets, b => b.Name == fresh);
        Assert.Contains(tab.Buckets, b => b.Name == full);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Browse_folders_up_refresh_breadcrumbs_search_and_columns()
    {
        // The three keys make two folder levels: the root lists "a" and root.txt, and "a/" lists
        // "b" and top.txt.
        var (w, vm, tab, s3, bucket) = await OpenInBucketAsync("a/b/deep.txt", "a/top.txt", "root.txt");
        await DoubleClickRowAsync(w, tab, "a");
        await DoubleClickRowAsync(w, tab, "b");
        Assert.Equal("a/b/", tab.CurrentPrefix);
        // The visible buttons of the breadcrumb panel, in order from the root down to the current
        // folder.
        var crumbs = Find<BreadcrumbFitPanel>(w, _ => true).GetVisualDescendants().OfType<Button>().ToList();
        Assert.Equal(["Buckets", bucket, "a", "b"], crumbs.Select(b => b.Content as string));
        // Clicking the last crumb, the current folder, copies its path instead of navigating, so
        // the prefix stays "a/b/".
        Click(w, crumbs[3]);
        await UiWait.Until(() => CopyTip(w) == $"已复制路径: {bucket}/a/b/", "the current crumb copies the path");
        Click(w, crumbs[2]);
        // A crumb that is not the last one navigates. "a/" holds folder "b" and top.txt, which
        // gives two rows.
        await UiWait.Until(() => tab.CurrentPrefix == "a/" && Rows(w).Count == 2, "a crumb navigates");
        Click(w, ToolButton(w, "上一级"));
        // Back at the root there are again two rows: "a" and root.txt.
        await UiWait.Until(() => tab.CurrentPrefix == "" && Rows(w).Count == 2, "up goes to the parent");

        // The object is written behind the app's back, so only a reload can make it appear.
        await s3.WriteObjectBytesAsync(bucket, "new.txt", [1]);
        w.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        await UiWait.Until(() => Rows(w).Any(r => ((S3ObjectItem)r.DataContext!).Name == "new.txt"), "F5 refreshes");

        w.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        await UiWait.Until(() => w.FocusManager?.GetFocusedElement() is TextBox { PlaceholderText: "搜索当前目录..." }, "Ctrl+F focuses the search box");
        // Typed text goes to the focused search box. Of a, root.txt and new.txt, only "root.txt"
        // contains "oo", ignoring case, so one row is left.
        w.KeyTextInput("OO");
        await UiWait.Until(() => Rows(w).Count == 1, "search filters the objects");
        var name = Rows(w)[0].GetVisualDescendants().OfType<HighlightTextBlock>().Single();
        // The highlighted run is the lowercase "oo" from the name itself, not the uppercase text
        // that was typed, and it is bold.
        Assert.Contains(name.Inlines!.OfType<Run>(), r => r.Text == "oo" && r.FontWeight == FontWeight.Bold);

        // The preview narrows the list; dragging its splitter left hides the time column, then the size column.
        Click(w, Rows(w)[0]);
        await UiWait.Until(() => tab.Preview.IsVisible, "selecting a file opens the preview");
        var splitter = Find<GridSplitter>(w, _ => true);
        // The grip point is 2 px in from the splitter's left edge and 40 px down, translated into
        // window coordinates for the pointer events.
        var p = splitter.TranslatePoint(new Point(2, 40), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        // The drag moves left in ten steps of 60 px, 600 px in total, so the splitter follows a
        // series of moves instead of one jump.
        for (int x = 1; x <= 10; x++) w.MouseMove(p - new Point(x * 60, 0));
        w.MouseUp(p - new Point(600, 0), MouseButton.Left);
        // Both columns hide once the list gets narrow enough; the time column goes first and then
        // the size column.
        await UiWait.Until(() => !tab.ShowTimeColumn && !tab.ShowSizeColumn, "the columns follow the list's width");

        // A disconnect while a listing is in flight ends the loading state.
        w.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        // The F5 listing has started but not finished, so the tab is loading when this check runs.
        Assert.True(tab.IsLoading);
        // The disconnect must clear the loading flag itself, without waiting for the abandoned
        // listing to end.
        await tab.DisconnectAsync();
        Assert.False(tab.IsLoading);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Jump_layer_completes_paths_jumps_and_shows_the_error_for_a_missing_path()
    {
        // The key makes a three-level path, so completion and jumping can go more than one folder
        // deep.
        var (w, vm, tab, _, _) = await OpenInBucketAsync("a/b/c/deep.txt");
        w.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control);
        await UiWait.Until(() => tab.IsJumpLayerOpen && N<TextBox>(w, "JumpPathBoxRoot").IsFocused, "Ctrl+L opens the jump layer");
        N<TextBox>(w, "JumpPathBoxRoot").Text = "a/b";
        await UiWait.Until(() => N<Popup>(w, "JumpCompletionPopupRoot").IsOpen, "completions open");
        // "a/b" has exactly one completion, the folder "a/b/", with a trailing slash.
        Assert.Equal(["a/b/"], N<ListBox>(w, "JumpCompletionListRoot").ItemsSource!.Cast<string>());
        N<TextBox>(w, "JumpPathBoxRoot").Text = "a/b/c";
        await UiWait.Until(() => N<Popup>(w, "JumpCompletionPopupRoot").IsOpen, "completions follow the text");
        // The jump to "a/b/c" lands on "a/b/c/", with the slash added, and closes the layer.
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await UiWait.Until(() => tab.CurrentPrefix == "a/b/c/" && !tab.IsJumpLayerOpen, "Enter jumps and closes the layer");

        // The layer also opens from the toolbar button, and this time the jump is clicked instead
        // of using Enter.
        Click(w, ToolButton(w, "跳转到路径"));
        await UiWait.Until(() => tab.IsJumpLayerOpen, "the toolbar button opens the layer");
        N<TextBox>(w, "JumpPathBoxRoot").Text = "no/such";
        Click(w, Find<Button>(w, b => b.Content as string == "跳转"));
        await UiWait.Until(() => N<Border>(w, "JumpErrorBoxRoot").IsVisible, "a missing path shows the layer's error");
        Assert.Contains("不存在对应路径: no/such", N<TextBlock>(w, "JumpErrorTextRoot").Text);
        // A failed jump leaves the tab in the folder where it already was.
        Assert.Equal("a/b/c/", tab.CurrentPrefix);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Copy_path_button_shows_the_tip_inside_the_window()
    {
        var (w, vm, tab, _, bucket) = await OpenInBucketAsync("a/x.txt");
        await DoubleClickRowAsync(w, tab, "a");
        Click(w, ToolButton(w, "复制当前路径"));
        await UiWait.Until(() => CopyTip(w) == $"已复制路径: {bucket}/a/", "the copy tip shows the path");
        // The tip sits on a Canvas. Measuring with unlimited space gives its natural width, so the
        // check below uses the full text width and not a clipped one.
        N<Border>(w, "CopyTipBorder").Measure(Size.Infinity);
        // The right edge of the tip, its left position plus its width, must not go past the
        // window's width.
        Assert.True(Canvas.GetLeft(N<Border>(w, "CopyTipBorder")) + N<Border>(w, "CopyTipBorder").DesiredSize.Width <= w.Bounds.Width);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Create_folder_dialog_takes_nested_names_and_the_placeholder_option()
    {
        var (w, vm, tab, s3, bucket) = await OpenInBucketAsync("root.txt");
        Click(w, Find<Button>(w, b => b.Content as string == "新建文件夹"));
        // Nested names create every level at once. The root then lists only the top folder "x",
        // and the placeholder option is on unless it is unchecked.
        Find<TextBox>(await DialogAsync(w), _ => true).Text = "x/y/z";
        await PressAsync(w, "创建");
        await UiWait.Until(() => Rows(w).Any(r => ((S3ObjectItem)r.DataContext!).Name == "x"), "the new folder is listed");
        // With the placeholder option on, the deepest folder gets an _empty_dir_ object, so it
        // exists on the server as a real key.
        Assert.True(await s3.ObjectExistsAsync(bucket, "x/y/z/_empty_dir_"));

        Click(w, Find<Button>(w, b => b.Content as string == "新建文件夹"));
        var dialog = await DialogAsync(w);
        Find<TextBox>(dialog, _ => true).Text = "p/q";
        // The dialog has one CheckBox, the placeholder option. Unchecking it leaves the folder as
        // a bare marker key.
        Find<CheckBox>(dialog, _ => true).IsChecked = false;
        await PressAsync(w, "创建");
        await UiWait.Until(() => Rows(w).Any(r => ((S3ObjectItem)r.DataContext!).Name == "p"), "the second folder is listed");
        // Without the placeholder, "p/q/" is the only key under "p/"; there is no marker for "p/"
        // itself and no file inside it.
        Assert.Equal(["p/q/"], await s3.ListAllObjectKeysAsync(bucket, "p/"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Delete_key_removes_selected_objects_and_folders_after_the_confirmation_lists_them()
    {
        var (w, vm, tab, s3, bucket) = await OpenInBucketAsync("d1/inner.txt", "f.txt", "keep.txt");
        // The plain click selects "d1"; the Ctrl-click adds f.txt to the selection instead of
        // replacing it.
        Click(w, Row(w, "d1"));
        Click(w, Row(w, "f.txt"), RawInputModifiers.Control);
        await UiWait.Until(() => tab.SelectedObjects.Count == 2, "two rows selected");
        w.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        // The confirmation dialog must name both the folder and the file before anything is
        // deleted.
        var texts = Texts(await DialogAsync(w));
        Assert.Contains("d1", texts);
        Assert.Contains("f.txt", texts);
        await PressAsync(w, "删除");
        await UiWait.Until(() => Rows(w).Count == 1, "the list keeps only the other object");
        // Listing every key from the root shows that d1/inner.txt went with its folder, and only
        // keep.txt is left.
        Assert.Equal(["keep.txt"], await s3.ListAllObjectKeysAsync(bucket, ""));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Tabs_on_different_accounts_keep_their_own_place_and_the_status_bar_follows()
    {
        // Both buckets are on one server, and both accounts below point at it; only their names
        // differ.
        var (s3, first) = await S3TestServer.ConnectWithBucketAsync(true);
        var second = S3TestServer.NewBucketName();
        await s3.CreateBucketAsync(second);
        await s3.WriteObjectBytesAsync(first, "x/one.txt", [1]);
        await s3.WriteObjectBytesAsync(second, "two.txt", [1]);
        // The two accounts are reached through separate tabs, each with its own connection.
        var (w, vm) = await OpenAsync("acc-a", "acc-b");
        var tabA = await ConnectAsync(w, vm, "acc-a");
        await EnterAsync(w, tabA, first);
        // Tab A ends in "x/" so that its place can be checked after the other tab has been in use.
        await DoubleClickRowAsync(w, tabA, "x");
        w.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        await UiWait.Until(() => vm.Tabs.Count == 2 && Cards(w).Count == 2, "a second tab");
        var tabB = await ConnectAsync(w, vm, "acc-b");
        await EnterAsync(w, tabB, second);

        // The status TextBlock is found by its current text and then kept as a reference, so later
        // checks read the same control after the tab switches.
        var status = Find<TextBlock>(w, t => t.Text == vm.StatusText);
        Click(w, TabHeader(w, tabA));
        // Tab A's only row is one.txt; the two rows of tab B must not be left on screen.
        await UiWait.Until(() => vm.SelectedSessionTab == tabA && Rows(w).Count == 1, "the first tab is shown again");
        Assert.Equal("x/", tabA.CurrentPrefix);
        Assert.Equal("one.txt", ((S3ObjectItem)Rows(w)[0].DataContext!).Name);
        Assert.Contains($"{first}/x/", status.Text);
        Click(w, TabHeader(w, tabB));
        await UiWait.Until(() => vm.SelectedSessionTab == tabB && status.Text!.Contains($"{second}/"), "the status bar follows");
        // Each tab keeps the account it connected with, whichever tab was used last.
        Assert.Equal(("acc-a", "acc-b"), (tabA.CurrentAccount!.Name, tabB.CurrentAccount!.Name));
        w.Close();
    }

    // ---- helpers: the window as Program builds it, over a fresh config folder holding the given accounts ----

    private static async Task<(MainWindow, MainWindowViewModel)> OpenAsync(params string[] accounts)
    {
        // Checked before any environment change, so a test that cannot run leaves the config
        // folder unchanged.
        S3TestServer.RequireUrl();
        // A fresh folder per test, so the account store holds only the accounts passed in. Dispose
        // puts back the previous value afterwards.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("s3lite-tabs-").FullName);
        // Created after the variable is set, so the accounts are saved in the new folder, which
        // the window reads when it is built.
        var store = new AccountService();
        foreach (var name in accounts)
        {
            // Every account has the same path-style server settings and differs only in the name
            // given.
            var account = S3TestServer.Account(true);
            account.Name = name;
            store.AddAccount(account);
        }
        // The window is built the same way the app builds it, so the view model and its bindings
        // are the real ones.
        var w = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        w.Show();
        var vm = (MainWindowViewModel)w.DataContext!;
        // The first tab is ready once one card is shown for each stored account.
        await UiWait.Until(() => Cards(w).Count == accounts.Length, "the first tab shows the account cards");
        return (w, vm);
    }

    /// <summary>
    /// Returns a window whose only account is connected and inside a fresh bucket that holds the
    /// given keys, each a one-byte object.
    /// </summary>
    private static async Task<(MainWindow, MainWindowViewModel, SessionTabViewModel, S3Service, string)> OpenInBucketAsync(params string[] keys)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(true);
        foreach (var key in keys) await s3.WriteObjectBytesAsync(bucket, key, [1]);
        var (w, vm) = await OpenAsync("moto");
        var tab = await ConnectAsync(w, vm, "moto");
        await EnterAsync(w, tab, bucket);
        return (w, vm, tab, s3, bucket);
    }

    /// <summary>
    /// Connects the selected tab by searching for the account's name and tapping the single card
    /// that is left. The name must match exactly one card.
    /// </summary>
    private static async Task<SessionTabViewModel> ConnectAsync(MainWindow w, MainWindowViewModel vm, string account)
    {
        // The tab is captured before the click, so the tab returned is the one that was connected
        // even if the selection changes.
        var tab = vm.SelectedSessionTab!;
        SearchBox(w, "搜索账户名称或地址...").Text = account;
        await UiWait.Until(() => Cards(w).Count == 1, "search leaves one account card");
        Click(w, Cards(w)[0]);
        // The wait ends only when buckets are shown too, so callers can search buckets right away.
        await UiWait.Until(() => tab.IsConnected && BucketCards(w).Count > 0, "the card connects");
        return tab;
    }

    /// <summary>
    /// Enters a bucket by tapping its card. It returns only after Listed confirms that the folder's
    /// rows are on screen.
    /// </summary>
    private static async Task EnterAsync(MainWindow w, SessionTabViewModel tab, string bucket)
    {
        SearchBox(w, "搜索桶名称...").Text = bucket;
        await UiWait.Until(() => BucketCards(w).Count == 1, "search leaves one bucket");
        Click(w, BucketCards(w)[0]);
        await UiWait.Until(() => !tab.IsBucketView && tab.CurrentBucketName == bucket && Listed(w, tab), "tapping the bucket enters it");
    }

    private static async Task DoubleClickRowAsync(MainWindow w, SessionTabViewModel tab, string folder)
    {
        // The target prefix is worked out before the click, because the click changes
        // CurrentPrefix. For example, "" plus "a" gives "a/", and then "a/" plus "b" gives "a/b/".
        var prefix = tab.CurrentPrefix + folder + "/";
        // Two down/up pairs at the same point make a double-click.
        Click(w, Row(w, folder), RawInputModifiers.None, 2);
        await UiWait.Until(() => tab.CurrentPrefix == prefix && Listed(w, tab), "double-click enters " + folder);
    }

    private static void Click(Window w, Control c, RawInputModifiers mods = RawInputModifiers.None, int times = 1)
    {
        // Hit testing reads the last rendered frame.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The pointer goes to the control's centre, translated into window coordinates.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        for (int i = 0; i < times; i++)
        {
            w.MouseDown(p, MouseButton.Left, mods);
            w.MouseUp(p, MouseButton.Left, mods);
        }
    }

    private static async Task<Window> DialogAsync(MainWindow w)
    {
        // Dialogs are windows owned by the main window; the last one in the list is the one opened
        // most recently.
        await UiWait.Until(() => w.OwnedWindows.Count > 0, "a dialog opens");
        return w.OwnedWindows[^1];
    }

    /// <summary>Presses a button of the open dialog and waits for the dialog to close.</summary>
    private static async Task PressAsync(MainWindow w, string button)
    {
        var dialog = await DialogAsync(w);
        Find<Button>(dialog, b => b.Content as string == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UiWait.Until(() => !w.OwnedWindows.Contains(dialog), "the dialog closes");
    }

    /// <summary>
    /// Single throws if no item, or more than one item, has this header. The menu is closed again
    /// so the next context menu can open.
    /// </summary>
    private static void MenuClick(Control owner, string header)
    {
        owner.ContextMenu!.Open(owner);
        owner.ContextMenu.Items.OfType<MenuItem>().Single(m => m.Header as string == header)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        owner.ContextMenu.Close();
    }

    /// <summary>
    /// Returns the first visible match in visual order. It skips hidden copies, such as the content
    /// of other tabs, and throws if nothing matches.
    /// </summary>
    private static T Find<T>(Visual root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(t => t.IsEffectivelyVisible && match(t));

    private static TextBox SearchBox(Visual root, string placeholder) => Find<TextBox>(root, t => t.PlaceholderText == placeholder);

    private static Button ToolButton(Visual root, string tip) => Find<Button>(root, b => ToolTip.GetTip(b) as string == tip);

    /// <summary>
    /// A TextBlock with null text gives "", so callers can search the list without null checks.
    /// </summary>
    private static List<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>
    /// Account cards and bucket cards share the "accountcard" class. The two helpers tell them
    /// apart only by the type of their DataContext.
    /// </summary>
    private static List<Border> Cards(Visual root) => root.GetVisualDescendants().OfType<Border>()
        .Where(b => b.IsEffectivelyVisible && b.Classes.Contains("accountcard") && b.DataContext is S3Account).ToList();

    private static List<Border> BucketCards(Visual root) => root.GetVisualDescendants().OfType<Border>()
        .Where(b => b.IsEffectivelyVisible && b.Classes.Contains("accountcard") && b.DataContext is S3Bucket).ToList();

    /// <summary>
    /// Only visible rows that are bound to an object item count, so rows of hidden tabs are left
    /// out.
    /// </summary>
    private static List<ListBoxItem> Rows(Visual root) => root.GetVisualDescendants().OfType<ListBoxItem>()
        .Where(r => r.IsEffectivelyVisible && r.DataContext is S3ObjectItem).ToList();

    /// <summary>
    /// Single throws if the name is missing or appears more than once among the visible rows.
    /// </summary>
    private static ListBoxItem Row(Visual root, string name) => Rows(root).Single(r => ((S3ObjectItem)r.DataContext!).Name == name);

    /// <summary>The current folder's listing has arrived (its status line) and its rows are on screen.</summary>
    private static bool Listed(Visual root, SessionTabViewModel tab) =>
        tab.StatusBarText.Contains($" {tab.CurrentBucketName}/{tab.CurrentPrefix} |") && Rows(root).Count == tab.Objects.Count;

    /// <summary>
    /// The tab strip is searched for the header Border whose DataContext is the given tab.
    /// </summary>
    private static Border TabHeader(MainWindow w, WorkspaceTab tab) =>
        N<ItemsControl>(w, "TabItemsControl").GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("tabitem") && b.DataContext == tab);

    /// <summary>
    /// FindControl looks up the control by name, and the result is assumed to exist.
    /// </summary>
    private static T N<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Gives null while the tip is hidden, so a wait on the expected text cannot pass on text that
    /// is not shown.
    /// </summary>
    private static string? CopyTip(MainWindow w) => N<Border>(w, "CopyTipBorder").IsVisible ? N<TextBlock>(w, "CopyTipText").Text : null;
}
