/*
 * Represents one breadcrumb segment as bindable observable properties, so a view can show its name
 * and prefix and an existing instance can be refreshed in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace S3Lite.App.ViewModels;

public partial class BreadcrumbItem : ObservableObject
{
    private const string CopyTip = "复制当前目录";
    private const string NavigateTip = "跳转到此";

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _prefix;

    [ObservableProperty]
    private bool _isNavigable;

    /// <summary>
    /// Also raising a change for ClickTip keeps the tooltip in step, because ClickTip is computed
    /// from IsCurrent and has no backing field of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClickTip))]
    private bool _isCurrent;

    public bool IsBucketList { get; }

    public bool IsBucketRoot { get; }

    public string ClickTip => IsCurrent ? CopyTip : NavigateTip;

    public BreadcrumbItem(string name, string prefix, bool isNavigable, bool isBucketList = false, bool isBucketRoot = false)
    {
        _name = name;
        _prefix = prefix;
        _isNavigable = isNavigable;
        IsBucketList = isBucketList;
        IsBucketRoot = isBucketRoot;
    }

    /// <summary>
    /// Copies only the four mutable values; IsBucketList and IsBucketRoot are read-only, so they
    /// keep what the constructor set.
    /// </summary>
    public void UpdateFrom(BreadcrumbItem source)
    {
        Name = source.Name;
        Prefix = source.Prefix;
        IsNavigable = source.IsNavigable;
        IsCurrent = source.IsCurrent;
    }
}
