/*
 * Runs read-only queries against the active Revit document: summary counts, document kind,
 * materials, link types and schedules. Each public method passes a callback to the executor's
 * RunOnRevitAsync, so all Revit API access happens inside that callback and the result comes back
 * as a Task. Inside the callback, RequireDocument resolves the active document first and throws
 * when none is open. A FilteredElementCollector query then maps elements into contract records,
 * and a debug line is logged. Clamp bounds caller-supplied limits, and SafeGet turns a failing
 * property read into a fallback value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

/// <summary>
/// Revit model-query tools. Reads Revit data via <see cref="IRevitExecutor"/>.
/// </summary>
internal sealed class RevitModelQueryTools
{
    /// <summary>
    /// Limit that Clamp uses when a caller asks for zero or fewer items; it is also the default
    /// maxItems value.
    /// </summary>
    private const int DefaultLimit = 200;
    /// <summary>
    /// Upper bound that Clamp applies to any positive limit.
    /// </summary>
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitModelQueryTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Returns the title, model kind and element/level counts of the active document.</summary>
    public Task<RevitModelSummary> GetModelSummaryAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Counts instances only, because WhereElementIsNotElementType drops type elements from
            // the count.
            int elementCount = new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .GetElementCount();

            int levelCount = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .GetElementCount();

            // OfClass(View) also returns view templates, so they are removed after the cast; this
            // walks every view instead of using GetElementCount.
            int viewCount = new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .Count(view => !view.IsTemplate);

            // Restricting to instances keeps room types out of the room count.
            int roomCount = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .GetElementCount();

            _log.Debug($"[Tool.get_model_summary] elements={elementCount}, levels={levelCount}, views={viewCount}, rooms={roomCount}.");
            return new RevitModelSummary(
                document.Title,
                document.IsFamilyDocument,
                elementCount,
                levelCount,
                viewCount,
                roomCount);
        });
    }

    /// <summary>Returns whether the active document is a project or a family.</summary>
    public Task<string> GetModelTypeAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            string kind = document.IsFamilyDocument ? "Family" : "Project";
            _log.Debug($"[Tool.get_model_type] {kind}.");
            return kind;
        });
    }

    /// <summary>Returns up to maxItems materials in the active document.</summary>
    public Task<IReadOnlyList<RevitMaterialInfo>> GetMaterialsAsync(
        [Description("Maximum number of materials to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Take runs before Select, so at most Clamp(maxItems) materials are built, in the
            // order the collector yields them.
            List<RevitMaterialInfo> materials = new FilteredElementCollector(document)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Take(Clamp(maxItems))
                .Select(material => new RevitMaterialInfo(
                    material.Id.ToInt64(),
                    material.Name))
                .ToList();

            _log.Debug($"[Tool.get_materials] count={materials.Count}.");
            // The cast gives the lambda an IReadOnlyList return type, so the executor's Task
            // matches the method's declared Task type.
            return (IReadOnlyList<RevitMaterialInfo>)materials;
        });
    }

    /// <summary>Returns the Revit link files loaded in the active document, with their status.</summary>
    public Task<IReadOnlyList<RevitLinkInfo>> GetLinkedFilesAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Collects RevitLinkType elements rather than placed link instances, so each link type
            // appears once however many times it is placed.
            List<RevitLinkInfo> links = new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>()
                .Select(link => new RevitLinkInfo(
                    link.Id.ToInt64(),
                    link.Name,
                    SafeGet<string>(() => link.GetLinkedFileStatus().ToString(), null)))
                .ToList();

            _log.Debug($"[Tool.get_linked_files] count={links.Count}.");
            return (IReadOnlyList<RevitLinkInfo>)links;
        });
    }

    /// <summary>Returns the schedules in the active document.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetSchedulesAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            List<RevitElementInfo> schedules = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(schedule => !schedule.IsTemplate)
                .Select(schedule => new RevitElementInfo(
                    schedule.Id.ToInt64(),
                    schedule.Name,
                    "Schedule"))
                .ToList();

            _log.Debug($"[Tool.get_schedules] count={schedules.Count}.");
            return (IReadOnlyList<RevitElementInfo>)schedules;
        });
    }

    /// <summary>
    /// Every tool calls this first, so a Revit session with no open document fails with a clear
    /// InvalidOperationException.
    /// </summary>
    private static Document RequireDocument(UIApplication app)
    {
        Document? document = app.ActiveUIDocument?.Document;
        if (document is null)
        {
            throw new InvalidOperationException("No active Revit document.");
        }

        return document;
    }

    /// <summary>
    /// Zero or negative values fall back to DefaultLimit, and positive values are capped: 0 gives
    /// 200, 50 gives 50, 5000 gives 1000.
    /// </summary>
    private static int Clamp(int value) =>
        value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);

    /// <summary>
    /// Calls getter once and returns fallback for any exception it throws, so one bad property
    /// cannot fail a whole query.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> getter, T? fallback)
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
