/*
 * Backs the account management tab: AccountsTabViewModel loads accounts from AccountService into
 * Rows, mirrors a search-filtered subset into FilteredRows, and raises events so a host view can
 * open the editor, confirm deletes and start a connection. Each AccountRowViewModel holds a
 * reference to its owner and forwards its commands to it. Every change to the account list goes
 * through Refresh, which rebuilds Rows, carries finished probe results over by account Id, then
 * updates the count, the probe command state, the summary and the filter, in that order.
 * ProbeAllAsync checks a snapshot of the rows with bounded concurrency and writes each result back
 * on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.App.Infrastructure;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.App.ViewModels;

/// <summary>
/// 账户行的连通性探查状态。
/// </summary>
public enum ProbeState
{
    NotProbed,
    Probing,
    Reachable,
    Unreachable
}

/// <summary>
/// 账户列表的行视图模型。
/// </summary>
public partial class AccountRowViewModel : ObservableObject
{
    private const string TimeFormat = "MM-dd HH:mm";
    private const string NeverConnected = "从未连接";
    private const string PathStyle = "Path-Style";
    private const string VirtualHost = "Virtual Host";

    /// <summary>
    /// Back reference used only to forward the row commands, so the row itself never touches
    /// AccountService.
    /// </summary>
    private readonly AccountsTabViewModel _owner;

    public AccountRowViewModel(AccountsTabViewModel owner, S3Account account)
    {
        _owner = owner;
        Account = account;
        // Computed once, because Refresh replaces every row after a change rather than updating
        // rows in place.
        MetaText = BuildMetaText(account);
    }

    public S3Account Account { get; }

    [ObservableProperty]
    private string _highlightText = string.Empty;

    /// <summary>账户行元信息「连接 MM-dd HH:mm · 修改 ... · Path-Style/Virtual Host」。</summary>
    public string MetaText { get; }

    /// <summary>
    /// Setting the state also raises change notifications for ProbeText, ProbeBrush and HasProbe,
    /// so all three derived properties follow this one field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProbeText), nameof(ProbeBrush), nameof(HasProbe))]
    private ProbeState _probeState;

    [ObservableProperty]
    private string? _probeError;

    /// <summary>是否有探查结果（检测中 / 可联通 / 不可联通），无则不展示。</summary>
    public bool HasProbe => ProbeState != ProbeState.NotProbed;

    /// <summary>探查状态文案（检测中… / 可联通 / 不可联通）。</summary>
    public string ProbeText => ProbeState switch
    {
        ProbeState.Probing => "检测中…",
        ProbeState.Reachable => "可联通",
        ProbeState.Unreachable => "不可联通",
        _ => string.Empty
    };

    /// <summary>探查状态文字色。</summary>
    public IBrush? ProbeBrush => ProbeState switch
    {
        ProbeState.Probing => ThemeBrushes.Get("TextTertiaryBrush", "#9ca3af"),
        ProbeState.Reachable => ThemeBrushes.Get("SuccessBrush", "#22c55e"),
        ProbeState.Unreachable => ThemeBrushes.Get("ErrorBrush", "#ef4444"),
        _ => null
    };

    private static string BuildMetaText(S3Account account)
    {
        var style = account.ForcePathStyle ? PathStyle : VirtualHost;
        // Invariant culture keeps the month-day hour:minute layout fixed whatever the user's
        // locale is; a null LastConnectedAt falls back to the never-connected label.
        var last = account.LastConnectedAt?.ToString(TimeFormat, CultureInfo.InvariantCulture) ?? NeverConnected;
        return $"连接 {last} · 修改 {account.UpdatedAt.ToString(TimeFormat, CultureInfo.InvariantCulture)} · {style}";
    }

    [RelayCommand]
    private void Connect() => _owner.ConnectAccount(Account);

    [RelayCommand]
    private void Edit() => _owner.EditAccount(Account);

    [RelayCommand]
    private void Duplicate() => _owner.DuplicateAccount(Account);

    [RelayCommand]
    private void CopyInfo() => _owner.CopyConnectionInfo(Account);

    [RelayCommand]
    private Task DeleteAsync() => _owner.DeleteAccountAsync(Account);
}

/// <summary>
/// 账户管理 Tab：管理账户列表，支持添加、编辑、复制、删除与一键连接。
/// </summary>
public partial class AccountsTabViewModel : WorkspaceTab
{
    /// <summary>
    /// Upper bound on how many AccountProbe calls run at the same time inside ProbeAllAsync.
    /// </summary>
    private const int ProbeConcurrency = 4;
    private const string Title = "账户管理";

    private readonly AccountService _accountService;

    public AccountsTabViewModel(AccountService accountService)
    {
        _accountService = accountService;
        // Rows are filled here, before any handler can subscribe to the events below.
        Refresh();
    }

    public override string TabTitle => Title;

    public override bool ShowTabDot => false;

    public override IBrush? TabDotBrush => null;

    /// <summary>标题旁的账户数 "(n)"。</summary>
    public string AccountCountText => $"({Rows.Count})";

    public ObservableCollection<AccountRowViewModel> Rows { get; } = new();
    /// <summary>
    /// Holds the same row instances as Rows, not copies, so probe updates on a row show in both
    /// lists.
    /// </summary>
    public ObservableCollection<AccountRowViewModel> FilteredRows { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _probeSummaryText = string.Empty;

    [ObservableProperty]
    private IBrush? _probeSummaryBrush;

    /// <summary>
    /// Changing this flag re-evaluates CanProbeAll, which disables the probe command while a run is
    /// in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProbeAllCommand))]
    [NotifyPropertyChangedFor(nameof(ProbeButtonTip))]
    private bool _isProbing;

    /// <summary>「探查全部」按钮 hover 提示；探查中时提示仍在探查、完成后再点。</summary>
    public string ProbeButtonTip => IsProbing
        ? "仍有节点正在探查中，请稍候…（全部完成后可再次探查）"
        : "逐个检测所有账户能否联通";

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        FilteredRows.Clear();
        // An empty or whitespace-only query matches every row. Matching is case-insensitive on
        // Name or Endpoint, and the trimmed query is pushed to each kept row for highlighting.
        var query = SearchText.Trim();
        foreach (var row in Rows)
        {
            if (query.Length == 0
                || row.Account.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || row.Account.Endpoint.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                row.HighlightText = query;
                FilteredRows.Add(row);
            }
        }
    }

    /// <summary>请求编辑账户（传入账户）或添加账户（传入 null）。</summary>
    public event Action<S3Account?>? AccountEditRequested;

    /// <summary>请求删除账户，由宿主弹出确认框并返回结果。</summary>
    public event Func<string, Task<bool>>? DeleteConfirmRequested;

    public event Action<S3Account>? ConnectRequested;

    [RelayCommand]
    private void AddAccount() => AccountEditRequested?.Invoke(null);

    public void EditAccount(S3Account account) => AccountEditRequested?.Invoke(account);

    public void ConnectAccount(S3Account account) => ConnectRequested?.Invoke(account);

    public void DuplicateAccount(S3Account account)
    {
        try
        {
            var copy = account.Clone();
            // A fresh Id makes the copy a separate account in the service and keeps it from
            // inheriting the original's probe result in Refresh. Clearing LastConnectedAt makes
            // its meta text show never connected.
            copy.Id = Guid.NewGuid().ToString();
            copy.Name = account.Name + "-副本";
            copy.LastConnectedAt = null;
            _accountService.AddAccount(copy);
            Refresh();
            Log.Information("已复制连接配置: {Name} -> {CopyName}", account.Name, copy.Name);
        }
        catch (Exception ex)
        {
            // Failures are only logged, and Refresh is skipped, so the list stays unchanged.
            Log.Error(ex, "复制连接配置失败");
        }
    }

    public void CopyConnectionInfo(S3Account account)
    {
        try
        {
            ClipboardHelper.SetText(AccountInfoFormatter.FormatConnectionInfo(account));
            Log.Information("已复制连接信息: {Name}", account.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "复制连接信息失败");
        }
    }

    public async Task DeleteAccountAsync(S3Account account)
    {
        // With no subscriber, the delete goes ahead without any confirmation; a subscriber
        // returning false cancels it.
        if (DeleteConfirmRequested is not null)
        {
            var confirmed = await DeleteConfirmRequested(account.Name);
            if (!confirmed)
            {
                return;
            }
        }

        _accountService.DeleteAccount(account.Id);
        Log.Information("账户已删除: {Name}", account.Name);
        Refresh();
    }

    public void Refresh()
    {
        // Probe results are kept by account Id across the rebuild, so editing, duplicating or
        // deleting an account does not wipe the status of the others. A duplicate gets a new Id
        // and starts as NotProbed, and so does a row whose probe is still running, because that
        // result goes to the old row and is dropped.
        var probeResults = Rows.ToDictionary(
            r => r.Account.Id,
            r => (r.ProbeState, r.ProbeError),
            StringComparer.Ordinal);

        Rows.Clear();
        foreach (var account in _accountService.GetAccounts())
        {
            var row = new AccountRowViewModel(this, account);
            // A row that was still Probing falls back to NotProbed here instead of staying stuck
            // in the Probing state.
            if (probeResults.TryGetValue(account.Id, out var probe) && probe.ProbeState != ProbeState.Probing)
            {
                row.ProbeState = probe.ProbeState;
                row.ProbeError = probe.ProbeError;
            }
            Rows.Add(row);
        }

        OnPropertyChanged(nameof(AccountCountText));
        // CanProbeAll reads Rows.Count, so the probe button follows the row count.
        ProbeAllCommand.NotifyCanExecuteChanged();
        // Runs after Rows is rebuilt so the summary counts only the carried-over results of
        // accounts that still exist.
        RefreshProbeSummary();
        ApplyFilter();
    }

    /// <summary>根据各行已有探查结果刷新汇总文案；无探查结果时清空。</summary>
    private void RefreshProbeSummary()
    {
        var total = Rows.Count;
        // Only finished states count. With 5 rows, 3 finished and 2 of them reachable, this takes
        // the Partial label with (3, 5, 2). With 5 of 5 finished and all reachable, it takes Done
        // and the success colour.
        var completed = Rows.Count(r => r.ProbeState is ProbeState.Reachable or ProbeState.Unreachable);
        if (total == 0 || completed == 0)
        {
            ProbeSummaryText = string.Empty;
            ProbeSummaryBrush = null;
            return;
        }

        var reachable = Rows.Count(r => r.ProbeState == ProbeState.Reachable);
        var isEnd = completed == total;
        UpdateProbeSummary(
            isEnd ? ProbeLabels.Done(reachable, total) : ProbeLabels.Partial(completed, total, reachable),
            isEnd && reachable == total);
    }

    private bool CanProbeAll() => !IsProbing && Rows.Count > 0;

    /// <summary>探查各账户连通性，结果到达时按完成行更新；受并发上限控制。</summary>
    [RelayCommand(CanExecute = nameof(CanProbeAll))]
    private async Task ProbeAllAsync()
    {
        IsProbing = true;
        // Works on a snapshot, because Refresh may replace Rows while probes are awaiting.
        var rows = Rows.ToList();
        var total = rows.Count;
        var reachable = 0;
        var done = 0;
        foreach (var row in rows)
        {
            row.ProbeState = ProbeState.Probing;
            row.ProbeError = null;
        }

        UpdateProbeSummary("探查中…", false);
        try
        {
            // Each probe waits on the semaphore, so at most ProbeConcurrency probes run at once.
            // The release in finally frees the slot even when a probe throws.
            using var gate = new SemaphoreSlim(ProbeConcurrency);
            await Task.WhenAll(rows.Select(async row =>
            {
                await gate.WaitAsync();
                try
                {
                    var outcome = await AccountProbe.ProbeAsync(row.Account);
                    // The counters and row properties are changed only inside this UI-thread
                    // callback, so concurrent probes never update done or reachable at the same
                    // time.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Rows removed or replaced by a Refresh during the run are skipped, so
                        // their result is not counted in done or reachable.
                        if (!Rows.Contains(row))
                        {
                            return;
                        }
                        done++;
                        if (outcome.Reachable)
                        {
                            reachable++;
                        }
                        row.ProbeState = outcome.Reachable ? ProbeState.Reachable : ProbeState.Unreachable;
                        row.ProbeError = outcome.Reachable ? "连接正常" : outcome.Error;
                        UpdateProbeSummary(ProbeLabels.Progress(done, total, reachable), false);
                    });
                }
                finally
                {
                    gate.Release();
                }
            }));

            // Reached only when every probe task has completed. If any ProbeAsync call throws,
            // Task.WhenAll rethrows and the catch shows the failure summary instead.
            UpdateProbeSummary(ProbeLabels.Done(reachable, total), reachable == total);
            Log.Information("账户探查完成: {Reachable}/{Total} 可联通", reachable, total);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "探查账户连通性失败");
            UpdateProbeSummary("探查失败", false);
        }
        finally
        {
            // Reset in finally so the probe command becomes available again after success or
            // failure alike.
            IsProbing = false;
        }
    }

    /// <summary>更新汇总文案与颜色：全部可联通用绿色，否则灰色。</summary>
    private void UpdateProbeSummary(string text, bool allReachable)
    {
        ProbeSummaryText = text;
        // The allReachable flag only picks the success colour key over the secondary text colour;
        // both share the same fallback value.
        ProbeSummaryBrush = ThemeBrushes.Get(allReachable ? "SuccessBrush" : "TextSecondaryBrush", "#6b7280");
    }
}
