/*
 * Reads elements, family types, type parameters and levels from the active Revit document, and
 * drives selection and zoom in its UI document. Every public method hands a lambda to the
 * executor's RunOnRevitAsync and returns projected records or plain values built inside that
 * lambda. Most methods start by resolving the document through RequireDocument. Collectors share
 * Clamp to bound result counts and use CategoryMatches, ParameterValueMatches or Contains as row
 * predicates. Category tokens are also resolved through RevitCategoryCatalog to attach category
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Filtered-element collectors and selection/view interactions. All collectors return
    /// projected records (<see cref="RevitElementInfo"/>, <see cref="RevitFamilyTypeInfo"/>)
    /// on the Revit thread via <see cref="IRevitExecutor"/>.
    /// </summary>
    internal sealed class RevitFilterTools
    {
        /// <summary>
        /// Fallback used by Clamp when a caller passes zero or a negative limit; MaxLimit is the
        /// hard cap for any larger request.
        /// </summary>
        private const int DefaultLimit = 200;
        private const int MaxLimit = 1000;

        /// <summary>
        /// Every query and UI call in this class runs through this executor, so Revit API access
        /// stays on the Revit thread.
        /// </summary>
        private readonly IRevitExecutor _executor;
        /// <summary>
        /// Receives one debug line per tool call with the resolved count. Catalog lookups in the
        /// count and filter methods also get its Debug and Warn callbacks.
        /// </summary>
        private readonly IAgentLog _log;

        public RevitFilterTools(IRevitExecutor executor, IAgentLog log)
        {
            // Both dependencies are checked here so the lambdas below can use them without null
            // checks.
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetElementsAsync(
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            // Returns model instances only, because WhereElementIsNotElementType drops types. They
            // come in collector order. Take runs before projection, so at most Clamp(maxItems)
            // elements are projected.
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                FilteredElementCollector collector =
                    new FilteredElementCollector(doc).WhereElementIsNotElementType();
                List<RevitElementInfo> elements =
                    collector.Take(Clamp(maxItems)).Select(ToInfo).ToList();
                _log.Debug($"[Tool.get_elements] count={elements.Count}.");
                return elements;
            });
        }

        public Task<RevitCountElementsResult> CountElementsAsync(
            [Description("Optional category token (EN/RU/OST_*): 'Walls', 'Стены', 'OST_Walls'. Omit to count all model elements.")] string? categoryName = null)
        {
            // With no category, counts all instances; otherwise counts matches and, when the token
            // resolves to a built-in category, attaches that category's metadata.
            return _executor.RunOnRevitAsync<RevitCountElementsResult>(app =>
            {
                Document doc = RequireDocument(app);
                FilteredElementCollector collector =
                    new FilteredElementCollector(doc).WhereElementIsNotElementType();

                RevitCategoryMetadata? metadata = null;
                int count;
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    // GetElementCount counts on the collector itself without enumerating elements
                    // into managed code.
                    count = collector.GetElementCount();
                }
                else
                {
                    // This path enumerates every instance and calls CategoryMatches on each one,
                    // which resolves the token again per element. It is not capped by Clamp.
                    count = collector.Count(element => CategoryMatches(element, categoryName!));
                    // Metadata lookup is separate from counting. A token that matches only by
                    // category display name still gets a count, but metadata stays null.
                    if (RevitCategoryCatalog.TryResolveBuiltInCategory(
                            categoryName!,
                            doc,
                            out BuiltInCategory builtIn,
                            _log.Debug,
                            _log.Warn))
                    {
                        metadata = RevitCategoryCatalog.GetMetadata(doc, builtIn);
                    }
                }

                // A whitespace-only name reaches the "all" branch above, yet it is logged as given
                // rather than as "(all)".
                _log.Debug($"[Tool.count_elements] category={categoryName ?? "(all)"}; count={count}; metadataAttached={metadata != null}.");
                return new RevitCountElementsResult(count, metadata);
            });
        }

        public Task<RevitFilterElementsResult> FilterElementsAsync(
            [Description("Category token (EN/RU/OST_*): 'Walls', 'Стены', 'OST_Walls'.")] string categoryName,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<RevitFilterElementsResult>(app =>
            {
                Document doc = RequireDocument(app);
                // The category filter runs before Take, so the limit applies to matches rather
                // than to scanned elements.
                List<RevitElementInfo> elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(element => CategoryMatches(element, categoryName))
                    .Take(Clamp(maxItems))
                    .Select(ToInfo)
                    .ToList();

                RevitCategoryMetadata? metadata = null;
                if (RevitCategoryCatalog.TryResolveBuiltInCategory(
                        categoryName,
                        doc,
                        out BuiltInCategory builtIn,
                        _log.Debug,
                        _log.Warn))
                {
                    metadata = RevitCategoryCatalog.GetMetadata(doc, builtIn);
                }

                _log.Debug($"[Tool.filter_elements] category={categoryName}; count={elements.Count}; metadataAttached={metadata != null}.");
                // The reported count equals the returned list length, so it is capped by Clamp.
                // For example, 1500 matching walls with maxItems 0 yield 200 elements and a count
                // of 200.
                return new RevitFilterElementsResult(elements, elements.Count, metadata);
            });
        }

        public Task<IReadOnlyList<RevitElementInfo>> FilterElementsByParameterAsync(
            [Description("Parameter name to match on.")] string parameterName,
            [Description("Expected parameter value (compared as text, case-insensitive).")] string value,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                // Matches on the parameter's text form, compared ignoring case. Elements lacking
                // the parameter, or having no value, are skipped by ParameterValueMatches.
                List<RevitElementInfo> elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(element => ParameterValueMatches(element, parameterName, value))
                    .Take(Clamp(maxItems))
                    .Select(ToInfo)
                    .ToList();
                _log.Debug($"[Tool.filter_elements_by_parameter] {parameterName}='{value}', count={elements.Count}.");
                return elements;
            });
        }

        public Task<IReadOnlyList<RevitElementInfo>> FindSimilarElementsAsync(
            [Description("Reference element ElementId; finds elements of the same category and type.")] long elementId,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                // An id that resolves to no element throws, and the executor task carries that
                // exception.
                Element element = doc.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException($"Element {elementId} not found.");
                // The reference's category id and type id are captured once, outside the
                // predicate, and reused for every candidate.
                ElementId? categoryId = element.Category?.Id;
                ElementId typeId = element.GetTypeId();

                // Candidates must share both category and type, and the reference element itself
                // is excluded by comparing ids.
                List<RevitElementInfo> elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(candidate =>
                        candidate.Id != element.Id &&
                        candidate.Category?.Id == categoryId &&
                        candidate.GetTypeId() == typeId)
                    .Take(Clamp(maxItems))
                    .Select(ToInfo)
                    .ToList();
                _log.Debug($"[Tool.find_similar_elements] ref={elementId}, count={elements.Count}.");
                return elements;
            });
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetElementsByHostAsync(
            [Description("Host element ElementId; returns family instances hosted on it.")] long hostId,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                // OfClass limits the scan to family instances. Instances with no host are skipped
                // by the pattern match, and the host id is compared as a raw long.
                List<RevitElementInfo> elements = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(instance => instance.Host is { } host && host.Id.ToInt64() == hostId)
                    .Take(Clamp(maxItems))
                    .Select(instance => ToInfo(instance))
                    .ToList();
                _log.Debug($"[Tool.get_elements_by_host] host={hostId}, count={elements.Count}.");
                return elements;
            });
        }

        public Task<IReadOnlyList<RevitFamilyTypeInfo>> SearchFamilySymbolsAsync(
            [Description("Case-insensitive substring matched against family name and type name.")] string query,
            [Description("Maximum number of types to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitFamilyTypeInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                // Scans loaded family types; a type matches when the query is a substring of
                // either its family name or its type name.
                List<RevitFamilyTypeInfo> types = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(symbol => Contains(symbol.FamilyName, query) || Contains(symbol.Name, query))
                    .Take(Clamp(maxItems))
                    .Select(symbol => new RevitFamilyTypeInfo(
                        symbol.Id.ToInt64(),
                        symbol.FamilyName,
                        symbol.Name,
                        symbol.Category?.Name))
                    .ToList();
                _log.Debug($"[Tool.search_family_symbols] query='{query}', count={types.Count}.");
                return types;
            });
        }

        public Task<IReadOnlyList<RevitParameterInfo>> GetTypeParametersAsync(
            [Description("ElementId of the element type whose parameters to list.")] long typeId)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitParameterInfo>>(app =>
            {
                Document doc = RequireDocument(app);
                // The as-cast makes an id that belongs to an instance rather than a type fail with
                // the same "not found" message as a missing id.
                ElementType type = doc.GetElement(typeId.ToElementId()) as ElementType
                    ?? throw new InvalidOperationException($"Element type {typeId} not found.");
                // Each value prefers AsValueString, the formatted display text, and falls back to
                // AsString. It is null when the parameter has no value. Results are sorted by
                // name, ignoring case.
                List<RevitParameterInfo> parameters = type.Parameters
                    .Cast<Parameter>()
                    .Select(parameter => new RevitParameterInfo(
                        parameter.Definition?.Name ?? "(unnamed)",
                        parameter.HasValue ? parameter.AsValueString() ?? parameter.AsString() : null,
                        parameter.StorageType.ToString(),
                        parameter.IsReadOnly))
                    .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _log.Debug($"[Tool.get_type_parameters] type={typeId}, count={parameters.Count}.");
                return parameters;
            });
        }

        public Task<long> GetLevelIdByNameAsync(
            [Description("Exact level name.")] string name)
        {
            return _executor.RunOnRevitAsync<long>(app =>
            {
                Document doc = RequireDocument(app);
                // The comparison ignores case. If several levels match, the first in collector
                // order wins, and no match throws.
                Level level = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .FirstOrDefault(candidate =>
                        string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Level '{name}' not found.");
                _log.Debug($"[Tool.get_level_id_by_name] '{name}' -> {level.Id.ToInt64()}.");
                return level.Id.ToInt64();
            });
        }

        public Task<RevitLevelInfo> ResolveLevelByNameOrIndexAsync(
            [Description("Level name, or a 0-based index into levels sorted by elevation.")] string nameOrIndex)
        {
            return _executor.RunOnRevitAsync<RevitLevelInfo>(app =>
            {
                Document doc = RequireDocument(app);
                // Levels are sorted by ascending elevation so that index 0 is the lowest level.
                List<Level> levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .ToList();
                if (levels.Count == 0)
                {
                    throw new InvalidOperationException("Document has no levels.");
                }

                Level level;
                // Any text that parses as an integer is treated as an index, so a level whose name
                // is numeric cannot be reached by name here.
                if (int.TryParse(
                        nameOrIndex,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int index))
                {
                    // For example, with levels at elevations 0, 3000 and 6000, "1" picks the
                    // middle one, while "5" or "-1" throws with the range "0-2".
                    if (index < 0 || index >= levels.Count)
                    {
                        throw new InvalidOperationException(
                            $"Level index {index} out of range (0-{levels.Count - 1}).");
                    }

                    level = levels[index];
                }
                else
                {
                    level = levels.FirstOrDefault(candidate =>
                        string.Equals(candidate.Name, nameOrIndex, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException($"Level '{nameOrIndex}' not found.");
                }

                _log.Debug($"[Tool.resolve_level_by_name_or_index] '{nameOrIndex}' -> {level.Id.ToInt64()}.");
                return new RevitLevelInfo(level.Id.ToInt64(), level.Name, level.Elevation);
            });
        }

        public Task<string> GetActiveDocumentAsync()
        {
            return _executor.RunOnRevitAsync<string>(app =>
            {
                Document doc = RequireDocument(app);
                // An unsaved document has an empty PathName, so its title is returned instead.
                string path = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
                _log.Debug($"[Tool.get_active_document] {doc.Title}.");
                return path;
            });
        }

        public Task<RevitWriteResult> SelectElementsAsync(
            [Description("ElementIds to select in the active document.")] long[] elementIds)
        {
            return _executor.RunOnRevitAsync<RevitWriteResult>(app =>
            {
                // This method reads the UI document directly, not through RequireDocument, because
                // selection lives on the UI document.
                UIDocument uiDoc = app.ActiveUIDocument
                    ?? throw new InvalidOperationException("No active Revit document.");
                // A null id array becomes an empty list. The ids are not checked against the
                // document, and the reported count is the number of ids requested.
                List<ElementId> ids = (elementIds ?? Array.Empty<long>())
                    .Select(id => id.ToElementId())
                    .ToList();
                // SetElementIds replaces the current selection rather than adding to it.
                uiDoc.Selection.SetElementIds(ids);
                _log.Debug($"[Tool.select_elements] count={ids.Count}.");
                return new RevitWriteResult(true, ids.Count, $"Selected {ids.Count} element(s).");
            });
        }

        public Task<RevitWriteResult> ZoomToElementsAsync(
            [Description("ElementIds to zoom/scroll into view.")] long[] elementIds)
        {
            return _executor.RunOnRevitAsync<RevitWriteResult>(app =>
            {
                UIDocument uiDoc = app.ActiveUIDocument
                    ?? throw new InvalidOperationException("No active Revit document.");
                // Same null-to-empty conversion as selection; the count in the result is again the
                // number of ids passed in.
                List<ElementId> ids = (elementIds ?? Array.Empty<long>())
                    .Select(id => id.ToElementId())
                    .ToList();
                uiDoc.ShowElements(ids);
                _log.Debug($"[Tool.zoom_to_elements] count={ids.Count}.");
                return new RevitWriteResult(true, ids.Count, $"Zoomed to {ids.Count} element(s).");
            });
        }

        /// <summary>
        /// Projects an element to its id, name and category name; the category name is null for
        /// elements without a category.
        /// </summary>
        private static RevitElementInfo ToInfo(Element element)
        {
            return new RevitElementInfo(element.Id.ToInt64(), element.Name, element.Category?.Name);
        }

        /// <summary>
        /// Elements with no category never match. A token that resolves to a built-in category is
        /// compared by id, and any other token falls back to the category's display name, ignoring
        /// case.
        /// </summary>
        private static bool CategoryMatches(Element element, string categoryName)
        {
            if (element.Category == null)
            {
                return false;
            }

            // This overload takes no log callbacks, so per-element resolution during a scan writes
            // nothing to the log.
            if (RevitCategoryCatalog.TryResolveBuiltInCategory(categoryName, element.Document, out BuiltInCategory builtIn))
            {
                // Built-in category element ids equal the enum's numeric value, which is why the
                // enum is cast to long for the comparison.
                return element.Category.Id.ToInt64() == (long)builtIn;
            }

            return string.Equals(element.Category.Name, categoryName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ParameterValueMatches(Element element, string parameterName, string value)
        {
            // LookupParameter finds the parameter by name on the instance itself.
            Parameter? parameter = element.LookupParameter(parameterName);
            if (parameter == null || !parameter.HasValue)
            {
                return false;
            }

            // The formatted value string is preferred, so numeric parameters must be matched by
            // their display text, units included.
            string? current = parameter.AsValueString() ?? parameter.AsString();
            return string.Equals(current, value, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string? source, string query)
        {
            // A null source never matches. An empty query is contained in every string, so it
            // matches every type with a non-null family or type name.
            return source != null && source.AsSpan().Contains(query.AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        private static Document RequireDocument(UIApplication app)
        {
            // Shared guard for the read tools: no open UI document, or one without a document,
            // throws before any collector is built.
            return app.ActiveUIDocument?.Document
                ?? throw new InvalidOperationException("No active Revit document.");
        }

        private static int Clamp(int value)
        {
            // For example, 0 or -5 becomes 200, 50 stays 50, and 5000 is capped to 1000.
            if (value <= 0)
            {
                return DefaultLimit;
            }

            return Math.Min(value, MaxLimit);
        }
    }
}
