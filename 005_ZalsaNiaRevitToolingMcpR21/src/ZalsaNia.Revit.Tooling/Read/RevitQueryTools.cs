/*
 * Builds three read-only Revit tool definitions: all levels, one element's identity details, and
 * one element's parameters. Each definition pairs a tool name, description and input schema with a
 * private invoke handler. A handler first parses or validates its JSON arguments. It then hands a
 * lambda to InvokeAsync, which runs it through the context's executor, logs timing and result
 * summaries, and serializes the return value. Every Revit query starts from RequireDocument, so
 * each tool fails with an exception when no document is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Read
{
    public static class RevitQueryTools
    {
        public static RevitToolDefinition GetAllLevels(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_all_levels",
                "List all levels in the document (id, name, elevation in feet).",
                RevitToolSchemas.EmptyObject,
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeAllLevelsAsync);
        }

        public static RevitToolDefinition GetElementInfo(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_element_info",
                "Get detailed info for one element (identity, category, element type, host level).",
                RevitToolSchemas.ElementId("ElementId of the element to inspect."),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeElementInfoAsync);
        }

        public static RevitToolDefinition GetElementParameters(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_element_parameters",
                "List an element's parameters (name, value, storage type, read-only flag).",
                RevitToolSchemas.ElementId("ElementId of the element whose parameters to list."),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeElementParametersAsync);
        }

        private static async Task<string> InvokeAllLevelsAsync(RevitToolInvocationContext context)
        {
            // The payload is parsed only to check that it is a JSON object. The result is
            // discarded because this tool takes no inputs.
            RevitToolJson.ParseObject(context.ToolName, context.ArgumentsJson, context.Log);

            return await InvokeAsync(
                context,
                "allLevels=true",
                app => new FilteredElementCollector(RequireDocument(app))
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .Select(level => new RevitLevelInfo(
                        level.Id.ToInt64(),
                        level.Name,
                        level.Elevation))
                    .ToList(),
                result => $"count={result.Count}").ConfigureAwait(false);
        }

        private static async Task<string> InvokeElementInfoAsync(RevitToolInvocationContext context)
        {
            var args = ReadElementIdArguments(context);

            return await InvokeAsync(
                context,
                $"elementId={args.ElementId}",
                app =>
                {
                    var doc = RequireDocument(app);
                    // GetElement yields null for an id with no element. Turning that into an
                    // exception lets InvokeAsync log it and rethrow it instead of failing later on
                    // a null.
                    var element = doc.GetElement(args.ElementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {args.ElementId} not found.");

                    var typeElementId = element.GetTypeId();
                    // An element without a type reports InvalidElementId. A valid type id is still
                    // returned when the referenced element is not an ElementType, but its name is
                    // then null.
                    var hasType = typeElementId != null && typeElementId != ElementId.InvalidElementId;
                    var elementTypeName = hasType
                        ? (doc.GetElement(typeElementId) as ElementType)?.Name
                        : null;
                    // Elements not tied to a level get a null level id instead of the number of
                    // the invalid id.
                    long? levelId = element.LevelId != null && element.LevelId != ElementId.InvalidElementId
                        ? element.LevelId.ToInt64()
                        : (long?)null;

                    return new RevitElementDetail(
                        element.Id.ToInt64(),
                        element.Name,
                        element.Category?.Name,
                        hasType ? typeElementId!.ToInt64() : (long?)null,
                        elementTypeName,
                        levelId);
                },
                result => $"elementId={result.Id}; category={result.Category}").ConfigureAwait(false);
        }

        private static async Task<string> InvokeElementParametersAsync(RevitToolInvocationContext context)
        {
            var args = ReadElementIdArguments(context);

            return await InvokeAsync(
                context,
                $"elementId={args.ElementId}",
                app =>
                {
                    var doc = RequireDocument(app);
                    var element = doc.GetElement(args.ElementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {args.ElementId} not found.");

                    // Every parameter is listed, including those without a value, whose value
                    // comes back null. Names compare case-insensitively, and parameters lacking a
                    // definition sort under "(unnamed)".
                    return element.Parameters
                        .Cast<Parameter>()
                        .Select(parameter => new RevitParameterInfo(
                            parameter.Definition?.Name ?? "(unnamed)",
                            FormatParameterValue(parameter),
                            parameter.StorageType.ToString(),
                            parameter.IsReadOnly))
                        .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                },
                result => $"elementId={args.ElementId}; count={result.Count}").ConfigureAwait(false);
        }

        private static ElementIdArguments ReadElementIdArguments(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<ElementIdArguments>(
                context.ToolName,
                context.ArgumentsJson,
                context.Log);

            // Zero and negative ids are rejected before any Revit call. This also covers a payload
            // that leaves ElementId at its default of 0. A warning is logged, then the thrown
            // exception names the tool.
            if (arguments.ElementId <= 0)
            {
                context.Log.Warn($"[Tool.{context.ToolName}] Invalid elementId; elementId={arguments.ElementId}.");
                throw new InvalidOperationException($"Revit tool '{context.ToolName}' requires a positive elementId.");
            }

            return arguments;
        }

        /// <summary>
        /// Deserialization target for the single element id argument shared by both element tools.
        /// </summary>
        private sealed class ElementIdArguments
        {
            public long ElementId { get; set; }
        }

        /// <summary>
        /// Runs the action on the Revit side with the context's cancellation token and returns the
        /// serialized result. The stopwatch stops before serialization, so elapsedMs excludes it,
        /// although a serialization failure is still caught. Every exception is logged with its
        /// elapsed time and rethrown unchanged. resultSummary is evaluated twice, so it should stay
        /// cheap and free of side effects.
        /// </summary>
        private static async Task<string> InvokeAsync<T>(
            RevitToolInvocationContext context,
            string argumentSummary,
            Func<UIApplication, T> action,
            Func<T, string> resultSummary)
        {
            var stopwatch = Stopwatch.StartNew();
            // payloadBytes is the character length of the arguments string, not its encoded byte
            // size.
            context.Log.Debug($"[Tool.{context.ToolName}] Start; {argumentSummary}; payloadBytes={context.ArgumentsJson.Length}.");
            try
            {
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary enter.");
                var result = await context.Executor.RunOnRevitAsync(action, context.CancellationToken).ConfigureAwait(false);
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary exit; {resultSummary(result)}.");
                stopwatch.Stop();
                context.Log.Debug($"[Tool.{context.ToolName}] Success; elapsedMs={stopwatch.ElapsedMilliseconds}; {resultSummary(result)}.");
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                context.Log.Error($"[Tool.{context.ToolName}] Error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={exception.Message}", exception);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the parameter has no value and the raw text for string storage. Other
        /// storage types prefer the unit-formatted display string from AsValueString and fall back
        /// to the raw value. For example, a double of 2.5 with no display string becomes "2.5"
        /// under the invariant culture, and an element id falls back to its numeric id.
        /// </summary>
        private static string FormatParameterValue(Parameter parameter)
        {
            if (!parameter.HasValue)
            {
                return null;
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.Integer:
                    return parameter.AsValueString() ?? parameter.AsInteger().ToString();
                case StorageType.Double:
                    return parameter.AsValueString() ?? parameter.AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return parameter.AsValueString() ?? parameter.AsElementId().ToInt64().ToString();
                default:
                    return parameter.AsValueString();
            }
        }

        /// <summary>
        /// Shared by all three tools, so a missing active document always surfaces as the same
        /// exception message.
        /// </summary>
        private static Document RequireDocument(UIApplication app)
            => app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
    }
}
