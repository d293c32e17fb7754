/*
 * Keeps the list of S3 accounts in memory, loaded lazily from accounts.json in the per-user config
 * directory, and writes every change back through SaveAccounts. SaveAccounts first copies the
 * current file to accounts.json.bak, then replaces the file via a .tmp file and a move. Secret
 * keys are encrypted on save and decrypted on load: DPAPI on Windows, and AES-GCM elsewhere with a
 * key derived from machine name, user name and a salt file. _loadLock guards the list, the loaded
 * flag and every save; public mutators change the list under the lock, save, then raise
 * AccountsChanged. Preferences live in a separate preferences.json and are re-read on each
 * GetPreferences.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

/// <summary>
/// 账户配置服务（双设备同步基础：账户列表与设备本机偏好分开存储）
/// </summary>
public class AccountService
{
    private readonly string _configDir;
    /// <summary>
    /// All three file paths sit in _configDir; the .bak file holds the copy taken just before the
    /// most recent save.
    /// </summary>
    private readonly string _accountsFile;
    private readonly string _accountsBakFile;
    private readonly string _preferencesFile;
    // _loaded 是 EnsureLoaded 快路径的 volatile 标志
    private volatile bool _loaded;

    // 加密前缀标识：用于在解密时明确知道使用哪种方式加密的
    private const string DPAPI_PREFIX = "DP1:";
    /// <summary>
    /// Unprotect checks this prefix first; legacy values carrying neither prefix fall through to
    /// platform-based decoding.
    /// </summary>
    private const string AES_PREFIX = "AES:";
    // 本机解不开的密文（如另一台设备加密的），按账户 ID 保留，保存时原样写回，不被标记覆盖
    private readonly Dictionary<string, string> _undecryptableSecrets = new();

    /// <summary>
    /// Creates the directory and tightens its mode but reads nothing; accounts are loaded on first
    /// use by EnsureLoaded.
    /// </summary>
    public AccountService()
    {
        _configDir = GetPlatformConfigDir("S3Lite");
        Directory.CreateDirectory(_configDir);
        SecureConfigDirectory(_configDir);
        _accountsFile = Path.Combine(_configDir, "accounts.json");
        _accountsBakFile = _accountsFile + ".bak";
        _preferencesFile = Path.Combine(_configDir, "preferences.json");
    }

    /// <summary>目录权限设为 0700：符合 ~/.config 最佳实践（非强制隔离）</summary>
    private static void SecureConfigDirectory(string dirPath)
    {
        // On Windows no permission change is made here, and a failure elsewhere only logs a
        // warning while construction continues.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try { File.SetUnixFileMode(dirPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
            catch (Exception ex) { Log.Warning(ex, "配置目录权限设置失败: {Dir}，其他用户可能可读取您的凭据", dirPath); }
        }
    }

    /// <summary>
    /// 获取配置目录：所有平台统一通过 Environment.SpecialFolder 解析
    /// Windows → %APPDATA%\S3Lite
    /// macOS   → Library/Application Support/S3Lite
    /// Linux   → $XDG_CONFIG_HOME ?? .config/S3Lite
    /// </summary>
    private static string GetPlatformConfigDir(string appName)
    {
        // macOS: 使用 Application Support 而非 .config
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Platforms other than macOS and Linux, Windows included, fall through to
            // ApplicationData at the end.
            var macHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(macHome, "Library", "Application Support", appName);
        }

        // Linux: 优先 XDG_CONFIG_HOME，其次 .config
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // An empty value counts as unset and falls back to the .config folder under the user
            // profile.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrEmpty(xdg))
                return Path.Combine(xdg, appName);

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".config", appName);
        }

        // Windows / 默认：ApplicationData
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
    }

    /// <summary>
    /// 配置目录路径，供UI显示
    /// </summary>
    public string ConfigDirectory => _configDir;

    /// <summary>
    /// 获取所有账户
    /// </summary>
    public IReadOnlyList<S3Account> GetAccounts()
    {
        // Loading happens before this lock is taken, because EnsureLoaded takes the same lock
        // itself; the log and sort then run under the lock, so a concurrent save or reload cannot
        // change the list mid-sort.
        EnsureLoaded();
        lock (_loadLock)
        {
            Log.Debug("AccountService.GetAccounts: 内部_accounts.Count={Count}, _loaded={Loaded}", _accounts.Count, _loaded);
            return S3Account.SortByLastModifiedDesc(_accounts);
        }
    }

    /// <summary>
    /// 账户变更通知（新增/编辑/删除后触发）。
    /// Toolbar/窗口可订阅本事件刷新账户列表，避免对话框关闭后需手动刷新。
    /// </summary>
    public event Action? AccountsChanged;

    /// <summary>
    /// 根据ID获取账户
    /// </summary>
    public S3Account? GetAccount(string id)
    {
        EnsureLoaded();
        lock (_loadLock)
        {
            // Returns the result of Clone rather than the cached instance, and null when no
            // account has that id.
            return _accounts.FirstOrDefault(a => a.Id == id)?.Clone();
        }
    }

    // _accounts 由 _loadLock 内操作
    private List<S3Account> _accounts = new();
    /// <summary>
    /// Cached by GetPreferences and SavePreferences; it is not guarded by _loadLock.
    /// </summary>
    private Preferences _preferences = new();
    // _loadLock 保护 _accounts/_loaded + 原子 SaveAccounts——避免后台 Update/Touch 与 UI Hide/Delete 互相覆盖
    // EnsureLoaded、LoadAccountsInternal（含 .bak 恢复）、SaveAccounts 都需 lock(_loadLock)
    private readonly object _loadLock = new();

    /// <summary>
    /// 添加账户
    /// </summary>
    public S3Account AddAccount(S3Account account)
    {
        // Loading first matters: without it the list would still be empty and the save would write
        // only the new account over the file.
        EnsureLoaded();
        // The Id and timestamps are set on the caller's object, which is what gets returned, while
        // the list stores a clone of it.
        account.Id = Guid.NewGuid().ToString();
        account.CreatedAt = DateTime.Now;
        account.UpdatedAt = DateTime.Now;

        lock (_loadLock)
        {
            // 保留现有账户并追加新账户，避免覆盖磁盘其他账户
            _accounts.Add(account.Clone());
        }
        // The save runs after the lock is released and re-acquires it, so it serialises whatever
        // the list holds at that moment, including changes other threads made in between.
        SaveAccounts();
        Log.Information("账户已添加: {Name} ({Id})", account.Name, account.Id);
        AccountsChanged?.Invoke();
        return account;
    }

    /// <summary>
    /// 更新账户
    /// </summary>
    public void UpdateAccount(S3Account account)
    {
        EnsureLoaded();
        lock (_loadLock)
        {
            // Matching is by Id only; an unknown Id throws KeyNotFoundException before anything is
            // saved.
            var index = _accounts.FindIndex(a => a.Id == account.Id);
            if (index < 0)
            {
                Log.Warning("更新账户失败: 未找到ID {Id}", account.Id);
                throw new KeyNotFoundException($"账户 {account.Id} 不存在");
            }

            // UpdatedAt is stamped on the caller's object before cloning, so the stored copy is
            // taken after the stamp.
            account.UpdatedAt = DateTime.Now;
            _accounts[index] = account.Clone();
        }
        SaveAccounts();
        Log.Information("账户已更新: {Name} ({Id})", account.Name, account.Id);
        AccountsChanged?.Invoke();
    }

    /// <summary>
    /// 记录连接成功：更新 LastConnectedAt 并保存。
    /// 不改 UpdatedAt（连接不是配置修改）。
    /// </summary>
    public void MarkConnected(string accountId)
    {
        EnsureLoaded();
        lock (_loadLock)
        {
            // Mutates the cached instance directly; an unknown id returns silently without saving
            // or raising the event.
            var account = _accounts.FirstOrDefault(a => a.Id == accountId);
            if (account == null) return;
            account.LastConnectedAt = DateTime.Now;
        }
        SaveAccounts();
        AccountsChanged?.Invoke();
    }

    /// <summary>
    /// 删除账户
    /// </summary>
    public bool DeleteAccount(string id)
    {
        EnsureLoaded();
        lock (_loadLock)
        {
            var account = _accounts.FirstOrDefault(a => a.Id == id);
            if (account == null)
            {
                Log.Warning("删除账户失败: 未找到ID {Id}", id);
                return false;
            }

            _accounts.Remove(account);
        }

        try
        {
            // Once the last account is removed, the list is empty while accounts.json still lists
            // that account, so the empty-list guard in SaveAccounts throws; its message contains
            // the substring filtered for below.
            SaveAccounts();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("空列表"))
        {
            // 最后一个账户已删除，SaveAccounts() 拒绝写入空列表 → 清理磁盘上的残留 accounts.json
            Log.Information("最后一个账户已从内存中删除，清理磁盘上的配置文件");
            lock (_loadLock)
            {
                try
                {
                    // Both files are deleted so the next load finds neither and starts empty
                    // instead of restoring the deleted account from .bak. If accounts.json is
                    // already gone, a leftover .bak stays in place. A failure here only logs, and
                    // the method still reports success.
                    if (File.Exists(_accountsFile))
                    {
                        if (File.Exists(_accountsBakFile))
                            File.Delete(_accountsBakFile);
                        File.Delete(_accountsFile);
                    }
                }
                catch (Exception cleanupEx)
                {
                    Log.Warning(cleanupEx, "清理空账户配置文件失败");
                }
            }
        }

        Log.Information("账户已删除: {Id}", id);
        AccountsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// 获取偏好设置
    /// </summary>
    public Preferences GetPreferences()
    {
        // Re-reads preferences.json on each call and replaces the cached object, so each call
        // returns a fresh object reflecting what is on disk.
        LoadPreferences();
        return _preferences;
    }

    /// <summary>
    /// 保存偏好设置
    /// </summary>
    public void SavePreferences(Preferences preferences)
    {
        _preferences = preferences;
        var json = JsonConvert.SerializeObject(preferences, Formatting.Indented);
        // Written to .tmp and moved over the target, so a crash mid-write leaves the old file
        // intact instead of a truncated one.
        var tmpFile = _preferencesFile + ".tmp";
        File.WriteAllText(tmpFile, json, Encoding.UTF8);
        File.Move(tmpFile, _preferencesFile, overwrite: true);
        Log.Information("偏好设置已保存");
    }

    /// <summary>
    /// 尝试从备份恢复账户配置
    /// </summary>
    public bool TryRestoreFromBackup()
    {
        if (!File.Exists(_accountsBakFile))
            return false;

        try
        {
            var tmpFile = _accountsFile + ".tmp";
            // Copies rather than moves, so the .bak survives the restore and can be used again.
            File.Copy(_accountsBakFile, tmpFile, overwrite: true);
            File.Move(tmpFile, _accountsFile, overwrite: true);
            Log.Information("已从备份恢复账户配置");
            // 强制重新加载
            lock (_loadLock) { _loaded = false; }
            EnsureLoaded();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "从备份恢复账户配置失败");
            return false;
        }
    }

    /// <summary>
    /// 确保账户数据已加载（线程安全懒加载）
    /// 注意：整个加载过程必须在 _loadLock 内完成，防止并发读到半初始化状态
    /// </summary>
    private void EnsureLoaded()
    {
        // Fast path without the lock: _loaded is volatile and set only after LoadAccountsInternal
        // returns, so a true value means the list is already assigned.
        if (_loaded) return;
        lock (_loadLock)
        {
            if (_loaded) return; // double-check
            LoadAccountsInternal();
            _loaded = true;
        }
    }

    /// <summary>
    /// 加载账户配置
    /// </summary>
    private void LoadAccountsInternal()
    {
        // When the main file is missing but a .bak exists, the .bak is copied back to
        // accounts.json and loading continues below from that file.
        if (!File.Exists(_accountsFile))
        {
            // 主文件不存在时，尝试从备份恢复
            if (File.Exists(_accountsBakFile))
            {
                Log.Warning("accounts.json 不存在但备份文件存在，尝试从备份恢复");
                try
                {
                    var tmpFile = _accountsFile + ".tmp";
                    File.Copy(_accountsBakFile, tmpFile, overwrite: true);
                    File.Move(tmpFile, _accountsFile, overwrite: true);
                    Log.Information("已从备份恢复 accounts.json");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "从备份恢复失败，使用空列表");
                    _accounts = new List<S3Account>();
                    return;
                }
            }
            else
            {
                _accounts = new List<S3Account>();
                Log.Information("未找到账户配置文件，使用空列表");
                return;
            }
        }

        try
        {
            var json = File.ReadAllText(_accountsFile, Encoding.UTF8);
            var accounts = JsonConvert.DeserializeObject<List<S3Account>>(json);
            // A null result or an empty array both yield an empty list. The 10-byte check only
            // decides whether to log a warning, and the file is not modified; for example, "[]" is
            // 2 bytes and gives no warning.
            if (accounts == null || accounts.Count == 0)
            {
                // 检查原始文件是否非空（防止反序列化失败但未异常）
                var fileInfo = new FileInfo(_accountsFile);
                if (fileInfo.Length > 10)
                {
                    Log.Warning("accounts.json 文件有内容但反序列化为空列表，可能是格式错误。保留空列表但不覆盖文件。");
                }
                _accounts = new List<S3Account>();
                return;
            }

            // Each account is decrypted on its own, so one bad secret does not stop the others
            // from loading.
            foreach (var account in accounts.ToList())
            {
                try
                {
                    DecryptAccountInPlace(account);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "账户 {Name} 解密失败，标记为不可用", account.Name);
                    account.SecretKey = string.Empty;
                }
            }
            _accounts = accounts;
            Log.Information("已加载 {Count} 个账户配置", _accounts.Count);
        }
        catch (Exception ex)
        {
            // Reached when reading or parsing accounts.json throws. The .bak is then parsed
            // directly into memory, without copying it over the damaged main file.
            Log.Error(ex, "加载账户配置失败");
            // JSON 损坏时尝试从备份恢复
            if (File.Exists(_accountsBakFile))
            {
                Log.Warning("尝试从备份恢复账户配置...");
                try
                {
                    var bakJson = File.ReadAllText(_accountsBakFile, Encoding.UTF8);
                    var bakAccounts = JsonConvert.DeserializeObject<List<S3Account>>(bakJson);
                    // A null or empty backup falls through to the empty list below, as does a
                    // backup that fails to parse.
                    if (bakAccounts != null && bakAccounts.Count > 0)
                    {
                        foreach (var account in bakAccounts)
                        {
                            try { DecryptAccountInPlace(account); }
                            catch { account.SecretKey = string.Empty; }
                        }
                        _accounts = bakAccounts;
                        Log.Information("从备份恢复了 {Count} 个账户", _accounts.Count);
                        return;
                    }
                }
                catch (Exception bakEx)
                {
                    Log.Error(bakEx, "备份文件也无法读取");
                }
            }
            _accounts = new List<S3Account>();
        }
    }

    /// <summary>
    /// 保存账户配置
    /// </summary>
    private void SaveAccounts()
    {
        try
        {
            // 锁内完成所有 _accounts 访问（序列化、空校验、备份），防止与 _loadLock 内的其他操作竞争
            lock (_loadLock)
            {
                // 防护：如果磁盘上有账户数据但内存列表为空，拒绝保存（防止BUG丢失所有数据）
                if (_accounts.Count == 0 && File.Exists(_accountsFile))
                {
                    // Saving an empty list is refused only when the file on disk still
                    // deserializes to at least one account; an empty or missing file may be
                    // overwritten. DeleteAccount relies on this exception for the last-account
                    // case.
                    var existingJson = File.ReadAllText(_accountsFile, Encoding.UTF8);
                    var existingAccounts = JsonConvert.DeserializeObject<List<S3Account>>(existingJson);
                    if (existingAccounts != null && existingAccounts.Count > 0)
                    {
                        Log.Warning("拒绝用空列表覆盖现有 {Count} 个账户的数据！可能存在BUG。",
                            existingAccounts.Count);
                        Log.Warning("如需清空所有账户，请逐个删除。");
                        throw new InvalidOperationException("拒绝用空列表覆盖现有账户数据，防止数据丢失。");
                    }
                }

                // 1. 备份现有文件（atomic：先 tmp 再 Move 到 .bak）
                if (File.Exists(_accountsFile))
                {
                    try
                    {
                        // The pre-save copy goes to .bak through its own .tmp and move, so an
                        // interrupted backup does not leave a partial .bak. A failed backup only
                        // logs, and the save proceeds.
                        var bakTmpFile = _accountsBakFile + ".tmp";
                        File.Copy(_accountsFile, bakTmpFile, overwrite: true);
                        File.Move(bakTmpFile, _accountsBakFile, overwrite: true);
                    }
                    catch (Exception bakEx)
                    {
                        Log.Warning(bakEx, "备份 accounts.json 失败，继续保存");
                    }
                }

                // 2. Atomic 写入：先写临时文件，再 rename 替换（防止写入中途崩溃导致文件损坏/空文件）
                var json = JsonConvert.SerializeObject(_accounts.Select(a => EncryptAccount(a)).ToList(), Formatting.Indented);
                // Serialisation encrypts clones via EncryptAccount, so the in-memory list keeps
                // plaintext secrets; the encrypted JSON goes to .tmp first and is then moved over
                // accounts.json.
                var tmpFile = _accountsFile + ".tmp";
                File.WriteAllText(tmpFile, json, Encoding.UTF8);
                File.Move(tmpFile, _accountsFile, overwrite: true);
            }
        }
        catch (InvalidOperationException)
        {
            // 空列表防护：直接传播给调用方，不做二次包装
            throw;
        }
        catch (Exception ex)
        {
            // Any InvalidOperationException, the empty-list guard included, is rethrown above
            // without this error log. Every other failure is logged and rethrown, so a save is
            // never silently skipped.
            Log.Error(ex, "保存账户配置失败");
            throw;
        }
    }

    /// <summary>
    /// 加载偏好设置
    /// </summary>
    private void LoadPreferences()
    {
        // A missing or unreadable preferences file yields defaults and is not rewritten here.
        if (!File.Exists(_preferencesFile))
        {
            _preferences = new Preferences();
            return;
        }

        try
        {
            var json = File.ReadAllText(_preferencesFile, Encoding.UTF8);
            _preferences = JsonConvert.DeserializeObject<Preferences>(json) ?? new Preferences();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "加载偏好设置失败");
            _preferences = new Preferences();
        }
    }

    /// <summary>
    /// 加密账户数据
    /// </summary>
    private S3Account EncryptAccount(S3Account account)
    {
        // Works on a clone, so encryption does not touch the cached account. An empty secret is
        // saved empty, and a marker with no stored ciphertext is saved as the marker.
        var encrypted = account.Clone();
        // An undecryptable key is written back as the ciphertext it was loaded from, so another
        // device that can decrypt it keeps it; the marker itself is never encrypted as a secret.
        if (!string.IsNullOrEmpty(encrypted.SecretKey) && encrypted.SecretKey != "__NEEDS_REKEY__")
        {
            encrypted.SecretKey = Protect(encrypted.SecretKey);
        }
        else if (encrypted.SecretKey == "__NEEDS_REKEY__" && _undecryptableSecrets.TryGetValue(encrypted.Id, out var cipherText))
        {
            encrypted.SecretKey = cipherText;
        }
        return encrypted;
    }

    /// <summary>
    /// 解密账户数据（原地修改）
    /// </summary>
    private void DecryptAccountInPlace(S3Account account)
    {
        // A failure here leaves the marker instead of the ciphertext; the ciphertext is kept
        // aside for the next save to write back.
        if (!string.IsNullOrEmpty(account.SecretKey) && account.SecretKey != "__NEEDS_REKEY__")
        {
            try
            {
                // Any Unprotect failure lands in this catch, whether from the wrong platform, the
                // wrong key or bad Base64.
                account.SecretKey = Unprotect(account.SecretKey);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "解密凭据失败（可能是跨平台加密数据不兼容），需要重新输入SecretKey");
                // Entries are keyed by account Id and are only added or overwritten. All access
                // happens under _loadLock, because load and save are the only callers.
                _undecryptableSecrets[account.Id] = account.SecretKey;
                account.SecretKey = "__NEEDS_REKEY__";
            }
        }
    }

    /// <summary>
    /// 使用平台最佳方式加密敏感数据
    /// Windows: DPAPI（前缀 DP1:）
    /// macOS/Linux: AES（前缀 AES:，绑定机器+用户的派生密钥）
    ///
    /// 注意：Windows DPAPI 绑定 Windows 凭据账户，跨账户/跨机器会解密失败。
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Protect(string plainText)
    {
        // The stored value is a prefix plus a Base64 payload, so Unprotect can pick the scheme
        // from the text alone, even when the file was written on another OS.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows: 使用 DPAPI
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            return DPAPI_PREFIX + Convert.ToBase64String(encrypted);
        }
        else
        {
            // macOS / Linux: 使用 AES-GCM + 机器绑定密钥
            return AES_PREFIX + AesProtect(plainText);
        }
    }

    /// <summary>
    /// 解密敏感数据，自动识别前缀选择正确的解密方式
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Unprotect(string encryptedText)
    {
        // 带标识前缀 → 按前缀指示方式解密
        if (encryptedText.StartsWith(AES_PREFIX))
            return AesUnprotect(encryptedText[AES_PREFIX.Length..]);

        // A DP1: value on macOS or Linux cannot be decrypted and throws, which
        // DecryptAccountInPlace turns into the re-key marker.
        if (encryptedText.StartsWith(DPAPI_PREFIX))
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var payload = encryptedText[DPAPI_PREFIX.Length..];
                var bytes = Convert.FromBase64String(payload);
                var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            // 非 Windows 带 DP1: → 视为 Windows DPAPI 数据，无法解密
            throw new PlatformNotSupportedException("此凭据由Windows DPAPI加密，当前平台无法解密，请重新输入SecretKey");
        }

        // 无标识前缀 → 旧格式迁移：尝试 AES（macOS/Linux）或 ProtectedData（Windows）
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Legacy values without a prefix are treated as raw DPAPI Base64 on Windows and as AES
            // payloads elsewhere.
            var bytes = Convert.FromBase64String(encryptedText);
            var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        return AesUnprotect(encryptedText);
    }

    /// <summary>
    /// AES-256-GCM 加密（机器+用户派生密钥）
    /// 格式: base64(nonce[12] + ct + tag[16])
    /// </summary>
    private static string AesProtect(string plainText)
    {
        // The key is re-derived on every call, which reads the salt file and runs PBKDF2 each
        // time.
        var key = DeriveMachineKey();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);

        // The nonce is 12 bytes, the AesGcm maximum, and freshly random on each call; the tag is
        // 16 bytes. For a 40-byte UTF-8 secret the packed result is 12 + 40 + 16 = 68 bytes, or 92
        // Base64 characters before the AES: prefix is added.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        RandomNumberGenerator.Fill(nonce);
        var cipherText = new byte[plainBytes.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(nonce, plainBytes, cipherText, tag);

        var result = new byte[nonce.Length + cipherText.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(cipherText, 0, result, nonce.Length, cipherText.Length);
        Buffer.BlockCopy(tag, 0, result, nonce.Length + cipherText.Length, tag.Length);

        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// AES-GCM 解密，先尝试当前密钥(v2)，失败后尝试旧密钥(v1)兼容旧数据。
    /// v1 (SHA256, 无 salt) 只用于解密旧数据，
    /// 新加密始终使用 v2 (PBKDF2 + 随机 salt)。
    /// </summary>
    private static string AesUnprotect(string encryptedText)
    {
        // Only CryptographicException moves on to the next key, and a wrong key surfaces as a tag
        // mismatch of that kind. Other exceptions, such as malformed Base64, propagate to the
        // caller.
        try
        {
            // 尝试当前密钥
            var key = DeriveMachineKey();
            return AesDecryptWithKey(key, encryptedText);
        }
        catch (CryptographicException)
        { }

        // 兼容旧密钥
        try
        {
            var keyV1 = DeriveMachineKeyV1();
            return AesDecryptWithKey(keyV1, encryptedText);
        }
        catch (CryptographicException)
        { }

        throw new CryptographicException("AES解密失败：v1/v2密钥均无法解密此数据");
    }

    private static string AesDecryptWithKey(byte[] key, string encryptedText)
    {
        var data = Convert.FromBase64String(encryptedText);

        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        var tagSize = AesGcm.TagByteSizes.MaxSize;
        var nonce = new byte[nonceSize];
        // The layout mirrors AesProtect: the ciphertext length is the total minus 12 nonce bytes
        // and 16 tag bytes, so a 68-byte payload yields 40 plaintext bytes.
        var cipherText = new byte[data.Length - nonceSize - tagSize];
        var tag = new byte[tagSize];

        Buffer.BlockCopy(data, 0, nonce, 0, nonceSize);
        Buffer.BlockCopy(data, nonceSize, cipherText, 0, cipherText.Length);
        Buffer.BlockCopy(data, nonceSize + cipherText.Length, tag, 0, tagSize);

        var plainBytes = new byte[cipherText.Length];
        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        // Decrypt verifies the tag, so a wrong key or altered data throws instead of returning
        // garbage.
        aes.Decrypt(nonce, cipherText, tag, plainBytes);

        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// 旧密钥 v1（兼容）：SHA256 + machine+user（无 salt）
    /// 仅用于解密旧数据
    /// </summary>
    private static byte[] DeriveMachineKeyV1()
    {
        // The result is deterministic: the same machine and user name always give the same 32-byte
        // SHA-256 key, with no salt file involved.
        var composite = Environment.MachineName
            + "|"
            + Environment.UserName
            + "|S3Lite-v1";
        var input = Encoding.UTF8.GetBytes(composite);
        return SHA256.HashData(input);
    }

    /// <summary>
    /// 使用 PBKDF2 + 随机 salt 派生密钥。salt 持久化到配置目录的 .salt 文件（首次随机生成）。
    /// 密钥仅在当前机器+当前用户上下文中有效。
    /// </summary>
    private static byte[] DeriveMachineKey()
    {
        // Resolves the same directory as _configDir, computed again here because this method is
        // static.
        var saltFile = Path.Combine(GetPlatformConfigDir("S3Lite"), ".salt");
        byte[] salt;
        if (File.Exists(saltFile))
        {
            // Deleting or changing .salt changes the v2 key, after which existing AES: secrets
            // fall back to the v1 key and, failing that, become the re-key marker.
            salt = Convert.FromBase64String(File.ReadAllText(saltFile, Encoding.UTF8).Trim());
        }
        else
        {
            salt = new byte[32];
            RandomNumberGenerator.Fill(salt);
            try
            {
                // 原子 tmp+Move，与本类其他配置文件写入口径一致，避免断电留半截或空 .salt
                var saltTmp = saltFile + ".tmp";
                File.WriteAllText(saltTmp, Convert.ToBase64String(salt), Encoding.UTF8);
                File.Move(saltTmp, saltFile, overwrite: true);
                // Re-applies the 0700 mode to the config directory, not to the salt file itself.
                SecureConfigDirectory(Path.GetDirectoryName(saltFile)!);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "随机盐文件持久化失败，使用内存中盐（重启后密钥将变化）");
            }
        }

        // The 32 output bytes from 100,000 PBKDF2-SHA256 iterations over machine name, user name
        // and a fixed suffix form the AES-256 key.
        var composite = Environment.MachineName + "|" + Environment.UserName + "|S3Lite-v2";
        using var pbkdf2 = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(composite),
            salt,
            100000,
            HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32); // AES-256 (32 bytes)
    }
}
