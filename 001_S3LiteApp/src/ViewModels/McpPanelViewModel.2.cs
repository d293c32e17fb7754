/*
 * Three outcomes for a port conflict: auto-assign a port, change it, or cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace S3Lite.App.ViewModels;

public enum McpPortConflictChoice { AutoAssign, ChangePort, Cancel }
