using System.Collections.Generic;
using System.Threading.Tasks;
using S3Lite.Core.Mcp;
using S3Lite.Core.Models;

namespace S3Lite.App.ViewModels;

/// <summary>
/// Host contract for the MCP settings panel: runs the server, tests it and
/// loads / saves the feature options.
/// </summary>
public interface IMcpPanelHost
{
    bool IsRunning { get; }
    string? ListenUrl { get; }

    /// <summary>
    /// The tuple reports success and a message, so a failed start comes back as a value rather than
    /// an exception.
    /// </summary>
    Task<(bool Success, string? Url)> StartAsync(int port);
    Task StopAsync();
    Task<string?> TestConnectionAsync();

    McpFeatureOptions GetFeatureOptions();
    void SaveFeatureOptions(McpFeatureOptions options);
    /// <summary>
    /// With null features, which options filter the tools is left to the host.
    /// </summary>
    IReadOnlyList<McpToolInfo> GetTools(McpFeatureOptions? features = null);
}
