/*
 * Renders text as inline runs, bolding and tinting each case-insensitive match of a query. A
 * change to either property rebuilds all inlines, splitting the source from left to right into
 * plain and highlighted runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace S3Lite.App.Controls;

/// <summary>
/// 显示 SourceText，并把其中与 HighlightText 匹配（不区分大小写）的片段用主题色加粗标出。
/// </summary>
public class HighlightTextBlock : TextBlock
{
    public static readonly StyledProperty<string?> SourceTextProperty =
        AvaloniaProperty.Register<HighlightTextBlock, string?>(nameof(SourceText));

    public static readonly StyledProperty<string?> HighlightTextProperty =
        AvaloniaProperty.Register<HighlightTextBlock, string?>(nameof(HighlightText));

    static HighlightTextBlock()
    {
        SourceTextProperty.Changed.AddClassHandler<HighlightTextBlock>((t, _) => t.Rebuild());
        HighlightTextProperty.Changed.AddClassHandler<HighlightTextBlock>((t, _) => t.Rebuild());
    }

    /// <summary>
    /// Reuses the TextBlock style key so styles written for TextBlock also match this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    public string? SourceText
    {
        get => GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value);
    }

    public string? HighlightText
    {
        get => GetValue(HighlightTextProperty);
        set => SetValue(HighlightTextProperty, value);
    }

    private void Rebuild()
    {
        var source = SourceText ?? string.Empty;
        // A query of only spaces trims to empty and shows the source unhighlighted.
        var query = HighlightText?.Trim();
        Inlines ??= new InlineCollection();
        Inlines.Clear();
        if (string.IsNullOrEmpty(query))
        {
            Inlines.Add(new Run(source));
            return;
        }

        int pos = 0;
        while (pos < source.Length)
        {
            // Matches do not overlap because the search resumes after each hit. Example: source
            // "Report.txt" with query "rep" gives a bold "Rep" then a plain "ort.txt"; the bold
            // run keeps the source's casing.
            int hit = source.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) break;
            if (hit > pos) Inlines.Add(new Run(source[pos..hit]));
            var run = new Run(source.Substring(hit, query.Length)) { FontWeight = FontWeight.Bold };
            // Bound to the resource rather than read once, so the highlight follows theme changes.
            run.Bind(TextElement.ForegroundProperty, this.GetResourceObservable("PrimaryBrush"));
            Inlines.Add(run);
            pos = hit + query.Length;
        }
        if (pos < source.Length) Inlines.Add(new Run(source[pos..]));
    }
}
