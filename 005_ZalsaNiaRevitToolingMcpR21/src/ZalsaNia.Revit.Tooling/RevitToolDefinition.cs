/*
 * Immutable description of one tool: name, description, JSON argument schema, version, capability
 * flags, and the delegate that runs it and returns a string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalsaNia.Revit.Tooling
{
    public sealed record RevitToolDefinition(
        string Name,
        string Description,
        string JsonSchema,
        string Version,
        IReadOnlyDictionary<string, string> Capabilities,
        Func<RevitToolInvocationContext, Task<string>> InvokeAsync);
}
