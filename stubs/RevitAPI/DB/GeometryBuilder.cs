// Stand-in for the Revit API (not Revit): derives each element's solids, bounding box and
// material quantities from its own data (baseline, profile, type thickness, height ...).
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB.Geometry
{
    internal static class GeometryBuilder
    {
        internal static GeometryElement? GeometryOf(Element element)
        {
            var solids = SolidsOf(element).ToList();
            if (solids.Count == 0) return null;
            // Family instances hold their geometry in a GeometryInstance, as in Revit.
            return element is FamilyInstance
                ? new GeometryElement(new[] { new GeometryInstance(new GeometryElement(solids)) })
                : new GeometryElement(solids);
        }

        internal static BoundingBoxXYZ? BoundingBoxOf(Element element)
        {
            var points = SolidsOf(element).SelectMany(s => s.Base.Concat(s.Base.Select(p => p + new XYZ(0, 0, s.Height)))).ToList();
            if (points.Count == 0)
            {
                var curve = element switch { Grid g => g.Curve, _ => (element.Location as LocationCurve)?.Curve };
                if (curve != null) points.AddRange(new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) });
                else if (element.Location is LocationPoint lp) points.Add(lp.Point);
                else if (element is IndependentTag tag) points.Add(tag.TagHeadPosition);
                else if (element is RoomTag roomTag) points.Add(roomTag.TagHeadPosition);
            }
            return points.Count == 0 ? null : new BoundingBoxXYZ(points);
        }

        private static IEnumerable<Solid> SolidsOf(Element element)
        {
            switch (element)
            {
                case Wall wall when wall.Width > 0 && wall.Height > 0:
                    yield return Band(wall.Curve, wall.Width, wall.BaseElevation, wall.Height, wall.Id);
                    break;
                case CeilingAndFloor slab when slab.Profile.Count > 0 && slab.Thickness > 0:
                    var outline = slab.Profile[0].Points.Select(p => new XYZ(p.X, p.Y, slab.BottomElevation)).ToList();
                    yield return new Solid(outline, slab.Thickness, slab.Id);
                    break;
                case FootPrintRoof roof when roof.Thickness > 0:
                    var z = roof.LevelElevation + roof.BaseOffset;
                    yield return new Solid(roof.Footprint.Select(p => new XYZ(p.X, p.Y, z)).ToList(), roof.Thickness, roof.Id);
                    break;
                case Room room when room.Boundary() is { } boundary && room.UnboundedHeight > 0:
                    yield return new Solid(boundary.Select(s => s.Start).ToList(), room.UnboundedHeight, room.Id);
                    break;
                case Opening opening when opening.Host is Wall host:
                    XYZ a = opening.BoundaryRect[0], b = opening.BoundaryRect[1];
                    if (new XYZ(b.X - a.X, b.Y - a.Y, 0).GetLength() > 1e-6)
                        yield return Band(Line.CreateBound(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0)), host.Width, Math.Min(a.Z, b.Z), Math.Abs(b.Z - a.Z), opening.Id);
                    break;
                // A family instance's solid is a box sized from its type's Width and Height
                // values, with defaults when absent, unlike Revit, which returns the geometry
                // modelled in the family.
                case FamilyInstance instance when instance.Symbol is { } symbol:
                    var width = symbol.Size("Width", 2);
                    var height = symbol.Size("Height", instance.StructuralType == Structure.StructuralType.Beam ? 1 : 3);
                    if (instance.Location is LocationCurve lc && lc.Curve.Length > 1e-6)
                    {
                        var top = Math.Max(lc.Curve.GetEndPoint(0).Z, lc.Curve.GetEndPoint(1).Z);
                        yield return Band(lc.Curve, width, top - height, height, instance.Id);
                    }
                    else if (instance.Location is LocationPoint lp)
                    {
                        // Inserts run along their host wall and are as deep as it is thick.
                        var host = instance.Host as Wall;
                        var along = instance.HandOrientation;
                        var depth = host?.Width ?? symbol.Size("Depth", width);
                        var half = along * (width / 2);
                        yield return Band(Line.CreateBound(lp.Point - half, lp.Point + half), depth, lp.Point.Z, height, instance.Id);
                    }
                    break;
            }
        }

        /// <summary>A box of the given width centred on a (horizontal) line, from z up by height.</summary>
        private static Solid Band(Curve curve, double width, double z, double height, ElementId owner)
        {
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            var d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
            var n = new XYZ(-d.Y, d.X, 0) * (width / 2);
            a = new XYZ(a.X, a.Y, z);
            b = new XYZ(b.X, b.Y, z);
            return new Solid(new List<XYZ> { a - n, b - n, b + n, a + n }, height, owner);
        }

        /// <summary>Area a door, window or opening takes out of its host wall.</summary>
        internal static double InsertArea(Element insert) => insert switch
        {
            Opening o => o.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
            FamilyInstance f when f.Symbol is { } s && f.CategoryValue is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows => s.Size("Width", 3) * s.Size("Height", 7),
            _ => 0,
        };

        /// <summary>Per compound layer: its material, the area it covers and its volume.</summary>
        internal static IEnumerable<(ElementId Material, double Area, double Volume)> MaterialQuantities(Element element)
        {
            if (element is not HostObject host || host.HostType?.GetCompoundStructure() is not { } structure) yield break;
            // Each layer is given the host's one LayerArea and a volume of that area times the
            // layer width, unlike Revit's material quantities, which measure each layer's own
            // geometry.
            var area = host.LayerArea;
            foreach (var layer in structure.GetLayers().Where(l => l.MaterialId != ElementId.InvalidElementId))
                yield return (layer.MaterialId, area, area * layer.Width);
        }

        internal static double SignedArea(IReadOnlyList<XYZ> points)
        {
            var sum = 0.0;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2;
        }

        /// <summary>Area of a planar polygon in any orientation (Newell's method).</summary>
        internal static double PolygonArea3D(IReadOnlyList<XYZ> points)
        {
            var normal = XYZ.Zero;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                normal += a.CrossProduct(b);
            }
            return normal.GetLength() / 2;
        }

        /// <summary>Outer loop's area less the inner loops' (holes).</summary>
        internal static double ProfileArea(IReadOnlyList<CurveLoop> profile) =>
            profile.Count == 0 ? 0 : Math.Max(0, PolygonArea3D(profile[0].Points) - profile.Skip(1).Sum(l => PolygonArea3D(l.Points)));

        /// <summary>At least three curves, each ending where the next starts, enclosing an area.</summary>
        internal static bool IsClosed(IReadOnlyList<Curve> curves)
        {
            if (curves.Count < 3) return false;
            for (var i = 0; i < curves.Count; i++)
                if (curves[i].GetEndPoint(1).DistanceTo(curves[(i + 1) % curves.Count].GetEndPoint(0)) > 1e-6)
                    return false;
            return PolygonArea3D(curves.Select(c => c.GetEndPoint(0)).ToList()) > 1e-9;
        }
    }
}
