/*
 * Forwards each IRevitToolLogger call to the static McpLogger at the same level, except Trace,
 * which it writes as Debug.
 */
using System;
using RenvaLin.Server;

namespace ZalsaNia.Revit.Tooling.Hosting
{
    /// <summary>Writes tool logs to the add-in's daily MCP log file.</summary>
    internal sealed class McpToolLogger : IRevitToolLogger
    {
        public void Trace(string message) => McpLogger.Debug(message);

        public void Debug(string message) => McpLogger.Debug(message);

        public void Info(string message) => McpLogger.Info(message);

        public void Warn(string message) => McpLogger.Warn(message);

        public void Error(string message, Exception exception) => McpLogger.Error(message, exception);
    }
}
