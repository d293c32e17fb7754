/*
 * Reads typed values out of MCP tool argument dictionaries and builds the JSON error payload that
 * tools return on failure. The getters accept raw CLR values, strings and JsonElement instances.
 * They fall back to a default instead of throwing when a key is missing, null or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace S3Lite.Core.Mcp.Tools
{
    /// <summary>MCP 工具参数辅助 + 错误返回工具。</summary>
    public static class McpToolArgs
    {
        public static string? GetString(IDictionary<string, object?> args, string key)
        {
            // Any non-null value becomes text through its own ToString, so a non-string argument
            // still yields a string. The tools treat null and empty alike.
            if (args.TryGetValue(key, out var v) && v != null) return v.ToString();
            return null;
        }

        public static bool GetBool(IDictionary<string, object?> args, string key)
        {
            if (args.TryGetValue(key, out var v) && v != null)
            {
                if (v is bool b) return b;
                // bool.TryParse ignores case, so "TRUE" gives true, while strings such as "1" or
                // "yes" fall through to false.
                if (v is string s && bool.TryParse(s, out var b2)) return b2;
                // A JsonElement counts only when it is a JSON literal true or false; a JSON string
                // "true" ends up returning false.
                if (v is JsonElement je)
                {
                    if (je.ValueKind == JsonValueKind.True) return true;
                    if (je.ValueKind == JsonValueKind.False) return false;
                }
            }
            return false;
        }

        public static int GetInt(IDictionary<string, object?> args, string key, int defaultValue = 0)
        {
            if (args.TryGetValue(key, out var v) && v != null)
            {
                if (v is int i) return i;
                if (v is long l) return (int)l;
                // Fractional values are truncated toward zero, so 2.9 and -2.9 become 2 and -2.
                if (v is double d) return (int)d;
                if (v is decimal dec) return (int)dec;
                if (v is string s && int.TryParse(s, out var i2)) return i2;
                if (v is JsonElement je && je.ValueKind == JsonValueKind.Number)
                {
                    // Int32 is tried first, then Int64 and Double with a cast, so a JSON number
                    // 3.7 yields 3.
                    if (je.TryGetInt32(out var i3)) return i3;
                    if (je.TryGetInt64(out var l3)) return (int)l3;
                    if (je.TryGetDouble(out var d3)) return (int)d3;
                }
            }
            return defaultValue;
        }

        public static long GetLong(IDictionary<string, object?> args, string key, long defaultValue = 0)
        {
            if (args.TryGetValue(key, out var v) && v != null)
            {
                if (v is long l) return l;
                if (v is int i) return i;
                if (v is double d) return (long)d;
                if (v is decimal dec) return (long)dec;
                if (v is string s && long.TryParse(s, out var l2)) return l2;
                if (v is JsonElement je && je.ValueKind == JsonValueKind.Number)
                {
                    if (je.TryGetInt64(out var l3)) return l3;
                    if (je.TryGetDouble(out var d3)) return (long)d3;
                }
            }
            return defaultValue;
        }

        public static string Error(string message, string? hint = null)
        {
            // code is always ERROR; the optional second argument only fills hint.
            return McpJson.Serialize(new { error = new { code = "ERROR", message, hint = hint } });
        }

        /// <summary>
        /// Only the exception's message is kept, with no hint.
        /// </summary>
        public static string Error(Exception ex) => Error(ex.Message);
    }
}
