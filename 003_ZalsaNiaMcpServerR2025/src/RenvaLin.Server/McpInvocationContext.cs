/*
 * Immutable bundle describing one tool call and its cancellation token.
 */
using System.Threading;

namespace RenvaLin.Server;

public sealed record McpInvocationContext(
    string CorrelationId,
    string McpSessionId,
    string RevitInstanceId,
    string DocumentInstanceId,
    string ToolName,
    string ArgumentsJson,
    CancellationToken CancellationToken);
