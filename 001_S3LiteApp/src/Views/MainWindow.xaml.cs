/*
 * Builds in code the card that shows one saved account: a bordered two-column grid with an icon
 * and three text lines on the left, and a probe badge, a connect button and four icon buttons on
 * the right. Text, visibility and commands come from bindings against the card's DataContext,
 * while colours come from BindResource, which follows resource changes. CreateActionButton and
 * CreateIcon build the small buttons and vector icons, and double taps on the card go to
 * OnAccountRowDoubleTapped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using S3Lite.App.Controls;
using S3Lite.App.ViewModels;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    // Card shown for each saved account in the account list.
    private Control BuildAccountRow()
    {
        // The bottom margin of 8 spaces consecutive cards, and Stretch lets each card fill the
        // list's width.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        card.Classes.Add("accountcard");
        // With Bubble as well as Direct, the handler runs both for double taps raised on the card
        // itself and for those that bubble up from its child texts and icons.
        card.AddHandler(DoubleTappedEvent, OnAccountRowDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // With "*,Auto", the actions column takes only the width it needs and the info column gets
        // the rest; for example, an 800-wide card with 300 of actions leaves 500 for the texts.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        // Left side: icon and account texts.
        var infoPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var iconFrame = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        // These brushes are bound to resources rather than assigned once, so the frame repaints
        // when the resource behind the key changes, such as on a theme switch.
        BindResource(iconFrame, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(iconFrame, Border.BorderBrushProperty, "BorderBrush");
        infoPanel.Children.Add(iconFrame);

        // The 18-unit icon sits centred inside the 38-unit frame.
        var databaseIcon = CreateIcon("IconDatabase", "PrimaryBrush", 18);
        databaseIcon.HorizontalAlignment = HorizontalAlignment.Center;
        iconFrame.Child = databaseIcon;

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(textPanel);

        // MaxWidth together with CharacterEllipsis cuts a long name off with an ellipsis instead
        // of letting it push into the actions column.
        var nameText = new HighlightTextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 560
        };
        // The bindings are relative paths with no source, so they resolve against the DataContext
        // that the list gives each card, which needs Account, HighlightText, MetaText, the probe
        // members and the commands.
        nameText.Bind(HighlightTextBlock.SourceTextProperty, new Binding("Account.Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The name and the endpoint bind the same HighlightText, so one search term is marked in
        // whichever of the two contains it.
        nameText.Bind(HighlightTextBlock.HighlightTextProperty, new Binding("HighlightText"));
        textPanel.Children.Add(nameText);

        var endpointText = new HighlightTextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 560
        };
        endpointText.Bind(HighlightTextBlock.SourceTextProperty, new Binding("Account.Endpoint"));
        BindResource(endpointText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        endpointText.Bind(HighlightTextBlock.HighlightTextProperty, new Binding("HighlightText"));
        textPanel.Children.Add(endpointText);

        var summaryText = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 560
        };
        // MetaText is a plain TextBlock, so the search term is never highlighted in it.
        summaryText.Bind(TextBlock.TextProperty, new Binding("MetaText"));
        BindResource(summaryText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        textPanel.Children.Add(summaryText);

        // Right side: status badge and actions.
        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actionPanel, 1);
        grid.Children.Add(actionPanel);

        // The fixed width of 76 keeps the connect buttons lined up from card to card, whatever the
        // badge text length or visibility.
        var badgeSlot = new Border
        {
            Width = 76,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actionPanel.Children.Add(badgeSlot);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 3),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // When HasProbe is false the badge is hidden but the slot still holds its width.
        badge.Bind(IsVisibleProperty, new Binding("HasProbe"));
        BindResource(badge, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(badge, Border.BorderBrushProperty, "BorderBrush");
        badgeSlot.Child = badge;

        var badgeText = new TextBlock { FontSize = 11 };
        badgeText.Bind(TextBlock.TextProperty, new Binding("ProbeText"));
        // The text colour comes from the item's ProbeBrush rather than a theme resource, so each
        // card can show its own probe state.
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("ProbeBrush"));
        // Hovering the badge shows ProbeError as its tooltip.
        badgeText.Bind(ToolTip.TipProperty, new Binding("ProbeError"));
        badge.Child = badgeText;

        var connectButton = new Button
        {
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(8)
        };
        connectButton.Classes.Add("primary");
        connectButton.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
        ToolTip.SetTip(connectButton, "为该账户新建标签页并连接");
        // The label is fixed to white instead of a resource, so it depends on the "primary" class
        // background for contrast.
        connectButton.Content = new TextBlock
        {
            Text = "连接",
            FontSize = 12.5,
            Foreground = Brushes.White
        };
        actionPanel.Children.Add(connectButton);

        actionPanel.Children.Add(CreateActionButton("EditCommand", "编辑账户", "IconEdit", "TextSecondaryBrush"));
        actionPanel.Children.Add(CreateActionButton("CopyInfoCommand", "复制连接信息到剪贴板", "IconContentCopy", "TextSecondaryBrush"));
        actionPanel.Children.Add(CreateActionButton("DuplicateCommand", "复制连接配置（创建副本）", "IconContentDuplicate", "TextSecondaryBrush"));
        // The delete icon uses ErrorBrush, while the other three use TextSecondaryBrush.
        actionPanel.Children.Add(CreateActionButton("DeleteCommand", "删除该账户", "IconDelete", "ErrorBrush"));

        return card;
    }

    /// <summary>
    /// Binds the button's Command to commandPath on the card's DataContext and shows a 15-unit
    /// icon; the "accountaction" class lets styles target these buttons.
    /// </summary>
    private Button CreateActionButton(string commandPath, string toolTip, string iconKey, string iconBrushKey)
    {
        var button = new Button
        {
            Padding = new Thickness(7),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("accountaction");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, toolTip);
        button.Content = CreateIcon(iconKey, iconBrushKey, 15);
        return button;
    }

    /// <summary>
    /// The geometry is looked up once through FindResource, and a missing key or a non-Geometry
    /// value leaves Data null and the path empty; only the fill is bound so that it follows
    /// resource changes.
    /// </summary>
    private Path CreateIcon(string geometryKey, string fillKey, double size)
    {
        var icon = new Path
        {
            Data = this.FindResource(geometryKey) as Geometry,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(icon, Shape.FillProperty, fillKey);
        return icon;
    }

    /// <summary>
    /// GetResourceObservable gives the resource's current value and gives it again whenever that
    /// resource changes, so the bound property stays in step with it.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
