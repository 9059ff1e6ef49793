using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Analytics;

/// <summary>Project-scope analytics and BIM takeoff tools backed by the actual loaded Revit project.</summary>
public static class RevitProjectAnalyticsTools
{
    private const int DefaultMaxItems = 200;
    private const int MaximumMaxItems = 1000;
    private const int MaximumElementIdsPerMaterial = 100;

    /// <summary>Return counts for element types, families, categories, views, sheets, and levels.</summary>
    public static RevitToolDefinition AnalyzeModelStatistics(IReadOnlyDictionary<string, string> capabilities) =>
        new(
            "analyze_model_statistics",
            "Analyze project-wide element, type, family, view, sheet, category and level counts. Detailed type breakdown is optional and bounded.",
            RevitToolSchemas.FromParameters(
                new RevitToolSchemas.SchemaProperty(
                    "includeDetailedTypes",
                    RevitToolSchemas.Boolean("Include bounded per-category type/family breakdowns. Default true."),
                    Required: false),
                MaxItemsProperty("Maximum category/type rows returned (1-1000).")),
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeAnalyzeModelStatisticsAsync);

    /// <summary>Return bounded room data without writing any file.</summary>
    public static RevitToolDefinition ExportRoomData(IReadOnlyDictionary<string, string> capabilities) =>
        new(
            "export_room_data",
            "Return bounded project room data as MCP JSON. This does not create a file. Lengths use feet, areas square feet and volumes cubic feet.",
            RevitToolSchemas.FromParameters(
                new RevitToolSchemas.SchemaProperty(
                    "includeUnplacedRooms",
                    RevitToolSchemas.Boolean("Include rooms that have no placement location. Default false."),
                    Required: false),
                new RevitToolSchemas.SchemaProperty(
                    "includeNotEnclosedRooms",
                    RevitToolSchemas.Boolean("Include placed rooms whose computed area is zero. Default false."),
                    Required: false),
                MaxItemsProperty("Maximum room rows returned (1-1000).")),
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeExportRoomDataAsync);

    /// <summary>Aggregate material area and volume across project elements or current selection.</summary>
    public static RevitToolDefinition GetProjectMaterialQuantities(IReadOnlyDictionary<string, string> capabilities) =>
        new(
            "get_project_material_quantities",
            "Aggregate material area and volume across the project or current selection. Optional category filters accept English, Russian or OST_* names. Areas use square feet and volumes cubic feet.",
            RevitToolSchemas.FromParameters(
                new RevitToolSchemas.SchemaProperty(
                    "categoryFilters",
                    RevitToolSchemas.ArrayOf(
                        RevitToolSchemas.String("Category name or BuiltInCategory token.")),
                    Required: false),
                new RevitToolSchemas.SchemaProperty(
                    "selectedElementsOnly",
                    RevitToolSchemas.Boolean("Analyze only the elements currently selected in Revit. Default false."),
                    Required: false),
                MaxItemsProperty("Maximum material rows returned (1-1000).")),
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeGetProjectMaterialQuantitiesAsync);

    private static async Task<string> InvokeAnalyzeModelStatisticsAsync(RevitToolInvocationContext context)
    {
        // Arguments are read and maxItems normalized before any work is queued on Revit's thread.
        var args = RevitToolJson.ReadArguments<ModelStatisticsArguments>(
            context.ToolName,
            context.ArgumentsJson,
            context.Log);
        var maxItems = NormalizeMaxItems(args.MaxItems);
        try
        {
            var statistics = await context.Executor.RunOnRevitAsync(
                app => AnalyzeModel(RequireDocument(app), args.IncludeDetailedTypes, maxItems),
                context.CancellationToken).ConfigureAwait(false);
            WarnIfTruncated(context, statistics.Truncated);
            return RevitToolJson.SerializeResult(context.ToolName, statistics, context.Log);
        }
        catch (Exception exception)
        {
            // The failure is logged and rethrown, so the caller still receives the original
            // exception.
            context.Log.Error($"[Tool.{context.ToolName}] Model statistics failed.", exception);
            throw;
        }
    }

    private static async Task<string> InvokeExportRoomDataAsync(RevitToolInvocationContext context)
    {
        var args = RevitToolJson.ReadArguments<RoomDataArguments>(
            context.ToolName,
            context.ArgumentsJson,
            context.Log);
        var maxItems = NormalizeMaxItems(args.MaxItems);
        try
        {
            var rooms = await context.Executor.RunOnRevitAsync(
                app => CollectRoomData(RequireDocument(app), args.IncludeUnplacedRooms, args.IncludeNotEnclosedRooms, maxItems),
                context.CancellationToken).ConfigureAwait(false);
            WarnIfTruncated(context, rooms.Truncated);
            return RevitToolJson.SerializeResult(context.ToolName, rooms, context.Log);
        }
        catch (Exception exception)
        {
            context.Log.Error($"[Tool.{context.ToolName}] Room data export failed.", exception);
            throw;
        }
    }

    private static async Task<string> InvokeGetProjectMaterialQuantitiesAsync(RevitToolInvocationContext context)
    {
        var args = RevitToolJson.ReadArguments<MaterialQuantitiesArguments>(
            context.ToolName,
            context.ArgumentsJson,
            context.Log);
        var maxItems = NormalizeMaxItems(args.MaxItems);
        try
        {
            var result = await context.Executor.RunOnRevitAsync(
                app => CollectMaterialQuantities(app, args, maxItems),
                context.CancellationToken).ConfigureAwait(false);
            WarnIfTruncated(context, result.Truncated);
            // This counts element and material pairs, not distinct elements.
            if (result.SkippedElementCount > 0)
            {
                context.Log.Warn($"[Tool.{context.ToolName}] Unsupported material quantities skipped; count={result.SkippedElementCount}.");
            }
            return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
        }
        catch (Exception exception)
        {
            context.Log.Error($"[Tool.{context.ToolName}] Project material takeoff failed.", exception);
            throw;
        }
    }

    /// <summary>
    /// Counts every non-type element. Level and category tallies skip elements without a level or
    /// category name, but those elements still count in the total. maxItems caps the category rows
    /// and, separately, the type rows summed across all categories.
    /// </summary>
    private static RevitModelStatisticsResult AnalyzeModel(
        Document document,
        bool includeDetailedTypes,
        int maxItems)
    {
        var categories = new Dictionary<string, CategoryAccumulator>(StringComparer.OrdinalIgnoreCase);
        var levelCounts = new Dictionary<long, int>();
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var instances = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements();

        foreach (var element in instances)
        {
            // Elements with no level are left out of the per-level counts only.
            var levelId = element.LevelId;
            if (levelId is not null && levelId != ElementId.InvalidElementId)
            {
                var levelLongId = levelId.ToInt64();
                levelCounts[levelLongId] = levelCounts.TryGetValue(levelLongId, out var count)
                    ? count + 1
                    : 1;
            }

            // Elements without a category name still count toward the instance total and the level
            // tallies, but they get no category row.
            var categoryName = element.Category?.Name;
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                continue;
            }
            if (!categories.TryGetValue(categoryName, out var accumulator))
            {
                accumulator = new CategoryAccumulator(categoryName);
                categories.Add(categoryName, accumulator);
            }
            accumulator.ElementCount++;
            // Elements whose type id does not resolve to an ElementType add to the category count
            // only.
            if (document.GetElement(element.GetTypeId()) is not ElementType elementType)
            {
                continue;
            }

            // Only FamilySymbol types carry a family name. System types leave the family null and
            // are not added to the family sets.
            var family = (elementType as FamilySymbol)?.FamilyName;
            if (!string.IsNullOrWhiteSpace(family))
            {
                families.Add(family);
                accumulator.Families.Add(family);
            }
            accumulator.TypeIds.Add(elementType.Id.ToInt64());
            if (includeDetailedTypes)
            {
                // The key includes the type id, so same-named types in different families stay as
                // separate rows.
                var key = (elementType.Id.ToInt64(), elementType.Name ?? string.Empty, family);
                accumulator.Types[key] = accumulator.Types.TryGetValue(key, out var count)
                    ? count + 1
                    : 1;
            }
        }

        // The result is already truncated if there are more categories than rows allowed.
        var categoryTruncated = categories.Count > maxItems;
        // Type rows draw on one shared budget in category order. For example, with maxItems 200, a
        // first category that takes 150 rows leaves 50 for the next, and once the budget reaches
        // zero later categories get none.
        var remainingRows = maxItems;
        var categoryResults = new List<RevitCategoryStatistics>();
        foreach (var category in categories.Values
                     .OrderByDescending(value => value.ElementCount)
                     .ThenBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
                     .Take(maxItems))
        {
            var typeRows = includeDetailedTypes
                ? category.Types.OrderByDescending(pair => pair.Value)
                    .ThenBy(pair => pair.Key.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(Math.Max(remainingRows, 0))
                    .Select(pair => new RevitTypeStatistics(
                        pair.Key.Name,
                        pair.Key.Family,
                        pair.Value))
                    .ToList()
                : new List<RevitTypeStatistics>();
            // Any category that lost type rows marks the whole result truncated. With detailed
            // types off, Types is never filled, so this check adds nothing.
            categoryTruncated = categoryTruncated || typeRows.Count < category.Types.Count;
            remainingRows -= typeRows.Count;
            categoryResults.Add(new RevitCategoryStatistics(
                category.Name,
                category.ElementCount,
                category.TypeIds.Count,
                category.Families.Count,
                typeRows));
        }

        // Levels are ordered by elevation, lowest first. A level with no counted elements reports
        // zero.
        var levels = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .Select(level => new RevitLevelStatistics(
                level.Id.ToInt64(),
                level.Name,
                level.Elevation,
                levelCounts.TryGetValue(level.Id.ToInt64(), out var count) ? count : 0))
            .Take(maxItems)
            .ToList();
        // View templates are excluded from the view count.
        var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Count(view => !view.IsTemplate);
        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).GetElementCount();
        return new RevitModelStatisticsResult(
            instances.Count,
            new FilteredElementCollector(document).WhereElementIsElementType().GetElementCount(),
            families.Count,
            views,
            sheets,
            categoryResults,
            levels,
            categoryTruncated);
    }

    /// <summary>
    /// Unplaced means the room has no Location. Not enclosed means it is placed but its area is
    /// zero or less. The count and total area cover every room that passes the filters, not just
    /// the rows returned.
    /// </summary>
    private static RevitRoomDataResult CollectRoomData(
        Document document,
        bool includeUnplacedRooms,
        bool includeNotEnclosedRooms,
        int maxItems)
    {
        var rooms = new List<Room>();
        foreach (var room in new FilteredElementCollector(document)
                     .OfCategory(BuiltInCategory.OST_Rooms)
                     .WhereElementIsNotElementType()
                     .Cast<Room>())
        {
            var unplaced = room.Location is null;
            var notEnclosed = !unplaced && room.Area <= 0;
            if ((unplaced && !includeUnplacedRooms) || (notEnclosed && !includeNotEnclosedRooms))
            {
                continue;
            }
            rooms.Add(room);
        }

        // Only the first maxItems rooms, in collector order, are converted to rows.
        var outputRooms = rooms.Take(maxItems).Select(room => ToRoomData(document, room)).ToList();
        return new RevitRoomDataResult(
            rooms.Count,
            rooms.Sum(room => room.Area),
            outputRooms,
            rooms.Count > outputRooms.Count);
    }

    /// <summary>
    /// The status rules must match the filter in CollectRoomData.
    /// </summary>
    private static RevitRoomData ToRoomData(Document document, Room room)
    {
        var status = room.Location is null
            ? "unplaced"
            : room.Area <= 0 ? "notEnclosed" : "placed";
        // The phase name is null when the parameter is missing or holds the invalid id.
        var phaseId = room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
        // Volume goes through ReadRoomMetric, so a Revit InvalidOperationException reports 0
        // instead of failing the whole export.
        return new RevitRoomData(
            room.Id.ToInt64(),
            room.UniqueId,
            room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty,
            room.Number ?? string.Empty,
            room.Level?.Name,
            room.Area,
            ReadRoomMetric(() => room.Volume),
            room.Perimeter,
            room.UnboundedHeight,
            room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString(),
            room.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(),
            phaseId is null || phaseId == ElementId.InvalidElementId
                ? null
                : document.GetElement(phaseId)?.Name,
            room.get_Parameter(BuiltInParameter.ROOM_OCCUPANCY)?.AsString(),
            status);
    }

    /// <summary>
    /// Takes the UIApplication rather than a Document because the selection mode needs the active
    /// UIDocument.
    /// </summary>
    private static RevitProjectMaterialQuantitiesResult CollectMaterialQuantities(
        UIApplication application,
        MaterialQuantitiesArguments arguments,
        int maxItems)
    {
        var uiDocument = application.ActiveUIDocument
            ?? throw new InvalidOperationException("No active Revit document.");
        var document = uiDocument.Document;
        IEnumerable<Element> elements;
        var builtInCategories = RevitCategoryCatalog.ResolveBuiltInCategories(
            arguments.CategoryFilters,
            document,
            "categoryFilters",
            false,
            null,
            null);
        var requestedFilters = arguments.CategoryFilters;
        // If filters were given and none resolved, this fails instead of widening the takeoff to
        // every element.
        if (requestedFilters is not null && requestedFilters.Length > 0 && builtInCategories.Count == 0)
        {
            throw new ArgumentException("None of the requested category filters could be resolved.", "categoryFilters");
        }
        if (arguments.SelectedElementsOnly)
        {
            // The selection is filtered in memory. Stale ids are dropped, and when filters are
            // set, elements whose category maps to no BuiltInCategory are excluded.
            elements = uiDocument.Selection.GetElementIds()
                .Select(document.GetElement)
                .Where(element => element is not null)
                .Cast<Element>()
                .Where(element => builtInCategories.Count == 0
                    || RevitCategoryCatalog.TryGetBuiltInCategory(element.Category, out var category) && builtInCategories.Contains(category))
                .ToList();
        }
        else
        {
            var collector = new FilteredElementCollector(document).WhereElementIsNotElementType();
            if (builtInCategories.Count > 0)
            {
                collector = collector.WherePasses(new ElementMulticategoryFilter(builtInCategories.ToList()));
            }
            elements = collector.ToElements();
        }

        var materials = new Dictionary<long, MaterialAccumulator>();
        var skippedElementCount = 0;
        foreach (var element in elements)
        {
            // Passing false excludes paint materials, which matches the false passed to
            // GetMaterialArea below.
            foreach (var materialId in element.GetMaterialIds(false))
            {
                // Ids that do not resolve to a Material are ignored and are not counted as
                // skipped.
                if (document.GetElement(materialId) is not Material material)
                {
                    continue;
                }
                try
                {
                    var materialKey = materialId.ToInt64();
                    if (!materials.TryGetValue(materialKey, out var accumulator))
                    {
                        accumulator = new MaterialAccumulator(
                            materialKey,
                            material.Name,
                            material.MaterialClass);
                        materials.Add(materialKey, accumulator);
                    }
                    accumulator.Area += element.GetMaterialArea(materialId, false);
                    accumulator.Volume += element.GetMaterialVolume(materialId);
                    accumulator.ElementIds.Add(element.Id.ToInt64());
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // One element can add more than once, because this counts once per failing
                    // material.
                    skippedElementCount++;
                }
                catch (ArgumentException)
                {
                    skippedElementCount++;
                }
            }
        }

        // Rows are ordered by volume, largest first, with ties broken by name.
        var orderedMaterials = materials.Values
            .OrderByDescending(value => value.Volume)
            .ThenBy(value => value.Name)
            .ToList();
        // The totals below cover all materials, not only the rows returned.
        var outputMaterials = orderedMaterials.Take(maxItems).Select(value => value.ToResult()).ToList();
        // Truncation also covers any returned row whose element id list was cut.
        return new RevitProjectMaterialQuantitiesResult(
            orderedMaterials.Count,
            orderedMaterials.Sum(value => value.Area),
            orderedMaterials.Sum(value => value.Volume),
            outputMaterials,
            skippedElementCount,
            orderedMaterials.Count > outputMaterials.Count || outputMaterials.Any(item => item.ElementIdsTruncated));
    }

    /// <summary>
    /// Only Revit's InvalidOperationException maps to 0. Any other exception propagates.
    /// </summary>
    private static double ReadRoomMetric(Func<double> valueFactory)
    {
        try
        {
            return valueFactory();
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return 0;
        }
    }

    private static Document RequireDocument(UIApplication application) =>
        application.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");

    /// <summary>
    /// Examples: 0 or -5 gives 200, 50 stays 50, and 5000 is clamped to 1000.
    /// </summary>
    private static int NormalizeMaxItems(int value) =>
        value > 0 ? Math.Min(value, MaximumMaxItems) : DefaultMaxItems;

    /// <summary>
    /// The schema declares the range 1 to 1000, but NormalizeMaxItems still tolerates values
    /// outside it.
    /// </summary>
    private static RevitToolSchemas.SchemaProperty MaxItemsProperty(string description) =>
        new(
            "maxItems",
            RevitToolSchemas.Integer(description, minimum: 1, maximum: MaximumMaxItems),
            Required: false);

    private static void WarnIfTruncated(RevitToolInvocationContext context, bool truncated)
    {
        if (truncated)
        {
            context.Log.Warn($"[Tool.{context.ToolName}] Response truncated by maxItems.");
        }
    }

    /// <summary>
    /// Property initializers supply the defaults when a field is omitted, so detailed types are on
    /// unless false is passed.
    /// </summary>
    private sealed class ModelStatisticsArguments
    {
        public bool IncludeDetailedTypes { get; set; } = true;

        public int MaxItems { get; set; } = DefaultMaxItems;
    }

    private sealed class RoomDataArguments
    {
        public bool IncludeUnplacedRooms { get; set; }

        public bool IncludeNotEnclosedRooms { get; set; }

        public int MaxItems { get; set; } = DefaultMaxItems;
    }

    private sealed class MaterialQuantitiesArguments
    {
        public string[]? CategoryFilters { get; set; }

        public bool SelectedElementsOnly { get; set; }

        public int MaxItems { get; set; } = DefaultMaxItems;
    }

    /// <summary>
    /// Per-category tallies. Types is only filled when detailed types are requested.
    /// </summary>
    private sealed class CategoryAccumulator
    {
        public CategoryAccumulator(string name)
        {
            Name = name;
            TypeIds = new HashSet<long>();
            Families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Types = new Dictionary<(long Id, string Name, string? Family), int>();
        }

        public string Name { get; }

        public int ElementCount { get; set; }

        public HashSet<long> TypeIds { get; }

        public HashSet<string> Families { get; }

        public Dictionary<(long Id, string Name, string? Family), int> Types { get; }
    }

    /// <summary>
    /// ElementIds is a set, so an element is listed once per material however many times it was
    /// seen.
    /// </summary>
    private sealed class MaterialAccumulator
    {
        public MaterialAccumulator(long id, string name, string materialClass)
        {
            Id = id;
            Name = name;
            MaterialClass = materialClass;
            ElementIds = new HashSet<long>();
        }

        public long Id { get; }

        public string Name { get; }

        public string MaterialClass { get; }

        public double Area { get; set; }

        public double Volume { get; set; }

        public HashSet<long> ElementIds { get; }

        public RevitProjectMaterialQuantity ToResult()
        {
            // Ids are sorted ascending, so the capped list is the same on every call: the 100
            // smallest ids.
            var limitedElementIds = ElementIds
                .OrderBy(value => value)
                .Take(MaximumElementIdsPerMaterial)
                .ToList();
            return new RevitProjectMaterialQuantity(
                Id,
                Name,
                MaterialClass,
                Area,
                Volume,
                ElementIds.Count,
                limitedElementIds,
                ElementIds.Count > limitedElementIds.Count);
        }
    }
}
