/*
 * Lists the tool definitions and looks one up by name for invocation.
 */
using System.Collections.Generic;

namespace ZalsaNia.Revit.Tooling.Runtime
{
    public interface IRevitToolRegistry
    {
        IReadOnlyList<RevitToolDefinition> Tools { get; }

        bool TryGetTool(string name, out RevitToolDefinition tool);
    }
}
