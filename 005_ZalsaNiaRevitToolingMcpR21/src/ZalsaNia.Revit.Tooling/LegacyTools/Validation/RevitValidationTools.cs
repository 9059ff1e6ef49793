/*
 * Runs read-only checks on the active Revit document, with no transaction opened.
 * CheckModelHealthAsync counts warnings, in-place family instances, CAD imports, zero-area rooms
 * and placeable views missing from sheets. It turns those counts into a capped penalty score, a
 * letter grade and suggestion strings. The two verify methods compare a list of expected element
 * ids against what a view contains or against surface color overrides in the active view. Each
 * returns a pass flag, counts and the failing ids. A missing document or view, or an empty id
 * list, throws InvalidOperationException inside the executor lambda.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Validation
{
    /// <summary>
    /// Self-check tools the agent calls after a change: did the write land and is
    /// the model healthy. Results carry pass/fail plus concrete remediation hints.
    /// </summary>
    internal sealed class RevitValidationTools
    {
        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitValidationTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<RevitModelHealth> CheckModelHealthAsync()
        {
            return _executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);

                // Warnings with identical description text are grouped, and the ten most frequent
                // are formatted as "count× text".
                var warnings = doc.GetWarnings();
                var topWarningKinds = warnings
                    .GroupBy(warning => warning.GetDescriptionText())
                    .OrderByDescending(group => group.Count())
                    .Take(10)
                    .Select(group => $"{group.Count()}× {group.Key}")
                    .ToArray();

                // In-place families are counted per instance, so one in-place family placed three
                // times adds 3.
                var inPlaceFamilies = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Count(instance => instance.Symbol?.Family?.IsInPlace == true);

                var importedCad = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .GetElementCount();

                // Any room with an area of zero or less is counted as unplaced.
                var unplacedRooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Count(room => room.Area <= 0);

                // Templates, non-printable views and sheets themselves are excluded from the pool
                // of views expected to be on a sheet.
                var placeableViews = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(view => !view.IsTemplate && view.CanBePrinted && view is not ViewSheet)
                    .ToList();

                // Collects the ids of views placed through viewports and of schedules placed on
                // sheets into one set, so both kinds count as "on a sheet".
                var viewsOnSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .Select(viewport => viewport.ViewId)
                    .Concat(new FilteredElementCollector(doc)
                        .OfClass(typeof(ScheduleSheetInstance))
                        .Cast<ScheduleSheetInstance>()
                        .Select(instance => instance.ScheduleId))
                    .ToHashSet();

                var viewsNotOnSheets = placeableViews.Count(view => !viewsOnSheets.Contains(view.Id));

                // The element total counts every non-type element in the document; the line count
                // covers only the OST_Lines category.
                var totalElements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
                var detailLines = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Lines).WhereElementIsNotElementType().GetElementCount();

                // Every penalty is capped, so deductions total at most 30+15+10+10+10 = 75 and the
                // score never drops below 25. Example: 250 warnings (−25), 2 in-place instances
                // (−6), 1 CAD import (−2), no bad rooms, and 23 views off sheets (−4) give 63,
                // grade C.
                int score = 100;
                score -= Math.Min(30, warnings.Count / 10);
                score -= Math.Min(15, inPlaceFamilies * 3);
                score -= Math.Min(10, importedCad * 2);
                score -= Math.Min(10, unplacedRooms * 2);
                score -= Math.Min(10, viewsNotOnSheets / 5);
                score = Math.Max(0, score);

                var grade = score >= 90 ? "A"
                    : score >= 75 ? "B"
                    : score >= 60 ? "C"
                    : score >= 40 ? "D" : "F";

                // Suggestion thresholds differ from the scoring: 30 warnings still cost 3 points
                // but produce no suggestion, and views off sheets need more than 10 to be listed.
                var suggestions = new List<string>();
                if (warnings.Count > 50) suggestions.Add($"Resolve {warnings.Count} warnings to improve model stability.");
                if (inPlaceFamilies > 0) suggestions.Add($"Convert {inPlaceFamilies} in-place families to loadable families.");
                if (importedCad > 0) suggestions.Add($"Remove or link {importedCad} imported CAD instances.");
                if (unplacedRooms > 0) suggestions.Add($"Place or delete {unplacedRooms} unplaced rooms.");
                if (viewsNotOnSheets > 10) suggestions.Add($"Delete {viewsNotOnSheets} unused views to reduce file size.");
                // This fallback appears whenever no threshold is crossed, even if the score is
                // below 100.
                if (suggestions.Count == 0) suggestions.Add("Model is in good health.");

                _log.Debug($"[Tool.check_model_health] score={score}, grade={grade}, warnings={warnings.Count}.");
                return new RevitModelHealth(
                    score, grade, totalElements, warnings.Count,
                    inPlaceFamilies, importedCad, unplacedRooms,
                    viewsNotOnSheets, detailLines,
                    topWarningKinds, suggestions.ToArray());
            });
        }

        public Task<RevitVerificationResult> VerifyViewContainsAsync(
            [Description("ElementId of the view to check.")] long viewId,
            [Description("ElementIds expected to be visible in the view.")] long[] elementIds)
        {
            return _executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                // The "as View" cast means an id that belongs to a non-view element is reported as
                // not found.
                var view = doc.GetElement(viewId.ToElementId()) as View
                    ?? throw new InvalidOperationException($"View {viewId} not found.");

                var expected = elementIds ?? Array.Empty<long>();
                if (expected.Length == 0)
                {
                    throw new InvalidOperationException("No element ids provided.");
                }

                // A collector scoped to the view returns the elements visible in it; their ids are
                // stored as longs so they can be compared with the input.
                var visible = new HashSet<long>(
                    new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .Select(element => element.Id.ToInt64()));

                // Duplicate input ids are checked separately: [5, 5] with 5 absent gives missing
                // [5, 5] and 0 matches.
                var missing = expected.Where(id => !visible.Contains(id)).ToArray();
                var matches = expected.Length - missing.Length;
                var passed = missing.Length == 0;

                _log.Debug($"[Tool.verify_view_contains] view={viewId}, matched={matches}/{expected.Length}.");
                return new RevitVerificationResult(
                    passed,
                    expected.Length,
                    matches,
                    missing,
                    passed
                        ? $"All {expected.Length} element(s) present in view '{view.Name}'."
                        : $"{missing.Length} of {expected.Length} element(s) missing from view '{view.Name}'.");
            });
        }

        public Task<RevitVerificationResult> VerifyElementsColoredAsync(
            [Description("ElementIds to check in the active view.")] long[] elementIds,
            [Description("Expected red 0-255.")] int red,
            [Description("Expected green 0-255.")] int green,
            [Description("Expected blue 0-255.")] int blue)
        {
            return _executor.RunOnRevitAsync(app =>
            {
                // Unlike the view check above, this one always reads the active view rather than
                // taking a view id.
                var view = (app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.")).ActiveView
                    ?? throw new InvalidOperationException("No active Revit view.");

                var expected = elementIds ?? Array.Empty<long>();
                if (expected.Length == 0)
                {
                    throw new InvalidOperationException("No element ids provided.");
                }

                // Inputs are clamped before comparison, so red 300 is compared as 255 and −4 as 0;
                // the message shows the clamped values.
                var redByte = (byte)Clamp255(red);
                var greenByte = (byte)Clamp255(green);
                var blueByte = (byte)Clamp255(blue);

                var mismatched = new List<long>();
                var matches = 0;

                foreach (var id in expected)
                {
                    // Only the surface foreground pattern color is compared. An element with no
                    // such override has an invalid color and counts as mismatched.
                    var overrides = view.GetElementOverrides(id.ToElementId());
                    var color = overrides.SurfaceForegroundPatternColor;
                    if (color.IsValid && color.Red == redByte && color.Green == greenByte && color.Blue == blueByte)
                    {
                        matches++;
                    }
                    else
                    {
                        mismatched.Add(id);
                    }
                }

                var passed = mismatched.Count == 0;
                _log.Debug($"[Tool.verify_elements_colored] matched={matches}/{expected.Length}.");
                return new RevitVerificationResult(
                    passed,
                    expected.Length,
                    matches,
                    mismatched.ToArray(),
                    passed
                        ? $"All {expected.Length} element(s) colored RGB({redByte},{greenByte},{blueByte})."
                        : $"{mismatched.Count} of {expected.Length} element(s) not colored as expected.");
            });
        }

        private static int Clamp255(int value) => Math.Max(0, Math.Min(255, value));

        /// <summary>
        /// Shared by the two methods that need only the document; the color check resolves the
        /// active view itself.
        /// </summary>
        private static Document RequireDocument(UIApplication app)
        {
            return app.ActiveUIDocument?.Document
                ?? throw new InvalidOperationException("No active Revit document.");
        }
    }
}
