// Stand-in for the Revit API (not Revit): points, curves, planes, solids and locations.
// Geometry is immutable; solids are prisms built from each element's own data (GeometryBuilder).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new(0, 0, 0);
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public override string ToString() => FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
        // Rotation about a vertical or general axis through a point (Rodrigues).
        internal XYZ RotateAbout(XYZ origin, XYZ axis, double angle)
        {
            var k = axis.Normalize();
            var v = this - origin;
            var r = v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            return origin + r;
        }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        internal abstract Curve Map(Func<XYZ, XYZ> map);
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An endpoint is null.");
            // The short-curve limit is a fixed number here, while Revit checks against its own
            // short curve tolerance, which Application.ShortCurveTolerance reports.
            if (endpoint1.DistanceTo(endpoint2) < 0.00256)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_end);
        public XYZ Direction => (_end - _start).Normalize();
        public XYZ Origin => _start;
        internal override Curve Map(Func<XYZ, XYZ> map) => new Line(map(_start), map(_end));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();
        public CurveLoop() { }
        internal CurveLoop(IEnumerable<Curve> curves) { _curves.AddRange(curves); }
        /// <summary>
        /// Adds the curve without checking that it starts where the previous curve ends; Revit's
        /// CurveLoop.Append throws when the curve is not contiguous with the loop.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        internal IReadOnlyList<XYZ> Points => _curves.Select(c => c.GetEndPoint(0)).ToList();
        internal static CurveLoop FromPoints(IReadOnlyList<XYZ> points) =>
            new(points.Select((p, i) => (Curve)Line.CreateBound(p, points[(i + 1) % points.Count])));
        internal CurveLoop Map(Func<XYZ, XYZ> map) => new(_curves.Select(c => c.Map(map)));
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : ApiArray<Curve>
    {
        public void Append(Curve curve) => Items.Add(curve);
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is a zero vector.");
            return new Plane(normal, origin);
        }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        internal bool Contains(XYZ point) => Math.Abs((point - Origin).DotProduct(Normal)) < 1e-6;
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, Face? face = null) { ElementId = id; Face = face; }
        public ElementId ElementId { get; }
        internal Face? Face { get; }
        /// <summary>The type of the family reference plane this refers to, if it refers to one.</summary>
        internal FamilyInstanceReferenceType? PlaneType { get; init; }

        /// <summary>Whether a dimension along the direction can measure to it: never to a plane that is not a
        /// reference, and to a centre plane only when it crosses the line.</summary>
        internal bool CanMeasureAlong(Document document, XYZ direction) => PlaneType switch
        {
            null => true,
            FamilyInstanceReferenceType.NotAReference => false,
            var type => document.GetElement(ElementId) is FamilyInstance instance
                && Math.Abs((type == FamilyInstanceReferenceType.CenterLeftRight ? instance.HandOrientation : instance.FacingOrientation).DotProduct(direction)) > 1e-6,
        };
    }

    public class ReferenceArray : ApiArray<Reference>
    {
        public void Append(Reference reference) => Items.Add(reference);
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        internal Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
    }

    public class EdgeArray : ApiArray<Edge>
    {
        internal EdgeArray(IEnumerable<Edge> items) : base(items) { }
    }

    public class Face : GeometryObject
    {
        internal Face(IReadOnlyList<XYZ> outline) { Outline = outline; }
        internal IReadOnlyList<XYZ> Outline { get; }
        public Reference? Reference { get; internal set; }
        public double Area => Geometry.GeometryBuilder.PolygonArea3D(Outline);
        public IList<CurveLoop> GetEdgesAsCurveLoops() => new List<CurveLoop> { CurveLoop.FromPoints(Outline) };
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(IReadOnlyList<XYZ> outline, XYZ normal) : base(outline) { FaceNormal = normal; }
        public XYZ FaceNormal { get; }
    }

    public class FaceArray : ApiArray<Face>
    {
        internal FaceArray(IEnumerable<Face> items) : base(items) { }
    }

    /// <summary>A solid prism: a planar polygon extruded along +Z.</summary>
    public class Solid : GeometryObject
    {
        internal Solid(IReadOnlyList<XYZ> basePolygon, double height, ElementId owner)
        {
            Base = basePolygon;
            Height = height;
            var up = new XYZ(0, 0, height);
            var top = basePolygon.Select(p => p + up).ToList();
            var faces = new List<Face>
            {
                new PlanarFace(top, XYZ.BasisZ),
                new PlanarFace(basePolygon.Reverse().ToList(), -XYZ.BasisZ),
            };
            var ccw = Geometry.GeometryBuilder.SignedArea(basePolygon) >= 0;
            for (var i = 0; i < basePolygon.Count; i++)
            {
                var a = basePolygon[i];
                var b = basePolygon[(i + 1) % basePolygon.Count];
                var d = (b - a).Normalize();
                var normal = ccw ? new XYZ(d.Y, -d.X, 0) : new XYZ(-d.Y, d.X, 0);
                faces.Add(new PlanarFace(new List<XYZ> { a, b, b + up, a + up }, normal));
            }
            // Every face gets a reference here whatever Options.ComputeReferences says; in Revit,
            // Face.Reference is null unless the geometry was fetched with ComputeReferences set to
            // true.
            foreach (var face in faces) face.Reference = new Reference(owner, face);
            Faces = new FaceArray(faces);
            var edges = new List<Edge>();
            for (var i = 0; i < basePolygon.Count; i++)
            {
                var a = basePolygon[i];
                var b = basePolygon[(i + 1) % basePolygon.Count];
                edges.Add(new Edge(Line.CreateBound(a, b)));
                edges.Add(new Edge(Line.CreateBound(a + up, b + up)));
                edges.Add(new Edge(Line.CreateBound(a, a + up)));
            }
            Edges = new EdgeArray(edges);
        }
        internal IReadOnlyList<XYZ> Base { get; }
        internal double Height { get; }
        public FaceArray Faces { get; }
        public EdgeArray Edges { get; }
        public double Volume => Geometry.GeometryBuilder.PolygonArea3D(Base) * Height;
    }

    public class GeometryElement : ApiArray<GeometryObject>
    {
        internal GeometryElement(IEnumerable<GeometryObject> items) : base(items) { }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        /// <summary>
        /// Returns the stored geometry unchanged; GeometryBuilder builds it already in model
        /// coordinates, whereas Revit applies the instance's transform to the symbol geometry.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View? View { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        internal BoundingBoxXYZ(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public abstract class Location
    {
        internal Location(Element owner) { Owner = owner; }
        internal Element Owner { get; }
        public bool Move(XYZ translation) { Apply(p => p + translation); return true; }
        public bool Rotate(Line axis, double angle)
        {
            Apply(p => p.RotateAbout(axis.Origin, axis.Direction, angle));
            return true;
        }
        internal abstract void Apply(Func<XYZ, XYZ> map);
    }

    public class LocationPoint : Location
    {
        private XYZ _point;
        private double _rotation;
        internal LocationPoint(Element owner, XYZ point) : base(owner) { _point = point; }
        public XYZ Point
        {
            get => _point;
            set { var old = _point; Owner.Document.Record(() => _point = old); _point = value; }
        }
        public double Rotation => _rotation;
        internal override void Apply(Func<XYZ, XYZ> map)
        {
            var before = _point;
            Point = map(_point);
            var dir = map(before + XYZ.BasisX) - map(before);
            var oldRotation = _rotation;
            Owner.Document.Record(() => _rotation = oldRotation);
            _rotation = oldRotation + Math.Atan2(dir.Y, dir.X);
        }
    }

    public class LocationCurve : Location
    {
        private Curve _curve;
        internal LocationCurve(Element owner, Curve curve) : base(owner) { _curve = curve; }
        public Curve Curve
        {
            get => _curve;
            set { var old = _curve; Owner.Document.Record(() => _curve = old); _curve = value; }
        }
        internal override void Apply(Func<XYZ, XYZ> map) => Curve = _curve.Map(map);
    }

    public class SketchPlane : Element
    {
        private SketchPlane(Document document, Plane plane) : base(document) { Plane = plane; }
        internal Plane Plane { get; }
        public Plane GetPlane() => Plane;
        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane(document, plane));
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
            Transform(document, elementId, p => p + translation);

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) =>
            Transform(document, elementId, p => p.RotateAbout(axis.Origin, axis.Direction, angle));

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementIds, XYZ translation)
        {
            var copies = new List<ElementId>();
            foreach (var id in elementIds)
            {
                var element = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not in the document.");
                if (element is ElementType || element is not IPlaced) throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} cannot be copied.");
                var copy = element.CloneAsNew();
                ((IPlaced)copy).Apply(p => p + translation);
                copies.Add(copy.Id);
            }
            return copies;
        }

        private static void Transform(Document document, ElementId id, Func<XYZ, XYZ> map)
        {
            var element = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not in the document.");
            if (element is not IPlaced placed || element.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} cannot be moved.");
            placed.Apply(map);
        }
    }

    /// <summary>Stand-in only: an element whose placement can be moved, rotated and copied.</summary>
    internal interface IPlaced
    {
        void Apply(Func<XYZ, XYZ> map);
    }
}
