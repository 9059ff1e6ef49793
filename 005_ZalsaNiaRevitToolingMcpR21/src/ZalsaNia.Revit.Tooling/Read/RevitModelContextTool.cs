/*
 * Builds a read-only snapshot of the active Revit document and exposes it as a tool.
 * GetModelContext registers InvokeAsync as the handler, with a schema that accepts only an empty
 * object. InvokeAsync passes the arguments to RevitToolJson.ParseObject, gives BuildModelContext
 * to the executor to run against the Revit UI application, logs timing, and serializes the result.
 * BuildModelContext collects the levels, the category counts from CountCategory and the selection
 * count; CountCategory and SafeGet turn exceptions into fallback values so that one failed lookup
 * does not abort the whole snapshot.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.Read;

/// <summary>
/// Read-only "radar" snapshot of the active Revit document. Intentionally compact: it answers
/// the four questions an agent needs before it can plan useful edits — what document are we in,
/// what view are we looking at, what is selected, and how is the building stacked.
/// </summary>
public static class RevitModelContextTool
{
    public const string ToolName = "get_model_context";

    /// <summary>
    /// The Name values become the keys of the counts dictionary, so they must be unique, or
    /// ToDictionary throws ArgumentException.
    /// </summary>
    private static readonly (string Name, BuiltInCategory Category)[] CoreCategories =
    {
        ("walls", BuiltInCategory.OST_Walls),
        ("windows", BuiltInCategory.OST_Windows),
        ("doors", BuiltInCategory.OST_Doors),
        ("floors", BuiltInCategory.OST_Floors),
        ("rooms", BuiltInCategory.OST_Rooms)
    };

    public static RevitToolDefinition GetModelContext(System.Collections.Generic.IReadOnlyDictionary<string, string> capabilities) =>
        new(
            ToolName,
            "Quick radar snapshot of the active document: document title, active view (name + type), current selection count, the level stack sorted by elevation, and instance counts for core categories (walls, windows, doors, floors, rooms). Read-only and compact.",
            Schemas.RevitToolSchemas.EmptyObject,
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeAsync);

    private static async Task<string> InvokeAsync(RevitToolInvocationContext context)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        // Started before argument parsing and stopped before serialization, so elapsedMs covers
        // parsing and the Revit call but not building the JSON result.
        var stopwatch = Stopwatch.StartNew();
        context.Log.Debug($"[Tool.{context.ToolName}] Start; payloadBytes={context.ArgumentsJson.Length}.");

        // The return value is discarded, and the call sits outside the try, so an exception here
        // skips the error log below.
        RevitToolJson.ParseObject(context.ToolName, context.ArgumentsJson, context.Log);

        try
        {
            context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary enter.");
            // Revit objects are reached only through the app passed to the lambda; because of
            // ConfigureAwait(false), the code after the await may resume on a thread-pool thread.
            var result = await context.Executor.RunOnRevitAsync(
                app => BuildModelContext(app),
                context.CancellationToken)
                .ConfigureAwait(false);
            context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary exit; viewName={result.ActiveViewName}; selectionCount={result.SelectionCount}.");
            stopwatch.Stop();
            context.Log.Debug(
                $"[Revit.Tooling] Executed {ToolName}; viewName={result.ActiveViewName}; selectionCount={result.SelectionCount}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
            return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            context.Log.Error($"[Tool.{context.ToolName}] Error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={ex.Message}", ex);
            // Rethrows with the original stack trace after logging, including cancellation
            // exceptions.
            throw;
        }
    }

    private static RevitModelContext BuildModelContext(Autodesk.Revit.UI.UIApplication app)
    {
        // With no open document the whole call fails, and it never returns a partial snapshot.
        var uiDocument = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
        var document = uiDocument.Document;
        var activeView = uiDocument.ActiveView;

        // Ascending by Elevation, in Revit internal units; OrderBy is stable, so levels with equal
        // elevations keep the collector's order.
        var levels = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .Select(level => new RevitModelContextLevel(level.Name, level.Elevation))
            .ToList();

        var counts = CoreCategories.ToDictionary(
            entry => entry.Name,
            entry => CountCategory(document, entry.Category),
            StringComparer.Ordinal);

        var selectionCount = uiDocument.Selection.GetElementIds().Count;

        // A null activeView makes the getter return null without throwing, and ?? then supplies
        // the fallback, so the name is "(none)" and the type is "Unknown"; SafeGet covers getters
        // that throw.
        return new RevitModelContext(
            document.Title,
            SafeGet(() => activeView?.Name, "(none)") ?? "(none)",
            SafeGet(() => activeView?.ViewType.ToString(), "Unknown") ?? "Unknown",
            selectionCount,
            levels,
            counts);
    }

    /// <summary>
    /// Counts instances only, because element types are excluded; any exception yields 0, so a zero
    /// does not distinguish an empty category from a failed query.
    /// </summary>
    private static int CountCategory(Document doc, BuiltInCategory category)
    {
        try
        {
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .GetElementCount();
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Catches every exception type and returns the caller's fallback in its place.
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
