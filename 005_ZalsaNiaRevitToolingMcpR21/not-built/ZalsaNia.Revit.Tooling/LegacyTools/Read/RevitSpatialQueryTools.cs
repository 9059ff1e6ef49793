 /*
  * Read-only spatial queries over the active document. They look up a room by id or by point,
  * return room boundary points, read an element's area, measure the distance between element
  * centres, and list elements whose bounding boxes meet a box. Each tool runs its lambda on the
  * Revit thread through the executor and gets the document via RequireDocument. A missing input
  * throws InvalidOperationException, and results are mapped into contract records after a debug
  * log line. No transaction is opened. The volume query caps its result count through Clamp, using
  * DefaultLimit and MaxLimit.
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
 
 namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;
 
 /// <summary>
 /// Geometric and spatial query tools. All geometry comes from Revit API calls.
 /// Each method runs on the Revit main thread through the executor.
 /// </summary>
 internal sealed class RevitSpatialQueryTools
 {
     /// <summary>
     /// Used when maxItems is zero or negative, and as that parameter's default.
     /// </summary>
     private const int DefaultLimit = 200;
     /// <summary>
     /// Upper bound applied by Clamp, so no call returns more than 1000 elements.
     /// </summary>
     private const int MaxLimit = 1000;

     private readonly IRevitExecutor _executor;
     private readonly IAgentLog _log;

     public RevitSpatialQueryTools(IRevitExecutor executor, IAgentLog log)
     {
         _executor = executor ?? throw new ArgumentNullException(nameof(executor));
         _log = log ?? throw new ArgumentNullException(nameof(log));
     }

    public Task<RevitRoomInfo> GetRoomInfoAsync(
        [Description("ElementId of the room.")] long roomId)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             // The `as Room` cast means an id naming a non-room element gives the same "not found"
             // error as a missing id.
             Room room = doc.GetElement(roomId.ToElementId()) as Room
                 ?? throw new InvalidOperationException($"Room {roomId} not found.");
             _log.Debug($"[Tool.get_room_info] id={roomId}, area={room.Area}.");
             return ToRoomInfo(room);
         });

    public Task<RevitRoomInfo> GetRoomAtPointAsync(
        [Description("X coordinate (Revit internal feet).")] double x,
        [Description("Y coordinate (Revit internal feet).")] double y,
        [Description("Z coordinate (Revit internal feet).")] double z)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             // A point outside every room yields null, which is turned into an error rather than
             // an empty result.
             Room room = doc.GetRoomAtPoint(new XYZ(x, y, z))
                 ?? throw new InvalidOperationException(
                     $"No room at point ({x}, {y}, {z}).");
             _log.Debug($"[Tool.get_room_at_point] room={room.Id.ToInt64()}.");
             return ToRoomInfo(room);
         });

    public Task<IReadOnlyList<RevitContour>> GetRoomBoundaryAsync(
        [Description("ElementId of the room whose boundary loops to return.")] long roomId)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             Room room = doc.GetElement(roomId.ToElementId()) as Room
                 ?? throw new InvalidOperationException($"Room {roomId} not found.");

             // Default boundary options are used, and a null result is treated as having no loops.
             var loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>();
             // Only each segment's start point is kept. A four-segment rectangular loop yields
             // four corner points with the first not repeated, and loops that end up with no
             // points are dropped.
             var contours = loops
                 .Select(loop => new RevitContour(
                     loop.Select(segment => segment.GetCurve().GetEndPoint(0))
                         .Select(point => new RevitPoint(point.X, point.Y, point.Z))
                         .ToArray()))
                 .Where(contour => contour.Points.Length > 0)
                 .ToList();
             _log.Debug($"[Tool.get_room_boundary] room={roomId}, loops={contours.Count}.");
             return (IReadOnlyList<RevitContour>)contours;
         });

    public Task<double> GetElementAreaAsync(
        [Description("ElementId of the element whose computed area to return (square feet).")] long elementId)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             Element element = doc.GetElement(elementId.ToElementId())
                 ?? throw new InvalidOperationException($"Element {elementId} not found.");
             // The computed host area parameter is preferred, and a parameter named "Area" is the
             // fallback. The value is returned as a raw double in Revit internal units.
             Parameter? area = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED) ?? element.LookupParameter("Area");
             if (area == null)
             {
                 throw new InvalidOperationException($"Element {elementId} has no area parameter.");
             }
             double value = area.AsDouble();
             _log.Debug($"[Tool.get_element_area] id={elementId}, area={value}.");
             return value;
         });

    public Task<double> MeasureBetweenElementsAsync(
        [Description("First element ElementId.")] long firstId,
        [Description("Second element ElementId.")] long secondId)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             Element first = doc.GetElement(firstId.ToElementId())
                 ?? throw new InvalidOperationException($"Element {firstId} not found.");
             Element second = doc.GetElement(secondId.ToElementId())
                 ?? throw new InvalidOperationException($"Element {secondId} not found.");

             double distance = Center(first).DistanceTo(Center(second));
             _log.Debug($"[Tool.measure_between_elements] {firstId}->{secondId} = {distance}.");
             return distance;
         });

    public Task<IReadOnlyList<RevitElementInfo>> GetElementsInSpatialVolumeAsync(
        [Description("Volume minimum corner X (feet).")] double minX,
        [Description("Volume minimum corner Y (feet).")] double minY,
        [Description("Volume minimum corner Z (feet).")] double minZ,
        [Description("Volume maximum corner X (feet).")] double maxX,
        [Description("Volume maximum corner Y (feet).")] double maxY,
        [Description("Volume maximum corner Z (feet).")] double maxZ,
        [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
         => _executor.RunOnRevitAsync(uiApp =>
         {
             var doc = RequireDocument(uiApp);
             // Outline takes the two corners as given; they are passed to
             // BoundingBoxIntersectsFilter, which matches elements whose bounding boxes intersect
             // the box.
             var outline = new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
             var filter = new BoundingBoxIntersectsFilter(outline);

             // Element types are excluded. Take runs in collector order, so when results are
             // truncated this code does not choose which elements are kept.
             var elements = new FilteredElementCollector(doc)
                 .WhereElementIsNotElementType()
                 .WherePasses(filter)
                 .Take(Clamp(maxItems))
                 .Select(element => new RevitElementInfo(
                     element.Id.ToInt64(), element.Name, element.Category?.Name))
                 .ToList();
             _log.Debug($"[Tool.get_elements_in_spatial_volume] count={elements.Count}.");
             return (IReadOnlyList<RevitElementInfo>)elements;
         });

    /// <summary>
    /// Maps a room to its contract record.
    /// </summary>
    private static RevitRoomInfo ToRoomInfo(Room room)
        => new(
            Id: room.Id.ToInt64(),
            Name: room.Name,
            Number: room.Number,
            Area: room.Area,
            Perimeter: room.Perimeter,
            LevelId: room.LevelId is not null && room.LevelId != ElementId.InvalidElementId
                ? room.LevelId.ToInt64()
                : null);

    /// <summary>
    /// Elements with a point location use that point. All others use the midpoint of their model
    /// bounding box: a box from (0,0,0) to (10,4,2) gives (5,2,1).
    /// </summary>
    private static XYZ Center(Element element)
    {
        if (element.Location is LocationPoint point)
        {
            return point.Point;
        }

        // Passing null asks for the model bounding box, not one tied to a view. Elements without
        // one cannot be measured.
        BoundingBoxXYZ box = element.get_BoundingBox(null)
            ?? throw new InvalidOperationException(
                $"Element {element.Id.ToInt64()} has no location or bounding box.");
        return (box.Min + box.Max) * 0.5;
    }
     /// <summary>
     /// Shared guard so every tool fails the same way when no document is open.
     /// </summary>
     private static Document RequireDocument(UIApplication uiApp)
     {
         Document? document = uiApp.ActiveUIDocument?.Document;
         if (document == null)
         {
             throw new InvalidOperationException("No active Revit document.");
         }

         return document;
     }

     private static int Clamp(int value)
     {
         // Examples: 0 or -3 become 200, 50 stays 50, 5000 becomes 1000.
         return value > 0 ? Math.Min(value, MaxLimit) : DefaultLimit;
     }
 }
