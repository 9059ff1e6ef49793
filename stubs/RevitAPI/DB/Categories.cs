// Stand-in for the Revit API (not Revit): built-in categories and parameters, the
// document's categories. A category's id is its BuiltInCategory value.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : int
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Lines = -2000051,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_Ramps = -2000180,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_RoomTags = -2000480,
        OST_WallTags = -2005015,
        OST_Viewports = -2000510,
        OST_Schedules = -2000573,
        OST_Materials = -2000700,
        OST_Dimensions = -2000260,
        OST_RoomSeparationLines = -2000066,
        OST_ProjectInformation = -2003101,
        OST_Sheets = -2003100,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Parking = -2001180,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralFramingSystem = -2001327,
        OST_SWallRectOpening = -2000999,
        OST_StructuralColumns = -2001330,
        OST_Areas = -2003200,
        OST_MEPSpaces = -2003600,
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132,
        OST_Rebar = -2009000,
        OST_RvtLinks = -2001352,
        OST_ImportObjectStyles = -2000900,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        internal static readonly IReadOnlyDictionary<BuiltInCategory, (string Name, CategoryType Type)> Known =
            new Dictionary<BuiltInCategory, (string, CategoryType)>
            {
                [BuiltInCategory.OST_Walls] = ("Walls", CategoryType.Model),
                [BuiltInCategory.OST_Windows] = ("Windows", CategoryType.Model),
                [BuiltInCategory.OST_Doors] = ("Doors", CategoryType.Model),
                [BuiltInCategory.OST_Floors] = ("Floors", CategoryType.Model),
                [BuiltInCategory.OST_Roofs] = ("Roofs", CategoryType.Model),
                [BuiltInCategory.OST_Ceilings] = ("Ceilings", CategoryType.Model),
                [BuiltInCategory.OST_Lines] = ("Lines", CategoryType.Model),
                [BuiltInCategory.OST_Furniture] = ("Furniture", CategoryType.Model),
                [BuiltInCategory.OST_Columns] = ("Columns", CategoryType.Model),
                [BuiltInCategory.OST_Stairs] = ("Stairs", CategoryType.Model),
                [BuiltInCategory.OST_StairsRailing] = ("Railings", CategoryType.Model),
                [BuiltInCategory.OST_GenericModel] = ("Generic Models", CategoryType.Model),
                [BuiltInCategory.OST_Rooms] = ("Rooms", CategoryType.Model),
                [BuiltInCategory.OST_CurtainWallPanels] = ("Curtain Panels", CategoryType.Model),
                [BuiltInCategory.OST_CurtainWallMullions] = ("Curtain Wall Mullions", CategoryType.Model),
                [BuiltInCategory.OST_Ramps] = ("Ramps", CategoryType.Model),
                [BuiltInCategory.OST_Grids] = ("Grids", CategoryType.Annotation),
                [BuiltInCategory.OST_Levels] = ("Levels", CategoryType.Annotation),
                [BuiltInCategory.OST_Views] = ("Views", CategoryType.Annotation),
                [BuiltInCategory.OST_RoomTags] = ("Room Tags", CategoryType.Annotation),
                [BuiltInCategory.OST_WallTags] = ("Wall Tags", CategoryType.Annotation),
                [BuiltInCategory.OST_Viewports] = ("Viewports", CategoryType.Annotation),
                [BuiltInCategory.OST_Schedules] = ("Schedules", CategoryType.Annotation),
                [BuiltInCategory.OST_Materials] = ("Materials", CategoryType.Internal),
                [BuiltInCategory.OST_Dimensions] = ("Dimensions", CategoryType.Annotation),
                [BuiltInCategory.OST_RoomSeparationLines] = ("<Room Separation>", CategoryType.Model),
                [BuiltInCategory.OST_ProjectInformation] = ("Project Information", CategoryType.Model),
                [BuiltInCategory.OST_Sheets] = ("Sheets", CategoryType.Annotation),
                [BuiltInCategory.OST_ElectricalEquipment] = ("Electrical Equipment", CategoryType.Model),
                [BuiltInCategory.OST_ElectricalFixtures] = ("Electrical Fixtures", CategoryType.Model),
                [BuiltInCategory.OST_LightingFixtures] = ("Lighting Fixtures", CategoryType.Model),
                [BuiltInCategory.OST_MechanicalEquipment] = ("Mechanical Equipment", CategoryType.Model),
                [BuiltInCategory.OST_PlumbingFixtures] = ("Plumbing Fixtures", CategoryType.Model),
                [BuiltInCategory.OST_Parking] = ("Parking", CategoryType.Model),
                [BuiltInCategory.OST_StructuralFoundation] = ("Structural Foundations", CategoryType.Model),
                [BuiltInCategory.OST_StructuralFraming] = ("Structural Framing", CategoryType.Model),
                [BuiltInCategory.OST_StructuralFramingSystem] = ("Structural Beam Systems", CategoryType.Model),
                [BuiltInCategory.OST_SWallRectOpening] = ("Rectangular Straight Wall Opening", CategoryType.Model),
                [BuiltInCategory.OST_StructuralColumns] = ("Structural Columns", CategoryType.Model),
                [BuiltInCategory.OST_Areas] = ("Areas", CategoryType.Model),
                [BuiltInCategory.OST_MEPSpaces] = ("Spaces", CategoryType.Model),
                [BuiltInCategory.OST_DuctCurves] = ("Ducts", CategoryType.Model),
                [BuiltInCategory.OST_DuctFitting] = ("Duct Fittings", CategoryType.Model),
                [BuiltInCategory.OST_PipeCurves] = ("Pipes", CategoryType.Model),
                [BuiltInCategory.OST_PipeFitting] = ("Pipe Fittings", CategoryType.Model),
                [BuiltInCategory.OST_CableTray] = ("Cable Trays", CategoryType.Model),
                [BuiltInCategory.OST_Conduit] = ("Conduits", CategoryType.Model),
                [BuiltInCategory.OST_Rebar] = ("Structural Rebar", CategoryType.Model),
                [BuiltInCategory.OST_RvtLinks] = ("RVT Links", CategoryType.Model),
                [BuiltInCategory.OST_ImportObjectStyles] = ("Imports in Families", CategoryType.Model),
            };

        private Category(Document document, BuiltInCategory builtIn)
        {
            Document = document;
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            (Name, CategoryType) = Known.TryGetValue(builtIn, out var known) ? known : (builtIn.ToString(), CategoryType.Model);
        }

        internal Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        /// <summary>
        /// Always null in this stub; in Revit, a subcategory returns its parent category here.
        /// </summary>
        public Category? Parent => null;
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        /// <summary>
        /// In this stub, only walls, floors, roofs and ceilings are cuttable. Revit sets the flag
        /// per category and marks more categories as cuttable, such as structural framing.
        /// </summary>
        public bool IsCuttable => BuiltInCategory is BuiltInCategory.OST_Walls or BuiltInCategory.OST_Floors or BuiltInCategory.OST_Roofs or BuiltInCategory.OST_Ceilings;
        public bool CanAddSubcategory => CategoryType == CategoryType.Model;
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
        /// <summary>
        /// Always empty in this stub, unlike Revit, where many model categories, walls among them,
        /// have subcategories.
        /// </summary>
        public CategoryNameMap SubCategories { get; } = new();
        public Material? Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        public static Category? GetCategory(Document document, BuiltInCategory builtIn) =>
            builtIn == BuiltInCategory.INVALID ? null : document.Settings.Categories.get_Item(builtIn);

        public static Category? GetCategory(Document document, ElementId categoryId) =>
            GetCategory(document, (BuiltInCategory)categoryId.Value);

        internal static Category Create(Document document, BuiltInCategory builtIn) => new(document, builtIn);
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        public int Size => 0;
        public bool IsEmpty => true;
        public IEnumerator<Category> GetEnumerator() => Enumerable.Empty<Category>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> _items;

        internal Categories(Document document)
        {
            _items = Category.Known.Keys.ToDictionary(key => key, key => Category.Create(document, key));
        }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Category? get_Item(BuiltInCategory builtIn) => _items.TryGetValue(builtIn, out var category) ? category : null;
        public Category? get_Item(string name) => _items.Values.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Category> GetEnumerator() => _items.Values.OrderBy(c => c.Name, StringComparer.Ordinal).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }
}
