/*
 * Runs view edits against the active Revit document: creating floor plans, duplicating views,
 * deriving view templates, adding category filters, hiding or isolating elements and categories,
 * and clearing graphic overrides. Each public method passes a lambda to RunInTransactionAsync,
 * which runs it on Revit through the injected executor inside one named Transaction. On commit,
 * the lambda's (count, ids, message) tuple becomes a successful RevitWriteResult. An exception
 * thrown inside the lambda, including the validation errors, rolls the whole transaction back and
 * is returned as a failed result with the exception message. Category names go through
 * ResolveCategory, which shares the same IAgentLog.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Views;

internal sealed class RevitViewTools
{
    /// <summary>
    /// Used only by RunInTransactionAsync to get the Revit application object on which every edit
    /// runs.
    /// </summary>
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitViewTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new System.ArgumentNullException(nameof(executor));
        _log = log ?? throw new System.ArgumentNullException(nameof(log));
    }

    public Task<RevitWriteResult> CreateViewAsync(
        [Description("ElementId of the level to create a floor plan for.")] long levelId,
        [Description("Optional view name (must be unique).")] string name = null)
    {
        return RunInTransactionAsync("create_view", doc =>
        {
            // The `as Level` cast means an id that belongs to some other kind of element is
            // reported as "not found" too.
            var level = doc.GetElement(levelId.ToElementId()) as Level
                ?? throw new System.InvalidOperationException($"Level {levelId} not found.");

            // Takes the first floor-plan view type in collector order; callers cannot choose among
            // several floor-plan types.
            var viewType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(type => type.ViewFamily == ViewFamily.FloorPlan)
                ?? throw new System.InvalidOperationException("No Floor Plan view type found.");

            var view = ViewPlan.Create(doc, viewType.Id, level.Id);
            // A blank name keeps Revit's default. If the rename throws, the exception rolls back
            // the view creation as well.
            if (!string.IsNullOrWhiteSpace(name))
            {
                view.Name = name;
            }

            return (1, new[] { view.Id.ToInt64() }, $"Created floor plan '{view.Name}' on level '{level.Name}'.");
        });
    }

    public Task<RevitWriteResult> DuplicateViewAsync(
        [Description("ElementId of the view to duplicate.")] long viewId,
        [Description("Optional name for the new view.")] string name = null,
        [Description("Duplicate option: Duplicate | WithDetailing | AsDependent.")] string option = null)
    {
        return RunInTransactionAsync("duplicate_view", doc =>
        {
            // Blank option keeps Duplicate. Parsing ignores case, so "withdetailing" selects
            // WithDetailing.
            var duplicateOption = ViewDuplicateOption.Duplicate;
            if (!string.IsNullOrWhiteSpace(option) && !System.Enum.TryParse(option, true, out duplicateOption))
            {
                throw new System.InvalidOperationException($"Unsupported duplicate option '{option}'.");
            }

            var source = doc.GetElement(viewId.ToElementId()) as View
                ?? throw new System.InvalidOperationException($"View {viewId} not found.");
            // Checked up front so an unsupported combination gives a readable message rather than
            // whatever Duplicate would throw.
            if (!source.CanViewBeDuplicated(duplicateOption))
            {
                throw new System.InvalidOperationException($"View '{source.Name}' cannot be duplicated with option {duplicateOption}.");
            }

            // Duplicate returns only an ElementId, so the new view is fetched to rename it and
            // report its name.
            var duplicate = doc.GetElement(source.Duplicate(duplicateOption)) as View
                ?? throw new System.InvalidOperationException("Duplicate produced no view.");
            if (!string.IsNullOrWhiteSpace(name))
            {
                duplicate.Name = name;
            }

            return (1, new[] { duplicate.Id.ToInt64() }, $"Duplicated view '{source.Name}' -> '{duplicate.Name}'.");
        });
    }

    public Task<RevitWriteResult> CreateViewTemplateAsync(
        [Description("ElementId of the source view to derive the template from.")] long viewId,
        [Description("Optional template name (must be unique).")] string name = null)
    {
        return RunInTransactionAsync("create_view_template", doc =>
        {
            var source = doc.GetElement(viewId.ToElementId()) as View
                ?? throw new System.InvalidOperationException($"Source view {viewId} not found.");

            var template = source.CreateViewTemplate()
                ?? throw new System.InvalidOperationException("CreateViewTemplate returned null.");
            if (!string.IsNullOrWhiteSpace(name))
            {
                template.Name = name;
            }

            return (1, new[] { template.Id.ToInt64() }, $"Created view template '{template.Name}'.");
        });
    }

    public Task<RevitWriteResult> CreateViewFilterAsync(
        [Description("Name for the new filter (must be unique).")] string name,
        [Description("Category display names the filter applies to (e.g. 'Walls', 'Doors').")] string[] categoryNames,
        [Description("Whether matched elements are visible (false hides them) in the active view.")] bool visible = true)
    {
        return RunInTransactionAsync("create_view_filter", doc =>
        {
            // Validated inside the lambda, so a blank name still opens a transaction and comes
            // back as a failed result after rollback.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new System.InvalidOperationException("Filter name is required.");
            }

            var filterable = ParameterFilterUtilities.GetAllFilterableCategories();
            var categoryIds = new System.Collections.Generic.List<ElementId>();
            // A null array is treated as empty and then fails the count check below. Each name
            // that cannot be resolved or filtered aborts the whole call.
            foreach (var categoryName in categoryNames ?? System.Array.Empty<string>())
            {
                var category = ResolveCategory(doc, categoryName);
                if (!filterable.Contains(category.Id))
                {
                    throw new System.InvalidOperationException($"Category '{categoryName}' is not filterable.");
                }

                categoryIds.Add(category.Id);
            }

            if (categoryIds.Count == 0)
            {
                throw new System.InvalidOperationException("At least one filterable category is required.");
            }

            // Distinct removes repeated categories, e.g. ["Walls", "Walls"], before the filter is
            // created.
            var filter = ParameterFilterElement.Create(doc, name, categoryIds.Distinct().ToList());
            // The filter already exists at this point, but a missing active view throws and the
            // rollback removes the filter too.
            var view = doc.ActiveView ?? throw new System.InvalidOperationException("No active Revit view.");
            view.AddFilter(filter.Id);
            // Passing false hides the elements the filter matches in the active view.
            view.SetFilterVisibility(filter.Id, visible);

            return (1, new[] { filter.Id.ToInt64() }, $"Created filter '{name}' on {categoryIds.Count} category(ies) (visible={visible}).");
        });
    }

    public Task<RevitWriteResult> HideElementsInViewAsync(
        [Description("ElementIds to hide in the active view.")] long[] elementIds)
    {
        return RunInTransactionAsync("hide_elements_in_view", doc =>
        {
            var view = doc.ActiveView ?? throw new System.InvalidOperationException("No active Revit view.");
            var ids = new System.Collections.Generic.List<ElementId>();
            // Ids with no element, or whose element cannot be hidden in this view, are skipped
            // silently. The call fails only when none remain; e.g. three ids with one hideable
            // hide one element.
            foreach (var elementId in elementIds ?? System.Array.Empty<long>())
            {
                var id = elementId.ToElementId();
                var element = doc.GetElement(id);
                if (element != null && element.CanBeHidden(view))
                {
                    ids.Add(id);
                }
            }

            if (ids.Count == 0)
            {
                throw new System.InvalidOperationException("No hideable elements provided.");
            }

            view.HideElements(ids);
            // Hiding creates no elements, so no ids are returned; the count is the number actually
            // hidden.
            return (ids.Count, null, $"Hid {ids.Count} element(s) in view '{view.Name}'.");
        });
    }

    public Task<RevitWriteResult> IsolateElementsInViewAsync(
        [Description("ElementIds to temporarily isolate in the active view.")] long[] elementIds)
    {
        return RunInTransactionAsync("isolate_elements_in_view", doc =>
        {
            var view = doc.ActiveView ?? throw new System.InvalidOperationException("No active Revit view.");
            // Only checks that each element exists, not whether it can be hidden, unlike
            // HideElementsInViewAsync.
            var ids = (elementIds ?? System.Array.Empty<long>())
                .Select(value => value.ToElementId())
                .Where(id => doc.GetElement(id) != null)
                .ToList();
            if (ids.Count == 0)
            {
                throw new System.InvalidOperationException("No valid element ids provided.");
            }

            // Temporary isolation is not a saved view setting; ResetViewOverridesAsync ends it by
            // disabling the temporary hide/isolate mode.
            view.IsolateElementsTemporary(ids);
            return (ids.Count, null, $"Temporarily isolated {ids.Count} element(s) in view '{view.Name}'.");
        });
    }

    public Task<RevitWriteResult> IsolateCategoryInViewAsync(
        [Description("ElementId of the view to isolate the category in.")] long viewId,
        [Description("Category display name to keep visible (e.g. 'Walls'); all others are hidden.")] string categoryName)
    {
        return RunInTransactionAsync("isolate_category_in_view", doc =>
        {
            var view = doc.GetElement(viewId.ToElementId()) as View
                ?? throw new System.InvalidOperationException($"View {viewId} not found.");
            // Templates are refused before any category is touched.
            if (view.IsTemplate)
            {
                throw new System.InvalidOperationException($"View {viewId} is a view template; categories cannot be isolated in a template.");
            }

            var target = ResolveCategory(doc, categoryName).Id;
            var hidden = 0;
            // Every category except the target that the view reports as hideable is hidden. Null
            // entries are skipped.
            foreach (Category category in doc.Settings.Categories)
            {
                if (category == null || category.Id == target || !view.CanCategoryBeHidden(category.Id))
                {
                    continue;
                }

                // An ArgumentException from one category is caught so it cannot roll back the
                // categories already hidden. Only successful calls add to the count.
                try
                {
                    view.SetCategoryHidden(category.Id, true);
                    hidden++;
                }
                catch (System.ArgumentException)
                {
                    // Categories that refuse to be hidden are skipped.
                }
            }

            // Unhides the target in case it was hidden before this call; the loop above never
            // touched it.
            if (view.CanCategoryBeHidden(target))
            {
                view.SetCategoryHidden(target, false);
            }

            // The count includes categories that were already hidden before the call, since each
            // successful SetCategoryHidden is counted.
            return (hidden, null, $"Isolated category '{categoryName}' in view '{view.Name}': hid {hidden} category(ies).");
        });
    }

    public Task<RevitWriteResult> ResetViewOverridesAsync(
        [Description("ElementIds to reset; omit to reset every element in the active view.")] long[] elementIds = null)
    {
        return RunInTransactionAsync("reset_view_overrides", doc =>
        {
            var view = doc.ActiveView ?? throw new System.InvalidOperationException("No active Revit view.");
            // Null or empty input means every non-type element the collector finds in the active
            // view. Otherwise ids are de-duplicated, and ids with no element are dropped.
            var ids = elementIds == null || elementIds.Length == 0
                ? new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Select(element => element.Id)
                    .ToList()
                : elementIds.Distinct().Select(value => value.ToElementId()).Where(id => doc.GetElement(id) != null).ToList();

            // A freshly constructed OverrideGraphicSettings carries no overrides, so applying it
            // clears each element's overrides.
            var reset = new OverrideGraphicSettings();
            foreach (var id in ids)
            {
                view.SetElementOverrides(id, reset);
            }

            // Also ends any temporary hide/isolate, such as one made by
            // IsolateElementsInViewAsync. This step is not reflected in the returned count.
            if (view.IsTemporaryHideIsolateActive())
            {
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }

            return (ids.Count, null, $"Reset overrides for {ids.Count} element(s) in view '{view.Name}'.");
        });
    }

    private Category ResolveCategory(Document doc, string categoryName)
    {
        // The debug and warning log delegates are passed through so the catalog's resolution
        // messages go to the same log.
        var id = ZalsaNia.Revit.Tooling.Categories.RevitCategoryCatalog.ResolveCategoryId(
            doc,
            categoryName,
            "categoryName",
            _log.Debug,
            _log.Warn);
        // The catalog may return an id with no category in this document, which is turned into an
        // explicit error here.
        var category = Category.GetCategory(doc, id);
        if (category == null)
        {
            throw new System.InvalidOperationException($"Category '{categoryName}' resolved to id {id.ToInt64()} but is unavailable in this document.");
        }

        _log.Debug($"[Tool] category='{categoryName}' resolved to '{category.Name}' (id={id.ToInt64()})");
        return category;
    }

    /// <summary>
    /// The mutate delegate does the edits and returns the affected count, any created ids (or null)
    /// and a user-facing message.
    /// </summary>
    private Task<RevitWriteResult> RunInTransactionAsync(string toolName, System.Func<Document, (int AffectedCount, long[] Ids, string Message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Thrown before the try block, so a missing document is not turned into a failed
            // result and surfaces from the executor's task instead.
            var uiDoc = app.ActiveUIDocument ?? throw new System.InvalidOperationException("No active Revit document.");
            using var tx = new Transaction(uiDoc.Document, toolName);
            tx.Start();
            try
            {
                var (count, ids, message) = mutate(uiDoc.Document);
                // A commit that Revit rolls back counts as a failure: it is thrown into the catch
                // below so the caller gets success false.
                if (tx.Commit() != TransactionStatus.Committed) throw new System.InvalidOperationException("Revit rolled back the transaction during commit.");
                _log.Debug($"[Tool.{toolName}] committed; affected={count}.");
                return new RevitWriteResult(success: true, affectedCount: count, message: message, ids: ids);
            }
            catch (System.Exception ex)
            {
                // Only an open transaction is rolled back. After a failed commit the status is no
                // longer Started, so RollBack is not called again.
                if (tx.GetStatus() == TransactionStatus.Started)
                {
                    tx.RollBack();
                }
                _log.Error("[Tool." + toolName + "] rolled back.", ex);
                // Failures always report zero affected elements and no ids, whatever the lambda
                // had done before throwing.
                return new RevitWriteResult(success: false, affectedCount: 0, message: ex.Message, ids: null);
            }
        }, default(CancellationToken));
    }
}
