/*
 * Builds, in code, the controls for a row of filter tabs. One method returns a horizontal panel
 * with 2-unit spacing to hold the tabs. The other returns one tab button per item, showing the
 * item's Label and a Count badge. The button's text, classes and command argument bind to the
 * item's own DataContext. Its command is reached by climbing to the enclosing Window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace S3Lite.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_5
    {
        public static object Build_23(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.BeginInit();
            // Template priority lets a locally set value on the panel take precedence over these
            // values.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }

        public static object Build_24(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.BeginInit();
            button.Classes.Add("ftab");
            // The "selected" class follows the item's IsSelected, so styles can mark the active
            // tab.
            button.BindClass("selected", new Binding("IsSelected"), null);
            // The button's DataContext is the tab item, so the binding climbs to the ancestor
            // Window and follows its DataContext to TransferPanel.SetFilterCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext.TransferPanel.SetFilterCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // The option's Kind becomes the command argument, so the command can tell which tab was
            // chosen.
            button.Bind(Button.CommandParameterProperty, new Binding("Kind"));
            button.Padding = new Thickness(10, 4, 10, 4);
            button.Margin = new Thickness(0);

            // The label text and the badge sit side by side, 5 units apart, centred vertically
            // inside the button.
            var content = new StackPanel();
            content.BeginInit();
            button.Content = content;
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 5;
            content.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            title.BeginInit();
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.FontSize = 12;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.EndInit();

            var badge = new Border();
            badge.BeginInit();
            content.Children.Add(badge);
            badge.Classes.Add("ftab-badge");
            // The "err" class follows IsError, switching the badge to its error style.
            badge.BindClass("err", new Binding("IsError"), null);
            badge.CornerRadius = new CornerRadius(8);
            badge.MinWidth = 15;
            badge.Padding = new Thickness(5, 1);
            badge.VerticalAlignment = VerticalAlignment.Center;

            var count = new TextBlock();
            count.BeginInit();
            badge.Child = count;
            count.Bind(TextBlock.TextProperty, new Binding("Count"));
            count.FontSize = 10;
            count.FontWeight = FontWeight.SemiBold;
            count.HorizontalAlignment = HorizontalAlignment.Center;
            count.VerticalAlignment = VerticalAlignment.Center;
            count.EndInit();

            // Initialisation ends innermost first: the badge, then its panel, then the button, so
            // each control completes only after its children are in place.
            badge.EndInit();
            content.EndInit();
            button.EndInit();
            return button;
        }
    }
}
