/*
 * Adds room tags and element tags to the active Revit view. Each tool hands a mutation delegate to
 * RunInTransactionAsync. That method resolves the active document and view on the Revit side
 * through the executor and wraps the delegate in one transaction named after the tool. It then
 * turns the outcome, or any exception, into a RevitWriteResult. TagByCategoryAsync places each tag
 * at the centre of the element's bounding box, as computed by BoundingBoxCenter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Annotate;

internal sealed class RevitAnnotateTools
{
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitAnnotateTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<RevitWriteResult> TagWallsAsync(
        [Description("Wall ElementIds to tag; omit or pass empty to tag every wall visible in the active view.")]
        long[] wallIds = null)
    {
        return TagByCategoryAsync("tag_walls", BuiltInCategory.OST_Walls, wallIds);
    }

    public Task<RevitWriteResult> TagRoomsAsync(
        [Description("Room ElementIds to tag; omit or pass empty to tag every room visible in the active view.")]
        long[] roomIds = null)
    {
        return TagByCategoryAsync("tag_rooms", BuiltInCategory.OST_Rooms, roomIds);
    }

    public Task<RevitWriteResult> CreateRoomTagAsync(
        [Description("ElementId of the room to tag.")] long roomId,
        [Description("Tag location X (Revit internal feet).")] double x,
        [Description("Tag location Y (Revit internal feet).")] double y)
    {
        // The new tag's id is the single affected id. A missing room throws inside the transaction
        // and so comes back as a failed result.
        return RunInTransactionAsync("create_room_tag", (doc, view) =>
        {
            var room = doc.GetElement(RevitElementIdExtensions.ToElementId(roomId))
                ?? throw new InvalidOperationException($"Room {roomId} not found.");
            var tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(x, y), view.Id);
            _log.Debug($"[Tool.create_room_tag] room={roomId}, tag={RevitElementIdExtensions.ToInt64(tag.Id)}.");
            return (1, new long[] { RevitElementIdExtensions.ToInt64(tag.Id) }, $"Tagged room {roomId}.");
        });
    }

    private Task<RevitWriteResult> TagByCategoryAsync(string toolName, BuiltInCategory category, long[] ids)
    {
        return RunInTransactionAsync(toolName, (doc, view) =>
        {
            // Visibility is approximated by tagging elements of the target category in the current view,
            // or every explicitly supplied element id.
            IEnumerable<Element> targets = ids is { Length: > 0 }
                ? ids.Select(id => doc.GetElement(RevitElementIdExtensions.ToElementId(id))).Where(element => element != null)
                : new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType().ToElements();

            // Explicit ids that resolve to nothing are dropped without a log entry. They are not
            // checked against the category, so the Room test below picks the tag kind for each
            // element.
            var tagged = new List<long>();
            foreach (var element in targets)
            {
                var center = BoundingBoxCenter(element, view);
                // Elements with no box in either the view or the model are skipped and left out of
                // the count.
                if (center == null)
                {
                    _log.Debug($"[Tool.{toolName}] skipped element {RevitElementIdExtensions.ToInt64(element.Id)} (no bounding box).");
                    continue;
                }
                // Rooms get a room tag at the centre's X and Y. Other elements get a horizontal
                // category tag without a leader, placed at the full 3D centre.
                Element tag = element is Room
                    ? doc.Create.NewRoomTag(new LinkElementId(element.Id), new UV(center.X, center.Y), view.Id)
                    : IndependentTag.Create(doc, view.Id, new Reference(element), false,
                        TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, center);
                tagged.Add(RevitElementIdExtensions.ToInt64(tag.Id));
            }
            _log.Debug($"[Tool.{toolName}] tagged={tagged.Count}.");
            return (tagged.Count, tagged.ToArray(), $"Created {tagged.Count} tag(s) in view '{view.Name}'.");
        });
    }

    private Task<RevitWriteResult> RunInTransactionAsync(string toolName, Func<Document, View, (int affected, long[] ids, string message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // These checks run before the try block, so a missing document or view does not become
            // a failed RevitWriteResult.
            var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            var doc = uidoc.Document;
            var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
            using var tx = new Transaction(doc, toolName);
            tx.Start();
            try
            {
                var (affected, ids, message) = mutate(doc, view);
                // A commit that ends in any status other than Committed is treated as an error and
                // handled by the catch block.
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the transaction during commit.");
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, message, ids);
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still Started. Failure
                // results carry zero affected, the exception message and null ids.
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                return new RevitWriteResult(false, 0, ex.Message, null);
            }
        });
    }

    /// <summary>
    /// Uses the view-specific box first and falls back to the model box. The centre is the midpoint
    /// of Min and Max, so Min (0,0,0) and Max (10,4,8) give (5,2,4).
    /// </summary>
    private static XYZ BoundingBoxCenter(Element element, View view)
    {
        var box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        return box == null ? null : (box.Min + box.Max) * 0.5;
    }
}
