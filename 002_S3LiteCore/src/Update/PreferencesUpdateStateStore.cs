/*
 * Stores update-check state as one part of the preferences that AccountService loads and saves.
 * Load returns that part from a fresh read, and Save writes the whole preferences set back.
 */
using S3Lite.Core.Services;

namespace S3Lite.Core.Update;

/// <summary>把更新检查状态存进偏好设置（Preferences.UpdateCheck）。</summary>
public sealed class PreferencesUpdateStateStore : IUpdateStateStore
{
    private readonly AccountService _accountService;

    public PreferencesUpdateStateStore(AccountService accountService)
    {
        _accountService = accountService;
    }

    public UpdateCheckState Load() => _accountService.GetPreferences().UpdateCheck;

    public void Save(UpdateCheckState state)
    {
        // Preferences are re-read first so the other settings on disk are kept.
        var prefs = _accountService.GetPreferences();
        prefs.UpdateCheck = state;
        _accountService.SavePreferences(prefs);
    }
}
