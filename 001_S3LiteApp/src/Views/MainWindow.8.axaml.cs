/*
 * Builds three control trees in code for the main window: a horizontal panel whose children
 * overlap, a tab header whose parts bind to properties of its data item, and a padded text block
 * that shows the item itself. The tab builder takes the MainWindow from the service provider's
 * root object and attaches that window's pointer, size-change and close-click handlers to every
 * tab it builds. All bindings here are reflection bindings, so their property names are resolved
 * against the data item at run time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_5
    {
        public static object Build_26(IServiceProvider serviceProvider)
        {
            var tabsPanel = new StackPanel();
            tabsPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // The negative spacing works with each tab's -4 right margin. A tab of width 100
            // starts the next tab at 100 - 4 - 4 = 92, so neighbouring tabs overlap by 8.
            tabsPanel.SetValue(StackPanel.SpacingProperty, -4d, BindingPriority.Template);
            return tabsPanel;
        }

        public static object Build_27(IServiceProvider serviceProvider)
        {
            // The root object must be the MainWindow, or the cast throws.
            var window = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            var tab = new Border();
            tab.Classes.Add("tabitem");
            // The "selected" and "previewselected" classes turn on and off with the item's boolean
            // properties, so styles can target the tab's state.
            tab.BindClass("selected", new ReflectionBinding("IsSelected"), null);
            tab.BindClass("previewselected", new ReflectionBinding("IsPreviewSelected"), null);
            tab.AddHandler(InputElement.PointerPressedEvent, window.OnTabPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            tab.AddHandler(Control.SizeChangedEvent, window.OnTabSizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            tab.Margin = new Thickness(0d, 0d, -4d, 0d);

            var grid = new Grid();
            tab.Child = grid;

            var background = new Path();
            grid.Children.Add(background);
            background.Classes.Add("tabBg");
            // The shape spans x 4 to 96 and y 4 to 33, with slanted sides and rounded top corners.
            background.Data = Geometry.Parse("M4,33 L10,14 Q10,4 20,4 L80,4 Q90,4 90,14 L96,33 Z");

            var content = new StackPanel();
            grid.Children.Add(content);
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 8d;
            content.VerticalAlignment = VerticalAlignment.Bottom;
            content.HorizontalAlignment = HorizontalAlignment.Center;
            content.Margin = new Thickness(18d, 0d, 12d, 3d);

            var dot = new Ellipse();
            content.Children.Add(dot);
            dot.Width = 8d;
            dot.Height = 8d;
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowTabDot"));
            dot.Bind(Shape.FillProperty, new ReflectionBinding("TabDotBrush"));

            var title = new TextBlock();
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("TabTitle"));
            title.VerticalAlignment = VerticalAlignment.Center;
            title.FontSize = 14d;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxWidth = 160d;

            var closeButton = new Button();
            content.Children.Add(closeButton);
            closeButton.Classes.Add("iconbtn");
            closeButton.Padding = new Thickness(1d, 1d, 1d, 1d);
            // The negative left margin pulls the button 3 closer, so the 8 spacing leaves a 5 gap
            // after the title.
            closeButton.Margin = new Thickness(-3d, 0d, 0d, 0d);
            closeButton.AddHandler(Button.ClickEvent, window.OnTabCloseClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            ToolTip.SetTip(closeButton, "关闭标签");

            var closeIcon = new Path();
            closeButton.Content = closeIcon;
            // The "as" cast leaves Data null, and the icon empty, when the resource is missing or
            // isn't a Geometry.
            closeIcon.Data = window.FindResource("IconClose") as Geometry;
            // Binding to the resource observable keeps the fill current when the brush resource
            // changes.
            closeIcon.Bind(Shape.FillProperty, closeIcon.GetResourceObservable("TextSecondaryBrush"));
            closeIcon.Width = 9d;
            closeIcon.Height = 9d;
            closeIcon.Stretch = Stretch.Uniform;
            closeIcon.VerticalAlignment = VerticalAlignment.Center;

            return tab;
        }

        public static object Build_28(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            // The "." path binds to the data item itself.
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("."));
            text.FontSize = 13d;
            text.Padding = new Thickness(10d, 6d, 10d, 6d);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }
    }
}
