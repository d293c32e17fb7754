/*
 * Adapts each tool in the project's registry into an SDK tool. It wraps the tool in an AIFunction
 * whose name, description and JSON schema come from the tool. On invocation, the SDK's JsonElement
 * arguments are turned into plain .NET values in a dictionary, and the tool's handler is awaited.
 * The handler's JSON string is returned as the result. Error-shaped results are logged as
 * warnings, and thrown exceptions become a structured error JSON instead of propagating.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Serilog;

namespace S3Lite.Core.Mcp;

/// <summary>
/// 将本项目的 <see cref="McpToolRegistry"/>（McpTool 委托集合）适配为官方 C# SDK 的
/// <see cref="McpServerTool"/>（本质是 <see cref="AIFunction"/>）。
/// 使协议包完全由官方 ModelContextProtocol SDK 承担，而业务/传输层仍保留本项目代码。
/// </summary>
public static class McpSdkAdapter
{
    /// <summary>
    /// 将注册表转换为可直接注册到 SDK 的工具集合
    /// </summary>
    public static IReadOnlyList<McpServerTool> BuildSdkTools(McpToolRegistry registry)
    {
        // Order and count of the registry's tools are preserved, one SDK tool per registry tool.
        return registry.Tools.Select(BuildSdkTool).ToList();
    }

    public static McpServerTool BuildSdkTool(McpTool tool)
    {
        var options = new McpServerToolCreateOptions
        {
            Name = tool.Name,
            Description = tool.Description
        };
        AIFunction function = new McpToolFunction(tool);
        return McpServerTool.Create(function, options);
    }

    /// <summary>
    /// 将 AIFunctionArguments（JsonElement）转换为字典交给原委托，再把返回的 JSON 字符串
    /// 作为结果交回 SDK
    /// </summary>
    private sealed class McpToolFunction(McpTool tool) : AIFunction
    {
        /// <summary>
        /// The schema is built once per wrapper, when the tool collection is created, not on each
        /// call.
        /// </summary>
        private readonly JsonElement _schema = McpToolSchema.Build(tool.Parameters);

        public override string Name => tool.Name;
        public override string Description => tool.Description;
        public override JsonElement JsonSchema => _schema;

        // 捕获业务异常并返回结构化错误 JSON，而不是直接抛出
        protected override async ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments, CancellationToken cancellationToken)
        {
            var args = new Dictionary<string, object?>();
            foreach (var kv in arguments)
            {
                var key = kv.Key;
                // Values that are not JsonElement are passed through unchanged; a repeated key
                // keeps its last value.
                var value = kv.Value is JsonElement je ? JsonToObject(je) : kv.Value;
                args[key] = value;
            }

            try
            {
                var result = await tool.Handler(args);
                // An error result is only logged, and the same string is still returned to the
                // client.
                if (IsErrorResult(result))
                {
                    Log.Warning("[MCP 工具] {Tool} 返回错误: {Result}", tool.Name, Truncate(result));
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[MCP 工具] {Tool} 执行异常", tool.Name);
                // Produces {"error":{"code":"ERROR","message":...,"details":""}}, the same shape
                // that IsErrorResult recognizes.
                return McpJson.Serialize(new { error = new { code = "ERROR", message = ex.Message, details = "" } });
            }
        }

        /// <summary>
        /// 判断工具结果是否为统一错误响应：顶层含对象类型的 "error" 字段
        /// </summary>
        private static bool IsErrorResult(string? result)
        {
            // A quick check skips parsing for anything that cannot be a JSON object. For example,
            // {"error":{"code":"X"}} is true, but {"error":"x"} is false because the value is a
            // string.
            if (string.IsNullOrEmpty(result) || result.Length < 8 || result[0] != '{')
            {
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(result);
                return doc.RootElement.TryGetProperty("error", out var err)
                       && err.ValueKind == JsonValueKind.Object;
            }
            catch
            {
                return false;
            }
        }

        private static string Truncate(string s) => s.Length <= 500 ? s : s[..500] + "...(截断)";
    }

    /// <summary>
    /// 递归将 JsonElement 转换为 .NET 原生类型（与 SDK 传入的参数一致）
    /// </summary>
    private static object? JsonToObject(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Object => el.EnumerateObject().ToDictionary(p => p.Name, p => (object?)JsonToObject(p.Value)),
            JsonValueKind.Array => el.EnumerateArray().Select(JsonToObject).ToList(),
            _ => el.GetRawText()
        };
    }
}
