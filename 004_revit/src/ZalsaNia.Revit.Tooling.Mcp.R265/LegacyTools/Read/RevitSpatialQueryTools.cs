/*
 * Answers read-only geometry questions about the active Revit document: room details, the room at
 * a point, room boundary loops, an element's area, the distance between two elements and the
 * elements inside a box. Each public method passes a delegate to the executor and resolves the
 * document through RequireDocument. It then converts Revit objects into plain records or numbers
 * before returning. No transaction is opened. Exceptions for a missing document, element or data
 * are not caught here, so they leave the delegate passed to the executor. Lengths are in feet and
 * areas in square feet.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

/// <summary>MCP tools that query spatial/analytical information from the active Revit document.</summary>
internal sealed class RevitSpatialQueryTools
{
    /// <summary>
    /// Used when the caller asks for zero or fewer items; MaxLimit caps larger requests, as applied
    /// in Clamp.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitSpatialQueryTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Returns areas, perimeter, level and name for an existing room.</summary>
    public Task<RevitRoomInfo> GetRoomInfoAsync([Description("ElementId of the room.")] long roomId) =>
        _executor.RunOnRevitAsync(app =>
        {
            // The type pattern rejects both an unknown id and an element that exists but is not a
            // Room, with the same not-found message.
            if (RequireDocument(app).GetElement(roomId.ToElementId()) is not Room room)
            {
                throw new InvalidOperationException($"Room {roomId} not found.");
            }

            _log.Debug($"[Tool.get_room_info] id={roomId}, area={room.Area}.");
            return ToRoomInfo(room);
        });

    /// <summary>Returns the room that encloses a specific XYZ point.</summary>
    public Task<RevitRoomInfo> GetRoomAtPointAsync(
        [Description("X coordinate (Revit internal feet).")] double x,
        [Description("Y coordinate (Revit internal feet).")] double y,
        [Description("Z coordinate (Revit internal feet).")] double z) =>
        _executor.RunOnRevitAsync(app =>
        {
            // GetRoomAtPoint yields null when no room encloses the point, and that case becomes an
            // exception instead of an empty result.
            if (RequireDocument(app).GetRoomAtPoint(new XYZ(x, y, z)) is not { } room)
            {
                throw new InvalidOperationException($"No room at point ({x}, {y}, {z}).");
            }

            _log.Debug($"[Tool.get_room_at_point] room={room.Id.ToInt64()}.");
            return ToRoomInfo(room);
        });

    /// <summary>Returns the boundary polygon loops for a room.</summary>
    public Task<IReadOnlyList<RevitContour>> GetRoomBoundaryAsync(
        [Description("ElementId of the room whose boundary loops to return.")] long roomId) =>
        _executor.RunOnRevitAsync(app =>
        {
            if (RequireDocument(app).GetElement(roomId.ToElementId()) is not Room room)
            {
                throw new InvalidOperationException($"Room {roomId} not found.");
            }

            // A null result from GetBoundarySegments is treated as having no loops, which gives an
            // empty list.
            var loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>();
            // Each loop is reduced to the start point of each of its segments, so a rectangular
            // room bounded by four segments yields one contour of four corners; loops with no
            // segments are dropped.
            var result = loops
                .Select(loop => new RevitContour(
                    loop.Select(segment => segment.GetCurve().GetEndPoint(0))
                        .Select(point => new RevitPoint(point.X, point.Y, point.Z))
                        .ToArray()))
                .Where(contour => contour.Points.Length > 0)
                .ToList();

            _log.Debug($"[Tool.get_room_boundary] room={roomId}, loops={result.Count}.");
            return (IReadOnlyList<RevitContour>)result;
        });

    /// <summary>Returns the computed area of an element.</summary>
    public Task<double> GetElementAreaAsync(
        [Description("ElementId of the element whose computed area to return (square feet).")] long elementId) =>
        _executor.RunOnRevitAsync(app =>
        {
            var element = RequireDocument(app).GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");

            // The built-in computed-area parameter is preferred and a parameter named "Area" is
            // the fallback; the call fails only when both are absent.
            var areaParam = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED) ?? element.LookupParameter("Area")
                ?? throw new InvalidOperationException($"Element {elementId} has no area parameter.");

            // AsDouble returns the stored value in internal units, so the result is in square feet
            // with no conversion.
            var area = areaParam.AsDouble();
            _log.Debug($"[Tool.get_element_area] id={elementId}, area={area}.");
            return area;
        });

    /// <summary>Measures the distance between the centers of two elements (feet).</summary>
    public Task<double> MeasureBetweenElementsAsync(
        [Description("First element ElementId.")] long firstId,
        [Description("Second element ElementId.")] long secondId) =>
        _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var first = doc.GetElement(firstId.ToElementId())
                ?? throw new InvalidOperationException($"Element {firstId} not found.");
            var second = doc.GetElement(secondId.ToElementId())
                ?? throw new InvalidOperationException($"Element {secondId} not found.");

            var centerA = Center(first);
            var centerB = Center(second);
            var distance = centerA.DistanceTo(centerB);

            _log.Debug($"[Tool.measure_between_elements] {firstId}->{secondId} = {distance}.");
            return distance;
        });

    /// <summary>Returns elements whose bounding box intersects the given axis-aligned volume.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetElementsInSpatialVolumeAsync(
        [Description("Volume minimum corner X (feet).")] double minX,
        [Description("Volume minimum corner Y (feet).")] double minY,
        [Description("Volume minimum corner Z (feet).")] double minZ,
        [Description("Volume maximum corner X (feet).")] double maxX,
        [Description("Volume maximum corner Y (feet).")] double maxY,
        [Description("Volume maximum corner Z (feet).")] double maxZ,
        [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit) =>
        _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // The min and max corners form an axis-aligned box, and the filter passes elements
            // whose bounding boxes intersect it.
            var outline = new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
            var filter = new BoundingBoxIntersectsFilter(outline);

            // Element types are excluded so that only instances are listed, and Take stops
            // enumeration once the clamped limit is reached, so collector order decides which
            // elements are returned.
            var items = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .Take(Clamp(maxItems))
                .Select(element => new RevitElementInfo(
                    element.Id.ToInt64(),
                    element.Name,
                    element.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_elements_in_spatial_volume] count={items.Count}.");
            return (IReadOnlyList<RevitElementInfo>)items;
        });

    private static RevitRoomInfo ToRoomInfo(Room room)
    {
        // A room without a valid level reports null instead of an invalid id value.
        var levelId = room.LevelId != null && room.LevelId != ElementId.InvalidElementId
            ? room.LevelId.ToInt64() as long?
            : null;

        return new RevitRoomInfo(
            room.Id.ToInt64(),
            room.Name,
            room.Number,
            room.Area,
            room.Perimeter,
            levelId);
    }

    /// <summary>
    /// Point-based elements use their insertion point, and all other elements fall back to the
    /// middle of their model bounding box.
    /// </summary>
    private static XYZ Center(Element element)
    {
        if (element.Location is LocationPoint point)
        {
            return point.Point;
        }

        // Example of the fallback: Min (0, 0, 0) and Max (10, 4, 2) give a center of (5, 2, 1).
        var box = element.get_BoundingBox(null)
            ?? throw new InvalidOperationException($"Element {element.Id.ToInt64()} has no location or bounding box.");
        return (box.Min + box.Max) * 0.5;
    }

    private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
    {
        // Shared by every tool in this class; a missing active UI document or document becomes an
        // InvalidOperationException.
        return app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
    }

    private static int Clamp(int value)
    {
        // Zero or negative values become DefaultLimit and values above MaxLimit are capped: -1
        // gives 200, 50 stays 50 and 5000 gives 1000.
        return value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
    }
}
