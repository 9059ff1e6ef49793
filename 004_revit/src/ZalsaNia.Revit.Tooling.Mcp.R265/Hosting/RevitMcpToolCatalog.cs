/*
 * Adapts the tool registry to the pipe server's catalog. The constructor turns each registered
 * tool into a descriptor and appends one more for send_code_to_revit. InvokeAsync routes that name
 * to the dynamic code service and every other name to the registry. The code service is built
 * through the factory on its first use and then reused. Registry tools receive a context with the
 * shared executor, logger, cancellation token and export directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvaLin.Server;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.DynamicExecution;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Runtime;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Hosting
{
    /// <summary>
    /// Serves the registry's tools and send_code_to_revit to the pipe server; an unknown
    /// name answers null.
    /// </summary>
    internal sealed class RevitMcpToolCatalog : IMcpToolCatalog
    {
        internal const string SendCodeToolName = "send_code_to_revit";

        private readonly IRevitToolRegistry _registry;
        private readonly IRevitExecutor _executor;
        private readonly IRevitToolLogger _log;
        private readonly string _exportDirectory;
        /// <summary>
        /// Lazy's default thread-safe mode means concurrent first calls build the service only
        /// once.
        /// </summary>
        private readonly Lazy<RevitDynamicCodeExecutionService> _codeService;
        /// <summary>
        /// Fixed at construction, so tools added to the registry later are not listed.
        /// </summary>
        private readonly IReadOnlyList<McpToolDescriptor> _tools;

        public RevitMcpToolCatalog(
            IRevitToolRegistry registry,
            IRevitExecutor executor,
            IRevitToolLogger log,
            string exportDirectory,
            Func<RevitDynamicCodeExecutionService> codeService)
        {
            _registry = registry;
            _executor = executor;
            _log = log;
            _exportDirectory = exportDirectory;
            _codeService = new Lazy<RevitDynamicCodeExecutionService>(codeService);
            // Registry tools keep their order and send_code_to_revit comes last. A registry tool
            // with that same name would be listed twice, and InvokeAsync would route the name to
            // the code service.
            _tools = registry.Tools
                .Select(tool => Describe(tool.Name, tool.Description, tool.JsonSchema, tool.Version, tool.Capabilities))
                .Append(Describe(
                    SendCodeToolName,
                    "Compile C# statements with Roslyn and run them on Revit's thread inside one transaction (rolled back on error). " +
                    "The code is the body of `object Execute(UIApplication app, CancellationToken cancellationToken)`; return a value to answer it. " +
                    "The Revit user confirms each run.",
                    RevitToolSchemas.FromParameters(new RevitToolSchemas.SchemaProperty(
                        "code", RevitToolSchemas.String("C# statements to run."), true)),
                    RevitToolRegistry.ToolVersion,
                    RevitToolCapabilities.TransactionWrite))
                .ToList();
        }

        public IReadOnlyList<McpToolDescriptor> GetTools() => _tools;

        public async Task<string?> InvokeAsync(McpInvocationContext context)
        {
            if (context.ToolName == SendCodeToolName)
            {
                // A missing code property becomes an empty string rather than an error. A
                // non-string value becomes its JSON text; for example, 42 becomes "42".
                var code = RevitToolJson.ParseObject(context.ToolName, context.ArgumentsJson, _log)["code"]?.ToString();
                var result = await _codeService.Value
                    .ExecuteAsync(code ?? string.Empty, context.CorrelationId, context.CancellationToken)
                    .ConfigureAwait(false);
                // The service's result object is serialized to JSON text here, while registry
                // tools return their text directly.
                return RevitToolJson.SerializeResult(context.ToolName, result, _log);
            }

            if (!_registry.TryGetTool(context.ToolName, out var tool)) return null;
            return await tool.InvokeAsync(new RevitToolInvocationContext(
                context.ToolName,
                context.ArgumentsJson,
                _executor,
                _log,
                context.CancellationToken,
                _exportDirectory)).ConfigureAwait(false);
        }

        private static McpToolDescriptor Describe(
            string name, string description, string schema, string version, IReadOnlyDictionary<string, string> capabilities)
        {
            return new McpToolDescriptor
            {
                Name = name,
                Description = description,
                InputSchema = schema,
                Version = version,
                Capabilities = new Dictionary<string, string>(capabilities, StringComparer.Ordinal),
            };
        }
    }
}
