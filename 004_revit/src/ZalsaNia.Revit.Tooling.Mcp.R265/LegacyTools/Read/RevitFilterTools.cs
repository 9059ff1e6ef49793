/*
 * Exposes read-style Revit queries and two UI actions as asynchronous tools that find, count and
 * filter elements, look up family types, type parameters and levels, and select or zoom to
 * elements. Each public method passes a lambda to the shared executor, which hands it the
 * UIApplication and returns its result as a Task. Inside the lambda the active document is fetched
 * first, then a FilteredElementCollector is narrowed with LINQ, capped by Clamp, projected to
 * contract records and logged at debug level. Missing documents, elements, types and levels
 * surface as InvalidOperationException thrown inside the lambda. The class keeps no state besides
 * the executor and log given to its constructor.
 */
using System.ComponentModel;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

/// <summary>
/// Element filtering (by category, host, parameter, type), level lookup,
/// and selection/zoom in the active view.
/// </summary>
internal sealed class RevitFilterTools
{
    /// <summary>
    /// Used when a caller passes a limit of zero or less; see Clamp.
    /// </summary>
    private const int DefaultLimit = 200;
    /// <summary>
    /// Upper bound on any requested limit, so a request for 5000 items still returns at most 1000.
    /// </summary>
    private const int MaxLimit = 1000;

    /// <summary>
    /// Every tool runs its work through this executor instead of touching the Revit API directly.
    /// </summary>
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    /// <summary>
    /// Both dependencies are required; a null for either fails construction immediately rather than
    /// at the first tool call.
    /// </summary>
    public RevitFilterTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Gets element summaries from the active document.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetElementsAsync([Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        // Only instance elements are collected, and Take runs before Select, so at most
        // Clamp(maxItems) records are built, in collector order.
        return _executor.RunOnRevitAsync(app =>
        {
            var list = new FilteredElementCollector(RequireDocument(app))
                .WhereElementIsNotElementType()
                .Take(Clamp(maxItems))
                .Select(ToInfo)
                .ToList();
            _log.Debug($"[Tool.get_elements] count={list.Count}.");
            return (IReadOnlyList<RevitElementInfo>)list;
        });
    }

    /// <summary>Counts elements, optionally limited to one category.</summary>
    public Task<RevitCountElementsResult> CountElementsAsync([Description("Optional category token (EN/RU/OST_*): 'Walls', 'Стены', 'OST_Walls'. Omit to count all model elements.")] string? categoryName = null)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // The document is read once and reused for both the count and the category resolution
            // below.
            var doc = RequireDocument(app);
            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            RevitCategoryMetadata? metadata = null;
            int count;
            // With no category the collector's own count is used; with one, every instance element
            // is visited and tested by CategoryMatches.
            if (string.IsNullOrWhiteSpace(categoryName))
                count = collector.GetElementCount();
            else
            {
                // CategoryMatches resolves the token again for each element, so a token that
                // resolves to a built-in category compares ids, while any other token compares
                // category names ignoring case.
                count = collector.Count(element => CategoryMatches(element, categoryName!));
                // Resolution is repeated here with the log callbacks only to attach metadata; if
                // the token does not resolve, the count still stands and metadata stays null.
                if (RevitCategoryCatalog.TryResolveBuiltInCategory(
                        categoryName!,
                        doc,
                        out var builtIn,
                        _log.Debug,
                        _log.Warn))
                {
                    metadata = RevitCategoryCatalog.GetMetadata(doc, builtIn);
                }
            }

            _log.Debug($"[Tool.count_elements] category={categoryName ?? "(all)"}; count={count}; metadataAttached={metadata != null}.");
            // Count is zero, not an error, when the token matches nothing.
            return new RevitCountElementsResult(count, metadata);
        });
    }

    /// <summary>Filters elements by category name.</summary>
    public Task<RevitFilterElementsResult> FilterElementsAsync([Description("Category token (EN/RU/OST_*): 'Walls', 'Стены', 'OST_Walls'.")] string categoryName, [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();
            // The category filter runs before Take, so the limit caps matches rather than scanned
            // elements; with a limit of 50 and 120 walls, 50 are returned.
            var items = collector
                .Where(element => CategoryMatches(element, categoryName))
                .Take(Clamp(maxItems))
                .Select(ToInfo)
                .ToList();
            // Metadata is optional and is filled only when the token resolves to a built-in
            // category, independent of whether any elements matched.
            RevitCategoryMetadata? metadata = null;
            if (RevitCategoryCatalog.TryResolveBuiltInCategory(
                    categoryName,
                    doc,
                    out var builtIn,
                    _log.Debug,
                    _log.Warn))
            {
                metadata = RevitCategoryCatalog.GetMetadata(doc, builtIn);
            }

            _log.Debug($"[Tool.filter_elements] category={categoryName}; count={items.Count}; metadataAttached={metadata != null}.");
            // The reported count is the size of the returned page, so it never exceeds the clamped
            // limit.
            return new RevitFilterElementsResult(items, items.Count, metadata);
        });
    }

    /// <summary>Filters elements by a parameter name and value.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> FilterElementsByParameterAsync([Description("Parameter name to match on.")] string parameterName, [Description("Expected parameter value (compared as text, case-insensitive).")] string value, [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Elements lacking the named parameter, or whose parameter has no value, are skipped
            // by ParameterValueMatches rather than causing an error.
            var list = new FilteredElementCollector(RequireDocument(app))
                .WhereElementIsNotElementType()
                .Where(element => ParameterValueMatches(element, parameterName, value))
                .Take(Clamp(maxItems))
                .Select(ToInfo)
                .ToList();
            _log.Debug($"[Tool.filter_elements_by_parameter] {parameterName}='{value}', count={list.Count}.");
            return (IReadOnlyList<RevitElementInfo>)list;
        });
    }

    /// <summary>Finds entities similar to a reference element by category+type.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> FindSimilarElementsAsync([Description("Reference element ElementId; finds elements of the same category and type.")] long elementId, [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // An id with no element in the document ends the call with an exception instead of
            // returning an empty list.
            var element = doc.GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");
            var categoryId = element.Category?.Id;
            var typeId = element.GetTypeId();

            // Candidates must share both the category id and the type id of the reference, and the
            // reference itself is excluded by its id, so it is never in its own result.
            var list = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(candidate => candidate.Id != element.Id
                    && candidate.Category?.Id == categoryId
                    && candidate.GetTypeId() == typeId)
                .Take(Clamp(maxItems))
                .Select(ToInfo)
                .ToList();
            _log.Debug($"[Tool.find_similar_elements] ref={elementId}, count={list.Count}.");
            return (IReadOnlyList<RevitElementInfo>)list;
        });
    }

    /// <summary>Gets elements hosted by the supplied host identifier.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetElementsByHostAsync([Description("Host element ElementId; returns family instances hosted on it.")] long hostId, [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Only family instances are considered; other hosted or hosting elements are not
            // scanned.
            var list = new FilteredElementCollector(RequireDocument(app))
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(instance =>
                {
                    // Instances without a host are skipped, and the host id is compared as a
                    // 64-bit value against the supplied hostId.
                    var host = instance.Host;
                    return host is not null && host.Id.ToInt64() == hostId;
                })
                .Take(Clamp(maxItems))
                .Select(instance => ToInfo(instance))
                .ToList();
            _log.Debug($"[Tool.get_elements_by_host] host={hostId}, count={list.Count}.");
            return (IReadOnlyList<RevitElementInfo>)list;
        });
    }

    /// <summary>Searches family symbols by name.</summary>
    public Task<IReadOnlyList<RevitFamilyTypeInfo>> SearchFamilySymbolsAsync([Description("Case-insensitive substring matched against family name and type name.")] string query, [Description("Maximum number of types to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitFamilyTypeInfo>>(app =>
        {
            // Family symbols are types, so the collector is limited to that class instead of
            // excluding element types.
            var list = new FilteredElementCollector(RequireDocument(app))
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(symbol => Contains(symbol.FamilyName, query)
                    || Contains(symbol.Name, query))
                .Take(Clamp(maxItems))
                .Select(symbol => new RevitFamilyTypeInfo(
                    symbol.Id.ToInt64(),
                    symbol.FamilyName,
                    symbol.Name,
                    symbol.Category?.Name))
                .ToList();
            _log.Debug($"[Tool.search_family_symbols] query='{query}', count={list.Count}.");
            return list;
        });
    }

    /// <summary>Gets type-level parameters.</summary>
    public Task<IReadOnlyList<RevitParameterInfo>> GetTypeParametersAsync([Description("ElementId of the element type whose parameters to list.")] long typeId)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitParameterInfo>>(app =>
        {
            var doc = RequireDocument(app);
            // An id that exists but is not an element type is rejected with the same not-found
            // exception as a missing id.
            var type = doc.GetElement(typeId.ToElementId()) as ElementType
                ?? throw new InvalidOperationException($"Element type {typeId} not found.");

            // Parameters with no value report null; otherwise the formatted value string is
            // preferred and the raw string is the fallback.
            var list = type.Parameters.Cast<Parameter>()
                .Select(parameter => new RevitParameterInfo(
                    parameter.Definition?.Name ?? "(unnamed)",
                    parameter.HasValue ? (parameter.AsValueString() ?? parameter.AsString()) : null,
                    parameter.StorageType.ToString(),
                    parameter.IsReadOnly))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _log.Debug($"[Tool.get_type_parameters] type={typeId}, count={list.Count}.");
            return list;
        });
    }

    /// <summary>Resolves a level by exact name.</summary>
    public Task<long> GetLevelIdByNameAsync([Description("Exact level name.")] string name)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Names are compared ignoring case and the first match in collector order wins if two
            // levels differ only by case.
            var level = new FilteredElementCollector(RequireDocument(app))
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Level '{name}' not found.");
            var levelId = level.Id.ToInt64();
            _log.Debug($"[Tool.get_level_id_by_name] '{name}' -> {levelId}.");
            return levelId;
        });
    }

    /// <summary>Resolves a level by exact name or zero-based index.</summary>
    public Task<RevitLevelInfo> ResolveLevelByNameOrIndexAsync([Description("Level name, or a 0-based index into levels sorted by elevation.")] string nameOrIndex)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Levels are sorted by elevation so an index refers to height order; with elevations
            // 0, 3000 and 6000, index 1 picks the level at 3000.
            var levels = new FilteredElementCollector(RequireDocument(app))
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(level => level.Elevation)
                .ToList();
            // Checked first so the range message below never reports an empty 0 to -1 range.
            if (levels.Count == 0)
                throw new InvalidOperationException("Document has no levels.");

            Level level;
            // Any text that parses as an integer is treated as an index, so a level literally
            // named "2" cannot be reached by name here; a leading sign such as "-1" parses and
            // then fails the range check.
            if (int.TryParse(nameOrIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                if (index < 0 || index >= levels.Count)
                    throw new InvalidOperationException($"Level index {index} out of range (0-{levels.Count - 1}).");
                level = levels[index];
            }
            else
            {
                // Non-numeric input falls back to a name lookup that ignores case.
                level = levels.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, nameOrIndex, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Level '{nameOrIndex}' not found.");
            }

            _log.Debug($"[Tool.resolve_level_by_name_or_index] '{nameOrIndex}' -> {level.Id.ToInt64()}.");
            return new RevitLevelInfo(level.Id.ToInt64(), level.Name, level.Elevation);
        });
    }

    /// <summary>Returns the active document path or title.</summary>
    public Task<string?> GetActiveDocumentAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // A document with no saved path falls back to its title, so the result is never the
            // empty path.
            var result = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
            _log.Debug($"[Tool.get_active_document] {doc.Title}.");
            return (string?)result;
        });
    }

    /// <summary>Selects elements in the active UI document.</summary>
    public Task<RevitWriteResult> SelectElementsAsync([Description("ElementIds to select in the active document.")] long[] elementIds)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Unlike the read tools, these two need the UI document itself, not just its model
            // document.
            var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            // A null array is treated as empty; ids are converted without checking that they
            // exist.
            var ids = (elementIds ?? Array.Empty<long>()).Select(id => id.ToElementId()).ToList();
            // The selection is replaced with exactly these ids, so an empty list sets an empty
            // selection.
            uidoc.Selection.SetElementIds(ids);
            _log.Debug($"[Tool.select_elements] count={ids.Count}.");
            // The reported count is the number of ids supplied, not a count of elements confirmed
            // to exist.
            return new RevitWriteResult(true, ids.Count, $"Selected {ids.Count} element(s).");
        });
    }

    /// <summary>Zooms/scrolls the Revit view to the supplied elements.</summary>
    public Task<RevitWriteResult> ZoomToElementsAsync([Description("ElementIds to zoom/scroll into view.")] long[] elementIds)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            // Same conversion as SelectElementsAsync: null becomes an empty list and ids are not
            // validated.
            var ids = (elementIds ?? Array.Empty<long>()).Select(id => id.ToElementId()).ToList();
            uidoc.ShowElements(ids);
            _log.Debug($"[Tool.zoom_to_elements] count={ids.Count}.");
            return new RevitWriteResult(true, ids.Count, $"Zoomed to {ids.Count} element(s).");
        });
    }

    /// <summary>
    /// Shared projection for the element tools; an element without a category reports a null
    /// category name.
    /// </summary>
    private static RevitElementInfo ToInfo(Element element)
        => new(element.Id.ToInt64(), element.Name, element.Category?.Name);

    /// <summary>
    /// Tests one element against a category token, used as the per-element predicate by counting
    /// and filtering.
    /// </summary>
    private static bool CategoryMatches(Element element, string categoryName)
    {
        // Elements without a category, such as some internal or non-model elements, never match
        // any token.
        if (element.Category == null)
            return false;
        // When the token resolves to a built-in category, the category id is compared with that
        // enum value as a 64-bit number, which makes English, localized and OST_ spellings
        // equivalent.
        if (RevitCategoryCatalog.TryResolveBuiltInCategory(categoryName, element.Document, out var builtIn))
            return element.Category.Id.ToInt64() == (long)builtIn;
        // Tokens that do not resolve fall back to a case-insensitive comparison with the
        // category's display name.
        return string.Equals(element.Category.Name, categoryName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares a named parameter's text with the expected value, ignoring case.
    /// </summary>
    private static bool ParameterValueMatches(Element element, string parameterName, string value)
    {
        var parameter = element.LookupParameter(parameterName);
        if (parameter == null || !parameter.HasValue)
            return false;
        // The formatted value string, with units as displayed, is tried first, and the raw string
        // is the fallback, so numeric parameters must be matched by their displayed text.
        return string.Equals(parameter.AsValueString() ?? parameter.AsString(), value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null source text counts as no match, so symbols with missing names are skipped instead of
    /// throwing.
    /// </summary>
    private static bool Contains(string? source, string query)
        => source?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Every document-based tool calls this first, so an absent active document fails all of them
    /// with the same message.
    /// </summary>
    private static Document RequireDocument(UIApplication app)
    {
        return app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
    }

    /// <summary>
    /// Maps a requested limit into the allowed range: 0 or -5 become 200, 50 stays 50, and 5000
    /// becomes 1000.
    /// </summary>
    private static int Clamp(int value) => value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
}
