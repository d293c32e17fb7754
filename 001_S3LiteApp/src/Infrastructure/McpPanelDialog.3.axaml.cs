/*
 * Builds, in code, an Avalonia control theme that turns a ToggleButton into a pill-shaped slider
 * switch. CreateSliderSwitchTheme sets the cursor, alignment and a FuncControlTemplate that calls
 * BuildToggleSwitchTemplate, so each button gets its own track, labels and thumb. It then adds
 * nested styles for the checked and hover states. Those styles find template parts by name, so the
 * names registered in the template must match the selectors.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;

namespace S3Lite.App.Infrastructure;

public partial class McpPanelDialog : Window
{
    internal static ControlTheme CreateSliderSwitchTheme()
    {
        var theme = new ControlTheme(typeof(ToggleButton));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ToggleButton>((_, scope) => BuildToggleSwitchTemplate(scope))));

        // Nesting().Class(":checked") matches the toggle itself while checked, and Template() then
        // reaches into its template for the Border registered as "Track".
        var checkedTrack = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Track"));
        var checkedBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        checkedBrush.GradientStops.Add(new GradientStop(Color.Parse("#3B82F6"), 0));
        checkedBrush.GradientStops.Add(new GradientStop(Color.Parse("#2563EB"), 1));
        checkedTrack.Setters.Add(new Setter(Border.BackgroundProperty, checkedBrush));
        checkedTrack.Setters.Add(new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(Color.Parse("#2563EB"))));
        theme.Children.Add(checkedTrack);

        var checkedThumb = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("Thumb"));
        // With the track 68 wide and the thumb 26, a left margin of 40 puts the thumb's right edge
        // at 66, on the right side instead of 2 from the left. The template's ThicknessTransition
        // animates this move.
        checkedThumb.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(40, 2, 0, 0)));
        theme.Children.Add(checkedThumb);

        var hoverTrack = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Track"));
        // This applies on hover whether or not the switch is checked, so both track colours dim
        // slightly.
        hoverTrack.Setters.Add(new Setter(Visual.OpacityProperty, 0.9));
        theme.Children.Add(hoverTrack);

        return theme;
    }

    /// <summary>
    /// Registering each part in the name scope is what lets the theme's Name("Track") and
    /// Name("Thumb") selectors find them.
    /// </summary>
    private static Control BuildToggleSwitchTemplate(INameScope scope)
    {
        var track = new Border { Name = "Track" };
        scope.Register("Track", track);
        // Values are set at Template priority so the theme's state styles can override them. At
        // local priority they would win over the :checked setters, and the switch would never
        // change its look.
        track.SetValue(Layoutable.WidthProperty, 68d, BindingPriority.Template);
        track.SetValue(Layoutable.HeightProperty, 30d, BindingPriority.Template);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(15), BindingPriority.Template);
        // The unchecked brushes follow resources looked up from the track's position in the tree,
        // so they update when those resources change.
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("SurfaceActiveBrush"), BindingPriority.Template);
        track.Bind(Border.BorderBrushProperty, track.GetResourceObservable("BorderBrush"), BindingPriority.Template);
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
        // This fades the background between the resource brush and the checked gradient over 220
        // ms.
        track.SetValue(Animatable.TransitionsProperty, new Transitions
        {
            new BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseOut()
            }
        }, BindingPriority.Template);

        var grid = new Grid();
        track.Child = grid;
        // Two equal star columns split the track into halves, one for each label.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        var onText = new TextBlock { Name = "OnText" };
        grid.Children.Add(onText);
        scope.Register("OnText", onText);
        onText.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        // The on label sits in the left half, which the thumb covers while unchecked and leaves
        // visible, white on blue, once the thumb moves right.
        onText.SetValue(TextBlock.TextProperty, "开", BindingPriority.Template);
        onText.SetValue(TextBlock.FontSizeProperty, 10.5, BindingPriority.Template);
        onText.SetValue(TextBlock.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
        onText.SetValue(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White), BindingPriority.Template);
        onText.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        onText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var offText = new TextBlock { Name = "OffText" };
        grid.Children.Add(offText);
        scope.Register("OffText", offText);
        offText.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        offText.SetValue(TextBlock.TextProperty, "关", BindingPriority.Template);
        offText.SetValue(TextBlock.FontSizeProperty, 10.5, BindingPriority.Template);
        offText.SetValue(TextBlock.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
        // The off label takes its colour from a resource to suit the unchecked track. The checked
        // thumb covers it.
        offText.Bind(TextBlock.ForegroundProperty, offText.GetResourceObservable("TextTertiaryBrush"), BindingPriority.Template);
        offText.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        offText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var thumb = new Border { Name = "Thumb" };
        // The thumb is added after both labels so it draws on top of whichever label it covers.
        grid.Children.Add(thumb);
        scope.Register("Thumb", thumb);
        thumb.SetValue(Layoutable.WidthProperty, 26d, BindingPriority.Template);
        thumb.SetValue(Layoutable.HeightProperty, 26d, BindingPriority.Template);
        thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(13), BindingPriority.Template);
        thumb.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.White), BindingPriority.Template);
        thumb.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        thumb.SetValue(Layoutable.MarginProperty, new Thickness(2, 2, 0, 0), BindingPriority.Template);
        thumb.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #40000000"), BindingPriority.Template);
        // BackEaseOut overshoots a little before settling, which gives the thumb a slight bounce
        // over 280 ms.
        thumb.SetValue(Animatable.TransitionsProperty, new Transitions
        {
            new ThicknessTransition
            {
                Property = Layoutable.MarginProperty,
                Duration = TimeSpan.FromMilliseconds(280),
                Easing = new BackEaseOut()
            }
        }, BindingPriority.Template);

        // The track is the template root, so the Track selectors in the theme style the outermost
        // element.
        return track;
    }
}
