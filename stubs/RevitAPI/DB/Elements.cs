// Stand-in for the Revit API (not Revit): model elements (walls, floors, ceilings, roofs, levels,
// grids, model curves, openings), their host types with compound layers, materials and the
// project's information and location. Sizes are derived from each element's own data.
namespace Autodesk.Revit.DB
{
    public enum WallFunction { Interior, Exterior }

    public enum MaterialFunctionAssignment { Structure, Substrate, Insulation, Finish1, Finish2, Membrane }

    public class Color
    {
        private readonly bool _valid;
        private Color() { }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => _valid;
        public static Color InvalidColorValue { get; } = new();
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
        internal CompoundStructureLayer Copy() => new(Width, Function, MaterialId);
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.Select(l => l.Copy()).ToList(); }
        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Copy()).ToList();
        public double GetWidth() => _layers.Sum(l => l.Width);
    }

    public class HostObjAttributes : ElementType
    {
        private CompoundStructure? _structure;
        internal HostObjAttributes(Document document, BuiltInCategory category, string familyName, CompoundStructure? structure) : base(document)
        {
            CategoryValue = category;
            FamilyName = familyName;
            _structure = structure;
            Init();
        }
        private void Init() => AddParameter("Width", StorageType.Double, null, computed: () => Thickness);
        internal override void ResetAfterClone() { base.ResetAfterClone(); Init(); }
        public CompoundStructure? GetCompoundStructure() => _structure == null ? null : new CompoundStructure(_structure.GetLayers());
        public void SetCompoundStructure(CompoundStructure structure)
        {
            var old = _structure;
            Document.Record(() => _structure = old);
            _structure = new CompoundStructure(structure.GetLayers());
        }
        internal double Thickness => _structure?.GetWidth() ?? 0;
    }

    public class WallType : HostObjAttributes
    {
        private WallFunction _function;
        internal WallType(Document document, CompoundStructure structure, WallFunction function) : base(document, BuiltInCategory.OST_Walls, "Basic Wall", structure) { _function = function; }
        public double Width => Thickness;
        public WallFunction Function
        {
            get => _function;
            set { var old = _function; Document.Record(() => _function = old); _function = value; }
        }
    }

    public class FloorType : HostObjAttributes
    {
        internal FloorType(Document document, CompoundStructure structure) : base(document, BuiltInCategory.OST_Floors, "Floor", structure) { }
    }

    public class CeilingType : HostObjAttributes
    {
        internal CeilingType(Document document, CompoundStructure structure) : base(document, BuiltInCategory.OST_Ceilings, "Compound Ceiling", structure) { }
    }

    public class RoofType : HostObjAttributes
    {
        internal RoofType(Document document, CompoundStructure structure) : base(document, BuiltInCategory.OST_Roofs, "Basic Roof", structure) { }
    }

    /// <summary>Walls, floors, ceilings and roofs: the type's compound layers give their materials.</summary>
    public class HostObject : Element
    {
        internal HostObject(Document document, BuiltInCategory category) : base(document) { CategoryValue = category; }
        public override string Name
        {
            get => Document.GetElement(GetTypeId())?.Name ?? base.Name;
            set => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The name of this element cannot be changed; it shows its type's name.");
        }
        internal HostObjAttributes? HostType => Document.GetElement(GetTypeId()) as HostObjAttributes;
        internal double Thickness => HostType?.Thickness ?? 0;
        /// <summary>The area the compound layers cover (a wall's face, a floor's plan area).</summary>
        internal virtual double LayerArea => 0;
        internal double LevelElevation => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;

        internal void AddInstanceParameters()
        {
            AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParameter("Mark", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_MARK);
        }

        internal static void RequireType<T>(Document document, ElementId typeId, string what) where T : ElementType
        {
            if (document.GetElement(typeId) is not T) throw new Autodesk.Revit.Exceptions.ArgumentException($"The type id is not a {what} type.");
        }

        internal static void RequireLevel(Document document, ElementId levelId)
        {
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
        }
    }

    public class Wall : HostObject, IPlaced
    {
        private LocationCurve _location;
        private bool _flipped;

        private Wall(Document document, Curve curve) : base(document, BuiltInCategory.OST_Walls)
        {
            _location = new LocationCurve(this, curve);
            Init(10, 0);
        }

        private void Init(double height, double offset)
        {
            AddInstanceParameters();
            AddParameter("Unconnected Height", StorageType.Double, height, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            AddParameter("Base Offset", StorageType.Double, offset, BuiltInParameter.WALL_BASE_OFFSET);
            AddParameter("Length", StorageType.Double, null, BuiltInParameter.CURVE_ELEM_LENGTH, computed: () => Curve.Length);
            AddParameter("Area", StorageType.Double, null, BuiltInParameter.HOST_AREA_COMPUTED, computed: () => LayerArea, dataType: "autodesk.spec.aec:area-2.0.0");
            AddParameter("Volume", StorageType.Double, null, BuiltInParameter.HOST_VOLUME_COMPUTED, computed: () => LayerArea * Width, dataType: "autodesk.spec.aec:volume-2.0.0");
        }

        internal override void ResetAfterClone()
        {
            base.ResetAfterClone();
            _location = new LocationCurve(this, _location.Curve);
            Init(Height, BaseOffset);
        }

        /// <summary>
        /// structural is ignored in this stub; in Revit true makes the new wall structural.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            RequireType<WallType>(document, wallTypeId, "wall");
            RequireLevel(document, levelId);
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The wall height must be positive.");
            var wall = new Wall(document, curve) { _flipped = flip };
            wall.SetTypeIdRaw(wallTypeId);
            document.AddElement(wall);
            wall.LevelId = levelId;
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)!.Set(height);
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)!.Set(offset);
            return wall;
        }

        public override Location Location => _location;
        internal Curve Curve => _location.Curve;
        public WallType? WallType => Document.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => _flipped;
        public XYZ Orientation
        {
            get
            {
                var d = (Curve.GetEndPoint(1) - Curve.GetEndPoint(0)).Normalize();
                var o = new XYZ(-d.Y, d.X, 0);
                return _flipped ? -o : o;
            }
        }
        internal double Height => get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
        internal double BaseOffset => get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
        internal double BaseElevation => LevelElevation + BaseOffset;

        /// <summary>Doors, windows and openings hosted by this wall.</summary>
        internal IEnumerable<Element> Inserts => Document.Elements.Where(e => e is FamilyInstance f && f.Host == this || e is Opening o && o.Host == this);

        internal override double LayerArea => Math.Max(0, Curve.Length * Height - Inserts.Sum(Geometry.GeometryBuilder.InsertArea));

        void IPlaced.Apply(Func<XYZ, XYZ> map)
        {
            foreach (var insert in Inserts.OfType<IPlaced>().ToList()) insert.Apply(map);
            _location.Apply(map);
        }
    }

    /// <summary>Floors and ceilings: a sketched profile (outer loop first) at their level.</summary>
    public class CeilingAndFloor : HostObject, IPlaced
    {
        internal CeilingAndFloor(Document document, BuiltInCategory category, IList<CurveLoop> profile) : base(document, category)
        {
            Profile = profile.ToList();
            Init();
        }

        internal List<CurveLoop> Profile { get; private set; }

        private void Init()
        {
            AddInstanceParameters();
            AddParameter("Area", StorageType.Double, null, BuiltInParameter.HOST_AREA_COMPUTED, computed: () => LayerArea, dataType: "autodesk.spec.aec:area-2.0.0");
            AddParameter("Perimeter", StorageType.Double, null, BuiltInParameter.HOST_PERIMETER_COMPUTED, computed: () => Profile.Sum(l => l.Sum(c => c.Length)));
            AddParameter("Volume", StorageType.Double, null, BuiltInParameter.HOST_VOLUME_COMPUTED, computed: () => LayerArea * Thickness, dataType: "autodesk.spec.aec:volume-2.0.0");
        }

        internal override void ResetAfterClone() { base.ResetAfterClone(); Init(); }

        internal override double LayerArea => Geometry.GeometryBuilder.ProfileArea(Profile);

        /// <summary>Elevation of the slab's underside.</summary>
        internal virtual double BottomElevation => LevelElevation - Thickness;

        void IPlaced.Apply(Func<XYZ, XYZ> map)
        {
            var old = Profile;
            Document.Record(() => Profile = old);
            Profile = old.Select(l => l.Map(map)).ToList();
        }

        internal static T Create<T>(Document document, T element, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, string what) where T : CeilingAndFloor
        {
            RequireLevel(document, levelId);
            if (profile == null || profile.Count == 0 || profile.Any(l => !Geometry.GeometryBuilder.IsClosed(l.ToList())))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The {what} profile must be closed loops of at least three curves.");
            element.SetTypeIdRaw(typeId);
            document.AddElement(element);
            element.LevelId = levelId;
            return element;
        }
    }

    public class Floor : CeilingAndFloor
    {
        private Floor(Document document, IList<CurveLoop> profile) : base(document, BuiltInCategory.OST_Floors, profile) { }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            RequireType<FloorType>(document, floorTypeId, "floor");
            return Create(document, new Floor(document, profile), profile, floorTypeId, levelId, "floor");
        }
    }

    public class Ceiling : CeilingAndFloor
    {
        private Ceiling(Document document, IList<CurveLoop> profile) : base(document, BuiltInCategory.OST_Ceilings, profile) { }

        /// <summary>Ceilings sit 8 ft above their level (Revit's default height offset).</summary>
        internal override double BottomElevation => LevelElevation + 8.0;

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            RequireType<CeilingType>(document, ceilingTypeId, "ceiling");
            return Create(document, new Ceiling(document, profile), profile, ceilingTypeId, levelId, "ceiling");
        }
    }

    public class RoofBase : HostObject
    {
        internal RoofBase(Document document) : base(document, BuiltInCategory.OST_Roofs) { }
    }

    public class FootPrintRoof : RoofBase, IPlaced
    {
        internal FootPrintRoof(Document document, IReadOnlyList<XYZ> footprint) : base(document)
        {
            Footprint = footprint;
            Init(0);
        }

        internal IReadOnlyList<XYZ> Footprint { get; private set; }

        private void Init(double offset)
        {
            AddInstanceParameters();
            AddParameter("Base Offset From Level", StorageType.Double, offset, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            AddParameter("Slope", StorageType.Double, 0.0, BuiltInParameter.ROOF_SLOPE, dataType: "autodesk.spec.aec:slope-2.0.0");
            AddParameter("Area", StorageType.Double, null, BuiltInParameter.HOST_AREA_COMPUTED, computed: () => LayerArea, dataType: "autodesk.spec.aec:area-2.0.0");
            AddParameter("Volume", StorageType.Double, null, BuiltInParameter.HOST_VOLUME_COMPUTED, computed: () => LayerArea * Thickness, dataType: "autodesk.spec.aec:volume-2.0.0");
        }

        internal override void ResetAfterClone() { base.ResetAfterClone(); Init(BaseOffset); }

        internal double BaseOffset => get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0;
        internal override double LayerArea => Math.Abs(Geometry.GeometryBuilder.SignedArea(Footprint));

        void IPlaced.Apply(Func<XYZ, XYZ> map)
        {
            var old = Footprint;
            Document.Record(() => Footprint = old);
            Footprint = old.Select(map).ToList();
        }
    }

    public class Level : Element
    {
        private Level(Document document) : base(document) { CategoryValue = BuiltInCategory.OST_Levels; }

        public static Level Create(Document document, double elevation)
        {
            var level = new Level(document);
            level.AddParameter("Elevation", StorageType.Double, elevation, BuiltInParameter.LEVEL_ELEV);
            level.AddParameter("Building Story", StorageType.Integer, 1, BuiltInParameter.LEVEL_IS_BUILDING_STORY);
            document.AddElement(level);
            var index = document.Elements.OfType<Level>().Count();
            while (document.Elements.OfType<Level>().Any(l => l.Name == $"Level {index}")) index++;
            level.Name = $"Level {index}";
            return level;
        }

        public double Elevation
        {
            get => get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsDouble() ?? 0;
            set => get_Parameter(BuiltInParameter.LEVEL_ELEV)!.Set(value);
        }

        public override string Name { get => base.Name; set => SetUniqueName<Level>(value, "level"); }
    }

    public class Grid : Element, IPlaced
    {
        private Curve _curve;
        private Grid(Document document, Curve curve) : base(document) { _curve = curve; CategoryValue = BuiltInCategory.OST_Grids; }

        public Curve Curve => _curve;

        public static Grid Create(Document document, Line line)
        {
            var grid = document.AddElement(new Grid(document, line));
            var index = 1;
            while (document.Elements.OfType<Grid>().Any(g => g.Name == index.ToString(System.Globalization.CultureInfo.InvariantCulture))) index++;
            grid.Name = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return grid;
        }

        public override string Name { get => base.Name; set => SetUniqueName<Grid>(value, "grid"); }

        void IPlaced.Apply(Func<XYZ, XYZ> map)
        {
            var old = _curve;
            Document.Record(() => _curve = old);
            _curve = old.Map(map);
        }
    }

    public class CurveElement : Element, IPlaced
    {
        private LocationCurve _location;
        internal CurveElement(Document document, Curve curve, SketchPlane sketchPlane, BuiltInCategory category) : base(document)
        {
            _location = new LocationCurve(this, curve);
            SketchPlane = sketchPlane;
            CategoryValue = category;
        }
        internal override void ResetAfterClone() { base.ResetAfterClone(); _location = new LocationCurve(this, _location.Curve); }
        public override Location Location => _location;
        public Curve GeometryCurve => _location.Curve;
        public SketchPlane SketchPlane { get; }
        void IPlaced.Apply(Func<XYZ, XYZ> map) => _location.Apply(map);
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document document, Curve curve, SketchPlane sketchPlane, BuiltInCategory category) : base(document, curve, sketchPlane, category) { }
    }

    public class ModelLine : ModelCurve
    {
        internal ModelLine(Document document, Curve curve, SketchPlane sketchPlane, BuiltInCategory category) : base(document, curve, sketchPlane, category) { }
    }

    public class ModelCurveArray : ApiArray<ModelCurve>
    {
        public void Append(ModelCurve curve) => Items.Add(curve);
    }

    /// <summary>A rectangular wall opening between two corners (projected onto the wall).</summary>
    public class Opening : Element, IPlaced
    {
        private XYZ _first, _second;
        internal Opening(Document document, Wall host, XYZ first, XYZ second) : base(document)
        {
            CategoryValue = BuiltInCategory.OST_SWallRectOpening;
            HostId = host.Id;
            _first = first;
            _second = second;
            Init();
        }
        private void Init() => AddParameter("Area", StorageType.Double, null, BuiltInParameter.HOST_AREA_COMPUTED,
            computed: () => Math.Sqrt(Math.Pow(_second.X - _first.X, 2) + Math.Pow(_second.Y - _first.Y, 2)) * Math.Abs(_second.Z - _first.Z), dataType: "autodesk.spec.aec:area-2.0.0");
        internal override void ResetAfterClone() { base.ResetAfterClone(); Init(); }
        internal ElementId HostId { get; }
        public Element? Host => Document.GetElement(HostId);
        public IList<XYZ> BoundaryRect => new List<XYZ> { _first, _second };
        internal override bool DependsOn(ElementId id) => id == HostId;
        void IPlaced.Apply(Func<XYZ, XYZ> map)
        {
            var (a, b) = (_first, _second);
            Document.Record(() => (_first, _second) = (a, b));
            (_first, _second) = (map(a), map(b));
        }
    }

    public class Material : Element
    {
        private string _materialClass = string.Empty;
        private Material(Document document) : base(document) { CategoryValue = BuiltInCategory.OST_Materials; }

        public static ElementId Create(Document document, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The material name is empty.");
            var material = document.AddElement(new Material(document));
            material.Name = name;
            return material.Id;
        }

        public override string Name { get => base.Name; set => SetUniqueName<Material>(value, "material"); }

        public string MaterialClass
        {
            get => _materialClass;
            set { var old = _materialClass; Document.Record(() => _materialClass = old); _materialClass = value ?? string.Empty; }
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document)
        {
            CategoryValue = BuiltInCategory.OST_ProjectInformation;
            foreach (var name in new[] { "Project Name", "Project Number", "Client Name", "Project Address", "Project Status", "Project Issue Date", "Building Name", "Author", "Organization Name" })
                AddParameter(name, StorageType.String, string.Empty);
        }
    }

    public class ProjectPosition
    {
        internal ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public class ProjectLocation : Element
    {
        private ProjectPosition _position = new(0, 0, 0, 0);
        internal ProjectLocation(Document document) : base(document) { }
        /// <summary>
        /// Always "Internal" in this stub, and the setter drops the value; in Revit a project
        /// location can be renamed.
        /// </summary>
        public override string Name { get => "Internal"; set { } }
        /// <summary>The stand-in keeps one position (the survey point); the point is not used.</summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new(_position.EastWest, _position.NorthSouth, _position.Elevation, _position.Angle);
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            var old = _position;
            Document.Record(() => _position = old);
            _position = new ProjectPosition(position.EastWest, position.NorthSouth, position.Elevation, position.Angle);
        }
    }
}
