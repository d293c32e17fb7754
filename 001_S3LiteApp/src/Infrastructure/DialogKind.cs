/*
 * Declares three dialog severity levels, with underlying values 0, 1 and 2 in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace S3Lite.App.Infrastructure;

/// <summary>Dialog severity levels.</summary>
public enum DialogKind
{
    Info,
    Warning,
    Danger,
}
