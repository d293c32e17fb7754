using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace S3Lite.App.ViewModels;

/// <summary>
/// Outcome of a port conflict prompt.
/// </summary>
public enum McpPortConflictChoice { AutoAssign, ChangePort, Cancel }

/// <summary>
/// State of a connection probe against the MCP server.
/// </summary>
public enum ProbeState
{
    /// <summary>Test not run.</summary>
    None,
    /// <summary>Probe in flight.</summary>
    Probing,
    /// <summary>The server answered.</summary>
    Reachable,
    /// <summary>Couldn't reach the server or it answered with a failure.</summary>
    Unreachable
}
