/*
 * Answers read-only questions about the active Revit document: element, level, non-template view
 * and room counts; whether it is a family or project document; and lists of materials, link types
 * and non-template schedules. Each public method passes a lambda to the injected executor's
 * RunOnRevitAsync, gets the document through RequireDocument, builds its result, writes one debug
 * log line and returns the result as the task value.
 */
namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;


/// <summary>
/// Read tools for model metadata (materials, linked files, schedulable views).
/// All work runs in <c>RunOnRevitAsync</c> so handlers have a valid <see cref="Document"/>.
/// </summary>
internal sealed class RevitModelQueryTools
{
    /// <summary>
    /// Used when a caller asks for zero or fewer items; MaxLimit caps larger requests.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    /// <summary>
    /// Both dependencies are mandatory; a null argument throws ArgumentNullException here, so the
    /// query methods use them without checks.
    /// </summary>
    public RevitModelQueryTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<RevitModelSummary> GetModelSummaryAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // Counts instances only; WhereElementIsNotElementType leaves element types out of the
            // total.
            var elementCount = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .GetElementCount();
            var levelCount = new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount();
            // Templates are excluded by checking IsTemplate on each cast View rather than by a
            // collector filter.
            var viewCount = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().Count(view => !view.IsTemplate);
            // Rooms are matched by category, with element types in that category left out.
            var roomCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().GetElementCount();

            _log.Debug($"[Tool.get_model_summary] elements={elementCount}, levels={levelCount}, views={viewCount}, rooms={roomCount}.");
            return new RevitModelSummary(doc.Title, doc.IsFamilyDocument,
                elementCount, levelCount, viewCount, roomCount);
        });

    public Task<string> GetModelTypeAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // Any document that is not a family document is reported as Project.
            var kind = doc.IsFamilyDocument ? "Family" : "Project";
            _log.Debug($"[Tool.get_model_type] {kind}.");
            return kind;
        });

    public Task<IReadOnlyList<RevitMaterialInfo>> GetMaterialsAsync(
        [Description("Maximum number of materials to return (1-1000).")] int maxItems = DefaultLimit)
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // Materials are not sorted; Take stops after Clamp(maxItems) items, so maxItems 5000
            // yields at most 1000 and maxItems 0 at most 200.
            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>()
                .Take(Clamp(maxItems))
                .Select(material => new RevitMaterialInfo(material.Id.ToInt64(), material.Name))
                .ToList();

            _log.Debug($"[Tool.get_materials] count={materials.Count}.");
            return (IReadOnlyList<RevitMaterialInfo>)materials;
        });

    public Task<IReadOnlyList<RevitLinkInfo>> GetLinkedFilesAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // Link types, not placed instances, are listed; the status goes through SafeGet, so a
            // link whose status call throws is still listed with a null status.
            var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>()
                .Select(link => new RevitLinkInfo(
                    link.Id.ToInt64(),
                    link.Name,
                    SafeGet(() => link.GetLinkedFileStatus().ToString())))
                .ToList();

            _log.Debug($"[Tool.get_linked_files] count={links.Count}.");
            return (IReadOnlyList<RevitLinkInfo>)links;
        });

    public Task<IReadOnlyList<RevitElementInfo>> GetSchedulesAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(schedule => !schedule.IsTemplate)
                .Select(schedule => new RevitElementInfo(schedule.Id.ToInt64(), schedule.Name, "Schedule"))
                .ToList();

            _log.Debug($"[Tool.get_schedules] count={schedules.Count}.");
            return (IReadOnlyList<RevitElementInfo>)schedules;
        });

    // --- Helpers ---

    private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
        => app.ActiveUIDocument?.Document
            ?? throw new InvalidOperationException("No active Revit document.");

    /// <summary>
    /// Maps a requested count into 1..1000: 0 or -3 become 200, 50 stays 50, 5000 becomes 1000.
    /// </summary>
    private static int Clamp(int value)
        => value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);

    /// <summary>
    /// Returns the getter's value, or the fallback (null by default for reference types) when it
    /// throws any exception, without logging it.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> getter, T? fallback = default)
    {
        try { return getter(); }
        catch (Exception) { return fallback; }
    }
}
