/*
 * Defines four listing tools: elements in the active view, the current selection, loadable family
 * types, and a curated category catalog. The first three parse their arguments, then pass a lambda
 * to InvokeListAsync, which runs it on the Revit side through the context's executor, logs Debug
 * timing and counts, and serializes the list. list_categories repeats that flow inline, logs
 * completion at Info, and returns a wrapper object carrying the count and domain as well as the
 * entries. Both capped tools bound their result size with Clamp. A non-positive request falls back
 * to 200, and a request above 1000 is reduced to 1000.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Read
{
    public static class RevitReadTools
    {
        /// <summary>
        /// Used twice: as the property initializer when maxItems is not supplied, and by Clamp when
        /// the supplied value is zero or negative.
        /// </summary>
        private const int DefaultLimit = 200;
        private const int MaxLimit = 1000;

        public static RevitToolDefinition GetCurrentViewElements(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_current_view_elements",
                "List elements visible in the active Revit view (id, name, category).",
                RevitToolSchemas.MaxItems(
                    "Maximum number of elements to return (1-1000).",
                    DefaultLimit,
                    1,
                    MaxLimit),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCurrentViewElementsAsync);
        }

        public static RevitToolDefinition GetSelectedElements(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_selected_elements",
                "List the elements currently selected in Revit (id, name, category).",
                RevitToolSchemas.EmptyObject,
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeSelectedElementsAsync);
        }

        public static RevitToolDefinition GetAvailableFamilyTypes(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "get_available_family_types",
                "List loadable family types available in the document (id, family, name, category). Use these FamilySymbol ids, or ids returned by load_family_from_file, when placing family instances.",
                RevitToolSchemas.MaxItems(
                    "Maximum number of family types to return (1-1000).",
                    DefaultLimit,
                    1,
                    MaxLimit),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeAvailableFamilyTypesAsync);
        }

        public static RevitToolDefinition ListCategories(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "list_categories",
                "List the curated Revit category catalog (EN name, localized names, aliases, BuiltInCategory). Optional 'domain' filter: architecture|structure|mep|facade|interiors|site|generic. When invoked with an active document, each entry's live category display name is merged in.",
                RevitToolSchemas.FromParameters(new[]
                {
                    new RevitToolSchemas.SchemaProperty(
                        "domain",
                        RevitToolSchemas.String(
                            "Optional broad domain to filter the catalog: architecture | structure | mep | facade | interiors | site | generic.",
                            new[]
                            {
                                "architecture",
                                "structure",
                                "mep",
                                "facade",
                                "interiors",
                                "site",
                                "generic"
                            }),
                        false)
                }),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeListCategoriesAsync);
        }

        private sealed class MaxItemsArguments
        {
            /// <summary>
            /// The initializer supplies 200 whenever deserialization leaves the property untouched.
            /// </summary>
            public int MaxItems { get; set; } = DefaultLimit;
        }

        private static async Task<string> InvokeCurrentViewElementsAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<MaxItemsArguments>(
                context.ToolName,
                context.ArgumentsJson,
                context.Log);
            // Out-of-range values are corrected, not rejected. For example, 0 becomes 200 and 5000
            // becomes 1000.
            var maxItems = Clamp(arguments.MaxItems);

            return await InvokeListAsync(
                context,
                $"maxItems={maxItems}",
                app =>
                {
                    var uiDocument = RequireUiDocument(app);
                    var view = RequireActiveView(app);
                    // Scoping the collector to the view id limits it to elements in that view, and
                    // WhereElementIsNotElementType drops type elements. Take runs before the
                    // projection and nothing is sorted, so which elements survive truncation
                    // follows collector order.
                    return new FilteredElementCollector(uiDocument.Document, view.Id)
                        .WhereElementIsNotElementType()
                        .Take(maxItems)
                        .Select(ToElementInfo)
                        .ToList();
                },
                result => $"count={result.Count}").ConfigureAwait(false);
        }

        private static async Task<string> InvokeSelectedElementsAsync(RevitToolInvocationContext context)
        {
            RevitToolJson.ParseObject(context.ToolName, context.ArgumentsJson, context.Log);

            return await InvokeListAsync(
                context,
                "selected=true",
                app =>
                {
                    var uiDocument = RequireUiDocument(app);
                    var doc = uiDocument.Document;
                    // Selected ids that no longer resolve to an element are skipped. No item cap
                    // applies, and an empty selection yields an empty list.
                    return uiDocument.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id))
                        .Where(element => element != null)
                        .Select(element => ToElementInfo(element))
                        .ToList();
                },
                result => $"count={result.Count}").ConfigureAwait(false);
        }

        private static async Task<string> InvokeAvailableFamilyTypesAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<MaxItemsArguments>(
                context.ToolName,
                context.ArgumentsJson,
                context.Log);
            var maxItems = Clamp(arguments.MaxItems);

            return await InvokeListAsync(
                context,
                $"maxItems={maxItems}",
                app => new FilteredElementCollector(RequireUiDocument(app).Document)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Take(maxItems)
                    .Select(fs => new RevitFamilyTypeInfo(
                        fs.Id.ToInt64(),
                        fs.FamilyName,
                        fs.Name,
                        fs.Category?.Name))
                    .ToList(),
                result => $"count={result.Count}").ConfigureAwait(false);
        }

        private static async Task<string> InvokeListCategoriesAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<ListCategoriesArguments>(
                context.ToolName,
                context.ArgumentsJson,
                context.Log);
            // Blank or whitespace input means no filter. Other input is trimmed and lower-cased,
            // so "  MEP " becomes "mep". The filter also compares case-insensitively, so this
            // mainly normalizes the domain echoed in the log and the result.
            var normalizedDomain = string.IsNullOrWhiteSpace(arguments.Domain)
                ? null
                : arguments.Domain!.Trim().ToLowerInvariant();

            context.Log.Debug($"[Tool.list_categories] domain={normalizedDomain ?? "(all)"}; payloadBytes={context.ArgumentsJson.Length}.");
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = await context.Executor.RunOnRevitAsync(app =>
                {
                    // Unlike the other tools, a missing document is not an error here. The null
                    // document is passed straight to GetMetadata.
                    var doc = app.ActiveUIDocument?.Document;
                    var list = RevitCategoryCatalog.CuratedEntries
                        .Where(entry => normalizedDomain == null
                            || string.Equals(entry.Domain, normalizedDomain, StringComparison.OrdinalIgnoreCase))
                        .Select(entry => RevitCategoryCatalog.GetMetadata(doc, entry.BuiltInCategory))
                        .ToList();
                    // A domain that matches no catalog entry yields count 0 and an empty list.
                    // This method does no check against the allowed domain names.
                    return new { count = list.Count, domain = normalizedDomain ?? "(all)", categories = list };
                }, context.CancellationToken).ConfigureAwait(false);
                stopwatch.Stop();
                // Logs completion at Info, whereas InvokeListAsync logs success at Debug.
                context.Log.Info($"[Tool.list_categories] returned count={result.count}; domain={result.domain}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                context.Log.Error($"[Tool.list_categories] error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={exception.Message}", exception);
                throw;
            }
        }

        private sealed class ListCategoriesArguments
        {
            public string? Domain { get; set; }
        }

        /// <summary>
        /// Same flow as the single-result helper in the query tools, but typed to read-only lists.
        /// The stopwatch stops before serialization, so elapsedMs excludes it. Each exception is
        /// logged with its elapsed time and rethrown unchanged, and resultSummary runs twice.
        /// </summary>
        private static async Task<string> InvokeListAsync<T>(
            RevitToolInvocationContext context,
            string argumentSummary,
            Func<UIApplication, IReadOnlyList<T>> action,
            Func<IReadOnlyList<T>, string> resultSummary)
        {
            var stopwatch = Stopwatch.StartNew();
            context.Log.Debug($"[Tool.{context.ToolName}] Start; {argumentSummary}; payloadBytes={context.ArgumentsJson.Length}.");
            try
            {
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary enter.");
                var result = await context.Executor.RunOnRevitAsync(action, context.CancellationToken).ConfigureAwait(false);
                context.Log.Debug($"[Tool.{context.ToolName}] Revit API boundary exit; {resultSummary(result)}.");
                stopwatch.Stop();
                context.Log.Debug($"[Tool.{context.ToolName}] Success; elapsedMs={stopwatch.ElapsedMilliseconds}; {resultSummary(result)}.");
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                context.Log.Error($"[Tool.{context.ToolName}] Error; elapsedMs={stopwatch.ElapsedMilliseconds}; message={exception.Message}", exception);
                throw;
            }
        }

        /// <summary>
        /// The category name is null for elements that have no category.
        /// </summary>
        private static RevitElementInfo ToElementInfo(Element element)
            => new RevitElementInfo(
                element.Id.ToInt64(),
                element.Name,
                element.Category?.Name);

        private static UIDocument RequireUiDocument(UIApplication app)
            => app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");

        /// <summary>
        /// The document check runs first, so with no open document the message is "No active Revit
        /// document." rather than the view message.
        /// </summary>
        private static View RequireActiveView(UIApplication app)
            => RequireUiDocument(app).ActiveView ?? throw new InvalidOperationException("No active Revit view.");

        /// <summary>
        /// Maps any request into the range 1 to 1000. For example, -5 becomes 200, 1 stays 1, and
        /// 1001 becomes 1000.
        /// </summary>
        private static int Clamp(int value)
        {
            if (value <= 0)
            {
                return DefaultLimit;
            }

            return value > MaxLimit ? MaxLimit : value;
        }
    }
}
