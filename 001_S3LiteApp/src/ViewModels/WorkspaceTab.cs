/*
 * Shared base for tabs in the tab strip. Subclasses supply the title and status dot, and the
 * toolkit generates notifying IsSelected and IsPreviewSelected properties from the fields.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace S3Lite.App.ViewModels;

/// <summary>
/// 工作区标签页基类：会话标签与账户管理标签共用标签条上的标题、状态圆点与选中状态。
/// </summary>
public abstract partial class WorkspaceTab : ObservableObject
{
    public abstract string TabTitle { get; }

    public abstract bool ShowTabDot { get; }

    public abstract IBrush? TabDotBrush { get; }

    /// <summary>当前选中的标签（与 MainWindowViewModel.SelectedTab 同步）。</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Ctrl+Tab 预览切换时高亮的标签。</summary>
    [ObservableProperty]
    private bool _isPreviewSelected;
}
