/*
 * A window for creating or editing an S3 account that hands its logic to a view model bound as its
 * DataContext. It closes itself when the view model sets DialogResult, and that value goes back to
 * the caller. Deletion needs user confirmation and only runs in edit mode.
 */
using Avalonia.Controls;
using S3Lite.App.ViewModels;
using S3Lite.App.Infrastructure;
using S3Lite.Core.Models;

namespace S3Lite.App.Views;

public partial class AccountDialog : Window
{
    private readonly AccountDialogViewModel _viewModel;

    /// <summary>
    /// Chains to the main constructor with no existing account.
    /// </summary>
    public AccountDialog() : this(null)
    {
    }

    public AccountDialog(S3Account? existingAccount = null)
    {
        InitializeComponent();

        var accountService = App.AccountService;
        _viewModel = new AccountDialogViewModel(accountService, existingAccount);
        DataContext = _viewModel;

        _viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(AccountDialogViewModel.DialogResult))
            {
                // A null DialogResult is ignored, so clearing it never closes the window.
                if (_viewModel.DialogResult.HasValue)
                {
                    Close(_viewModel.DialogResult);
                }
            }
        };
    }

    private async void OnDeleteAccountClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_viewModel.IsEditMode)
        {
            return;
        }

        // Deletion goes ahead only if the user accepts the warning prompt.
        if (await CommonDialog.ConfirmAsync(
            this,
            "确认删除",
            $"确定要删除账户 \"{_viewModel.Name}\" 吗？\n此操作不可撤销。",
            "删除",
            DialogKind.Warning))
        {
            _viewModel.ExecuteDeleteAccount();
        }
    }
}
