/*
 * Holds one MCP feature's fixed key, name and description, plus an IsEnabled flag that notifies
 * bound UI when it changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.Core.Models;

namespace S3Lite.App.ViewModels;

/// <summary>Single MCP feature checkbox.</summary>
public partial class McpFeatureItem : ObservableObject
{
    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }
    [ObservableProperty] private bool _isEnabled;

    public McpFeatureItem(string key, string displayName, string description, bool isEnabled)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        // Writes the backing field rather than IsEnabled, so construction raises no change
        // notification.
        _isEnabled = isEnabled;
    }
}
