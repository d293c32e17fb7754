using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.Core.Services;
using Avalonia.Threading;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// 接上代码构建的模板（XamlClosure_5.Build_N 与 BuildAccountManagerPanel）：标签条、账户卡片、面包屑、
    /// 桶列表排布、传输过滤标签、跳转补全行与账户管理页。
    /// </summary>
    private void WireCodeBuiltTemplates()
    {
        var sp = new RootObjectServiceProvider(this);
        FuncTemplate<Panel?> Panel(Func<IServiceProvider, object> build) => new(() => (Panel)build(sp));
        FuncDataTemplate<T> Item<T>(Func<IServiceProvider, object> build) => new((_, _) => (Control)build(sp));

        TabItemsControl.ItemsPanel = Panel(XamlClosure_5.Build_26);
        TabItemsControl.ItemTemplate = Item<WorkspaceTab>(XamlClosure_5.Build_27);
        SessionAccountList.ItemsPanel = Panel(XamlClosure_5.Build_18);
        SessionAccountList.ItemTemplate = Item<S3Account>(XamlClosure_5.Build_15);
        BucketList.ItemsPanel = Panel(XamlClosure_5.Build_18);
        BreadcrumbList.ItemsPanel = Panel(XamlClosure_5.Build_16);
        BreadcrumbList.ItemTemplate = Item<BreadcrumbItem>(XamlClosure_5.Build_17);
        TransferFilterList.ItemsPanel = Panel(XamlClosure_5.Build_23);
        TransferFilterList.ItemTemplate = Item<TransferFilterOption>(XamlClosure_5.Build_24);
        JumpCompletionListRoot.ItemTemplate = Item<string>(XamlClosure_5.Build_28);
        AccountsPageHost.DataTemplates.Add(new FuncDataTemplate<AccountsTabViewModel>((_, _) => BuildAccountManagerPanel()));
    }

    /// <summary>模板构建方法通过 IRootObjectProvider 取得所属窗口。</summary>
    private sealed class RootObjectServiceProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
