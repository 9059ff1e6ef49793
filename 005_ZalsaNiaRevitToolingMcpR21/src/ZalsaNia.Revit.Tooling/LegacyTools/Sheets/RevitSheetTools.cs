/*
 * Runs sheet, viewport, schedule-placement and schedule-creation edits against the active Revit
 * document. Each public tool builds a lambda that returns an affected count, the new element ids
 * and a message, and hands it to RunInTransactionAsync. That helper opens a transaction named
 * after the tool, runs the lambda, commits, and wraps the tuple in a RevitWriteResult. An
 * exception thrown by the lambda or by a failed commit is caught, the transaction is rolled back
 * if still open, and the failure is returned as a result carrying the exception message instead of
 * being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComponentModel = System.ComponentModel;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Sheets
{
    /// <summary>
    /// Write tools for sheets, views on sheets, and schedules. Every mutation is
    /// marshalled to the Revit API thread and wrapped in a Transaction.
    /// </summary>
    internal sealed class RevitSheetTools
    {
        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitSheetTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<RevitWriteResult> CreateSheetAsync(
            [ComponentModel.Description("Optional title block FamilySymbol ElementId; omit for a sheet without a title block.")] long? titleBlockTypeId = null,
            [ComponentModel.Description("Optional sheet number (e.g. 'A-101').")] string? number = null,
            [ComponentModel.Description("Optional sheet name.")] string? name = null)
        {
            // The lambda runs inside the open transaction, so throwing anywhere in it undoes the
            // sheet and turns into a failed result.
            return RunInTransactionAsync("create_sheet", doc =>
            {
                // A null, zero or negative id becomes InvalidElementId, which ViewSheet.Create
                // takes as a sheet with no title block.
                var titleBlockId = ResolveTitleBlockId(titleBlockTypeId);
                var sheet = ViewSheet.Create(doc, titleBlockId);

                // A blank or whitespace number leaves the sheet's default number in place; the
                // same rule applies to the name below.
                if (!string.IsNullOrWhiteSpace(number))
                {
                    sheet.SheetNumber = number!;
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sheet.Name = name!;
                }

                // The message reads the values back from the sheet, so defaults show up when the
                // number or name was omitted.
                return (1, new long[] { sheet.Id.ToInt64() }, $"Created sheet {sheet.SheetNumber} - '{sheet.Name}'.");
            });
        }

        public Task<RevitWriteResult> BatchCreateSheetsAsync(
            [ComponentModel.Description("Sheet numbers to create (one sheet per entry).")] string[] sheetNumbers,
            [ComponentModel.Description("Optional title block FamilySymbol ElementId applied to every new sheet.")] long? titleBlockTypeId = null)
        {
            return RunInTransactionAsync("batch_create_sheets", doc =>
            {
                // A null array counts as empty and blank entries are dropped, e.g. ["A-101", " ",
                // null] becomes ["A-101"]; duplicates are kept.
                var numbers = (sheetNumbers ?? Array.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();
                if (numbers.Length == 0)
                {
                    throw new InvalidOperationException("At least one sheet number is required.");
                }

                var titleBlockId = ResolveTitleBlockId(titleBlockTypeId);
                var ids = new List<long>();

                // All sheets share one transaction, so if any assignment throws, every sheet
                // created earlier in the loop is rolled back as well.
                foreach (var sheetNumber in numbers)
                {
                    var sheet = ViewSheet.Create(doc, titleBlockId);
                    sheet.SheetNumber = sheetNumber;
                    ids.Add(sheet.Id.ToInt64());
                }

                // Reaching this line means every number produced a sheet, so the count equals the
                // number of non-blank entries.
                return (ids.Count, ids.ToArray(), $"Created {ids.Count} sheet(s).");
            });
        }

        public Task<RevitWriteResult> PlaceViewOnSheetAsync(
            [ComponentModel.Description("ElementId of the target sheet.")] long sheetId,
            [ComponentModel.Description("ElementId of the view to place.")] long viewId,
            [ComponentModel.Description("Viewport center X on the sheet (feet).")] double x,
            [ComponentModel.Description("Viewport center Y on the sheet (feet).")] double y)
        {
            return RunInTransactionAsync("place_view_on_sheet", doc =>
            {
                var sheetIdRevit = sheetId.ToElementId();
                var viewIdRevit = viewId.ToElementId();

                // Both elements are checked first, so a missing id gets its own message before the
                // placement check runs.
                if (doc.GetElement(sheetIdRevit) is not ViewSheet)
                {
                    throw new InvalidOperationException($"Sheet {sheetId} not found or is not a ViewSheet.");
                }
                if (doc.GetElement(viewIdRevit) is not View)
                {
                    throw new InvalidOperationException($"View {viewId} not found.");
                }

                // The point is the viewport center in sheet coordinates, with Z fixed at zero.
                var location = new XYZ(x, y, 0);
                // Any case Viewport.CanAddViewToSheet rejects gets this one message, whatever the
                // actual reason.
                if (!Viewport.CanAddViewToSheet(doc, sheetIdRevit, viewIdRevit))
                {
                    throw new InvalidOperationException($"View {viewId} cannot be placed on sheet {sheetId} (it may already be on another sheet).");
                }

                var viewport = Viewport.Create(doc, sheetIdRevit, viewIdRevit, location);
                return (1, new long[] { viewport.Id.ToInt64() }, $"Placed view {viewId} on sheet {sheetId}.");
            });
        }

        public Task<RevitWriteResult> PlaceScheduleOnSheetAsync(
            [ComponentModel.Description("ElementId of the target sheet.")] long sheetId,
            [ComponentModel.Description("ElementId of the schedule (ViewSchedule) to place.")] long scheduleId,
            [ComponentModel.Description("Schedule placement X on the sheet (feet).")] double x,
            [ComponentModel.Description("Schedule placement Y on the sheet (feet).")] double y)
        {
            return RunInTransactionAsync("place_schedule_on_sheet", doc =>
            {
                // The pattern bindings give typed elements whose ids are passed straight to
                // ScheduleSheetInstance.Create.
                if (doc.GetElement(sheetId.ToElementId()) is not ViewSheet sheet)
                {
                    throw new InvalidOperationException($"Sheet {sheetId} not found or is not a ViewSheet.");
                }
                if (doc.GetElement(scheduleId.ToElementId()) is not ViewSchedule schedule)
                {
                    throw new InvalidOperationException($"Schedule {scheduleId} not found or is not a ViewSchedule.");
                }

                // There is no placement pre-check here; anything ScheduleSheetInstance.Create
                // throws becomes a failed result through the transaction helper.
                var location = new XYZ(x, y, 0);
                var instance = ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, location);
                return (1, new long[] { instance.Id.ToInt64() }, $"Placed schedule {scheduleId} on sheet {sheetId}.");
            });
        }

        public Task<RevitWriteResult> CreateScheduleAsync(
            [ComponentModel.Description("Category display name (English, localized, or OST_X). E.g. 'Walls', 'Стены', 'OST_Walls'.")] string categoryName,
            [ComponentModel.Description("Optional schedule name.")] string? name = null)
        {
            return RunInTransactionAsync("create_schedule", doc =>
            {
                // The name may be English, localized or an OST_ value; the log's Debug and Warn
                // methods are passed in for the catalog to report with.
                var categoryId = RevitCategoryCatalog.ResolveCategoryId(
                    doc,
                    categoryName,
                    "categoryName",
                    _log.Debug,
                    _log.Warn);

                var schedule = ViewSchedule.CreateSchedule(doc, categoryId);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    schedule.Name = name!;
                }

                _log.Debug($"[Tool.create_schedule] category='{categoryName}' resolved to categoryId={categoryId.ToInt64()}");
                return (1, new long[] { schedule.Id.ToInt64() }, $"Created schedule '{schedule.Name}' for category '{categoryName}'.");
            });
        }

        /// <summary>
        /// Only positive values count as ids, so 0 or -5 both mean "no title block".
        /// </summary>
        private static ElementId ResolveTitleBlockId(long? titleBlockTypeId)
        {
            return titleBlockTypeId.HasValue && titleBlockTypeId.Value > 0
                ? titleBlockTypeId.Value.ToElementId()
                : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Wraps one mutation in a named transaction and turns both success and failure into a
        /// RevitWriteResult.
        /// </summary>
        private Task<RevitWriteResult> RunInTransactionAsync(
            string toolName,
            Func<Document, (int affected, long[]? ids, string description)> mutate)
        {
            return _executor.RunOnRevitAsync(app =>
            {
                // This check sits outside the try block, so a missing document propagates out of
                // the lambda instead of becoming a failed result.
                var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                // The transaction name is the tool name, and disposal at the end of the lambda
                // closes the transaction on every path.
                using var tx = new Transaction(uiDoc.Document, toolName);
                tx.Start();
                try
                {
                    var (affected, ids, description) = mutate(uiDoc.Document);
                    // Commit can finish in a non-committed state; throwing here routes that case
                    // into the catch block so the caller sees a failure.
                    if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the transaction during commit.");
                    _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                    return new RevitWriteResult(true, affected, description, ids);
                }
                catch (Exception exception)
                {
                    // After a failed commit the status is no longer Started, so RollBack runs only
                    // when the mutation itself threw partway through.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

                    _log.Error($"[Tool.{toolName}] rolled back.", exception);
                    // A failed result reports zero affected elements and no ids.
                    return new RevitWriteResult(false, 0, exception.Message);
                }
            });
        }
    }
}
