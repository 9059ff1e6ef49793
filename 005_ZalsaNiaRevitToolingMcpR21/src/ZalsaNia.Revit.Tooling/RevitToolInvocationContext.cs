/*
 * Per-call input for a tool delegate: tool name, raw argument JSON, executor, logger, cancellation
 * token, and an optional export directory that defaults to null.
 */
using System.Threading;
using ZalsaNia.Revit.Contracts;

namespace ZalsaNia.Revit.Tooling
{
    public sealed record RevitToolInvocationContext(
        string ToolName,
        string ArgumentsJson,
        IRevitExecutor Executor,
        IRevitToolLogger Log,
        CancellationToken CancellationToken,
        string? ExportDirectory = null);
}
