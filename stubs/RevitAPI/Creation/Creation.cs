// Stand-in for the Revit API (not Revit): the creation factories (document.Create,
// document.FamilyCreate, application.Create). Each new element goes through Document.AddElement.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public ProjectPosition NewProjectPosition(double eastWest, double northSouth, double elevation, double angle) => new(eastWest, northSouth, elevation, angle);
    }

    /// <summary>
    /// This stub's factory has no methods and ignores its document, unlike Revit's
    /// FamilyItemFactory, which creates family geometry such as extrusions.
    /// </summary>
    public class FamilyItemFactory
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) { }
    }

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => Place(location, symbol, null, null, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => Place(location, symbol, null, level, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(location, symbol, host ?? throw new RevitArgumentException("The host is null."), level, structuralType);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Check(symbol);
            var instance = new FamilyInstance(_document, symbol, null, structuralType);
            instance.SetLocation(new LocationCurve(instance, curve));
            _document.AddElement(instance);
            if (level != null) instance.LevelId = level.Id;
            return instance;
        }

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element? host, Level? level, StructuralType structuralType)
        {
            Check(symbol);
            var hosted = symbol.Family.FamilyCategoryValue is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows;
            if (hosted && host is not Wall) throw new RevitArgumentException($"Family '{symbol.FamilyName}' must be placed in a wall.");
            if (host is Wall wall)
            {
                // Inserts sit on the wall's baseline: the point is projected onto it.
                var a = wall.Curve.GetEndPoint(0);
                var d = (wall.Curve.GetEndPoint(1) - a).Normalize();
                var t = (location - a).DotProduct(d);
                if (t < -1e-6 || t > wall.Curve.Length + 1e-6) throw new RevitArgumentException("The point is not on the host wall.");
                var on = a + d * t;
                location = new XYZ(on.X, on.Y, location.Z);
            }
            var instance = new FamilyInstance(_document, symbol, null, structuralType);
            instance.SetLocation(new LocationPoint(instance, location));
            if (host != null) instance.HostId = host.Id;
            _document.AddElement(instance);
            if (level != null) instance.LevelId = level.Id;
            else if (host != null) instance.LevelId = host.LevelId;
            return instance;
        }

        private void Check(FamilySymbol symbol)
        {
            if (symbol == null || symbol.Document != _document) throw new RevitArgumentException("The symbol is not in this document.");
            if (!symbol.IsActive) throw new RevitArgumentException("The symbol is not active.");
        }

        public Room NewRoom(Level level, UV point)
        {
            if (level == null || point == null) throw new RevitArgumentException("The level or point is null.");
            return Room.Create(_document, level, point);
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            if (_document.GetElement(roomId.HostElementId) is not Room room) throw new RevitArgumentException("The element is not a room.");
            if (_document.GetElement(viewId) is not View view || view.ViewType is ViewType.Schedule or ViewType.DrawingSheet)
                throw new RevitArgumentException("The view cannot hold room tags.");
            return _document.AddElement(new RoomTag(_document, view.Id, room, new XYZ(point.U, point.V, room.Level?.Elevation ?? 0)));
        }

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            if (Math.Abs(pntEnd.Z - pntStart.Z) < 1e-6 || new XYZ(pntEnd.X - pntStart.X, pntEnd.Y - pntStart.Y, 0).GetLength() < 1e-6)
                throw new RevitArgumentException("The opening has no width or height.");
            var opening = _document.AddElement(new Opening(_document, wall, pntStart, pntEnd));
            opening.LevelId = wall.LevelId;
            return opening;
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) =>
            NewCurve(geometryCurve, sketchPlane, BuiltInCategory.OST_Lines);

        private ModelCurve NewCurve(Curve curve, SketchPlane sketchPlane, BuiltInCategory category)
        {
            var plane = sketchPlane.GetPlane();
            if (!plane.Contains(curve.GetEndPoint(0)) || !plane.Contains(curve.GetEndPoint(1)))
                throw new RevitArgumentException("The curve does not lie in the sketch plane.");
            var element = curve is Line ? new ModelLine(_document, curve, sketchPlane, category) : new ModelCurve(_document, curve, sketchPlane, category);
            _document.AddElement(element);
            var level = _document.Elements.OfType<Level>().FirstOrDefault(l => Math.Abs(l.Elevation - curve.GetEndPoint(0).Z) < 1e-6);
            if (level != null) element.LevelId = level.Id;
            return element;
        }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            if (view is not ViewPlan) throw new RevitArgumentException("Room boundary lines need a plan view.");
            var result = new ModelCurveArray();
            foreach (var curve in curves) result.Append(NewCurve(curve, sketchPlane, BuiltInCategory.OST_RoomSeparationLines));
            return result;
        }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var curves = footPrint.ToList();
            if (!Autodesk.Revit.DB.Geometry.GeometryBuilder.IsClosed(curves))
                throw new RevitArgumentException("The footprint must be a closed loop of at least three curves enclosing an area.");
            var roof = new FootPrintRoof(_document, curves.Select(c => c.GetEndPoint(0)).ToList());
            roof.SetTypeIdRaw(roofType.Id);
            _document.AddElement(roof);
            roof.LevelId = level.Id;
            // The footprint's sketch lines belong to the roof's sketch, not to the model.
            var plane = SketchPlane.Create(_document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, curves[0].GetEndPoint(0)));
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (var curve in curves) footPrintToModelCurvesMapping.Append(new ModelLine(_document, curve, plane, BuiltInCategory.OST_Lines));
            return roof;
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references.Size < 2 || references.Any(r => _document.GetElement(r.ElementId) == null))
                throw new RevitArgumentException("A dimension needs at least two references to elements of this document.");
            if (references.Any(r => !r.CanMeasureAlong(_document, line.Direction)))
                throw new RevitArgumentException("A reference cannot be dimensioned along the dimension line.");
            var type = _document.Elements.OfType<DimensionType>().FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no dimension type.");
            var dimension = new Dimension(_document, view, line, references);
            dimension.SetTypeIdRaw(type.Id);
            return _document.AddElement(dimension);
        }
    }
}
