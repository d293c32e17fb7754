using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace S3Lite.App.Infrastructure;

/// <summary>状态文字配色，统一取自主题资源，缺失时回退到给定的十六进制颜色。</summary>
public static class ThemeBrushes
{
    public const string Success = "SuccessBrush";
    public const string Error = "ErrorBrush";
    public const string Warning = "WarningBrush";

    public const string TextPrimary = "TextPrimaryBrush";
    public const string TextSecondary = "TextSecondaryBrush";
    public const string TextTertiary = "TextTertiaryBrush";

    public static IBrush Get(string key, string fallbackHex)
    {
        // The lookup uses the current theme variant. A key that is missing or not a brush falls
        // through to the fallback colour.
        if (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            && value is IBrush brush) return brush;
        // A new brush is allocated on every fallback; Color.Parse throws if fallbackHex is not a
        // valid colour string.
        return new SolidColorBrush(Color.Parse(fallbackHex), 1);
    }
}
