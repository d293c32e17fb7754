/*
 * Defines tool parameters, tools and the registry that holds them in insertion order. Every
 * Register overload funnels into one RegisterAsync that checks the domain.action name format, and
 * synchronous handlers are wrapped in completed tasks. McpToolSchema turns a parameter list into a
 * JSON Schema object for a tool's input. Duplicate names are not rejected, so Get and Remove act
 * on the first match.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace S3Lite.Core.Mcp;

public sealed record McpToolParameter(string Name, string Type, bool Required = true, string? Description = null, string? ItemsType = null)
{
    public static McpToolParameter Str(string name, string? description = null, bool required = true) => new(name, "string", required, description);
    /// <summary>
    /// Unlike the string, boolean and array helpers, integers default to optional.
    /// </summary>
    public static McpToolParameter Int(string name, string? description = null, bool required = false) => new(name, "integer", required, description);
    public static McpToolParameter Bool(string name, string? description = null, bool required = true) => new(name, "boolean", required, description);
    public static McpToolParameter Strs(string name, string? description = null, bool required = true) => new(name, "array", required, description, "string");
}

public static class McpToolSchema
{
    /// <summary>
    /// For [Str("bucket"), Int("limit")] this gives type object, properties bucket:string and
    /// limit:integer, additionalProperties true, and required ["bucket"].
    /// </summary>
    public static JsonElement Build(IReadOnlyList<McpToolParameter> parameters)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var p in parameters)
        {
            var prop = new JsonObject { ["type"] = p.Type };
            // Array items default to string when ItemsType is null.
            if (p.Type == "array") prop["items"] = new JsonObject { ["type"] = p.ItemsType ?? "string" };
            if (!string.IsNullOrEmpty(p.Description)) prop["description"] = p.Description;
            properties[p.Name] = prop;
            if (p.Required) required.Add(p.Name);
        }
        // additionalProperties true lets callers pass arguments not listed in the schema.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = true };
        // The required key is left out entirely when no parameter is required.
        if (required.Count > 0) schema["required"] = required;
        return JsonSerializer.SerializeToElement(schema);
    }
}

public class McpTool
{
    public string Name { get; }
    public string Description { get; }
    public IReadOnlyList<McpToolParameter> Parameters { get; }
    public Func<IDictionary<string, object?>, Task<string>> Handler { get; }

    public McpTool(string name, string description,
        Func<IDictionary<string, object?>, Task<string>> handler,
        IReadOnlyList<McpToolParameter>? parameters = null)
    {
        Name = name;
        Description = description;
        Handler = handler;
        // A null parameter list becomes an empty one, so Parameters is never null.
        Parameters = parameters ?? Array.Empty<McpToolParameter>();
    }
}

public class McpToolRegistry
{
    /// <summary>
    /// "object.read_range" matches; "Object.read", "bucket" and "object.read.x" do not.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^[a-z][a-z0-9_]*\.[a-z][a-z0-9_]*$", RegexOptions.Compiled);
    private readonly List<McpTool> _tools = new();

    /// <summary>
    /// The wrapped handler runs when the delegate is invoked, so its exceptions are thrown directly
    /// rather than returned as a faulted task.
    /// </summary>
    public void Register(string name, string description,
        Func<IDictionary<string, object?>, string> handler,
        IReadOnlyList<McpToolParameter>? parameters = null)
        => RegisterAsync(name, description, args => Task.FromResult(handler(args)), parameters);

    public void Register(string name, string description,
        IReadOnlyList<McpToolParameter> parameters,
        Func<IDictionary<string, object?>, string> handler)
        => RegisterAsync(name, description, args => Task.FromResult(handler(args)), parameters);

    public void RegisterAsync(string name, string description,
        Func<IDictionary<string, object?>, Task<string>> handler,
        IReadOnlyList<McpToolParameter>? parameters = null)
    {
        if (!NamePattern.IsMatch(name))
            throw new ArgumentException($"工具名格式无效: {name} (应为 domain.action 格式)");
        // No check for an existing name; a duplicate is appended after the first.
        _tools.Add(new McpTool(name, description, handler, parameters));
    }

    public void RegisterAsync(string name, string description,
        IReadOnlyList<McpToolParameter> parameters,
        Func<IDictionary<string, object?>, Task<string>> handler)
        => RegisterAsync(name, description, handler, parameters);

    /// <summary>
    /// Exposes the live list, so callers that remove tools while enumerating must copy it first.
    /// </summary>
    public IReadOnlyList<McpTool> Tools => _tools;
    public McpTool? Get(string name) => _tools.Find(t => t.Name == name);

    /// <summary>
    /// Removes only the first tool with this name and returns false when none exists.
    /// </summary>
    public bool Remove(string name)
    {
        var index = _tools.FindIndex(t => t.Name == name);
        if (index < 0) return false;
        _tools.RemoveAt(index);
        return true;
    }
}
