/*
 * Adapts the tool's IRevitToolLogger to the IAgentLog interface by forwarding each level,
 * including an optional exception on Error, unchanged.
 */
using System;

namespace ZalsaNia.Revit.Tooling.Logging
{
    internal sealed class RevitToolAgentLogAdapter : ToolModel.IAgentLog
    {
        private readonly IRevitToolLogger _log;

        public RevitToolAgentLogAdapter(IRevitToolLogger log)
        {
            // A null logger fails at construction, so the forwarding members never need their own
            // null checks.
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void Trace(string message) => _log.Trace(message);

        public void Debug(string message) => _log.Debug(message);

        public void Info(string message) => _log.Info(message);

        public void Warn(string message) => _log.Warn(message);

        public void Error(string message, Exception exception = null) => _log.Error(message, exception);
    }
}
