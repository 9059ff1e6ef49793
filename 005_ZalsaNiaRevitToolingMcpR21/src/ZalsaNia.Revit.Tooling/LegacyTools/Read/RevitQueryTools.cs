/*
 * Answers read queries about the active Revit document: its levels, its views, the identity, type,
 * parameters and bounding box of one element, and the elements on a given level. Each public
 * method hands a lambda to the shared executor. That lambda receives the UI application, resolves
 * the document through RequireDocument, queries it with a FilteredElementCollector or a direct
 * element lookup, and maps the Revit objects to contract records keyed by 64-bit ids. Clamp caps
 * list sizes, SafeGet guards view properties that may throw, and FormatParameterValue turns
 * parameter values into text. A missing document, element, type or bounding box is thrown as
 * InvalidOperationException inside the lambda.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Read-only MCP tools for querying Revit levels, views and element metadata.
    /// Every method hops onto the Revit main thread via <see cref="IRevitExecutor"/>
    /// and never mutates the active document.
    /// </summary>
    internal sealed class RevitQueryTools
    {
        /// <summary>
        /// Fallback list size for non-positive requests, and the default value of every maxItems
        /// parameter in this class.
        /// </summary>
        private const int DefaultLimit = 200;
        /// <summary>
        /// Upper bound applied by Clamp, so a request for 5000 items returns at most 1000.
        /// </summary>
        private const int MaxLimit = 1000;

        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitQueryTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<IReadOnlyList<RevitLevelInfo>> GetAllLevelsAsync()
        {
            // Levels are sorted by elevation, lowest first, and are not passed through Clamp, so
            // every level in the document is returned.
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitLevelInfo>>(app =>
            {
                var document = RequireDocument(app);
                var levels = new FilteredElementCollector(document)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .Select(level => new RevitLevelInfo(
                        level.Id.ToInt64(),
                        level.Name,
                        level.Elevation))
                    .ToList();

                _log.Debug($"[Tool.get_all_levels] count={levels.Count}.");
                return levels;
            });
        }

        public Task<IReadOnlyList<RevitViewInfo>> GetViewsAsync(
            [Description("Maximum number of views to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitViewInfo>>(app =>
                {
                    var document = RequireDocument(app);
                    // Templates are filtered out before Take, so they never use up the limit; the
                    // remaining views come in collector order, unsorted.
                    var views = new FilteredElementCollector(document)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(view => !view.IsTemplate)
                        .Take(Clamp(maxItems))
                        .Select(view => new RevitViewInfo(
                            view.Id.ToInt64(),
                            view.Name,
                            view.ViewType.ToString(),
                            SafeGet(() => view.Scale, 0),
                            SafeGet(() => view.DetailLevel.ToString(), "Unknown")))
                        .ToList();

                    _log.Debug($"[Tool.get_views] count={views.Count}.");
                    return views;
                });
        }

        public Task<RevitElementDetail> GetElementInfoAsync(
            [Description("ElementId of the element to inspect.")] long elementId)
        {
            return _executor.RunOnRevitAsync<RevitElementDetail>(app =>
                {
                    var document = RequireDocument(app);
                    // An id that resolves to no element throws instead of producing a detail
                    // record.
                    var element = document.GetElement(elementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {elementId} not found.");

                    var typeId = element.GetTypeId();
                    // Both null and InvalidElementId mean the element has no type; typeName can
                    // still be null when the id resolves to something that is not an ElementType.
                    var hasType = typeId != null && typeId != ElementId.InvalidElementId;
                    var typeName = hasType ? (document.GetElement(typeId) as ElementType)?.Name : null;
                    // The pattern match rejects a null LevelId as well as InvalidElementId, so an
                    // element without a level reports null.
                    long? levelId = element.LevelId is ElementId level && level != ElementId.InvalidElementId
                        ? level.ToInt64()
                        : (long?)null;

                    _log.Debug($"[Tool.get_element_info] id={elementId}, category={element.Category?.Name}.");
                    return new RevitElementDetail(
                        element.Id.ToInt64(),
                        element.Name,
                        element.Category?.Name,
                        hasType ? typeId!.ToInt64() : (long?)null,
                        typeName,
                        levelId);
                });
        }

        public Task<IReadOnlyList<RevitParameterInfo>> GetElementParametersAsync(
            [Description("ElementId of the element whose parameters to list.")] long elementId)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitParameterInfo>>(app =>
                {
                    var document = RequireDocument(app);
                    var element = document.GetElement(elementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {elementId} not found.");

                    // Entries are sorted case-insensitively after projection, so unnamed
                    // parameters sort under "(unnamed)" and parameters with duplicate names are
                    // all kept.
                    var parameters = element.Parameters
                        .Cast<Parameter>()
                        .Select(parameter => new RevitParameterInfo(
                            parameter.Definition?.Name ?? "(unnamed)",
                            FormatParameterValue(parameter),
                            parameter.StorageType.ToString(),
                            parameter.IsReadOnly))
                        .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    _log.Debug($"[Tool.get_element_parameters] id={elementId}, count={parameters.Count}.");
                    return parameters;
                });
        }

        public Task<RevitFamilyTypeInfo> GetElementTypeAsync(
            [Description("ElementId of the element whose type to return.")] long elementId)
        {
            return _executor.RunOnRevitAsync<RevitFamilyTypeInfo>(app =>
                {
                    var document = RequireDocument(app);
                    var element = document.GetElement(elementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {elementId} not found.");

                    var typeId = element.GetTypeId();
                    // Same type lookup as in GetElementInfoAsync, but a missing type, or one that
                    // is not an ElementType, is an error here rather than null fields.
                    var elementType = typeId != null && typeId != ElementId.InvalidElementId
                        ? document.GetElement(typeId) as ElementType
                        : null;

                    if (elementType == null)
                    {
                        throw new InvalidOperationException($"Element {elementId} has no element type.");
                    }

                    _log.Debug($"[Tool.get_element_type] id={elementId}, type={elementType.Name}.");
                    return new RevitFamilyTypeInfo(
                        elementType.Id.ToInt64(),
                        elementType.FamilyName,
                        elementType.Name,
                        elementType.Category?.Name);
                });
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetElementsByLevelAsync(
            [Description("ElementId of the level to filter by.")] long levelId,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
                {
                    var document = RequireDocument(app);
                    var level = levelId.ToElementId();

                    // Every non-type element in the document is enumerated and compared in memory;
                    // Take runs after the level match, so only matching elements count toward the
                    // limit.
                    var elements = new FilteredElementCollector(document)
                        .WhereElementIsNotElementType()
                        .Where(element => element.LevelId == level)
                        .Take(Clamp(maxItems))
                        .Select(element => new RevitElementInfo(
                            element.Id.ToInt64(),
                            element.Name,
                            element.Category?.Name))
                        .ToList();

                    _log.Debug($"[Tool.get_elements_by_level] level={levelId}, count={elements.Count}.");
                    return elements;
                });
        }

        public Task<RevitBoundingBox> GetBoundingBoxAsync(
            [Description("ElementId of the element whose model bounding box to return.")] long elementId)
        {
            return _executor.RunOnRevitAsync<RevitBoundingBox>(app =>
                {
                    var document = RequireDocument(app);
                    var element = document.GetElement(elementId.ToElementId())
                        ?? throw new InvalidOperationException($"Element {elementId} not found.");

                    // Passing null asks for the model bounding box rather than one tied to a view;
                    // a null result is reported as an error.
                    var box = element.get_BoundingBox(null)
                        ?? throw new InvalidOperationException($"Element {elementId} has no bounding box.");

                    _log.Debug($"[Tool.get_bounding_box] id={elementId}.");
                    // Coordinates are copied as Revit returns them, in internal units, with no
                    // conversion.
                    return new RevitBoundingBox(
                        new RevitPoint(box.Min.X, box.Min.Y, box.Min.Z),
                        new RevitPoint(box.Max.X, box.Max.Y, box.Max.Z));
                });
        }

        /// <summary>
        /// Returns null for parameters that hold no value. Integer, double and ElementId parameters
        /// prefer AsValueString, the display text, and fall back to the raw value when it is null;
        /// for example, a double with no display text becomes "3.5", with an invariant decimal
        /// point.
        /// </summary>
        private static string? FormatParameterValue(Parameter parameter)
        {
            if (!parameter.HasValue)
            {
                return null;
            }

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    // String parameters are returned raw, without display formatting.
                    return parameter.AsString();
                case StorageType.Integer:
                    return parameter.AsValueString() ?? parameter.AsInteger().ToString();
                case StorageType.Double:
                    return parameter.AsValueString()
                        ?? parameter.AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return parameter.AsValueString() ?? parameter.AsElementId().ToInt64().ToString();
                default:
                    // Other storage types have no raw fallback here, so the result is
                    // AsValueString alone and may be null.
                    return parameter.AsValueString();
            }
        }

        private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
        {
            // Throws when no document is active in the UI; every public method calls this first.
            return app.ActiveUIDocument?.Document
                ?? throw new InvalidOperationException("No active Revit document.");
        }

        /// <summary>
        /// Maps a requested count into the range 1 to 1000: 0 or -3 become 200, 50 stays 50, and
        /// 2500 becomes 1000.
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
        /// Any exception from getter is swallowed and replaced by fallback, so one unreadable
        /// property does not fail the whole query.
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
