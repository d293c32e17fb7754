/*
 * Builds indented JSON client configuration text that registers one MCP server under a top-level
 * "mcpServers" object, keyed by the given server name. The HTTP form records type "http" and the
 * endpoint URL. The stdio form records the executable path as the command, with the single
 * argument "--mcp".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace S3Lite.Core.Mcp;

/// <summary>
/// MCP 配置生成
/// </summary>
public static class McpConfigGenerator
{
    /// <summary>
    /// JSON 序列化选项（缩进输出）
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// 生成 HTTP 模式配置（Streamable HTTP 传输协议）
    /// </summary>
    public static string GenerateHttpConfig(string serverName, string url)
    {
        var root = new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                [serverName] = new JsonObject
                {
                    ["type"] = "http",
                    ["url"] = url
                }
            }
        };
        return root.ToJsonString(WriteOptions);
    }

    /// <summary>
    /// 生成 stdio 模式配置
    /// </summary>
    public static string GenerateStdioConfig(string serverName, string exePath)
    {
        // For example, serverName "s3" and exePath "app.exe" give
        // {"mcpServers":{"s3":{"command":"app.exe","args":["--mcp"]}}}, written indented.
        var root = new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                [serverName] = new JsonObject
                {
                    ["command"] = exePath,
                    ["args"] = new JsonArray { "--mcp" }
                }
            }
        };
        return root.ToJsonString(WriteOptions);
    }
}
