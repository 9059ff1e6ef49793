/*
 * Implements the get_system_types read tool, which lists wall, floor, ceiling or roof types in the
 * active document for one category. The entry point validates and clamps arguments, then does all
 * Revit API work inside Executor.RunOnRevitAsync. That work resolves the category token, maps it
 * to a system-family type class and collects the matching types. It also counts placed instances
 * per type id, then pairs each type with its count. The result is serialized to JSON. Every
 * outcome is timed and logged, and errors are rethrown after logging.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ZalsaNia.Revit.ToolModel;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using ZalsaNia.Revit.Tooling;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Read
{
    /// <summary>
    /// System type discovery read tool.
    ///
    /// Returns every element type for a category that comes from a "system family" —
    /// WallType, FloorType, CeilingType, RoofType. These categories never appear in
    /// <c>FamilyInstance</c> queries, so the agent needs a dedicated read path to know
    /// what named types (e.g. "Floor 80 мм", "Floor 80 мм Бетон") are loaded into the
    /// document. Inputs accept EN, RU, or OST_* tokens through the existing
    /// <see cref="RevitCategoryCatalog"/> resolver.
    /// </summary>
    public static class RevitSystemTypeTools
    {
        /// <summary>
        /// Builds the tool definition with a JSON schema in which only category is required and
        /// maxItems is bounded to 1..MaxLimit; invocation is routed to InvokeGetSystemTypesAsync.
        /// </summary>
        public static RevitToolDefinition GetSystemTypes(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_system_types",
                "List system-family element types (FloorType, WallType, CeilingType, RoofType) for a category in the active document. Category accepts EN, localized (RU), or OST_* tokens via the catalog. Returns each type's id, name, family name, and whether any instances exist.",
                RevitToolSchemas.FromParameters(
                    new RevitToolSchemas.SchemaProperty("category", RevitToolSchemas.String("Required category token. Accepts EN/RU/OST_*: 'Floors', 'Перекрытия', 'OST_Floors'. Must map to a system family with element types (Walls/Floors/Ceilings/Roofs).", null), true),
                    new RevitToolSchemas.SchemaProperty("nameFilter", RevitToolSchemas.String("Optional case-insensitive substring filter applied to the type's display name.", null), false),
                    new RevitToolSchemas.SchemaProperty("maxItems", RevitToolSchemas.Integer($"Maximum number of types to return (1-{MaxLimit}).", 1, MaxLimit), false)),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeGetSystemTypesAsync);
        }

        private const int DefaultLimit = 50;
        private const int MaxLimit = 500;

        private static async Task<string> InvokeGetSystemTypesAsync(RevitToolInvocationContext context)
        {
            // Category defaults to an empty string in the argument class, so an omitted category
            // reaches this check and fails with ArgumentException.
            var args = RevitToolJson.ReadArguments<GetSystemTypesArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            if (string.IsNullOrWhiteSpace(args.Category))
            {
                throw new ArgumentException("Argument 'category' is required.", nameof(args.Category));
            }

            // Missing, zero or negative values fall back to 50, and larger values are capped: 20
            // stays 20, 900 becomes 500.
            var maxItems = args.MaxItems is null or <= 0 ? DefaultLimit : Math.Min(args.MaxItems!.Value, MaxLimit);
            // A blank filter becomes null, which the type query treats as no filter.
            var nameFilter = string.IsNullOrWhiteSpace(args.NameFilter) ? null : args.NameFilter!.Trim();
            context.Log.Info($"[Tool.get_system_types] category='{args.Category}'; nameFilter={nameFilter ?? "(none)"}; maxItems={maxItems}.");

            var stopwatch = Stopwatch.StartNew();
            try
            {
                // All Document access happens inside this delegate, which the executor runs in
                // Revit's API context; the anonymous result is returned back out for logging and
                // serialization.
                var result = await context.Executor.RunOnRevitAsync(app =>
                {
                    var doc = app.ActiveUIDocument?.Document
                        ?? throw new InvalidOperationException("No active Revit document.");
                    if (!RevitCategoryCatalog.TryResolveBuiltInCategory(
                            args.Category!, doc, out var builtInCategory,
                            logDebug: context.Log.Debug, logWarn: context.Log.Warn))
                    {
                        throw new ArgumentException(
                            $"Argument 'category' is not a recognized Revit category: '{args.Category}'. Use 'Floors' / 'Перекрытия' / 'OST_Floors'.",
                            nameof(args.Category));
                    }

                    // Only walls, floors, ceilings and roofs map to a type class; any other
                    // resolved category, even a valid one, fails here with a pointer to the
                    // loadable-family tools.
                    var systemTypeClass = ResolveSystemFamilyType(builtInCategory);
                    if (systemTypeClass is null)
                    {
                        throw new InvalidOperationException(
                            $"Category '{builtInCategory}' is not backed by a system family with element types. "
                            + "get_system_types supports OST_Walls, OST_Floors, OST_Ceilings, OST_Roofs. "
                            + "For loadable families use 'search_family_symbols' / 'get_available_family_types'.");
                    }

                    var collector = new FilteredElementCollector(doc).OfClass(systemTypeClass);
                    // Filtering happens before sorting and Take, so the result is the first
                    // maxItems matching names in case-insensitive alphabetical order. With a
                    // filter set, a type whose Name is null compares as false and is dropped.
                    var matched = collector
                        .Cast<ElementType>()
                        .Where(type => nameFilter is null || type.Name?.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
                        .Take(maxItems)
                        .ToList();

                    // Counts are taken over every placed instance of the category, independent of
                    // the filter or limit, and looked up per type below.
                    var instanceCountByTypeId = ComputeInstanceCounts(doc, builtInCategory);

                    var items = matched.Select(type =>
                    {
                        // A type with no placed instances is absent from the map, so TryGetValue
                        // leaves instanceCount at 0 and HasInstances becomes false.
                        instanceCountByTypeId.TryGetValue(type.Id.ToInt64(), out var instanceCount);
                        return new
                        {
                            Id = type.Id.ToInt64(),
                            Name = type.Name,
                            FamilyName = type.FamilyName,
                            HasInstances = instanceCount > 0,
                            InstanceCount = instanceCount
                        };
                    }).ToList();

                    var metadata = RevitCategoryCatalog.GetMetadata(doc, builtInCategory);
                    context.Log.Debug($"[Tool.get_system_types] builtInCategory={builtInCategory}; matched types={items.Count} (filter applied={nameFilter is not null}).");
                    return new
                    {
                        count = items.Count,
                        category = metadata,
                        items
                    };
                }, context.CancellationToken).ConfigureAwait(false);

                stopwatch.Stop();
                // count equals the number of returned items, which maxItems can cap below the
                // number of types that match.
                context.Log.Info($"[Tool.get_system_types] success; count={result.count}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                context.Log.Error($"[Tool.get_system_types] error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={ex.Message}", ex);
                // The bare throw rethrows the original exception with its stack trace after the
                // elapsed time is logged.
                throw;
            }
        }

        private static Type ResolveSystemFamilyType(BuiltInCategory category)
        {
            return category switch
            {
                BuiltInCategory.OST_Walls => typeof(WallType),
                BuiltInCategory.OST_Floors => typeof(FloorType),
                BuiltInCategory.OST_Ceilings => typeof(CeilingType),
                BuiltInCategory.OST_Roofs => typeof(RoofType),
                _ => null
            };
        }

        /// <summary>
        /// Builds a map from type id to the number of non-type elements of the category that use
        /// it; for example three floors of type 101 and one of type 102 give {101: 3, 102: 1}.
        /// Elements reporting InvalidElementId as their type are skipped.
        /// </summary>
        private static Dictionary<long, int> ComputeInstanceCounts(Document doc, BuiltInCategory category)
        {
            var instances = new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            var counts = new Dictionary<long, int>();
            foreach (var element in instances)
            {
                var typeId = element.GetTypeId();
                if (typeId == ElementId.InvalidElementId)
                {
                    continue;
                }

                var key = typeId.ToInt64();
                counts[key] = counts.TryGetValue(key, out var current) ? current + 1 : 1;
            }

            return counts;
        }

        private sealed class GetSystemTypesArguments
        {
            public string Category { get; set; } = string.Empty;
            public string NameFilter { get; set; }
            public int? MaxItems { get; set; }
        }
    }
}
