/*
 * Answers read queries about what the user currently sees and has selected in Revit: the active
 * view, the elements in that view, the current selection, and the loaded family types. Each public
 * method passes a lambda to the executor, resolves the active UI document or view through
 * RequireUiDocument and RequireActiveView, and maps the Revit objects to contract records.
 * Collector-based lists are limited by Clamp, while the selection list is not capped. Clamp and
 * SafeGet have the same code as their counterparts in RevitQueryTools.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Read-only MCP tools for inspecting the active Revit document, view and selection.
    /// Every method hops onto the Revit main thread via <see cref="IRevitExecutor"/>
    /// and never mutates the active document.
    /// </summary>
    internal sealed class RevitReadTools
    {
        /// <summary>
        /// Both limits match RevitQueryTools, so maxItems behaves the same across the two tool
        /// classes.
        /// </summary>
        private const int DefaultLimit = 200;
        private const int MaxLimit = 1000;

        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitReadTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<RevitViewInfo> GetCurrentViewInfoAsync()
        {
            return _executor.RunOnRevitAsync<RevitViewInfo>(app =>
            {
                var view = RequireActiveView(app);
                _log.Debug($"[Tool.get_current_view_info] view={view.Name}");
                // Scale and DetailLevel go through SafeGet, so a view where reading them throws
                // still returns, with 0 or "Unknown".
                return new RevitViewInfo(
                    view.Id.ToInt64(),
                    view.Name,
                    view.ViewType.ToString(),
                    SafeGet(() => view.Scale, 0),
                    SafeGet(() => view.DetailLevel.ToString(), "Unknown"));
            });
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetCurrentViewElementsAsync(
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
                {
                    var uiDocument = RequireUiDocument(app);
                    // RequireActiveView checks the UI document again, so a missing document is
                    // reported with its own message before the view check.
                    var view = RequireActiveView(app);

                    // Passing the view id restricts the collector to elements visible in that
                    // view; Take runs after the non-type filter, in collector order.
                    var elements = new Autodesk.Revit.DB.FilteredElementCollector(uiDocument.Document, view.Id)
                        .WhereElementIsNotElementType()
                        .Take(Clamp(maxItems))
                        .Select(element => new RevitElementInfo(
                            element.Id.ToInt64(),
                            element.Name,
                            element.Category?.Name))
                        .ToList();

                    _log.Debug($"[Tool.get_current_view_elements] count={elements.Count}");
                    return elements;
                });
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetSelectedElementsAsync()
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                var uiDocument = RequireUiDocument(app);
                var document = uiDocument.Document;

                // Selected ids that no longer resolve to an element are dropped; the list skips
                // Clamp, so its length equals the number of resolvable selected elements.
                var elements = uiDocument.Selection.GetElementIds()
                    .Select(id => document.GetElement(id))
                    .Where(element => element != null)
                    .Select(element => element!)
                    .Select(element => new RevitElementInfo(
                        element.Id.ToInt64(),
                        element.Name,
                        element.Category?.Name))
                    .ToList();

                _log.Debug($"[Tool.get_selected_elements] count={elements.Count}");
                return elements;
            });
        }

        public Task<IReadOnlyList<RevitFamilyTypeInfo>> GetAvailableFamilyTypesAsync(
            [Description("Maximum number of family types to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitFamilyTypeInfo>>(app =>
                {
                    var uiDocument = RequireUiDocument(app);
                    // Only FamilySymbol elements are listed, in collector order, up to the clamped
                    // limit.
                    var symbols = new Autodesk.Revit.DB.FilteredElementCollector(uiDocument.Document)
                        .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                        .Cast<Autodesk.Revit.DB.FamilySymbol>()
                        .Take(Clamp(maxItems))
                        .Select(fs => new RevitFamilyTypeInfo(
                            fs.Id.ToInt64(),
                            fs.FamilyName,
                            fs.Name,
                            fs.Category?.Name))
                        .ToList();

                    _log.Debug($"[Tool.get_available_family_types] count={symbols.Count}");
                    return symbols;
                });
        }

        /// <summary>
        /// Builds the same id, name and category record that the public methods construct inline.
        /// </summary>
        private static RevitElementInfo ToElementInfo(Autodesk.Revit.DB.Element element)
        {
            return new RevitElementInfo(
                element.Id.ToInt64(),
                element.Name,
                element.Category?.Name);
        }

        private static UIDocument RequireUiDocument(UIApplication app)
        {
            return app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
        }

        private static Autodesk.Revit.DB.View RequireActiveView(UIApplication app)
        {
            // Calls RequireUiDocument first, so with no document open the caller gets "No active
            // Revit document." rather than the view message.
            return RequireUiDocument(app).ActiveView ?? throw new InvalidOperationException("No active Revit view.");
        }

        /// <summary>
        /// Same mapping as in RevitQueryTools: non-positive values become 200, and larger ones are
        /// capped at 1000.
        /// </summary>
        private static int Clamp(int value)
        {
            if (value <= 0)
            {
                return DefaultLimit;
            }

            return Math.Min(value, MaxLimit);
        }

        /// <summary>
        /// Catches every exception from getter and returns fallback instead.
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
