/*
 * Wall and room tagging tools that each hand a mutation callback to one shared transaction runner.
 * The runner executes on the Revit thread through the executor, against the active document and
 * view. The callback returns an affected count, the new tag ids and a summary, and the runner
 * turns these into a successful RevitWriteResult after commit. An exception inside the callback
 * rolls the transaction back and comes back as a failed result carrying the exception message, not
 * as a thrown error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Annotate;

/// <summary>
/// Revit-backed annotation tooling: wall/room tags and explicit room tags,
/// each committed inside an explicit transaction.
/// </summary>
internal sealed class RevitAnnotateTools
{
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitAnnotateTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Tags every wall instance visible in the active view (or, given ElementIds,
    /// tags exactly those walls).
    /// </summary>
    public Task<RevitWriteResult> TagWallsAsync(
        [System.ComponentModel.Description("Wall ElementIds to tag; omit or pass empty to tag every wall visible in the active view.")] long[]? wallIds = null)
    {
        return TagByCategoryAsync("tag_walls", BuiltInCategory.OST_Walls, wallIds);
    }

    /// <summary>Tags rooms present in the active view.</summary>
    public Task<RevitWriteResult> TagRoomsAsync(
        [System.ComponentModel.Description("Room ElementIds to tag; omit or pass empty to tag every room visible in the active view.")] long[]? roomIds = null)
    {
        return TagByCategoryAsync("tag_rooms", BuiltInCategory.OST_Rooms, roomIds);
    }

    /// <summary>Creates a tag for a specific room at the given view coordinates.</summary>
    public Task<RevitWriteResult> CreateRoomTagAsync(
        [System.ComponentModel.Description("ElementId of the room to tag.")] long roomId,
        [System.ComponentModel.Description("Tag location X (Revit internal feet).")] double x,
        [System.ComponentModel.Description("Tag location Y (Revit internal feet).")] double y)
    {
        return RunInTransactionAsync("create_room_tag", (doc, view) =>
        {
            // The element is not checked for being a Room here. A missing id throws, and the
            // transaction runner reports that as a failed result.
            Element room = doc.GetElement(roomId.ToElementId()) ??
                           throw new InvalidOperationException($"Room {roomId} not found.");
            // The room id is wrapped in a LinkElementId and the tag is placed at (x, y) in the
            // active view, whose id is passed explicitly.
            RoomTag tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(x, y), view.Id);
            _log.Debug($"[Tool.create_room_tag] room={roomId}, tag={tag.Id.ToInt64()}.");
            return (1, new[] { tag.Id.ToInt64() }, $"Tagged room {roomId}.");
        });
    }

    /// <summary>
    /// Shared tagger: places a <see cref="RoomTag"/> for every room and an <see cref="IndependentTag"/>
    /// for every other element whose bounding box center is available.
    /// </summary>
    private Task<RevitWriteResult> TagByCategoryAsync(string toolName, BuiltInCategory category, long[]? ids)
    {
        return RunInTransactionAsync(toolName, (doc, view) =>
        {
            IEnumerable<Element> elements;
            // A null array and an empty array both mean every element of the category in the
            // active view. The collector is scoped to view.Id, so only elements visible there are
            // returned.
            if (ids == null || ids.Length == 0)
            {
                elements = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(category)
                    .WhereElementIsNotElementType();
            }
            else
            {
                // Explicit ids bypass the category filter, so any element that resolves is tagged,
                // whatever its category. Ids that resolve to nothing are dropped without error.
                elements = ids.Select(id => doc.GetElement(id.ToElementId())).Where(element => element != null);
            }

            var tagged = new List<long>();
            foreach (Element element in elements)
            {
                // Elements with no bounding box in either the view or the model are skipped and
                // not counted, so the returned count can be lower than the number of elements
                // considered.
                XYZ? center = BoundingBoxCenter(element, view);
                if (center == null)
                {
                    _log.Debug($"[Tool.{toolName}] skipped element {element.Id.ToInt64()} (no bounding box).");
                    continue;
                }

                // Rooms get a RoomTag at the center's X and Y. Every other element gets a
                // category-based IndependentTag at the full 3D center, with no leader and
                // horizontal orientation.
                Element tag = element is Room
                    ? doc.Create.NewRoomTag(new LinkElementId(element.Id), new UV(center.X, center.Y), view.Id)
                    : IndependentTag.Create(
                        doc, view.Id, new Reference(element), false,
                        TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, center);
                tagged.Add(tag.Id.ToInt64());
            }

            _log.Debug($"[Tool.{toolName}] tagged={tagged.Count}.");
            return (tagged.Count, tagged.ToArray(), $"Created {tagged.Count} tag(s) in view '{view.Name}'.");
        });
    }

    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, View, (int affected, long[] ids, string summary)> mutate)
    {
        return _executor.RunOnRevitAsync<RevitWriteResult>(app =>
        {
            // A missing document or view throws before the try block, so it leaves the callback as
            // an exception instead of becoming a failed result.
            UIDocument uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
            using Transaction transaction = new Transaction(doc, toolName);
            transaction.Start();
            try
            {
                (int affected, long[] ids, string summary) = mutate(doc, view);
                // A commit that does not end Committed is treated as a failure, and the exception
                // is caught below and reported like any other.
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the transaction during commit.");
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, summary, ids);
            }
            catch (Exception ex)
            {
                // Rollback runs only while the transaction is still open. After a commit attempt
                // the status is no longer Started, so this step is skipped.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                return new RevitWriteResult(false, 0, ex.Message, null);
            }
        });
    }

    private static XYZ? BoundingBoxCenter(Element element, View view)
    {
        // The view-specific box is tried first, then the model box obtained by passing null for
        // the view.
        BoundingBoxXYZ? box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        // Midpoint of the box corners: for Min (0, 0, 0) and Max (10, 4, 8) the center is (5, 2,
        // 4).
        return box == null ? null : (box.Min + box.Max) * 0.5;
    }
}
