namespace S3Lite.Core.Mcp;

/// <summary>
/// Lifecycle of an assistant session; Terminated is the final state.
/// </summary>
public enum McpSessionState
{
    Initiated,
    Active,
    Idle,
    Terminated
}
