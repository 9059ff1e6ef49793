// Stand-in for the Revit API (not Revit): rooms. A room's boundary is found each time from the
// walls and room separation lines of its level: the nearest one hit going +X, -X, +Y and -Y
// from the room's point bounds it (so rooms are taken as rectangles); if one is missing the
// room is not enclosed and its area is 0. A room tag sits in its view at the room's level.
namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>
    /// This stub has no properties, and GetBoundarySegments ignores it. In Revit these options
    /// choose the boundary location, such as finish face or center.
    /// </summary>
    public class SpatialElementBoundaryOptions { }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId; }
        public Curve GetCurve() => _curve;
        public ElementId ElementId { get; }
    }

    public class SpatialElement : Element
    {
        internal SpatialElement(Document document) : base(document) { }
        public Level? Level => Document.GetElement(LevelId) as Level;
        public virtual double Area => 0;
        public virtual double Perimeter => 0;
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty;
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(value);
        }
    }

    public class Room : SpatialElement, IPlaced
    {
        private LocationPoint? _location;

        private Room(Document document) : base(document) { CategoryValue = BuiltInCategory.OST_Rooms; }

        private void Init(ElementId upperLevel)
        {
            AddParameter("Name", StorageType.String, "Room", BuiltInParameter.ROOM_NAME);
            AddParameter("Number", StorageType.String, string.Empty, BuiltInParameter.ROOM_NUMBER);
            AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParameter("Department", StorageType.String, string.Empty, BuiltInParameter.ROOM_DEPARTMENT);
            AddParameter("Occupancy", StorageType.String, string.Empty, BuiltInParameter.ROOM_OCCUPANCY);
            AddParameter("Phase", StorageType.ElementId, Document.Elements.OfType<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId, BuiltInParameter.ROOM_PHASE, isReadOnly: true);
            AddParameter("Upper Limit", StorageType.ElementId, upperLevel, BuiltInParameter.ROOM_UPPER_LEVEL);
            AddParameter("Limit Offset", StorageType.Double, 10.0, BuiltInParameter.ROOM_UPPER_OFFSET);
            AddParameter("Base Offset", StorageType.Double, 0.0, BuiltInParameter.ROOM_LOWER_OFFSET);
            AddParameter("Area", StorageType.Double, null, BuiltInParameter.ROOM_AREA, computed: () => Area, dataType: "autodesk.spec.aec:area-2.0.0");
            AddParameter("Perimeter", StorageType.Double, null, BuiltInParameter.ROOM_PERIMETER, computed: () => Perimeter);
        }

        internal override void ResetAfterClone()
        {
            base.ResetAfterClone();
            _location = _location == null ? null : new LocationPoint(this, _location.Point);
            Init(LevelId);
        }

        internal static Room Create(Document document, Level level, UV point)
        {
            var room = new Room(document);
            room._location = new LocationPoint(room, new XYZ(point.U, point.V, level.Elevation));
            room.Init(level.Id);
            document.AddElement(room);
            room.LevelId = level.Id;
            var number = 1;
            while (document.Elements.OfType<Room>().Any(r => r.Number == number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
            room.Number = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return room;
        }

        public override Location? Location => _location;

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;
            set => get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(value);
        }

        internal double BaseElevation => (Level?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0);

        public double UnboundedHeight
        {
            get
            {
                var upper = Document.GetElement(get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.AsElementId()) as Level ?? Level;
                var top = (upper?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0);
                return Math.Max(0, top - BaseElevation);
            }
        }

        public override double Area => Boundary() is { } b ? Math.Abs(Geometry.GeometryBuilder.SignedArea(b.Select(s => s.Start).ToList())) : 0;
        public override double Perimeter => Boundary()?.Sum(s => s.Start.DistanceTo(s.End)) ?? 0;
        /// <summary>
        /// This stub always gives area times unbounded height. Revit reports a room volume only
        /// when volume computation is turned on.
        /// </summary>
        public double Volume => Area * UnboundedHeight;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var boundary = Boundary();
            if (boundary == null) return new List<IList<BoundarySegment>>();
            return new List<IList<BoundarySegment>> { boundary.Select(s => new BoundarySegment(Line.CreateBound(s.Start, s.End), s.By)).ToList() };
        }

        public bool IsPointInRoom(XYZ point)
        {
            var b = Boundary();
            if (b == null) return false;
            var inPlan = point.X >= b.Min(s => s.Start.X) && point.X <= b.Max(s => s.Start.X) && point.Y >= b.Min(s => s.Start.Y) && point.Y <= b.Max(s => s.Start.Y);
            return inPlan && point.Z >= BaseElevation - 1e-9 && point.Z <= BaseElevation + UnboundedHeight + 1e-9;
        }

        internal static Room? At(Document document, XYZ point) => document.Elements.OfType<Room>().FirstOrDefault(r => r.IsPointInRoom(point));

        /// <summary>The enclosing rectangle (counter-clockwise), or null when the room is not enclosed.</summary>
        internal IReadOnlyList<(XYZ Start, XYZ End, ElementId By)>? Boundary()
        {
            if (_location == null) return null;
            var p = _location.Point;
            var z = BaseElevation;
            var bounds = Document.Elements
                .Where(e => e.LevelId == LevelId && (e is Wall || e is ModelCurve { CategoryValue: BuiltInCategory.OST_RoomSeparationLines }))
                .Select(e => (Curve: e is Wall w ? w.Curve : ((ModelCurve)e).GeometryCurve, e.Id)).ToList();
            (double At, ElementId By)? Hit(bool alongX, int sign)
            {
                (double, ElementId)? best = null;
                foreach (var (curve, id) in bounds)
                {
                    XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                    double ca = alongX ? a.Y : a.X, cb = alongX ? b.Y : b.X, c = alongX ? p.Y : p.X;
                    if (Math.Abs(cb - ca) < 1e-9 || c < Math.Min(ca, cb) - 1e-9 || c > Math.Max(ca, cb) + 1e-9) continue;
                    var t = (c - ca) / (cb - ca);
                    var at = alongX ? a.X + t * (b.X - a.X) : a.Y + t * (b.Y - a.Y);
                    var distance = (at - (alongX ? p.X : p.Y)) * sign;
                    if (distance > 1e-9 && (best == null || distance < Math.Abs(best.Value.Item1 - (alongX ? p.X : p.Y)))) best = (at, id);
                }
                return best;
            }
            if (Hit(true, 1) is not { } east || Hit(true, -1) is not { } west || Hit(false, 1) is not { } north || Hit(false, -1) is not { } south) return null;
            XYZ sw = new(west.At, south.At, z), se = new(east.At, south.At, z), ne = new(east.At, north.At, z), nw = new(west.At, north.At, z);
            return new List<(XYZ, XYZ, ElementId)> { (sw, se, south.By), (se, ne, east.By), (ne, nw, north.By), (nw, sw, west.By) };
        }

        void IPlaced.Apply(Func<XYZ, XYZ> map) => _location?.Apply(map);
    }

    public class RoomTag : Element
    {
        internal RoomTag(Document document, ElementId viewId, Room room, XYZ head) : base(document)
        {
            CategoryValue = BuiltInCategory.OST_RoomTags;
            OwnerViewId = viewId;
            TaggedLocalRoomId = room.Id;
            TagHeadPosition = head;
        }

        public ElementId TaggedLocalRoomId { get; }
        public XYZ TagHeadPosition { get; }
        internal override bool DependsOn(ElementId id) => id == TaggedLocalRoomId || id == OwnerViewId;
    }
}

namespace Autodesk.Revit.DB
{
    public class Phase : Element
    {
        internal Phase(Document document, string name) : base(document) { Name = name; }
    }
}
