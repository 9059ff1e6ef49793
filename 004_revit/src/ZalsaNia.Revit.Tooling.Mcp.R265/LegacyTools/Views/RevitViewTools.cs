/*
 * Provides tools that change Revit views: they create floor plans, duplicate views, derive
 * templates and filters, hide or isolate elements or categories, and reset graphic overrides. Each
 * public method passes a lambda to RunInTransactionAsync. The lambda receives the active Document
 * and returns the affected count, the new ids and a message. RunInTransactionAsync runs it on
 * Revit through the executor inside one named Transaction, then either commits or rolls back and
 * reports failure. Inside the lambdas, errors are raised as InvalidOperationException, so their
 * text becomes the failure message. Category names pass through ResolveCategory, which logs
 * through the shared log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Views
{
    /// <summary>
    /// Revit view CRUD tools (create_view, duplicate_view, create_view_template,
    /// create_view_filter, hide_elements_in_view, isolate_elements_in_view,
    /// isolate_category_in_view, reset_view_overrides). Marshals mutating calls
    /// to Revit's main thread via <see cref="IRevitExecutor"/> and runs each
    /// mutating tool inside a single <see cref="Transaction"/>.
    /// </summary>
    internal sealed class RevitViewTools
    {
        /// <summary>
        /// Every Revit API call in this class goes through this executor, via
        /// RunInTransactionAsync.
        /// </summary>
        private readonly IRevitExecutor _executor;
        /// <summary>
        /// Shared by ResolveCategory (debug, warn) and the transaction runner (debug, error); the
        /// catalog also receives its Debug and Warn methods as callbacks.
        /// </summary>
        private readonly IAgentLog _log;

        /// <summary>
        /// Both dependencies are checked here, so a missing one fails at construction rather than
        /// on the first tool call.
        /// </summary>
        public RevitViewTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        // ------------------------------------------------------------------
        // Create view
        // ------------------------------------------------------------------

        public Task<RevitWriteResult> CreateViewAsync(
            [Description("ElementId of the level to create a floor plan for.")] long levelId,
            [Description("Optional view name (must be unique).")] string? name = null)
        {
            // The tool name also becomes the Transaction name.
            return RunInTransactionAsync("create_view", doc =>
            {
                var level = doc.GetElement(levelId.ToElementId()) as Level
                    ?? throw new InvalidOperationException($"Level {levelId} not found.");

                // Takes the first FloorPlan ViewFamilyType the collector yields; when a document
                // has several, collector order decides which one is used.
                var viewType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)
                    ?? throw new InvalidOperationException("No Floor Plan view type found.");

                var view = ViewPlan.Create(doc, viewType.Id, level.Id);
                // A blank or whitespace name keeps the name Revit assigns; if the setter throws,
                // the rollback also discards the new view.
                if (!string.IsNullOrWhiteSpace(name)) view.Name = name;

                // Affected is 1 because exactly one view is created, and its id is returned for
                // follow-up calls.
                return (1, new[] { view.Id.ToInt64() },
                    $"Created floor plan '{view.Name}' on level '{level.Name}'.");
            });
        }

        public Task<RevitWriteResult> DuplicateViewAsync(
            [Description("ElementId of the view to duplicate.")] long viewId,
            [Description("Optional name for the new view.")] string? name = null,
            [Description("Duplicate option: Duplicate | WithDetailing | AsDependent.")] string? option = null)
        {
            return RunInTransactionAsync("duplicate_view", doc =>
            {
                // A missing option means a plain Duplicate; otherwise the text is parsed
                // case-insensitively, so "withdetailing" gives WithDetailing.
                var duplicateOption = ViewDuplicateOption.Duplicate;
                if (!string.IsNullOrWhiteSpace(option) &&
                    !Enum.TryParse(option, ignoreCase: true, out duplicateOption))
                {
                    throw new InvalidOperationException($"Unsupported duplicate option '{option}'.");
                }

                var source = doc.GetElement(viewId.ToElementId()) as View
                    ?? throw new InvalidOperationException($"View {viewId} not found.");
                // Checking first yields a message naming the view and option instead of whatever
                // Duplicate itself would throw.
                if (!source.CanViewBeDuplicated(duplicateOption))
                {
                    throw new InvalidOperationException(
                        $"View '{source.Name}' cannot be duplicated with option {duplicateOption}.");
                }

                var newViewId = source.Duplicate(duplicateOption);
                // Duplicate returns only an id, so the new view is looked up before it is renamed.
                var duplicate = doc.GetElement(newViewId) as View
                    ?? throw new InvalidOperationException("Duplicate produced no view.");
                if (!string.IsNullOrWhiteSpace(name)) duplicate.Name = name;

                return (1, new[] { duplicate.Id.ToInt64() },
                    $"Duplicated view '{source.Name}' -> '{duplicate.Name}'.");
            });
        }

        // ------------------------------------------------------------------
        // View template
        // ------------------------------------------------------------------

        public Task<RevitWriteResult> CreateViewTemplateAsync(
            [Description("ElementId of the source view to derive the template from.")] long viewId,
            [Description("Optional template name (must be unique).")] string? name = null)
        {
            return RunInTransactionAsync("create_view_template", doc =>
            {
                var source = doc.GetElement(viewId.ToElementId()) as View
                    ?? throw new InvalidOperationException($"Source view {viewId} not found.");

                // A null result is turned into an exception so that the rollback path handles it
                // like any other failure.
                var template = source.CreateViewTemplate()
                    ?? throw new InvalidOperationException("CreateViewTemplate returned null.");
                if (!string.IsNullOrWhiteSpace(name)) template.Name = name;

                return (1, new[] { template.Id.ToInt64() }, $"Created view template '{template.Name}'.");
            });
        }

        // ------------------------------------------------------------------
        // View filter
        // ------------------------------------------------------------------

        public Task<RevitWriteResult> CreateViewFilterAsync(
            [Description("Name for the new filter (must be unique).")] string name,
            [Description("Category display names the filter applies to (e.g. 'Walls', 'Doors').")] string[] categoryNames,
            [Description("Whether matched elements are visible (false hides them) in the active view.")] bool visible = true)
        {
            return RunInTransactionAsync("create_view_filter", doc =>
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException("Filter name is required.");

                // Fetched once before the loop; each resolved category id is checked against this
                // collection.
                var filterableCategories = ParameterFilterUtilities.GetAllFilterableCategories();
                var ids = new List<ElementId>();
                // A null array is treated as empty, which then fails the count check below instead
                // of throwing a NullReferenceException.
                foreach (var raw in categoryNames ?? Array.Empty<string>())
                {
                    var category = ResolveCategory(doc, raw);
                    // One unfilterable name aborts the whole tool; the rollback leaves no partial
                    // filter behind.
                    if (!filterableCategories.Contains(category.Id))
                        throw new InvalidOperationException($"Category '{raw}' is not filterable.");
                    ids.Add(category.Id);
                }

                if (ids.Count == 0)
                    throw new InvalidOperationException("At least one filterable category is required.");

                // Distinct collapses names that resolve to the same id, e.g. "Walls" given twice
                // becomes one category id.
                var filter = ParameterFilterElement.Create(doc, name, ids.Distinct().ToList());

                // The filter already exists at this point, so a missing active view rolls back its
                // creation too.
                var activeView = doc.ActiveView
                    ?? throw new InvalidOperationException("No active Revit view.");
                activeView.AddFilter(filter.Id);
                // With visible=false, elements matched by the filter are hidden in the active
                // view.
                activeView.SetFilterVisibility(filter.Id, visible);

                return (1, new[] { filter.Id.ToInt64() },
                    $"Created filter '{name}' on {ids.Count} category(ies) (visible={visible}).");
            });
        }

        // ------------------------------------------------------------------
        // Hide / isolate
        // ------------------------------------------------------------------

        public Task<RevitWriteResult> HideElementsInViewAsync(
            [Description("ElementIds to hide in the active view.")] long[] elementIds)
        {
            return RunInTransactionAsync("hide_elements_in_view", doc =>
            {
                var view = doc.ActiveView
                    ?? throw new InvalidOperationException("No active Revit view.");

                // Ids that resolve to no element, or whose element cannot be hidden in this view,
                // are dropped silently. For example, [101, 999] with 999 missing hides only 101
                // and reports 1.
                var ids = new List<ElementId>();
                foreach (var value in elementIds ?? Array.Empty<long>())
                {
                    var id = value.ToElementId();
                    var element = doc.GetElement(id);
                    if (element is null) continue;
                    if (element.CanBeHidden(view)) ids.Add(id);
                }

                // The tool fails only when every supplied id was dropped.
                if (ids.Count == 0)
                    throw new InvalidOperationException("No hideable elements provided.");

                view.HideElements(ids);

                return (ids.Count, null,
                    $"Hid {ids.Count} element(s) in view '{view.Name}'.");
            });
        }

        public Task<RevitWriteResult> IsolateElementsInViewAsync(
            [Description("ElementIds to temporarily isolate in the active view.")] long[] elementIds)
        {
            return RunInTransactionAsync("isolate_elements_in_view", doc =>
            {
                var view = doc.ActiveView
                    ?? throw new InvalidOperationException("No active Revit view.");

                // Only existence is checked here, not CanBeHidden. Isolation is temporary and can
                // be cleared by reset_view_overrides.
                var ids = (elementIds ?? Array.Empty<long>())
                    .Select(v => v.ToElementId())
                    .Where(id => doc.GetElement(id) is not null)
                    .ToList();
                if (ids.Count == 0)
                    throw new InvalidOperationException("No valid element ids provided.");

                view.IsolateElementsTemporary(ids);

                return (ids.Count, null,
                    $"Temporarily isolated {ids.Count} element(s) in view '{view.Name}'.");
            });
        }

        public Task<RevitWriteResult> IsolateCategoryInViewAsync(
            [Description("ElementId of the view to isolate the category in.")] long viewId,
            [Description("Category display name to keep visible (e.g. 'Walls'); all others are hidden.")] string categoryName)
        {
            return RunInTransactionAsync("isolate_category_in_view", doc =>
            {
                var view = doc.GetElement(viewId.ToElementId()) as View
                    ?? throw new InvalidOperationException($"View {viewId} not found.");
                // Templates are rejected before any category is touched.
                if (view.IsTemplate)
                    throw new InvalidOperationException($"View {viewId} is a view template; categories cannot be isolated in a template.");

                var categoryId = ResolveCategory(doc, categoryName).Id;

                var hidden = 0;
                // Walks every category in the document's settings. It hides each one except the
                // target that the view allows to be hidden, and counts those hidden.
                foreach (Category category in doc.Settings.Categories)
                {
                    // The target category is skipped so it stays visible.
                    if (category is null || category.Id == categoryId) continue;
                    if (!view.CanCategoryBeHidden(category.Id)) continue;
                    try
                    {
                        view.SetCategoryHidden(category.Id, true);
                        hidden++;
                    }
                    catch (ArgumentException)
                    {
                        // Some categories cannot be hidden even when reported hideable; skip them.
                    }
                }

                // Explicitly unhides the target, in case it was already hidden before this call.
                if (view.CanCategoryBeHidden(categoryId))
                {
                    view.SetCategoryHidden(categoryId, false);
                }

                // Affected counts categories hidden, which includes ones that were already hidden,
                // not elements.
                return (hidden, null,
                    $"Isolated category '{categoryName}' in view '{view.Name}': hid {hidden} category(ies).");
            });
        }

        public Task<RevitWriteResult> ResetViewOverridesAsync(
            [Description("ElementIds to reset; omit to reset every element in the active view.")] long[]? elementIds = null)
        {
            return RunInTransactionAsync("reset_view_overrides", doc =>
            {
                var view = doc.ActiveView
                    ?? throw new InvalidOperationException("No active Revit view.");

                // A null or empty array selects every non-type element the view-scoped collector
                // returns. Otherwise, duplicates and missing ids are removed: [5, 5, 7] with 7
                // missing becomes just id 5.
                var ids = elementIds is null || elementIds.Length == 0
                    ? new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .Select(element => element.Id)
                        .ToList()
                    : elementIds.Distinct()
                        .Select(value => value.ToElementId())
                        .Where(id => doc.GetElement(id) is not null)
                        .ToList();

                // A freshly constructed OverrideGraphicSettings carries no overrides, so applying
                // it clears each element's view-specific graphics.
                var clear = new OverrideGraphicSettings();
                foreach (var id in ids)
                {
                    // Every collected id is written, whether or not it had overrides, so the
                    // reported count is the number of elements processed.
                    view.SetElementOverrides(id, clear);
                }

                // Also leaves temporary hide/isolate mode, which undoes isolate_elements_in_view.
                // This step is not reflected in the affected count.
                if (view.IsTemporaryHideIsolateActive())
                {
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }

                return (ids.Count, null,
                    $"Reset overrides for {ids.Count} element(s) in view '{view.Name}'.");
            });
        }

        /// <summary>
        /// Turns a display name into a Category of this document. The catalog resolves the id, and
        /// GetCategory confirms the document actually has it.
        /// </summary>
        private Category ResolveCategory(Document doc, string categoryName)
        {
            var categoryId = RevitCategoryCatalog.ResolveCategoryId(
                doc,
                categoryName,
                nameof(categoryName),
                _log.Debug,
                _log.Warn);

            // The id may resolve even when the document lacks the category, hence the null check.
            var category = Category.GetCategory(doc, categoryId);
            if (category is null)
            {
                throw new InvalidOperationException(
                    $"Category '{categoryName}' resolved to id {categoryId.ToInt64()} but is unavailable in this document.");
            }

            _log.Debug($"[Tool] category='{categoryName}' resolved to '{category.Name}' (id={categoryId.ToInt64()})");
            return category;
        }

        // ------------------------------------------------------------------
        // Shared transaction runner
        // ------------------------------------------------------------------

        private Task<RevitWriteResult> RunInTransactionAsync(
            string toolName,
            Func<Document, (int Affected, long[]? Ids, string Message)> mutate)
        {
            // Runs on Revit through the executor with no cancellation token, so the call cannot be
            // cancelled once queued.
            return _executor.RunOnRevitAsync(app =>
            {
                // This check sits outside the try block, so a missing document is not converted
                // into a failed result here.
                var uidoc = app.ActiveUIDocument
                    ?? throw new InvalidOperationException("No active Revit document.");

                // The using declaration disposes the transaction when the lambda exits, on both
                // the success and the failure path.
                using var trans = new Transaction(uidoc.Document, toolName);
                trans.Start();
                try
                {
                    // Everything mutate changes in the document belongs to this single
                    // transaction, so one tool call is one undo step.
                    var (affected, ids, message) = mutate(uidoc.Document);
                    // Commit is inside the try block, so a failed commit is also reported as a
                    // failed result.
                    trans.Commit();
                    _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                    return new RevitWriteResult(true, affected, message, ids);
                }
                catch (Exception ex)
                {
                    // RollBack is called only while the transaction is still Started; after a
                    // failed Commit the status has already changed.
                    if (trans.GetStatus() == TransactionStatus.Started)
                        trans.RollBack();
                    _log.Error($"[Tool.{toolName}] rolled back.", ex);
                    // Failures come back as a result with zero affected and the exception message,
                    // rather than as an exception from the returned task.
                    return new RevitWriteResult(false, 0, ex.Message, null);
                }
            }, default(CancellationToken));
        }
    }
}
