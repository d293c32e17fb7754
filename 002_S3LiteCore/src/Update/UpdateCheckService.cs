/*
 * Decides when to fetch the newest version over the network and whether to tell the user about it.
 * State is loaded once from the store and then changed in place, and every change is saved
 * immediately under a lock. CheckAsync records the latest version and the check time only after a
 * successful fetch, so a failed check leaves the cooldown untouched and the next call tries again.
 * The indicator and prompt methods only compare the stored strings with the local version, with no
 * network access.
 */
using Newtonsoft.Json.Linq;
using Serilog;

namespace S3Lite.Core.Update;

/// <summary>一次 <see cref="UpdateCheckService.CheckAsync"/> 的结果；LatestVersion 只在 Success 时有值。</summary>
public sealed record UpdateCheckResult(CheckResultKind Kind, string? LatestVersion);

/// <summary>
/// 版本更新检查：下载 version.json（形如 {"version": "1.3.2"}），主地址失败时再试备用地址。
/// 两次联网检查至少相隔 <see cref="CheckInterval"/>（按存储的上次成功时间计，重启后仍有效）；
/// 检查失败不改动任何状态。提示气泡每个版本只弹一次，用户忽略的版本不再提示。
/// </summary>
public class UpdateCheckService
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly IUpdateStateStore _store;
    private readonly HttpClient _http;
    private readonly string _versionJsonUrl;
    private readonly string? _fallbackUrl;
    private readonly object _lock = new();

    public UpdateCheckService(IUpdateStateStore store, HttpClient http, string versionJsonUrl, string? fallbackUrl = null)
    {
        _store = store;
        _http = http;
        _versionJsonUrl = versionJsonUrl;
        _fallbackUrl = fallbackUrl;
        State = store.Load();
    }

    public UpdateCheckState State { get; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        // Example: a successful check 10 hours ago returns Cooldown without any request; once 24
        // hours have passed, it fetches again.
        if (State.LastCheckUtc is { } last && DateTime.UtcNow - last < CheckInterval)
            return new UpdateCheckResult(CheckResultKind.Cooldown, null);

        var latest = await FetchLatestAsync(_versionJsonUrl, ct).ConfigureAwait(false);
        // The fallback is tried only when the main address produced no version, whether from a
        // network error or bad content.
        if (latest is null && _fallbackUrl is not null)
            latest = await FetchLatestAsync(_fallbackUrl, ct).ConfigureAwait(false);
        if (latest is null)
            return new UpdateCheckResult(CheckResultKind.Failed, null);

        var display = latest.Value.ToDisplay();
        lock (_lock)
        {
            State.LatestKnownVersion = display;
            State.LastCheckUtc = DateTime.UtcNow;
            _store.Save(State);
        }
        return new UpdateCheckResult(CheckResultKind.Success, display);
    }

    /// <summary>取 version.json 的 "version"；网络、HTTP 状态或内容有误时返回 null（取消照常抛出）。</summary>
    private async Task<VersionTriple?> FetchLatestAsync(string url, CancellationToken ct)
    {
        // Cancellation of ct passes through the exception filter. Other errors, such as invalid
        // JSON or an HttpClient timeout, are logged and give null.
        try
        {
            var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
            if (VersionTriple.TryParse(JObject.Parse(json).Value<string>("version"), out var version))
                return version;
            Log.Debug("更新检查: {Url} 中没有有效的 version", url);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Debug(ex, "更新检查失败: {Url}", url);
        }
        return null;
    }

    /// <summary>本地已升级到（或超过）某版本后，清掉不再有意义的已提示/已忽略版本。</summary>
    public void CleanupAfterLocalUpgrade(VersionTriple local)
    {
        lock (_lock)
        {
            var changed = false;
            // A null or unparseable stored value compares as false, so only a real version at or
            // below local is cleared.
            if (Stored(State.PromptedVersion) <= local) { State.PromptedVersion = null; changed = true; }
            if (Stored(State.DismissedVersion) <= local) { State.DismissedVersion = null; changed = true; }
            if (changed) _store.Save(State);
        }
    }

    public UpdateIndicator ResolveIndicator(VersionTriple local)
    {
        if (Stored(State.LatestKnownVersion) is not { } latest)
            return UpdateIndicator.Unknown;
        // Unknown means no usable latest version has been stored yet, for example before the first
        // successful check.
        return latest > local ? UpdateIndicator.UpdateAvailable : UpdateIndicator.UpToDate;
    }

    /// <summary>比本地新、且未提示过也未被忽略的最新版本；没有则为 null。</summary>
    public VersionTriple? GetPromptCandidate(VersionTriple local)
    {
        if (Stored(State.LatestKnownVersion) is not { } latest || latest <= local)
            return null;
        // Example: latest 1.4.0 with local 1.3.2 is suppressed by a prompted 1.4.0 or a dismissed
        // 1.5.0, but not by a prompted 1.3.9.
        if (latest <= Stored(State.PromptedVersion) || latest <= Stored(State.DismissedVersion))
            return null;
        return latest;
    }

    public void MarkPrompted(VersionTriple version)
    {
        lock (_lock)
        {
            State.PromptedVersion = version.ToDisplay();
            _store.Save(State);
        }
    }

    public void Dismiss(VersionTriple version)
    {
        lock (_lock)
        {
            State.DismissedVersion = version.ToDisplay();
            _store.Save(State);
        }
    }

    /// <summary>存储的版本号；空或无效时为 null（与 null 的比较一律为 false）。</summary>
    private static VersionTriple? Stored(string? text)
        => VersionTriple.TryParse(text, out var v) ? v : null;
}
