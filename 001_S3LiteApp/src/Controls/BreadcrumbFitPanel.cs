/*
 * Lays out breadcrumb items in one row, dropping middle items during measure when they are wider
 * than the space given. Arrange then collapses those items to zero size. The hidden set is rebuilt
 * on each measure and read by the next arrange, so arrange relies on the measure pass before it.
 */
using Avalonia;
using Avalonia.Controls;

namespace S3Lite.App.Controls;

/// <summary>
/// 面包屑横排面板：宽度不够时从第二项起依次隐藏中间的层级，始终保留首项（Buckets）与末项（当前目录）。
/// </summary>
public class BreadcrumbFitPanel : Panel
{
    private readonly HashSet<Control> _hidden = new();

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        foreach (var child in children)
            child.Measure(Size.Infinity);

        _hidden.Clear();
        double width = children.Sum(c => c.DesiredSize.Width);
        // Middle crumbs go first-to-last until the row fits; the first and the last always stay.
        for (int i = 1; i < children.Count - 1 && width > availableSize.Width; i++)
        {
            // Example: widths 80, 120, 100, 90 in 250. The total of 390 hides 120 (leaving 270),
            // then 100 (leaving 170), and stops.
            _hidden.Add(children[i]);
            width -= children[i].DesiredSize.Width;
        }

        double height = children.Count == 0 ? 0 : children.Max(c => c.DesiredSize.Height);
        // If the first and last items alone still exceed the space, the width is capped and
        // arrange clips the trailing item.
        return new Size(Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            if (_hidden.Contains(child))
            {
                child.Arrange(new Rect(x, 0, 0, 0));
                continue;
            }
            var w = Math.Min(child.DesiredSize.Width, Math.Max(0, finalSize.Width - x));
            child.Arrange(new Rect(x, 0, w, finalSize.Height));
            x += w;
        }
        return finalSize;
    }
}
