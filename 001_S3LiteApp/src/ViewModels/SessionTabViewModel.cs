/*
 * Drives one session tab of an S3 browser. It connects to an account, lists buckets or the objects
 * under a bucket and prefix, filters them locally by search text, keeps the breadcrumb trail in
 * step, and hands uploads, downloads and deletes to the transfer and S3 services. Every listing
 * goes through LoadGuardedAsync and LoadOnceAsync. These take a ticket from the load gate, and
 * they apply a result only while that ticket is still current and the tab is still connected.
 * Connecting is serialised by a semaphore and tagged with an epoch from the connect gate, so
 * DisconnectAsync can void a connect that is still in flight. Browsing methods need a successful
 * DoConnectAsync first, because RequireLister and EnsureConnected throw until the status is
 * Connected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.App.Converters;
using S3Lite.App.Infrastructure;
using S3Lite.Core.Exceptions;
using S3Lite.Core.Models;
using S3Lite.Core.Preview;
using S3Lite.Core.Services;
using S3Lite.Core.Utils;
using Serilog;

namespace S3Lite.App.ViewModels;

/// <summary>
/// 单个会话标签页的ViewModel
/// </summary>
public partial class SessionTabViewModel : WorkspaceTab
{
    /// <summary>
    /// Source of saved accounts and preferences; the tab also records the last used account and
    /// last connection time through it.
    /// </summary>
    private readonly AccountService _accountService;
    private readonly TransferService _transferService;
    /// <summary>
    /// Binary semaphore that DoConnectAsync takes with a zero timeout, so a second concurrent
    /// connect returns at once instead of queueing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    /// <summary>
    /// Cache behind the preview panel; DisconnectAsync clears it so previews of one connection
    /// never show in the next.
    /// </summary>
    public PreviewCache PreviewCache { get; } = new(new PreviewSettings());
    /// <summary>
    /// Built in the constructor from the saved preview preferences, falling back to default
    /// settings when none are stored.
    /// </summary>
    public PreviewPanelViewModel Preview { get; }

    /// <summary>标签页标题（与显示名称一致）</summary>
    public override string TabTitle => DisplayName;

    /// <summary>
    /// The tab always shows a status dot; its brush comes from the status converter and is null if
    /// the converter returns anything that is not a brush.
    /// </summary>
    public override bool ShowTabDot => true;
    public override IBrush? TabDotBrush => ConnectionStatusToBrushConverter.Instance.Convert(
        ConnectionStatus, typeof(IBrush), null, System.Globalization.CultureInfo.InvariantCulture) as IBrush;

    // ==========================================
    // 浏览相关（per-tab）
    // ==========================================

    /// <summary>连接显示名称</summary>
    [ObservableProperty]
    private string _displayName = "新连接";

    /// <summary>
    /// Set only after a connect succeeds and cleared on disconnect; its Id scopes transfer
    /// cancellation and post-transfer refreshes, and its Endpoint feeds the status text.
    /// </summary>
    [ObservableProperty]
    private S3Account? _currentAccount;

    [ObservableProperty]
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;

    /// <summary>
    /// True while the bucket list is shown. It decides what RefreshAsync reloads, and it is the
    /// target check that lets a failed bucket load be retried.
    /// </summary>
    [ObservableProperty]
    private bool _isBucketView = true;

    [ObservableProperty]
    private bool _showSizeColumn = true;

    [ObservableProperty]
    private bool _showTimeColumn = true;

    [ObservableProperty]
    private string _currentBucketName = string.Empty;

    /// <summary>
    /// Empty at a bucket root, otherwise a key prefix ending in "/", as set by navigation.
    /// </summary>
    [ObservableProperty]
    private string _currentPrefix = string.Empty;

    /// <summary>
    /// Filters only the object list; changing it rebuilds Objects through ApplySearchFilter.
    /// </summary>
    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _accountSearchText = "";

    [ObservableProperty]
    private string _bucketSearchText = "";

    [ObservableProperty]
    private string _statusBarText = "未连接";

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Transient: any non-empty value is turned into an ErrorOccurred event and then reset to null
    /// by its change handler.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isJumpLayerOpen;

    [ObservableProperty]
    private string _jumpPathText = "";

    /// <summary>
    /// Set when a transfer completes while a post-transfer refresh is already running, so the
    /// running refresh loops once more.
    /// </summary>
    private bool _objectRefreshPending;
    /// <summary>
    /// Guards RefreshAfterTransferAsync against overlapping runs; it is only touched from work
    /// dispatched to the UI thread.
    /// </summary>
    private bool _objectRefreshRunning;

    public bool IsUnconnected => ConnectionStatus == ConnectionStatus.Disconnected;
    public bool IsConnecting => ConnectionStatus == ConnectionStatus.Connecting;
    public bool IsConnected => ConnectionStatus == ConnectionStatus.Connected;

    /// <summary>
    /// Example: bucket "logs" with an empty prefix gives "logs/", and with prefix "2024/01/" it
    /// gives "logs/2024/01/".
    /// </summary>
    public string CurrentFullPath => string.IsNullOrEmpty(CurrentPrefix)
        ? $"{CurrentBucketName}/"
        : $"{CurrentBucketName}/{CurrentPrefix}";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// TabTitle is computed from DisplayName, so it needs its own change notification.
    /// </summary>
    partial void OnDisplayNameChanged(string value)
    {
        OnPropertyChanged(nameof(TabTitle));
    }

    /// <summary>
    /// The three status flags and the dot brush are derived from ConnectionStatus, so each one is
    /// re-raised whenever the status changes.
    /// </summary>
    partial void OnConnectionStatusChanged(ConnectionStatus value)
    {
        OnPropertyChanged(nameof(IsUnconnected));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(TabDotBrush));
    }

    partial void OnCurrentBucketNameChanged(string value)
    {
        OnPropertyChanged(nameof(CurrentFullPath));
    }

    partial void OnCurrentPrefixChanged(string value)
    {
        OnPropertyChanged(nameof(CurrentFullPath));
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplySearchFilter();
    }

    partial void OnAccountSearchTextChanged(string value)
    {
        ApplyAccountFilter();
    }

    partial void OnBucketSearchTextChanged(string value)
    {
        ApplyBucketFilter();
    }

    /// <summary>
    /// HasError turns true and back to false inside this handler, because the reset to null below
    /// re-enters it before ErrorOccurred is raised.
    /// </summary>
    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
        if (!string.IsNullOrEmpty(value))
        {
            // ErrorOccurred fires only for non-empty messages. The message is cleared once raised,
            // because the generated setter skips unchanged values and a repeated error must raise again.
            ErrorMessage = null;
            ErrorOccurred?.Invoke(value);
        }
    }

    /// <summary>搜索过滤后的账户列表</summary>
    public ObservableCollection<S3Account> FilteredAccounts { get; } = new();

    /// <summary>
    /// Rebuilds FilteredAccounts from AvailableAccounts. A blank or whitespace query keeps every
    /// account; otherwise the trimmed query must occur, ignoring case, in the name or the endpoint.
    /// A null endpoint counts as no match.
    /// </summary>
    private void ApplyAccountFilter()
    {
        FilteredAccounts.Clear();
        if (string.IsNullOrWhiteSpace(AccountSearchText))
        {
            foreach (var a in AvailableAccounts)
            {
                FilteredAccounts.Add(a);
            }
        }
        else
        {
            var query = AccountSearchText.Trim();
            foreach (var a in AvailableAccounts)
            {
                if (a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (a.Endpoint?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    FilteredAccounts.Add(a);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds Objects from the unfiltered _allObjects by a case-insensitive name match on the
    /// trimmed query; for example "LOG" keeps "app.log". It runs on every search change and after
    /// every object load.
    /// </summary>
    private void ApplySearchFilter()
    {
        Objects.Clear();
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            foreach (var o in _allObjects)
            {
                Objects.Add(o);
            }
        }
        else
        {
            var query = SearchText.Trim();
            foreach (var o in _allObjects)
            {
                if (o.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    Objects.Add(o);
                }
            }
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = "";
    }

    [RelayCommand]
    private void ClearAccountSearch()
    {
        AccountSearchText = "";
    }

    /// <summary>
    /// Same rule as the object filter, applied to bucket names, copying from Buckets into
    /// FilteredBuckets.
    /// </summary>
    private void ApplyBucketFilter()
    {
        FilteredBuckets.Clear();
        if (string.IsNullOrWhiteSpace(BucketSearchText))
        {
            foreach (var b in Buckets)
            {
                FilteredBuckets.Add(b);
            }
        }
        else
        {
            var query = BucketSearchText.Trim();
            foreach (var b in Buckets)
            {
                if (b.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    FilteredBuckets.Add(b);
                }
            }
        }
    }

    [RelayCommand]
    private void ClearBucketSearch()
    {
        BucketSearchText = "";
    }

    /// <summary>
    /// Clears the search first so the full list is visible, then asks the view to move focus to the
    /// search box.
    /// </summary>
    [RelayCommand]
    private void FocusSearch()
    {
        SearchText = "";
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// The view subscribes to these events: focus requests, status sync, the upload, download and
    /// delete dialogs, and error display.
    /// </summary>
    public event Action? FocusSearchRequested;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler? UploadRequested;
    public event EventHandler? UploadFolderRequested;
    public event EventHandler? DownloadRequested;
    public event EventHandler<DeleteConfirmEventArgs>? DeleteConfirmRequested;
    public event Action<string>? ErrorOccurred;

    // 所有对象（未过滤）
    private List<S3ObjectItem> _allObjects = new();

    public ObservableCollection<S3Bucket> Buckets { get; } = new();

    /// <summary>搜索过滤后的Bucket列表</summary>
    public ObservableCollection<S3Bucket> FilteredBuckets { get; } = new();

    public ObservableCollection<S3ObjectItem> Objects { get; } = new();
    /// <summary>
    /// Updated in place by UpdateBreadcrumbs and ResetBreadcrumbsToBucketList rather than
    /// recreated.
    /// </summary>
    public SuppressableObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();
    public ObservableCollection<S3Account> AvailableAccounts { get; } = new();
    /// <summary>
    /// Selection drives the preview panel through the CollectionChanged handler wired in the
    /// constructor.
    /// </summary>
    public ObservableCollection<S3ObjectItem> SelectedObjects { get; } = new();

    // 服务
    private S3Service? _s3Service;

    // 只读列出接口（连接前为 null, 连接时绑定到当前客户端）
    private IS3Lister? _lister;

    // 「最新请求获胜」：切换 bucket/连接/断开后，旧请求的结果被丢弃
    private readonly LatestOnly _loadGate = new();
    /// <summary>
    /// Separate gate for connection attempts: DisconnectAsync begins a new epoch so a pending
    /// connect sees it is stale.
    /// </summary>
    private readonly LatestOnly _connectGate = new();

    /// <summary>
    /// The constructor subscribes to transfer changes at once. DoConnectAsync removes and re-adds
    /// that handler, so a reconnect after a disconnect ends with exactly one subscription.
    /// </summary>
    public SessionTabViewModel(AccountService accountService, TransferService transferService)
    {
        _accountService = accountService;
        _transferService = transferService;

        // 订阅传输任务变化事件
        _transferService.TaskChanged += OnTransferTaskChanged;

        // Fills the account picker before any connection exists.
        RefreshAvailableAccounts();

        Preview = new PreviewPanelViewModel(PreviewCache, _accountService.GetPreferences().Preview ?? new PreviewSettings());

        // Any change to the selection updates the count text and the preview.
        SelectedObjects.CollectionChanged += (_, _) =>
        {
            UpdateSelectionState();
        };
    }

    /// <summary>
    /// 测试专用：在不做真实网络连接的情况下直接切进"已连接 + 指定目标"状态。
    /// </summary>
    internal void AttachListerForTest(IS3Lister lister, string bucketName = "", string prefix = "")
    {
        // Sets only the lister, not _s3Service, so listing works but write operations throw and
        // the preview stays closed. The status is set last, after the target is in place.
        _lister = lister;
        IsBucketView = false;
        CurrentBucketName = bucketName;
        CurrentPrefix = prefix;
        ConnectionStatus = ConnectionStatus.Connected;
    }

    /// <summary>
    /// Empty when nothing is selected, otherwise a count shown in the UI.
    /// </summary>
    public string SelectedCountText => SelectedObjects.Count > 0
        ? $"已选 {SelectedObjects.Count} 项"
        : "";

    public bool HasSelection => SelectedObjects.Count > 0;

    /// <summary>
    /// One selected file with a live connection opens its preview. One folder, or no connection,
    /// closes it. Several items show a summary of a snapshot, and none closes the preview.
    /// </summary>
    private void UpdateSelectionState()
    {
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(HasSelection));

        if (SelectedObjects.Count == 1)
        {
            var selected = SelectedObjects[0];
            if (!selected.IsFolder && _s3Service != null && ConnectionStatus == ConnectionStatus.Connected)
            {
                // The returned task is not awaited; the preview panel loads on its own.
                Preview.PreviewAsync(_s3Service, CurrentBucketName, selected);
            }
            else
            {
                Preview.Close();
            }
        }
        else if (SelectedObjects.Count > 1)
        {
            Preview.ShowSelectionSummary(SelectedObjects.ToList());
        }
        else
        {
            Preview.Close();
        }
    }

    /// <summary>
    /// 从 AccountService 刷新全局可用账户列表
    /// </summary>
    public void RefreshAvailableAccounts()
    {
        // Rebuilds the list with the most recently connected account first, then reapplies the
        // account search so the filtered view follows.
        AvailableAccounts.Clear();
        foreach (var a in S3Account.SortByLastConnectedDesc(_accountService.GetAccounts()))
        {
            AvailableAccounts.Add(a);
        }
        ApplyAccountFilter();
    }

    /// <summary>
    /// 设置状态栏消息
    /// </summary>
    public void ShowStatusMessage(string message)
    {
        // Public counterpart of SetStatus for callers outside the tab, raising the same
        // StatusChanged notification.
        StatusBarText = message;
        StatusChanged?.Invoke(this, message);
    }

    /// <summary>
    /// 连接指定账户
    /// </summary>
    public async Task DoConnectAsync(S3Account account)
    {
        // 防止重复点击导致竞态窗口
        if (!_connectLock.Wait(0)) return;

        // The outer try/finally releases the semaphore on every exit, including the early returns
        // below.
        try
        {
            if (ConnectionStatus == ConnectionStatus.Connecting)
                return;
            // A connected tab ignores further connect requests, even for another account;
            // DisconnectAsync must run first.
            if (ConnectionStatus == ConnectionStatus.Connected)
                return;  // 已经连接成功，忽略重复点击

            // 迁移后的账户需重新输入密钥
            if (account.NeedsResecretKey)
            {
                // Setting ErrorMessage raises ErrorOccurred at once; no service is created and the
                // status stays as it was.
                ErrorMessage = "此账户因跨平台迁移需重新输入 Secret Key，请编辑账户后重试";
                StatusBarText = "需要重新输入密钥";
                Log.Warning("账户需重新输入SecretKey: {Name}", account.Name);
                return;
            }

            // If DisconnectAsync begins a new connect epoch while ConnectAsync is awaited, this
            // epoch stops being current.
            int epoch = _connectGate.Begin();
            try
            {
                ConnectionStatus = ConnectionStatus.Connecting;
                StatusBarText = "正在连接 " + account.Name + "...";
                IsLoading = true;
                // Clearing a null message raises no event; it only resets a leftover value.
                ErrorMessage = null;

                // The lister is assigned before the network call, but RequireLister still refuses
                // it until the status becomes Connected.
                _s3Service = new S3Service();
                _lister = _s3Service;
                // Kept locally: a disconnect meanwhile sets the field to null.
                var service = _s3Service;
                await _s3Service.ConnectAsync(account);

                // 连接期间已被断开：丢弃本次连接
                if (!_connectGate.IsCurrent(epoch))
                {
                    Log.Information("连接尝试已被断开取消: {Name}", account.Name);
                    service.Dispose();
                    _s3Service = null;
                    _lister = null;
                    ConnectionStatus = ConnectionStatus.Disconnected;
                    return;
                }

                // Removing before adding keeps a single subscription whether or not
                // DisconnectAsync unsubscribed earlier.
                _transferService.TaskChanged -= OnTransferTaskChanged;
                _transferService.TaskChanged += OnTransferTaskChanged;
                // The account is set before the status, so handlers reacting to Connected already
                // see the account and its name.
                CurrentAccount = account;
                DisplayName = account.Name;
                ConnectionStatus = ConnectionStatus.Connected;
                IsBucketView = true;

                // Saving the last used account is best effort; a failure is logged and the
                // connection still counts as made.
                try
                {
                    var prefs = _accountService.GetPreferences();
                    if (prefs.LastUsedAccountId != account.Id)
                    {
                        prefs.LastUsedAccountId = account.Id;
                        _accountService.SavePreferences(prefs);
                    }
                }
                catch (Exception prefsEx)
                {
                    Log.Warning(prefsEx, "保存上次连接账户ID失败");
                }

                try
                {
                    // Also best effort: the last-connected time only affects the sort order of
                    // RefreshAvailableAccounts.
                    _accountService.MarkConnected(account.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "记录最后连接时间失败");
                }

                // Listing failures are caught and reported inside LoadOnceAsync, so the tab stays
                // connected even if the bucket list cannot be loaded.
                await LoadBucketsInternalAsync();
                Log.Information("标签页已连接: {Name}", account.Name);
            }
            catch (S3OperationException ex)
            {
                // Disposes the half-built service and returns to Disconnected, showing the
                // exception's own friendly message.
                _s3Service?.Dispose();
                _s3Service = null;
                ConnectionStatus = ConnectionStatus.Disconnected;
                ErrorMessage = ex.FriendlyMessage;
                StatusBarText = "连接失败";
                Log.Error(ex.GetFullReport());
            }
            catch (Exception ex)
            {
                _s3Service?.Dispose();
                _s3Service = null;
                ConnectionStatus = ConnectionStatus.Disconnected;
                // Other exceptions are wrapped into an S3OperationException only to obtain a
                // friendly message for the user.
                var operationException = S3OperationException.FromS3Exception(ex, "连接");
                ErrorMessage = operationException.FriendlyMessage;
                StatusBarText = "连接失败";
                Log.Error(ex, "连接失败");
            }
            finally
            {
                // Runs on every path so the loading indicator never sticks after a failed or
                // cancelled connect.
                IsLoading = false;
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// 连接后恢复上次浏览位置：先连接，再进入上次的 bucket + prefix。
    /// 任一阶段失败则停留在能到达的最深层级（连接失败=连接页，
    /// bucket 不存在/无权访问=Bucket 列表，prefix 失效=该 bucket 根目录）。
    /// </summary>
    public async Task RestoreStateAsync(S3Account account, string bucketName, string prefix)
    {
        // Each stage stops at the deepest level it reached: no connection, no bucket, or no prefix
        // to restore.
        await DoConnectAsync(account);
        if (!IsConnected)
        {
            return;
        }
        if (string.IsNullOrEmpty(bucketName))
        {
            return;
        }
        // EnterBucketAsync is true only when the listing was applied, so a superseded load also
        // ends the restore here.
        if (!await EnterBucketAsync(bucketName))
        {
            return;
        }
        if (string.IsNullOrEmpty(prefix))
        {
            return;
        }

        // NavigateToFolderAsync counts both applied and superseded loads as success. Only a failed
        // listing, or an exception, leads to the fallback to the bucket root.
        try
        {
            // A failed listing is reported by the result, not thrown; it takes the same fallback.
            if (!await NavigateToFolderAsync(prefix))
                throw new InvalidOperationException("恢复路径列出失败");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "恢复路径失败, 停留在bucket根目录: {Bucket}/{Prefix}", bucketName, prefix);
            // Fallback: clear the prefix, rebuild breadcrumbs for the bucket root and list it.
            CurrentPrefix = "";
            UpdateBreadcrumbs();
            await LoadObjectsInternalAsync();
        }
    }

    /// <summary>
    /// 断开连接
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Both gates advance before anything is awaited, so a connect or listing already in flight
        // discards its result when it returns.
        _connectGate.Begin();
        _loadGate.Begin();

        // 取消关联到本账户的进行中传输，短暂等待其结束
        var activeTasks = _transferService.GetTasks()
            .Where(t => t.AccountId == CurrentAccount?.Id &&
                        (t.Status == TransferStatus.InProgress || t.Status == TransferStatus.Queued))
            .ToList();
        // Cancels this account's queued and running transfers before the service they use is
        // disposed.
        foreach (var t in activeTasks)
            _transferService.CancelTask(t.Id);

        if (activeTasks.Count > 0)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 50 ms for up to about 2 seconds until each cancelled task reports
            // Completed, Failed or Cancelled; after that the disconnect goes ahead anyway.
            while (sw.ElapsedMilliseconds < 2000)
            {
                if (activeTasks.All(t => t.Status is TransferStatus.Completed
                    or TransferStatus.Failed or TransferStatus.Cancelled))
                    break;
                await Task.Delay(50);
            }
        }

        // Unsubscribed so completed transfers no longer refresh this tab; DoConnectAsync
        // subscribes again.
        _transferService.TaskChanged -= OnTransferTaskChanged;
        // Dispose the service and drop both references; the preview is closed and its cache
        // emptied so nothing from this connection survives.
        _s3Service?.Dispose();
        _s3Service = null;
        _lister = null;
        Preview.Close();
        PreviewCache.Clear();

        CurrentAccount = null;
        ConnectionStatus = ConnectionStatus.Disconnected;
        // A load still in flight is stale now and leaves the flag alone, so it is cleared here.
        IsLoading = false;
        Buckets.Clear();
        FilteredBuckets.Clear();
        Objects.Clear();
        // _allObjects is cleared before SearchText is reset, so the filter run by that reset finds
        // nothing to show.
        _allObjects.Clear();
        SearchText = "";
        Breadcrumbs.Clear();
        // Return to the bucket view with the default title; the status change is pushed to the
        // main window as well.
        IsBucketView = true;
        DisplayName = "新连接";
        StatusBarText = "已断开";
        StatusChanged?.Invoke(this, StatusBarText);
    }

    /// <summary>
    /// 刷新当前视图
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloads whichever list is on screen.
        if (IsBucketView)
        {
            await LoadBucketsInternalAsync();
        }
        else
        {
            await LoadObjectsInternalAsync();
        }
    }

    /// <summary>
    /// 返回上级目录
    /// </summary>
    [RelayCommand]
    private async Task NavigateUpAsync()
    {
        // Does nothing on the bucket list, which has no parent.
        if (IsBucketView) return;
        Preview.ClearRecentTextCache();

        // At a bucket root, going up leaves the bucket: breadcrumbs shrink to the single
        // bucket-list item and buckets reload.
        if (string.IsNullOrEmpty(CurrentPrefix))
        {
            IsBucketView = true;
            Objects.Clear();
            Breadcrumbs.Clear();
            Breadcrumbs.Add(new BreadcrumbItem("Buckets", "", true, true, false));
            await LoadBucketsInternalAsync();
            return;
        }

        // Drops the last path segment: "a/b/c/" splits into a, b, c and becomes "a/b/", while "a/"
        // becomes the empty root prefix.
        var parts = CurrentPrefix.TrimEnd('/').Split('/');
        CurrentPrefix = parts.Length <= 1 ? "" : string.Join("/", parts.Take(parts.Length - 1)) + "/";
        UpdateBreadcrumbs();
        await LoadObjectsInternalAsync();
    }

    /// <summary>
    /// 连接到账户
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync(S3Account account)
    {
        await DoConnectAsync(account);
    }

    /// <summary>
    /// 面包屑导航
    /// </summary>
    [RelayCommand]
    private async Task BreadcrumbNavigateAsync(BreadcrumbItem item)
    {
        await DoBreadcrumbNavigateAsync(item);
    }

    /// <summary>
    /// 双击对象
    /// </summary>
    [RelayCommand]
    private async Task DoubleClickObjectAsync(S3ObjectItem item)
    {
        // Only folders navigate on double-click; files are ignored here.
        if (item.IsFolder)
        {
            await NavigateToFolderAsync(item.Key);
        }
    }

    /// <summary>
    /// 进入指定 Bucket（供 SessionsViewModel 路由复用）。
    /// 返回 bool 表示对象列表是否真被呈现。
    /// </summary>
    public async Task<bool> EnterBucketAsync(string bucketName)
    {
        // Throws before any state changes when the tab is not connected.
        RequireLister();
        Preview.ClearRecentTextCache();

        Log.Information("进入Bucket: {Bucket}", bucketName);
        CurrentBucketName = bucketName;
        CurrentPrefix = "";
        // Search, selection and both object lists reset, so nothing from the previous bucket stays
        // visible while the new one loads.
        SearchText = "";
        IsBucketView = false;
        SelectedObjects.Clear();
        Objects.Clear();
        _allObjects.Clear();
        UpdateBreadcrumbs();
        // Only an applied listing counts; Failed and Superseded both return false.
        return await LoadObjectsInternalAsync() == LoadResult.Applied;
    }

    /// <summary>
    /// 进入文件夹（供 SessionsViewModel 路由复用）。
    /// 返回 false 表示对象列表加载失败（错误已提示）。
    /// </summary>
    public async Task<bool> NavigateToFolderAsync(string prefix)
    {
        Preview.ClearRecentTextCache();

        // The prefix is taken as given and should end in "/", as folder keys and JumpToPathAsync
        // supply it; the listing itself throws if the tab is not connected.
        CurrentPrefix = prefix;
        SearchText = "";
        SelectedObjects.Clear();
        UpdateBreadcrumbs();
        // Superseded counts as success, because a newer load now owns the view.
        return await LoadObjectsInternalAsync() != LoadResult.Failed;
    }

    /// <summary>
    /// 跳转到指定路径（供 SessionsViewModel 路由复用）。
    /// 返回 null 表示成功；非 null 为可直接展示的失败原因。
    /// </summary>
    public async Task<string?> JumpToPathAsync(string rawPath)
    {
        if (_lister == null || ConnectionStatus != ConnectionStatus.Connected)
            return "当前未连接，无法跳转";
        // Local copy, so a disconnect during the probe cannot null the reference in use.
        var lister = _lister;

        // Example: " /data/2026/ " becomes "data/2026"; a bare "/" becomes empty and goes to the
        // bucket root.
        var key = rawPath.Trim().Trim('/');
        if (string.IsNullOrEmpty(key))
        {
            // 仅输入根斜杠时，以 bucket 根目录为目标
            await NavigateToFolderAsync("");
            return null;
        }

        // Rejects parent segments, backslashes, wildcard and other reserved characters, and spaces
        // before any request is made.
        if (key.Contains("..") || key.Contains('\\') || key.Contains('*') || key.Contains('?') ||
            key.Contains('"') || key.Contains('<') || key.Contains('>') || key.Contains('|') ||
            key.Contains(':') || key.Contains(' '))
        {
            return "路径无效: " + rawPath + "\n请使用当前桶内的相对路径，如 data/2026/";
        }

        // Probes the prefix with a "/" delimiter; an empty result means neither objects nor
        // subfolders exist there, so nothing is navigated.
        var prefix = key + "/";
        try
        {
            var items = await lister.ListObjectsAsync(CurrentBucketName, prefix, "/");
            if (items.Count == 0)
                return CurrentBucketName + " 桶下不存在对应路径: " + rawPath;

            // The probe result is not reused; NavigateToFolderAsync lists the folder again through
            // the guarded load.
            await NavigateToFolderAsync(prefix);
            return null;
        }
        catch (Exception ex)
        {
            // HandleError also raises ErrorOccurred, and the returned text gives the jump dialog
            // its own message.
            HandleError(ex, "跳转路径");
            return "跳转失败: " + ex.Message;
        }
    }

    /// <summary>面包屑导航（内部实现）</summary>
    public async Task DoBreadcrumbNavigateAsync(BreadcrumbItem item)
    {
        Preview.ClearRecentTextCache();

        // The bucket-list crumb leaves the bucket entirely and reloads buckets.
        if (item.IsBucketList)
        {
            IsBucketView = true;
            Objects.Clear();
            ResetBreadcrumbsToBucketList();
            await LoadBucketsInternalAsync();
            return;
        }

        // Folder crumbs carry their cumulative prefix; the bucket-root crumb maps to the empty
        // prefix.
        CurrentPrefix = item.Prefix;
        if (item.IsBucketRoot)
        {
            CurrentPrefix = "";
        }
        UpdateBreadcrumbs();
        await LoadObjectsInternalAsync();
    }

    /// <summary>
    /// These three commands only raise events. The view picks paths and calls back into
    /// HandleUploadPaths or HandleDownloadPath.
    /// </summary>
    [RelayCommand]
    private void UploadFile()
    {
        UploadRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void UploadFolder()
    {
        UploadFolderRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Download()
    {
        DownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // The event carries a copy of the selection, so later selection changes do not alter what
        // is confirmed.
        if (SelectedObjects.Count == 0) return;
        DeleteConfirmRequested?.Invoke(this, new DeleteConfirmEventArgs(SelectedObjects.ToList()));
    }

    /// <summary>
    /// 删除指定的 S3 对象（由主窗口在用户确认后调用）
    /// </summary>
    public async Task ExecuteDeleteAsync(List<S3ObjectItem> items)
    {
        // Returns silently when disconnected, because the call comes after a confirmation dialog
        // rather than from a guarded command.
        if (_s3Service == null || ConnectionStatus != ConnectionStatus.Connected)
            return;

        try
        {
            IsLoading = true;
            var keys = new List<string>();
            foreach (var item in items)
            {
                // A folder expands to every key listed under its prefix, so the whole subtree is
                // deleted.
                if (item.IsFolder)
                {
                    // 递归删除文件夹下所有对象
                    var childKeys = await _s3Service.ListAllObjectKeysAsync(CurrentBucketName, item.Key);
                    keys.AddRange(childKeys);
                }
                else
                {
                    keys.Add(item.Key);
                }
            }

            // Skips the delete call when nothing is left, for example for folders whose listing is
            // empty, but still reloads the view.
            if (keys.Count > 0)
            {
                await _s3Service.DeleteObjectsAsync(CurrentBucketName, keys);
            }
            await LoadObjectsInternalAsync();
        }
        catch (Exception ex)
        {
            HandleError(ex, "删除对象");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 创建文件夹
    /// </summary>
    /// <param name="folderName">文件夹名称（单层，不含尾部斜杠）</param>
    /// <param name="withPlaceholder">是否同时写入 _empty_dir_ 空占位文件</param>
    public async Task CreateFolderAsync(string folderName, bool withPlaceholder = false)
    {
        // Throws InvalidOperationException to the caller when not connected; this check sits
        // outside the try below.
        EnsureConnected();
        // Example: " /photos/ " becomes "photos"; an empty result creates nothing.
        folderName = folderName.Trim().Trim('/');
        if (string.IsNullOrWhiteSpace(folderName)) return;

        // 校验文件夹名:不允许包含路径分隔符、控制字符、操作系统非法字符
        var invalidChars = Path.GetInvalidFileNameChars();
        // A single "/" is exempt because the platform's invalid-character set can include it, so
        // "a/b" creates a nested key. Backslashes and "//" are always rejected.
        if (folderName.Any(c => c == '\\' || (c != '/' && Array.IndexOf(invalidChars, c) >= 0)) ||
            folderName.Contains("//"))
        {
            ErrorMessage = "文件夹名称包含非法字符";
            return;
        }

        try
        {
            var prefix = string.IsNullOrEmpty(CurrentPrefix) ? "" : CurrentPrefix;
            // Example: current prefix "docs/" and name "new" give the key "docs/new/".
            var key = prefix + folderName + "/";

            await _s3Service!.CreateFolderAsync(CurrentBucketName, key);

            if (withPlaceholder)
            {
                // Optionally writes a placeholder object inside the new folder key.
                await _s3Service.PutPlaceholderFileAsync(CurrentBucketName, key, "_empty_dir_");
            }

            // Reloads the current folder so the new entry appears.
            await LoadObjectsInternalAsync();
        }
        catch (Exception ex)
        {
            HandleError(ex, "创建文件夹");
        }
    }

    /// <summary>
    /// 创建Bucket
    /// </summary>
    /// <param name="bucketName">桶名称</param>
    /// <returns>是否创建成功</returns>
    public async Task<bool> CreateBucketAsync(string bucketName)
    {
        // Throws when disconnected; a blank name returns false without any message.
        EnsureConnected();
        bucketName = bucketName.Trim();
        if (string.IsNullOrWhiteSpace(bucketName)) return false;

        // Length is checked on the trimmed name, for example "ab" fails and "abc" passes.
        if (bucketName.Length < 3 || bucketName.Length > 63)
        {
            ErrorMessage = "桶名称长度必须在 3-63 个字符之间";
            return false;
        }

        // 校验Bucket命名规则:仅允许小写字母、数字、连字符、点
        if (!bucketName.All(c => char.IsLower(c) || char.IsDigit(c) || c == '-' || c == '.'))
        {
            ErrorMessage = "桶名称只能包含小写字母、数字、连字符和点";
            return false;
        }

        try
        {
            IsLoading = true;
            await _s3Service!.CreateBucketAsync(bucketName);

            // The bucket list is reloaded only when it is on screen; the status message is set
            // either way.
            if (IsBucketView)
            {
                await LoadBucketsInternalAsync();
            }

            SetStatus($"桶 '{bucketName}' 创建成功");
            Log.Information("桶创建成功: {Bucket}", bucketName);
            return true;
        }
        catch (Exception ex)
        {
            HandleError(ex, "创建桶");
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 删除Bucket
    /// </summary>
    /// <param name="bucketName">桶名称</param>
    /// <returns>是否删除成功</returns>
    public async Task<bool> DeleteBucketAsync(string bucketName)
    {
        // No local checks on the name: the server's answer decides, and failures reach the user
        // through HandleError.
        EnsureConnected();
        try
        {
            IsLoading = true;
            await _s3Service!.DeleteBucketAsync(bucketName);

            if (IsBucketView)
            {
                await LoadBucketsInternalAsync();
            }

            SetStatus($"桶 '{bucketName}' 已删除");
            Log.Information("桶删除成功: {Bucket}", bucketName);
            return true;
        }
        catch (Exception ex)
        {
            HandleError(ex, "删除桶");
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 处理上传路径（文件或文件夹）：文件加入传输队列，文件夹后台枚举
    /// </summary>
    public async Task HandleUploadPaths(string[] filePaths)
    {
        // 上传仅在浏览对象列表视图（IsBucketView=false，CurrentBucketName 有效）时可用
        if (IsBucketView || string.IsNullOrEmpty(CurrentBucketName))
            return;

        // Silently ignored when disconnected, like the view check above.
        if (_s3Service == null || ConnectionStatus != ConnectionStatus.Connected)
            return;

        // Service, account, bucket and prefix are captured once, so navigating during a long
        // folder scan cannot redirect later uploads.
        var s3 = _s3Service;
        var accountId = CurrentAccount!.Id;
        var bucketName = CurrentBucketName;
        var prefix = CurrentPrefix;

        foreach (var path in filePaths)
        {
            // Paths that are neither an existing file nor an existing directory are skipped
            // without notice.
            if (File.Exists(path))
            {
                // 文件上传
                var fileName = Path.GetFileName(path);
                // Example: prefix "docs/" and file "a.txt" give the key "docs/a.txt"; at the
                // bucket root it is just "a.txt".
                var key = string.IsNullOrEmpty(prefix) ? fileName : prefix + fileName;
                var fi = new FileInfo(path);
                _transferService.QueueUpload(s3, accountId, bucketName, key, path, fi.Length);
            }
            else if (Directory.Exists(path))
            {
                // 文件夹上传：后台枚举目录，逐文件入队（不阻塞 UI）
                var folderName = new DirectoryInfo(path).Name;
                // Example: prefix "docs/" and local folder "pics" give the key prefix
                // "docs/pics/".
                var keyPrefix = string.IsNullOrEmpty(prefix) ? folderName + "/" : prefix + folderName + "/";
                // Directory scanning runs on the thread pool; each dropped folder is awaited in
                // turn.
                await Task.Run(() => UploadDirectoryRecursive(s3, accountId, bucketName, path, keyPrefix));
            }
        }
    }

    /// <summary>
    /// Downloads the given items, or a snapshot of the current selection when none are passed.
    /// </summary>
    public async Task HandleDownloadPath(string targetDir, IReadOnlyList<S3ObjectItem>? items = null)
    {
        if (_s3Service == null || ConnectionStatus != ConnectionStatus.Connected)
            return;

        var s3 = _s3Service;
        var accountId = CurrentAccount!.Id;
        var bucketName = CurrentBucketName;

        foreach (var obj in (items ?? SelectedObjects).ToList())
        {
            if (obj.IsFolder)
            {
                try
                {
                    // 文件夹下载：列出全部对象，按相对路径在本地重建目录结构
                    var localRootDir = Path.Combine(targetDir, obj.Name);
                    // Skips a folder whose name would resolve outside the chosen target directory.
                    if (!IsPathUnderDirectory(targetDir, localRootDir))
                    {
                        Log.Warning("跳过超出下载目录的文件夹: {Name}", obj.Name);
                        continue;
                    }
                    Directory.CreateDirectory(localRootDir);
                    // Every key under the folder is listed; keys ending in "/" are folder markers
                    // and are skipped, since directories come from the file paths.
                    var allKeys = await s3.ListAllObjectKeysAsync(bucketName, obj.Key);
                    foreach (var key in allKeys.Where(k => !k.EndsWith("/")))
                    {
                        // Example: folder key "a/b/" and object "a/b/c/d.txt" give "c/d.txt",
                        // written to the folder's local root under c/d.txt.
                        var relativePath = key.Substring(obj.Key.Length);
                        var localPath = Path.Combine(localRootDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                        // Each object's path is checked again, so a key containing ".." cannot
                        // escape the folder's local root.
                        if (!IsPathUnderDirectory(localRootDir, localPath))
                        {
                            Log.Warning("跳过超出下载目录的对象: {Key}", key);
                            continue;
                        }
                        var localDir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(localDir))
                            Directory.CreateDirectory(localDir);
                        // Size is passed as 0 for folder members because the key listing carries
                        // no sizes.
                        _transferService.QueueDownload(s3, accountId, bucketName, key, localPath, 0);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one folder is reported, and the loop moves on to the remaining
                    // items.
                    HandleError(ex, "下载文件夹 " + obj.Name);
                }
                continue;
            }

            // Single files get a sanitised name and a collision-free path, so an existing local
            // file is never overwritten.
            var localFileName = SanitizeLocalFileName(Path.GetFileName(obj.Key));
            var uniquePath = GetUniqueDownloadPath(targetDir, localFileName);
            _transferService.QueueDownload(s3, accountId, bucketName, obj.Key, uniquePath, obj.Size);
        }
    }

    /// <summary>
    /// 拖出场景：把单个对象入队为传输任务，写入到给定的临时目标路径。
    /// 用 TransferService 调度下载，保证全局并发槽位 + 取消/暂停/恢复契约不被跳过。
    /// </summary>
    public TransferTask EnqueueDragOutDownload(S3ObjectItem item, string tempPath)
    {
        // Throws rather than returning quietly, because the caller needs the returned task to
        // track the drag.
        if (_s3Service == null || ConnectionStatus != ConnectionStatus.Connected)
            throw new InvalidOperationException("未连接到S3服务");

        // Creates the temporary directory first so the transfer can write the file.
        var dir = Path.GetDirectoryName(tempPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        return _transferService.QueueDownload(_s3Service!, CurrentAccount!.Id, CurrentBucketName,
            item.Key, tempPath, item.Size);
    }

    /// <summary>
    /// 路径输入框补全：根据已经输入的前缀返回当前 bucket 下匹配的「目录」建议。
    /// 实现为列出前缀的下一级子目录（按 '/' 分隔符）。
    /// </summary>
    public async Task<List<string>> GetPathCompletionsAsync(string input)
    {
        // Returns an empty list when disconnected, and when listing fails for any reason.
        if (_lister == null || ConnectionStatus != ConnectionStatus.Connected)
            return new List<string>();

        var raw = input.Trim();
        try
        {
            // The trimmed input is used directly as the prefix; for example "data/20" returns
            // folder keys such as "data/2026/" found under it.
            var folders = (await _lister.ListObjectsAsync(CurrentBucketName, raw, "/"))
                .Where(o => o.IsFolder)
                .Select(o => o.Key)
                .ToList();
            return folders;
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// 针对 macOS 文件系统大小写不敏感的特性，确保下载的文件名在本地下载目录中不发生冲突。
    /// 例如 S3 中的 "image.png" 和 "Image.png" 在 APFS 上会认为是同一个文件，导致覆盖。
    /// 如果发现可能的大小写冲突，自动改名为 "filename_1.png", "filename_2.png" 等。
    /// </summary>
    private static string GetUniqueDownloadPath(string targetDir, string fileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var fullPath = Path.Combine(targetDir, fileName);

        // No file at the plain path: use it unchanged.
        if (!File.Exists(fullPath))
            return fullPath;

        // 在 macOS 上严格检查文件名的"字母组成"（忽略大小写）
        if (OperatingSystem.IsMacOS())
        {
            // On a case-insensitive volume the pattern can match a file whose name differs only in
            // case, and the ordinal comparison tells that apart from an exact match.
            var existingFiles = Directory.GetFiles(targetDir, fileName);
            var isExact = false;
            foreach (var f in existingFiles)
            {
                if (string.Equals(Path.GetFileName(f), fileName, StringComparison.Ordinal))
                {
                    isExact = true;
                    break;
                }
            }

            // 如果文件已存在，但是它是因为大小写不敏感系统（例如 image.png 对应着已有的 Image.png）
            if (!isExact)
            {
                // Case-only clash: append "_n", for example "image.png" beside an existing
                // "Image.png" becomes "image_1.png", or the next free number.
                int index = 1;
                do
                {
                    fullPath = Path.Combine(targetDir, $"{baseName}_{index}{ext}");
                    index++;
                } while (File.Exists(fullPath));

                return fullPath;
            }
        }

        // 常规文件已存在的重命名处理
        int dupIndex = 1;
        // Exact duplicate: append "(n)", for example "a.png" becomes "a(1).png", then "a(2).png",
        // until a free name is found.
        do
        {
            // 生成如 filename(1).png 这样的副本名
            fullPath = Path.Combine(targetDir, $"{baseName}({dupIndex}){ext}");
            dupIndex++;
        } while (File.Exists(fullPath));

        return fullPath;
    }

    // ==========================================
    // 数据加载方法
    // ==========================================

    /// <summary>
    /// 加载Bucket列表
    /// </summary>
    private Task<LoadResult> LoadBucketsInternalAsync()
    {
        // This method is not async, so a disconnected tab makes RequireLister throw straight to
        // the caller instead of into the returned task.
        var lister = RequireLister();
        // The retry check is that the bucket list is still showing.
        return LoadGuardedAsync(
            () => lister.ListBucketsAsync(),
            ApplyBuckets,
            "加载Buckets",
            () => IsBucketView);
    }

    /// <summary>
    /// 加载当前目录内容
    /// </summary>
    private Task<LoadResult> LoadObjectsInternalAsync()
    {
        var lister = RequireLister();
        // Bucket and prefix are captured now, so the request lists the target that was current
        // when it started and ApplyObjects reports it.
        var bucket = CurrentBucketName;
        var prefix = CurrentPrefix;
        // A retry happens only while the captured bucket and prefix are still the current ones.
        return LoadGuardedAsync(
            () => lister.ListObjectsAsync(
                bucket,
                prefix,
                "/"),
            objects => ApplyObjects(bucket, prefix, objects),
            "加载对象",
            () => bucket == CurrentBucketName && prefix == CurrentPrefix);
    }

    /// <summary>
    /// 以「最新请求获胜」保护一次加载：首次未生效且目标仍未改变时补发一次。
    /// </summary>
    private async Task<LoadResult> LoadGuardedAsync<T>(
        Func<Task<T>> load, Action<T> apply, string operation,
        Func<bool>? isTargetStillCurrent = null)
    {
        // Runs one guarded attempt and returns it when it was applied, when no target check is
        // given, or when the user has moved on.
        var firstAttempt = await LoadOnceAsync(load, apply, operation);
        if (firstAttempt == LoadResult.Applied || isTargetStillCurrent is null || !isTargetStillCurrent())
            return firstAttempt;

        Log.Warning("{Operation} 未生效({Result}), 目标未变, 补发一次", operation, firstAttempt);
        // One retry only. A Failed first attempt is retried too, so a persistent error can be
        // reported twice.
        return await LoadOnceAsync(load, apply, operation);
    }

    /// <summary>
    /// 单次加载。结果过期或连接已断开时丢弃，不覆盖当前视图。
    /// </summary>
    private async Task<LoadResult> LoadOnceAsync<T>(Func<Task<T>> load, Action<T> apply, string operation)
    {
        // Starting a load advances the gate, so any earlier load still running becomes stale.
        int ticket = _loadGate.Begin();
        IsLoading = true;
        try
        {
            var result = await load();
            // A stale ticket, a disconnect or a missing lister discards the result without
            // touching the view.
            if (!IsStillRelevant(ticket))
            {
                Log.Information("{Operation} 结果已过期或连接已断开, 丢弃", operation);
                return LoadResult.Superseded;
            }

            apply(result);
            return LoadResult.Applied;
        }
        catch (Exception ex)
        {
            // Errors from stale loads are only logged, so the user sees no message for a request
            // that no longer matters.
            if (!IsStillRelevant(ticket))
            {
                Log.Information(ex, "{Operation} 失败且结果已失效, 忽略", operation);
                return LoadResult.Superseded;
            }

            HandleError(ex, operation);
            return LoadResult.Failed;
        }
        finally
        {
            // Only the current load clears the flag, so an older load finishing late cannot hide
            // the indicator of a newer one.
            if (IsStillRelevant(ticket))
                IsLoading = false;
        }
    }

    /// <summary>
    /// Replaces the bucket list, reapplies the bucket search and shows the endpoint and bucket
    /// count.
    /// </summary>
    private void ApplyBuckets(List<S3Bucket> buckets)
    {
        Log.Information("列出 {Count} 个Bucket", buckets.Count);
        Buckets.Clear();
        foreach (var b in buckets)
        {
            Log.Information("  Bucket: {Name} ({Date})", b.Name, b.FormattedCreationDate);
            Buckets.Add(b);
        }
        ApplyBucketFilter();
        SetStatus($"已连接 {CurrentAccount?.Endpoint} | {buckets.Count} 个Bucket");
    }

    private void ApplyObjects(string bucket, string prefix, List<S3ObjectItem> objects)
    {
        Log.Information("列出 {Count} 个对象 (Bucket: {Bucket}, Prefix: {Prefix})", objects.Count, bucket, prefix ?? "(root)");
        // Keeps the unfiltered list, then applies the current search to fill Objects.
        _allObjects = objects;
        ApplySearchFilter();

        // 统计总大小（排除文件夹）
        var totalSize = objects.Where(o => !o.IsFolder).Sum(o => o.Size);

        // Only files count towards the total; for example objects of 100 and 200 bytes plus a
        // folder give 300 bytes.
        SetStatus($"{CurrentAccount?.Endpoint} | {bucket}/{prefix} | {objects.Count} 个对象 | {FormatSize(totalSize)}");
    }

    /// <summary>
    /// 设置状态栏文本（必须通过 StatusChanged 事件通知主窗口更新按钮可见性）
    /// </summary>
    private void SetStatus(string text)
    {
        // The main window reacts to StatusChanged, so status text set elsewhere without it may
        // leave the window out of sync.
        StatusBarText = text;
        StatusChanged?.Invoke(this, StatusBarText);
    }

    /// <summary>
    /// 递归把本地目录下的文件加入上传队列，并为每一层创建文件夹标记
    /// </summary>
    private async Task UploadDirectoryRecursive(S3Service s3, string accountId, string bucketName, string localDir, string keyPrefix)
    {
        // Depth first: the files of this directory are queued, subdirectories are recursed, and
        // then this level's folder marker is created.
        foreach (var file in Directory.GetFiles(localDir))
        {
            var fileName = Path.GetFileName(file);
            var key = keyPrefix + fileName;
            var size = new FileInfo(file).Length;
            _transferService.QueueUpload(s3, accountId, bucketName, key, file, size);
        }

        foreach (var subDir in Directory.GetDirectories(localDir))
        {
            var dirName = new DirectoryInfo(subDir).Name;
            await UploadDirectoryRecursive(s3, accountId, bucketName, subDir, keyPrefix + dirName + "/");
        }

        try
        {
            // Marker creation failures are only logged; the files already queued are unaffected.
            await s3.CreateFolderAsync(bucketName, keyPrefix);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "创建文件夹标记失败: {Key}", keyPrefix);
        }
    }

    /// <summary>处理错误并更新UI</summary>
    private void HandleError(Exception ex, string operation)
    {
        // An S3OperationException already carries a friendly message and is logged as a warning.
        // Anything else is converted for its message and logged as an error with the stack.
        if (ex is S3OperationException s3ex)
        {
            ErrorMessage = s3ex.FriendlyMessage;
            Log.Warning("{Op}失败: {Msg}", operation, s3ex.GetFullReport());
        }
        else
        {
            var operationException = S3OperationException.FromS3Exception(ex, operation);
            ErrorMessage = operationException.FriendlyMessage;
            Log.Error(ex, "{Op}失败", operation);
        }
        // The status bar shows the operation name followed by a failure word.
        StatusBarText = operation + "失败";
        // 同步到主窗口的 StatusBar（显示按钮等）
        StatusChanged?.Invoke(this, StatusBarText);
    }

    private static string FormatSize(long bytes) => FileSizeFormatter.Format(bytes);

    /// <summary>
    /// 清理本地文件名中的操作系统非法字符（跨平台安全）
    /// </summary>
    private static string SanitizeLocalFileName(string fileName)
    {
        // Each character in the platform's invalid file-name set becomes "_"; for example on
        // Windows "a:b.txt" becomes "a_b.txt". Empty or null input is returned as is.
        if (string.IsNullOrEmpty(fileName)) return fileName;
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(fileName.Length);
        foreach (var ch in fileName)
        {
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 判断路径解析后是否位于指定目录之内
    /// </summary>
    private static bool IsPathUnderDirectory(string baseDir, string path)
    {
        // Both paths are made absolute, and the base gets a trailing separator, so "/tmp/dl" does
        // not accept "/tmp/dl2/x".
        var root = Path.GetFullPath(baseDir);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // Example: base "/tmp/dl" and path "/tmp/dl/../x" resolve to "/tmp/x", which is outside.
        // The comparison is ordinal, so it is case-sensitive.
        return full.StartsWith(root, StringComparison.Ordinal);
    }

    private void EnsureConnected()
    {
        // Write operations need the full service, not just a lister, plus a Connected status.
        if (_s3Service == null || ConnectionStatus != ConnectionStatus.Connected)
        {
            throw new InvalidOperationException("未连接到S3服务");
        }
    }

    /// <summary>
    /// 返回当前已连接的列出接口；未连接时抛出 InvalidOperationException。
    /// </summary>
    private IS3Lister RequireLister()
    {
        // Read paths need a lister and a Connected status; a tab that is still Connecting is
        // refused.
        if (_lister == null || ConnectionStatus != ConnectionStatus.Connected)
            throw new InvalidOperationException("未连接到S3服务");
        return _lister;
    }

    /// <summary>结果是否仍属当前导航目标（断开或被新加载取代后即失效）。</summary>
    private bool IsStillRelevant(int ticket) =>
        _loadGate.IsCurrent(ticket) && _lister != null && ConnectionStatus == ConnectionStatus.Connected;

    /// <summary>
    /// 按当前 bucket 与 prefix 就地更新面包屑（多余项删除，已有项更新，缺少项追加）
    /// </summary>
    private void UpdateBreadcrumbs()
    {
        // Every trail starts with the bucket-list item and the bucket root, followed by one item
        // per prefix segment.
        var newItems = new List<BreadcrumbItem>
        {
            new("Buckets", "", true, true, false),
            new(CurrentBucketName, "", true, false, true)
        };

        if (!string.IsNullOrEmpty(CurrentPrefix))
        {
            // Example: "a/b/" adds "a" with prefix "a/" and "b" with prefix "a/b/"; the third
            // argument is true for every segment but the last.
            var parts = CurrentPrefix.TrimEnd('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                var prefix = string.Join("/", parts.Take(i + 1)) + "/";
                newItems.Add(new BreadcrumbItem(parts[i], prefix, i < parts.Length - 1, false, false));
            }
        }

        // The last item is marked current; the list always has at least two items.
        if (newItems.Count > 0)
            newItems[^1].IsCurrent = true;

        // 先删掉已有的多余项目
        while (Breadcrumbs.Count > newItems.Count)
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);

        // 已有项就地更新，缺少的追加
        for (int i = 0; i < newItems.Count; i++)
        {
            // Existing items are updated in place and extra ones removed first, so the bound
            // collection changes as little as possible.
            if (i < Breadcrumbs.Count)
                Breadcrumbs[i].UpdateFrom(newItems[i]);
            else
                Breadcrumbs.Add(newItems[i]);
        }
    }

    private void ResetBreadcrumbsToBucketList()
    {
        // Collapses the trail to the bucket-list item, reusing the first existing item when there
        // is one.
        var root = new BreadcrumbItem("Buckets", "", true, true, false) { IsCurrent = true };
        while (Breadcrumbs.Count > 1)
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);

        if (Breadcrumbs.Count == 1)
            Breadcrumbs[0].UpdateFrom(root);
        else
            Breadcrumbs.Add(root);
    }

    /// <summary>
    /// 传输任务事件处理器：传输完成后刷新当前目录，让新文件可见
    /// </summary>
    private void OnTransferTaskChanged(object? sender, TransferTaskEventArgs e)
    {
        // Only completions carrying a task trigger a refresh; progress and other changes are
        // ignored.
        if (e.Task == null || e.Kind != TransferChangeKind.Completed)
        {
            return;
        }

        var (accountId, bucketName) = (e.Task.AccountId, e.Task.BucketName);
        // The service may raise this off the UI thread, so the refresh is posted to the UI
        // dispatcher and not awaited.
        _ = Dispatcher.UIThread.InvokeAsync(() => RefreshAfterTransferAsync(accountId, bucketName));
    }

    /// <summary>
    /// 传输完成后的刷新：只在目标仍是当前浏览上下文时刷新，避免无意义重复请求。
    /// </summary>
    private async Task RefreshAfterTransferAsync(string accountId, string bucketName)
    {
        // 视图已不匹配时直接跳过
        if (IsBucketView || ConnectionStatus != ConnectionStatus.Connected)
            return;
        // Only the account and bucket are compared, so any finished transfer in this bucket
        // reloads whatever folder is open.
        if (accountId != CurrentAccount?.Id || bucketName != CurrentBucketName)
            return;

        // 串行化刷新：运行中再次触发只标记待刷新，结束后再补一次
        if (_objectRefreshRunning)
        {
            // Completions during a running refresh collapse into one more pass; for example three
            // completions during one load cause one extra load.
            _objectRefreshPending = true;
            return;
        }

        _objectRefreshRunning = true;
        try
        {
            // The flag is cleared before each load, so a completion during that load schedules
            // exactly one further pass.
            do
            {
                _objectRefreshPending = false;
                await LoadObjectsInternalAsync();
            } while (_objectRefreshPending);
        }
        finally
        {
            _objectRefreshRunning = false;
        }
    }

    /// <summary>
    /// Outcome of a guarded load: the result was shown, the error was reported, or the result was
    /// discarded as stale.
    /// </summary>
    private enum LoadResult
    {
        Applied = 0,
        Failed = 1,
        Superseded = 2,
    }
}
