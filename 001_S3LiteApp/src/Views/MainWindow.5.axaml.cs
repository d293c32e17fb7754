/*
 * Builds the account manager panel in code and returns its root, which has four rows: a header
 * with the title and action buttons, a search bar, the scrolling account list, and a footer hint.
 * Text, commands and visibility come from bindings by property name. These bindings resolve
 * against whatever DataContext the returned control inherits. Brushes are bound through resource
 * observables so they follow later resource changes, while icon geometries are looked up once when
 * the panel is built. Each account row comes from BuildAccountRow through the list's item
 * template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using S3Lite.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a new, unattached control tree on each call. No reference to any control is kept, so
    /// each part reaches the view model only through bindings and the probe-host handler.
    /// </summary>
    private Control BuildAccountManagerPanel()
    {
        // The outer grid only carries the surface background. The padded content grid sits inside
        // it so the background fills the margins too.
        var root = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // GetResourceObservable re-evaluates when the resource changes. Setting the brush once
        // would freeze it at the value found at build time.
        root.Bind(Panel.BackgroundProperty, root.GetResourceObservable("SurfaceBrush"));

        // The rows are sized Auto, Auto, star, Auto. Header, search bar and footer take their
        // natural height, and the account list gets all remaining space. FitPadding sets both side
        // margins.
        var content = new Grid
        {
            Margin = new Thickness(FitPadding, 18, FitPadding, 16),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
        };
        root.Children.Add(content);

        // 标题栏
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);
        content.Children.Add(header);

        var titleArea = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleArea, 0);
        header.Children.Add(titleArea);

        var iconBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
        };
        iconBadge.Bind(Border.BackgroundProperty, iconBadge.GetResourceObservable("PrimarySurfaceBrush"));
        titleArea.Children.Add(iconBadge);

        // FindResource runs once here, and the `as` cast leaves Data null if the key is missing or
        // is not a Geometry. A null Data draws no icon rather than throwing.
        var accountIcon = new Path
        {
            Data = this.FindResource("IconAccount") as Geometry,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        accountIcon.Bind(Shape.FillProperty, accountIcon.GetResourceObservable("PrimaryBrush"));
        iconBadge.Child = accountIcon;

        var titleText = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleArea.Children.Add(titleText);

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        titleText.Children.Add(titleLine);

        var title = new TextBlock
        {
            Text = "账户管理",
            FontSize = 19,
            FontWeight = FontWeight.Bold,
        };
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        titleLine.Children.Add(title);

        // The bottom alignment and 3-pixel bottom margin keep the smaller count text in line with
        // the lower edge of the 19-pixel title beside it.
        var summary = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
        };
        // The `[!Property] = Binding` indexer is Avalonia shorthand for binding that property. The
        // path is resolved against the inherited DataContext.
        summary[!TextBlock.TextProperty] = new Binding("AccountCountText");
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("TextTertiaryBrush"));
        titleLine.Children.Add(summary);

        var probeStatus = new TextBlock { FontSize = 11.5 };
        probeStatus[!TextBlock.TextProperty] = new Binding("ProbeSummaryText");
        // The probe summary gets its colour from the view model rather than from a theme resource,
        // so the view model decides which brush marks each probe state.
        probeStatus[!TextBlock.ForegroundProperty] = new Binding("ProbeSummaryBrush");
        titleText.Children.Add(probeStatus);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        // 外层 Border 让按钮禁用时仍能显示提示并接收点击
        var probeHost = new Border { Background = Brushes.Transparent };
        probeHost[!ToolTip.TipProperty] = new Binding("ProbeButtonTip");
        ToolTip.SetShowOnDisabled(probeHost, true);
        // The handler is registered without handledEventsToo. It therefore receives only presses
        // that no child has already marked handled, on the host itself or bubbling up from inside
        // it.
        probeHost.AddHandler(PointerPressedEvent, OnProbeButtonHostPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        actions.Children.Add(probeHost);

        var probeButton = new Button { Classes = { "iconbtn" } };
        // Enabling follows the bound command's CanExecute, which is the disabled state the host
        // border works around.
        probeButton[!Button.CommandProperty] = new Binding("ProbeAllCommand");
        probeHost.Child = probeButton;

        var probeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        probeButton.Content = probeContent;

        var probeIcon = new Path
        {
            Data = this.FindResource("IconConnection") as Geometry,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        probeIcon.Bind(Shape.FillProperty, probeIcon.GetResourceObservable("TextSecondaryBrush"));
        probeContent.Children.Add(probeIcon);

        var probeLabel = new TextBlock
        {
            Text = "探查",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        probeLabel.Bind(TextBlock.ForegroundProperty, probeLabel.GetResourceObservable("TextPrimaryBrush"));
        probeContent.Children.Add(probeLabel);

        var addButton = new Button
        {
            Classes = { "primary" },
            Padding = new Thickness(14, 7, 14, 7),
            CornerRadius = new CornerRadius(8),
        };
        addButton[!Button.CommandProperty] = new Binding("AddAccountCommand");
        ToolTip.SetTip(addButton, "添加一个 S3 账户");
        actions.Children.Add(addButton);

        var addContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        addButton.Content = addContent;

        // The plus icon and its label use fixed white instead of a resource brush. Unlike the
        // other icons, they do not change when theme resources change.
        addContent.Children.Add(new Path
        {
            Data = this.FindResource("IconPlus") as Geometry,
            Fill = Brushes.White,
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        });

        addContent.Children.Add(new TextBlock
        {
            Text = "添加账户",
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // 搜索栏
        var searchBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 16, 0, 12),
        };
        Grid.SetRow(searchBar, 1);
        content.Children.Add(searchBar);

        var searchIcon = new Path
        {
            Data = this.FindResource("IconSearch") as Geometry,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 10, 0),
        };
        Grid.SetColumn(searchIcon, 0);
        searchIcon.Bind(Shape.FillProperty, searchIcon.GetResourceObservable("TextTertiaryBrush"));
        searchBar.Children.Add(searchIcon);

        var searchBox = new TextBox
        {
            PlaceholderText = "搜索账户名称或地址...",
            Classes = { "searchbox" },
        };
        Grid.SetColumn(searchBox, 1);
        searchBox[!TextBox.TextProperty] = new Binding("SearchText");
        searchBar.Children.Add(searchBox);

        var clearButton = new Button
        {
            Classes = { "iconbtn" },
            Padding = new Thickness(5, 4, 5, 4),
            Margin = new Thickness(3, 0, 0, 0),
        };
        Grid.SetColumn(clearButton, 2);
        clearButton[!Button.CommandProperty] = new Binding("ClearSearchCommand");
        ToolTip.SetTip(clearButton, "清除搜索");
        // IsNotNullOrEmpty shows the clear button only while SearchText holds at least one
        // character. For example, null or "" hides it, and "a" shows it.
        clearButton[!Visual.IsVisibleProperty] = new Binding("SearchText")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        };
        searchBar.Children.Add(clearButton);

        var clearIcon = new Path
        {
            Data = this.FindResource("IconClose") as Geometry,
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        clearIcon.Bind(Shape.FillProperty, clearIcon.GetResourceObservable("TextTertiaryBrush"));
        clearButton.Content = clearIcon;

        // 账户列表
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 10, 0),
        };
        Grid.SetRow(scroller, 2);
        content.Children.Add(scroller);

        var accountList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AccountRowViewModel>((_, _) => BuildAccountRow()),
        };
        // ItemsSource follows whatever collection FilteredRows returns, so the search filtering
        // happens in the view model and not here.
        accountList[!ItemsControl.ItemsSourceProperty] = new Binding("FilteredRows");
        scroller.Content = accountList;

        var emptyHint = new TextBlock
        {
            Text = "没有匹配的账户",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The empty hint shares row 2 with the scroller and is drawn over it. It only shows when
        // the list has nothing to display.
        Grid.SetRow(emptyHint, 2);
        emptyHint.Bind(TextBlock.ForegroundProperty, emptyHint.GetResourceObservable("TextTertiaryBrush"));
        // The hint is visible when FilteredRows.Count passes IsZeroConverter. The converter is
        // looked up once, and if the key is missing, the binding uses the raw count with no
        // converter.
        emptyHint[!Visual.IsVisibleProperty] = new Binding("FilteredRows.Count")
        {
            Converter = this.FindResource("IsZeroConverter") as IValueConverter,
        };
        content.Children.Add(emptyHint);

        var footer = new TextBlock
        {
            Margin = new Thickness(2, 18, 0, 0),
            FontSize = 11.5,
            Text = "点击「连接」为该账户新建标签页并连接；「探查」逐个检测所有账户能否联通",
        };
        // The footer text is static and sits in the last Auto row, so it stays below the list
        // however many accounts are shown.
        Grid.SetRow(footer, 3);
        footer.Bind(TextBlock.ForegroundProperty, footer.GetResourceObservable("TextSecondaryBrush"));
        content.Children.Add(footer);

        // The root is returned with no DataContext of its own. All the bindings above only take
        // effect once it is placed where one is inherited.
        return root;
    }
}
