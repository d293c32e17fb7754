/*
 * Serializes values to JSON with camelCase property names and relaxed escaping, so non-ASCII text
 * such as Chinese is written unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace S3Lite.Core.Mcp;

public static class McpJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Serialize(object value)
    {
        return JsonSerializer.Serialize(value, Options);
    }
}
