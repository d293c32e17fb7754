/*
 * Describes one transfer filter choice: a fixed kind, label and error flag, plus Count and
 * IsSelected as observable properties that a view can bind to and that can change later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using S3Lite.Core.Services;

namespace S3Lite.App.ViewModels;

public partial class TransferFilterOption : ObservableObject
{
    public TransferFilterKind Kind { get; }
    public string Label { get; }
    public bool IsError { get; }

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _isSelected;

    public TransferFilterOption(TransferFilterKind kind, string label, bool isError = false)
    {
        Kind = kind;
        Label = label;
        IsError = isError;
    }
}
