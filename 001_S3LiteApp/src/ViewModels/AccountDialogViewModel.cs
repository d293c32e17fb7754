/*
 * Backs the add/edit dialog for an S3 account. The constructor picks the mode from whether an
 * existing account is passed and, in edit mode, copies that account's fields into the observable
 * properties. Edits to the four required fields re-run ValidateCanSave, which keeps CanSave
 * current. Save checks those fields again, then updates a clone or adds a new account through
 * AccountService. TestConnectionAsync connects with an unsaved account built from the current
 * fields. Save, Cancel and ExecuteDeleteAccount end the dialog by setting DialogResult.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.App.ViewModels;

public partial class AccountDialogViewModel : ObservableObject
{
    private readonly AccountService _accountService;
    private readonly S3Account? _existingAccount;
    private readonly bool _isEditMode;
    /// <summary>
    /// Set only in edit mode, when the stored account has NeedsResecretKey; it lets Save give a
    /// separate message when the secret key is blank for that reason.
    /// </summary>
    private readonly bool _secretKeyWasRekeyed;

    [ObservableProperty]
    private string _title = "添加S3账户";

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _endpoint = "https://s3.amazonaws.com";

    [ObservableProperty]
    private string _accessKey = string.Empty;

    [ObservableProperty]
    private string _secretKey = string.Empty;

    [ObservableProperty]
    private string _region = "us-east-1";

    [ObservableProperty]
    private bool _forcePathStyle = true;

    [ObservableProperty]
    private bool _skipSslVerification;

    [ObservableProperty]
    private string _proxyUrl = string.Empty;

    [ObservableProperty]
    private string? _validationError;

    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private string? _testResult;

    [ObservableProperty]
    private bool _canSave;

    /// <summary>
    /// Null while the dialog is open; true after a successful save or delete, false after cancel.
    /// </summary>
    [ObservableProperty]
    private bool? _dialogResult;

    public bool IsEditMode => _isEditMode;

    public AccountDialogViewModel(AccountService accountService, S3Account? existingAccount = null)
    {
        _accountService = accountService;
        _existingAccount = existingAccount;
        _isEditMode = existingAccount != null;

        if (_isEditMode && existingAccount != null)
        {
            Title = "编辑S3账户";
            Name = existingAccount.Name;
            Endpoint = existingAccount.Endpoint;
            AccessKey = existingAccount.AccessKey;
            // A secret key flagged by NeedsResecretKey is not shown, so the field starts empty and
            // CanSave stays false until the user types a new one.
            SecretKey = existingAccount.NeedsResecretKey ? string.Empty : existingAccount.SecretKey;
            _secretKeyWasRekeyed = existingAccount.NeedsResecretKey;
            Region = existingAccount.Region;
            ForcePathStyle = existingAccount.ForcePathStyle;
            SkipSslVerification = existingAccount.SkipSslVerification;
            ProxyUrl = existingAccount.ProxyUrl ?? string.Empty;
            // The generated setters run ValidateCanSave only when a value actually changes, so
            // this explicit call makes CanSave reflect the loaded values even if some setter saw
            // no change, such as an empty secret key.
            ValidateCanSave();
        }
    }

    /// <summary>
    /// Only these four fields feed CanSave; region, proxy and the two flags are never required.
    /// </summary>
    partial void OnNameChanged(string value) => ValidateCanSave();
    partial void OnEndpointChanged(string value) => ValidateCanSave();
    partial void OnAccessKeyChanged(string value) => ValidateCanSave();
    partial void OnSecretKeyChanged(string value) => ValidateCanSave();

    [RelayCommand]
    private void Save()
    {
        // The checks run in the same order as in ValidateCanSave and stop at the first failure, so
        // only one message is shown at a time.
        ValidationError = null;

        if (string.IsNullOrWhiteSpace(Name))
        {
            ValidationError = "请输入账户名称";
            return;
        }

        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            ValidationError = "请输入Endpoint地址";
            return;
        }

        if (string.IsNullOrWhiteSpace(AccessKey))
        {
            ValidationError = "请输入Access Key";
            return;
        }

        if (string.IsNullOrWhiteSpace(SecretKey))
        {
            if (_secretKeyWasRekeyed)
            {
                ValidationError = "跨平台迁移后需重新输入Secret Key";
                return;
            }
            ValidationError = "请输入Secret Key";
            return;
        }

        try
        {
            if (_isEditMode && _existingAccount != null)
            {
                // Only the fields below are written, and they go onto the clone rather than the
                // passed-in account; any other fields keep whatever Clone copied.
                var updated = _existingAccount.Clone();
                updated.Name = Name;
                updated.Endpoint = Endpoint;
                updated.AccessKey = AccessKey;
                updated.SecretKey = SecretKey;
                updated.Region = Region;
                updated.ForcePathStyle = ForcePathStyle;
                updated.SkipSslVerification = SkipSslVerification;
                // A blank or whitespace-only proxy is stored as null, the same as in the add and
                // test paths.
                updated.ProxyUrl = string.IsNullOrWhiteSpace(ProxyUrl) ? null : ProxyUrl;
                _accountService.UpdateAccount(updated);
            }
            else
            {
                var newAccount = new S3Account
                {
                    Name = Name,
                    Endpoint = Endpoint,
                    AccessKey = AccessKey,
                    SecretKey = SecretKey,
                    Region = Region,
                    ForcePathStyle = ForcePathStyle,
                    SkipSslVerification = SkipSslVerification,
                    ProxyUrl = string.IsNullOrWhiteSpace(ProxyUrl) ? null : ProxyUrl
                };
                _accountService.AddAccount(newAccount);
            }

            // This is reached only if the service call returned, so a thrown save leaves
            // DialogResult unchanged and shows the error in ValidationError instead.
            DialogResult = true;
            Log.Information("账户配置已保存: {Name}", Name);
        }
        catch (System.Exception ex)
        {
            ValidationError = $"保存失败: {ex.Message}";
            Log.Error(ex, "保存账户失败");
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ValidationError = null;
        TestResult = null;
        // The finally block resets this flag on success and on every failure path.
        IsTesting = true;

        try
        {
            // No required-field checks run here, so blank fields go straight to ConnectAsync and
            // any resulting error appears in TestResult.
            var testAccount = new S3Account
            {
                Name = Name,
                Endpoint = Endpoint,
                AccessKey = AccessKey,
                SecretKey = SecretKey,
                Region = Region,
                ForcePathStyle = ForcePathStyle,
                SkipSslVerification = SkipSslVerification,
                ProxyUrl = string.IsNullOrWhiteSpace(ProxyUrl) ? null : ProxyUrl
            };

            using var s3Service = new S3Service();
            await s3Service.ConnectAsync(testAccount);
            TestResult = "连接成功!";
            Log.Information("测试连接成功: {Endpoint}", Endpoint);
        }
        catch (S3Lite.Core.Exceptions.S3OperationException s3Ex)
        {
            // S3OperationException supplies a short FriendlyMessage for the dialog and a full
            // report for the log; other exceptions fall through to the generic handler below.
            TestResult = $"连接失败: {s3Ex.FriendlyMessage}";
            Log.Warning("测试连接失败: {Report}", s3Ex.GetFullReport());
        }
        catch (System.Exception ex)
        {
            TestResult = $"连接失败: {ex.Message}";
            Log.Error(ex, "测试连接失败");
        }
        finally
        {
            IsTesting = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
    }

    /// <summary>
    /// In add mode this does nothing. After a delete, DialogResult is true, the same as after a
    /// save.
    /// </summary>
    public void ExecuteDeleteAccount()
    {
        if (_isEditMode && _existingAccount != null)
        {
            _accountService.DeleteAccount(_existingAccount.Id);
            DialogResult = true;
            Log.Information("账户已删除: {Name}", _existingAccount.Name);
        }
    }

    private void ValidateCanSave()
    {
        CanSave = !string.IsNullOrWhiteSpace(Name) &&
                  !string.IsNullOrWhiteSpace(Endpoint) &&
                  !string.IsNullOrWhiteSpace(AccessKey) &&
                  !string.IsNullOrWhiteSpace(SecretKey);
    }
}
