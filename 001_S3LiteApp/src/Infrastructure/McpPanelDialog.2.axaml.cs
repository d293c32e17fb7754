/*
 * Builds the MCP service panel window in code rather than XAML: the constructor assembles a
 * header, a scrolling body of cards, a feedback notice and a footer of action buttons. Content and
 * state come from property-path bindings resolved against the window's DataContext, which OnClosed
 * treats as a McpPanelViewModel. Colours come from dynamic resource lookups, so they follow theme
 * changes. The small static factories (Label, Row, Column, Card, Tag and the button helpers) are
 * composed by BuildLayout into one DockPanel. OnClosed stops the one-second timer and detaches the
 * view-model hooks so the closed window is no longer referenced by them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using S3Lite.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;

namespace S3Lite.App.Infrastructure;

public partial class McpPanelDialog : Window
{
    public McpPanelDialog()
    {
        // Only builds the control tree; every path binding stays unresolved until a DataContext is
        // assigned, after which all of them update together.
        BuildLayout();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A DispatcherTimer keeps ticking until it is stopped, so this halts any further ticks
        // once the window is gone.
        _runtimeTimer.Stop();
        // 取消订阅
        if (DataContext is McpPanelViewModel viewModel)
        {
            // The handlers are removed only when the DataContext is still a McpPanelViewModel;
            // with any other DataContext this whole block is skipped.
            viewModel.CopyAddressRequested -= OnCopyAddressRequested;
            viewModel.CloseRequested -= OnCloseRequested;
            // ConfirmSaveRequested is assigned rather than unsubscribed, so setting it to null
            // drops whatever callback it held and with it the reference to this window.
            viewModel.ConfirmSaveRequested = null;
            // Detaching Closing sits inside the same view-model check, so it is removed only when
            // the DataContext is a McpPanelViewModel.
            Closing -= OnWindowClosing;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Ticks once per second on the UI thread; OnClosed stops it.
    /// </summary>
    private readonly DispatcherTimer _runtimeTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>工具开关列表的行模板：每个 McpFeatureItem 一行（标题、说明、滑块开关）。</summary>
    private static IDataTemplate CreateToolGroupTemplate()
        => new FuncDataTemplate<McpFeatureItem>((_, _) => BuildFeatureToggleRow());

    /// <summary>
    /// Sets the window properties, registers button styles and the switch theme, then builds each
    /// section bottom-up and docks them into the root panel; steps that look resources up
    /// immediately depend on the resources already being registered.
    /// </summary>
    private void BuildLayout()
    {
        Title = "MCP 服务";
        Width = 520;
        // Width stays fixed at 520 while height follows the content, capped at 700; the scroll
        // area's own cap of 430 keeps the body from pushing the header and footer past that limit.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        BindResource(this, BackgroundProperty, "BackgroundBrush");
        KeyDown += OnKeyDownHandler;

        // These selectors match buttons by class name, so they affect only buttons that
        // ActionButton tags with "soft" or "primary"; the state variants replace just the
        // background during hover and press.
        Styles.Add(ButtonStyle("soft"));
        Styles.Add(ButtonStateStyle("soft", ":pointerover", "#DBEAFE"));
        Styles.Add(ButtonStateStyle("soft", ":pressed", "#BFDBFE"));
        Styles.Add(ButtonStyle("primary"));
        Styles.Add(ButtonStateStyle("primary", ":pointerover", "#DBEAFE"));
        Styles.Add(ButtonStateStyle("primary", ":pressed", "#BFDBFE"));

        // Must be registered before the footer is built, because the service switch reads this
        // theme with a one-time FindResource; added later, the switch would get a null theme.
        Resources.Add("SliderSwitchTheme", CreateSliderSwitchTheme());

        // Header
        var headerIconPath = new Path
        {
            Data = Icon("IconConnection"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Fill is bound to a view-model property rather than a theme resource, so the icon colour
        // follows the service status.
        BindPath(headerIconPath, Shape.FillProperty, "StatusIconBrush");

        var headerIcon = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = headerIconPath
        };
        BindResource(headerIcon, Border.BackgroundProperty, "SurfaceAltBrush");
        BindResource(headerIcon, Border.BorderBrushProperty, "BorderBrush");

        var titleStack = Column(2,
            Label("MCP 服务", 17, "TextPrimaryBrush", FontWeight.SemiBold),
            Label("连接 AI 客户端到你的 S3 存储", 11.5, "TextTertiaryBrush"));
        titleStack.VerticalAlignment = VerticalAlignment.Center;
        titleStack.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(titleStack, 1);

        var statusDot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        BindPath(statusDot, Shape.FillProperty, "StatusDotBrush");
        var statusText = Label(null, 11.5, "TextSecondaryBrush", FontWeight.Medium);
        BindPath(statusText, TextBlock.TextProperty, "StatusText");

        var statusBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4),
            BorderThickness = new Thickness(1),
            Child = Row(6, statusDot, statusText)
        };
        BindResource(statusBadge, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(statusBadge, Border.BorderBrushProperty, "BorderBrush");
        Grid.SetColumn(statusBadge, 2);

        // Three columns: the icon and badge take their natural widths and the title stack
        // stretches between them, pushing the badge to the right edge.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        headerGrid.Children.AddRange(new Control[] { headerIcon, titleStack, statusBadge });

        var header = new Border { Padding = new Thickness(24, 18, 24, 14), Child = headerGrid };
        BindResource(header, Border.BackgroundProperty, "SurfaceBrush");
        DockPanel.SetDock(header, Dock.Top);

        // Footer
        var serviceSwitch = new ToggleButton
        {
            Theme = this.FindResource("SliderSwitchTheme") as ControlTheme,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The switch sits in the stretching first column, so the buttons in the Auto column stay
        // right-aligned.
        Grid.SetColumn(serviceSwitch, 0);
        // IsChecked binds two-way by default, so toggling the switch writes IsServiceSwitch
        // directly.
        BindPath(serviceSwitch, ToggleButton.IsCheckedProperty, "IsServiceSwitch");

        var restartLabel = new TextBlock();
        BindPath(restartLabel, TextBlock.TextProperty, "TestButtonText");
        // The label is passed in already bound to TestButtonText, so the button text changes with
        // the view model while the icon stays fixed.
        var restartButton = ActionButton("soft", "IconRefresh", restartLabel, "TestConnectionCommand", new Thickness(14, 7), 6);
        // The connection test appears only while the service runs. CanTest separately greys it out
        // while a test is in flight.
        BindPath(restartButton, Visual.IsVisibleProperty, "IsEnabled");
        BindPath(restartButton, InputElement.IsEnabledProperty, "CanTest");

        // The "primary" class gives the save button its own style entries, although the base
        // setters and state colours registered for it match those of "soft".
        var saveButton = ActionButton("primary", "IconCheck", new TextBlock { Text = "保存" }, "SaveCommand", new Thickness(14, 7), 6);
        // Save shows only while there are unsaved changes; whether it can run is still decided by
        // SaveCommand.
        BindPath(saveButton, Visual.IsVisibleProperty, "HasUnsavedChanges");

        var closeButton = ActionButton("soft", "IconClose", new TextBlock { Text = "关闭" }, "ClosePanelCommand", new Thickness(14, 7), 6);

        var footerButtons = Row(8, restartButton, saveButton, closeButton);
        footerButtons.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(footerButtons, 1);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(24, 0, 24, 18)
        };
        footer.Children.AddRange(new Control[] { serviceSwitch, footerButtons });
        // Docked before the notice, so the footer takes the bottom edge first and the notice
        // stacks directly above it.
        DockPanel.SetDock(footer, Dock.Bottom);

        // Notice
        var noticeText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        BindPath(noticeText, TextBlock.TextProperty, "Feedback");
        BindResource(noticeText, TextBlock.ForegroundProperty, "PrimaryBrush");

        var notice = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(24, 0, 24, 12),
            Child = noticeText
        };
        // The whole notice, background included, collapses when there is no feedback, so no empty
        // coloured strip is left above the footer.
        BindPath(notice, Visual.IsVisibleProperty, "HasFeedback");
        BindResource(notice, Border.BackgroundProperty, "PrimarySurfaceBrush");
        DockPanel.SetDock(notice, Dock.Bottom);

        // Service address
        var endpointBox = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5,
            IsReadOnly = true,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 34
        };
        // TextBox.Text binds two-way by default; OneWay stops the read-only box from trying to
        // write back to AddressDisplay.
        BindPath(endpointBox, TextBox.TextProperty, "AddressDisplay", BindingMode.OneWay);
        BindResource(endpointBox, TemplatedControl.BackgroundProperty, "SurfaceAltBrush");

        var copyEndpointButton = CopyButton("CopyAddressCommand");
        // Uses the same IsEnabled flag that shows the connection-test button, so copying the
        // address is possible only in that state.
        BindPath(copyEndpointButton, InputElement.IsEnabledProperty, "IsEnabled");

        var endpointRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        endpointRow.Children.AddRange(new Control[] { endpointBox, copyEndpointButton });

        var endpointHint = Label(null, 11, "TextTertiaryBrush");
        BindPath(endpointHint, TextBlock.TextProperty, "AddressHint");

        var endpointCard = Card(Column(12,
            Column(10,
                Label("服务地址", 12, "TextSecondaryBrush", FontWeight.SemiBold),
                endpointRow,
                endpointHint)));

        // Client configuration
        var httpTag = Tag("HTTP · 推荐", "SurfaceAltBrush", "TextSecondaryBrush", true);
        // Only the HTTP tag gets a border; stdio uses the primary surface and text colours
        // instead.
        var stdioTag = Tag("stdio", "PrimarySurfaceBrush", "PrimaryBrush", false);

        // Both blocks share one layout; the HTTP copy button is gated on IsEnabled, while the
        // stdio one gets no enable binding and stays active apart from its command's own state.
        var configCard = Card(Column(10,
            Row(8,
                IconPath("IconSettings", "TextSecondaryBrush", 14),
                Label("接入配置（粘贴到 AI 客户端）", 12.5, "TextPrimaryBrush", FontWeight.SemiBold)),
            ConfigBlock("HttpConfigJson", "CopyHttpConfigCommand", "IsEnabled", httpTag, "需先开启服务"),
            ConfigBlock("StdioConfigJson", "CopyStdioConfigCommand", null, stdioTag, "无需开启服务，AI 客户端直接拉起")));

        // Getting started
        var steps = Column(6,
            Label("三步开始使用", 12.5, "TextPrimaryBrush", FontWeight.SemiBold),
            StepRow("1", "开启服务，复制地址或 HTTP 配置"),
            StepRow("2", "打开你的 AI 客户端"),
            StepRow("3", "粘贴地址/配置到 MCP 设置，AI 即可操作你的 S3"));

        // Port
        var portLabel = Label("监听端口", 12.5, "TextSecondaryBrush");
        portLabel.VerticalAlignment = VerticalAlignment.Center;
        portLabel.Margin = new Thickness(0, 0, 10, 0);

        var portBox = new TextBox
        {
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 96,
            Height = 34
        };
        Grid.SetColumn(portBox, 1);
        // Text binds two-way, so each edit writes PortText straight to the view model as a string.
        BindPath(portBox, TextBox.TextProperty, "PortText");

        // The trailing star column takes up the remaining width so the label and the 96-wide box
        // stay packed on the left.
        var portRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        portRow.Children.AddRange(new Control[] { portLabel, portBox });

        var portSection = Column(8,
            Label("端口设置", 12.5, "TextPrimaryBrush", FontWeight.SemiBold),
            portRow,
            Label("范围 1024~65535，端口修改需重启服务生效", 11, "TextTertiaryBrush"));

        // Exposed tools
        var toolsHint = Label("控制哪些功能开放给 AI 客户端调用。保存后实时生效，无需重启服务。", 11, "TextTertiaryBrush");
        toolsHint.TextWrapping = TextWrapping.Wrap;

        // FeatureItems supplies the items, and the template built in CreateToolGroupTemplate renders
        // each one. The hint notes these changes apply on save without a restart.
        var toolGroups = new ItemsControl { ItemTemplate = CreateToolGroupTemplate() };
        BindPath(toolGroups, ItemsControl.ItemsSourceProperty, "FeatureItems");

        var toolsCard = Card(Column(10,
            Row(8,
                IconPath("IconSettings", "TextSecondaryBrush", 14),
                Label("开放功能（MCP）", 12.5, "TextPrimaryBrush", FontWeight.SemiBold)),
            toolsHint,
            toolGroups));

        var divider = new Border { Height = 1 };
        BindResource(divider, Border.BackgroundProperty, "BorderLightBrush");

        // Holds every middle section; the left margin matches the 24 used elsewhere, while the
        // right margin is 0.
        var scroll = new ScrollViewer
        {
            MaxHeight = 430,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(24, 16, 0, 16),
            Content = Column(14, endpointCard, configCard, steps, portSection, toolsCard, divider)
        };

        var root = new DockPanel();
        // DockPanel lays out children in order and the last child fills what remains, so the
        // scroll view must stay last to take the space between the header and the notice/footer
        // stack.
        root.Children.AddRange(new Control[] { header, footer, notice, scroll });
        Content = root;
    }

    /// <summary>
    /// Base look shared by a button class: theme-driven background and foreground, a fixed
    /// translucent border, and rounded corners.
    /// </summary>
    private static Style ButtonStyle(string className) => new Style(x => x.OfType<Button>().Class(className))
    {
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySurfaceBrush")),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush")),
            new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(Color.Parse("#332563EB"))),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
        }
    };

    /// <summary>
    /// Combines the class with a pseudo-class such as ":pointerover", so only the background
    /// changes while the base setters stay in effect.
    /// </summary>
    private static Style ButtonStateStyle(string className, string state, string color) =>
        new Style(x => x.OfType<Button>().Class(className).Class(state))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse(color))),
            }
        };

    /// <summary>
    /// Produces a wrapped monospace text panel bound to textPath, with a copy button beside it and
    /// a tag-plus-note row beneath; a null enabledPath leaves the copy button without an enable
    /// binding.
    /// </summary>
    private Control ConfigBlock(string textPath, string commandPath, string? enabledPath, Border tag, string note)
    {
        var configText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(configText, TextBlock.TextProperty, textPath);
        BindResource(configText, TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var configBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 8, 0),
            MinHeight = 34,
            Child = configText
        };
        BindResource(configBox, Border.BackgroundProperty, "SurfaceAltBrush");

        var copyButton = CopyButton(commandPath);
        // Wrapped config text can grow taller than the 34-high button, so the button stays pinned
        // to the top row instead of centring.
        copyButton.VerticalAlignment = VerticalAlignment.Top;
        if (enabledPath != null)
            BindPath(copyButton, InputElement.IsEnabledProperty, enabledPath);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.AddRange(new Control[] { configBox, copyButton });

        return Column(4, grid, Row(6, tag, Label(note, 11, "TextTertiaryBrush")));
    }

    /// <summary>
    /// With withBorder false the tag has neither a border brush nor a thickness, so it shows only
    /// its background.
    /// </summary>
    private static Border Tag(string text, string backgroundKey, string foregroundKey, bool withBorder)
    {
        var tag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1),
            Child = Label(text, 10.5, foregroundKey, FontWeight.Medium)
        };
        BindResource(tag, Border.BackgroundProperty, backgroundKey);
        if (withBorder)
        {
            BindResource(tag, Border.BorderBrushProperty, "BorderBrush");
            tag.BorderThickness = new Thickness(1);
        }
        return tag;
    }

    private static Grid StepRow(string number, string text)
    {
        // A 19-square box with corner radius 10 renders as a circle; the 1-pixel top margin lines
        // it up with the label's matching top margin.
        var badge = new Border
        {
            Width = 19,
            Height = 19,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = new TextBlock
            {
                Text = number,
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        BindResource(badge, Border.BackgroundProperty, "PrimaryBrush");

        var label = Label(text, 12, "TextSecondaryBrush");
        label.Margin = new Thickness(10, 1, 0, 0);
        label.TextWrapping = TextWrapping.Wrap;
        // The text sits in the star column so long step descriptions wrap instead of widening the
        // row.
        Grid.SetColumn(label, 1);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 0)
        };
        row.Children.AddRange(new Control[] { badge, label });
        return row;
    }

    /// <summary>
    /// Height 34 matches the address box and the config box's minimum height so the two sit flush;
    /// column 1 places it in the Auto column of each "*,Auto" grid that hosts it.
    /// </summary>
    private Button CopyButton(string commandPath)
    {
        var button = ActionButton("primary", "IconContentCopy", new TextBlock { Text = "复制" }, commandPath, new Thickness(12, 0), 5);
        button.Height = 34;
        Grid.SetColumn(button, 1);
        return button;
    }

    /// <summary>
    /// Adding the class is what connects the button to the styles registered in BuildLayout; the
    /// command is resolved by path on the DataContext.
    /// </summary>
    private Button ActionButton(string className, string iconKey, TextBlock label, string commandPath, Thickness padding, double spacing)
    {
        var button = new Button
        {
            Padding = padding,
            Content = Row(spacing, IconPath(iconKey, "PrimaryBrush", 13), label)
        };
        button.Classes.Add(className);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Geometry is read once at build time, while the fill stays a dynamic resource and follows
    /// theme changes.
    /// </summary>
    private Path IconPath(string iconKey, string brushKey, double size)
    {
        var path = new Path
        {
            Data = Icon(iconKey),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
        BindResource(path, Shape.FillProperty, brushKey);
        return path;
    }

    /// <summary>
    /// A one-time lookup: a missing key or a resource that is not a Geometry yields null, and the
    /// path then draws nothing.
    /// </summary>
    private Geometry? Icon(string key) => this.FindResource(key) as Geometry;

    private static Border Card(Control child)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            Child = child
        };
        BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(card, Border.BorderBrushProperty, "BorderBrush");
        return card;
    }

    /// <summary>
    /// A null text is allowed for labels whose Text is bound afterwards; the weight is set only
    /// when one is given, otherwise the default remains.
    /// </summary>
    private static TextBlock Label(string? text, double fontSize, string brushKey, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, FontSize = fontSize };
        if (weight is { } w) block.FontWeight = w;
        BindResource(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static StackPanel Row(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    private static StackPanel Column(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Dynamic resource references re-evaluate when resources change, so theme switches recolour
    /// the panel without rebuilding it.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// BindingMode.Default defers to each property's own default, for example two-way for IsChecked
    /// and TextBox.Text and one-way for TextBlock.Text.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default) =>
        target.Bind(property, new Binding(path) { Mode = mode });
}
