namespace RenvaLin.Server;

/// <summary>Transport context attached to one MCP invocation.</summary>
public sealed record McpInvocationContext(
    string CorrelationId,
    string McpSessionId,
    string RevitInstanceId,
    string DocumentInstanceId,
    string ToolName,
    string ArgumentsJson,
    System.Threading.CancellationToken CancellationToken);
