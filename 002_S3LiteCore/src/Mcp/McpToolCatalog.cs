/*
 * Lists the name and description of each tool a registry would expose under the given read-only
 * and feature settings, without any session.
 */
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Core.Mcp;

public sealed record McpToolInfo(string Name, string Description);

public static class McpToolCatalog
{
    public static IReadOnlyList<McpToolInfo> Build(AccountService accountService, bool readOnly = false, McpFeatureOptions? features = null)
    {
        // The session factory returns null, but only names and descriptions are read here, so no
        // handler runs.
        var registry = McpServerHost.CreateRegistry(accountService, () => null!, readOnly, features);
        return registry.Tools.Select(t => new McpToolInfo(t.Name, t.Description)).ToList();
    }
}
