/*
 * Implements the get_current_view_info read tool, which takes no arguments and reports the active
 * view's id, name, view type, scale and detail level. The handler checks that the arguments parse
 * as an object, then reads the view through Executor.RunOnRevitAsync and serializes a
 * RevitViewInfo to JSON. Each step is timed and logged.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using System;
using System.Collections.Generic;

namespace ZalsaNia.Revit.Tooling.Read
{
    public static class RevitViewTools
    {
        /// <summary>
        /// Public constant so other code can refer to the tool by the same name used in its
        /// definition.
        /// </summary>
        public const string GetCurrentViewInfoName = "get_current_view_info";

        public static RevitToolDefinition GetCurrentViewInfo(IReadOnlyDictionary<string, string> capabilities)
        {
            // The schema accepts only an empty object, since additionalProperties is false and no
            // properties are declared.
            return new RevitToolDefinition(
                GetCurrentViewInfoName,
                "Get information about the active Revit view: name, view type, scale, detail level.",
                "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}",
                RevitToolRegistry.ToolVersion,
                capabilities,
                GetCurrentViewInfoAsync);
        }

        private static async Task<string> GetCurrentViewInfoAsync(RevitToolInvocationContext context)
        {
            if (context is null) throw new ArgumentNullException(nameof(context));

            var stopwatch = Stopwatch.StartNew();
            context.Log.Debug($"[Tool.{context.ToolName}] Start; payloadBytes={context.ArgumentsJson.Length}.");
            // The parsed result is discarded; the call only checks the payload, and because it
            // sits outside the try block a parse failure is not logged by the catch below.
            RevitToolJson.ParseObject(context.ToolName, context.ArgumentsJson, context.Log);

            try
            {
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary enter.");
                var viewInfo = await context.Executor
                    .RunOnRevitAsync(GetCurrentViewInfoCore, context.CancellationToken)
                    .ConfigureAwait(false);
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary exit; viewId={viewInfo.Id}; viewName={viewInfo.Name}.");

                stopwatch.Stop();
                context.Log.Debug($"[Tool.{context.ToolName}] Success; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return RevitToolJson.SerializeResult(context.ToolName, viewInfo, context.Log);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                context.Log.Error($"[Tool.{context.ToolName}] Error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs on the Revit side; missing document or view throws InvalidOperationException, which
        /// the caller logs and rethrows.
        /// </summary>
        private static RevitViewInfo GetCurrentViewInfoCore(UIApplication app)
        {
            var view = RequireActiveView(app);

            return new RevitViewInfo(
                view.Id.ToInt64(),
                view.Name,
                view.ViewType.ToString(),
                SafeGet(() => view.Scale, 0),
                SafeGet(() => view.DetailLevel.ToString(), "Unknown"));
        }

        private static UIDocument RequireUiDocument(UIApplication app)
        {
            return app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
        }

        private static View RequireActiveView(UIApplication app)
        {
            return RequireUiDocument(app).ActiveView ?? throw new InvalidOperationException("No active Revit view.");
        }

        /// <summary>
        /// Catches any exception from the getter and returns the fallback, so a single unreadable
        /// property is reported as a default value.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter, T fallback)
        {
            try
            {
                return getter();
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
