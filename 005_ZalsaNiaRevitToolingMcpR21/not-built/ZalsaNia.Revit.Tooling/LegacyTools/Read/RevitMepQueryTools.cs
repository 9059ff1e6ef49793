/*
 * Lists MEP elements from the active Revit document as id, name and category records, capped by a
 * limit the caller supplies. Each method builds a FilteredElementCollector inside the executor
 * lambda, applies the clamped limit with Take before projecting, and logs the number returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

internal sealed class RevitMepQueryTools
{
    /// <summary>
    /// Serves both as the parameter default and as the fallback when a non-positive limit is
    /// passed.
    /// </summary>
    private const int DefaultLimit = 200;
    /// <summary>
    /// Upper bound on every request, whatever limit the caller asks for.
    /// </summary>
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitMepQueryTools(
        IRevitExecutor executor,
        IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Returns all pipes in the active document, up to <paramref name="maxItems"/>.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetPipesAsync(
        [System.ComponentModel.Description("Maximum number of pipes to return (1-1000).")]
        int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
        {
            var doc = RequireDocument(app);
            // OfClass(Pipe) matches only pipe elements, and Take stops enumeration at the clamped
            // limit, in collector order rather than any sorted order.
            var pipes = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Take(Clamp(maxItems))
                .Select(pipe => new RevitElementInfo(pipe.Id.ToInt64(), pipe.Name, pipe.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_pipes] count={pipes.Count}.");
            return pipes;
        });
    }

    /// <summary>Returns electrical equipment, electrical fixtures and lighting fixtures up to <paramref name="maxItems"/>.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetElectricalAsync(
        [System.ComponentModel.Description("Maximum number of elements to return (1-1000).")]
        int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
        {
            var doc = RequireDocument(app);
            // The multicategory filter matches an element in any of the three categories in a
            // single pass.
            var categories = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures,
            });

            // Element types are excluded first, so family types in these categories are not listed
            // alongside placed instances; a null category is reported as a null name.
            var elements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(categories)
                .Take(Clamp(maxItems))
                .Select(element => new RevitElementInfo(
                    element.Id.ToInt64(),
                    element.Name,
                    element.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_electrical] count={elements.Count}.");
            return elements;
        });
    }

    private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
        => app.ActiveUIDocument?.Document
            ?? throw new InvalidOperationException("No active Revit document.");

    /// <summary>
    /// Zero or a negative value becomes 200, values above 1000 are cut to 1000, and anything in
    /// between passes through: 0 gives 200, 50 gives 50 and 5000 gives 1000.
    /// </summary>
    private static int Clamp(int value)
        => value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
}
