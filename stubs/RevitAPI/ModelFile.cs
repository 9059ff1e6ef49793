// Stand-in for the Revit API (not Revit): the stand-in's own model file, plain JSON. A new
// project and every loaded file start from the same template (NewProject); a file adds to it.
// Elements are built through the same public API the tools use (Document.Loading: no transaction).
//
// {
//   "title": "Sample", "isWorkshared": false,
//   "projectInformation": { "Project Name": "..." },
//   "projectPosition": { "eastWest": 0, "northSouth": 0, "elevation": 0, "angle": 0 },
//   "levels": [ { "name": "Level 1", "elevation": 0 } ],
//   "materials": [ { "name": "Brick", "materialClass": "Masonry" } ],
//   "wallTypes" | "floorTypes" | "roofTypes" | "ceilingTypes": [ { "name": "...", "function": "Exterior",
//       "layers": [ { "function": "Structure", "material": "Concrete", "width": 0.5 } ] } ],
//   "families": [ { "name": "Door", "category": "OST_Doors", "inPlace": false, "sizeOnType": false, "referencePlanes": [ "CenterLeftRight", "NotAReference" ],
//       "types": [ { "name": "...", "parameters": { "Width": 3 } } ] } ],
//   "elements": [ { "id": "w1", "class": "Wall|Floor|Ceiling|Roof|FamilyInstance|Room|Grid|ModelLine|RoomSeparationLine|Opening|Pipe",
//       "name": "...", "family": "...", "type": "...", "level": "Level 1", "points": [[x, y, z], ...], "height": 10,
//       "host": "w1", "parameters": { "Comments": "..." } } ],
//   "views": [ { "name": "Level 1", "viewType": "FloorPlan|CeilingPlan|ThreeD", "level": "Level 1" } ], "activeView": "Level 1",
//   "schedules": [ { "name": "Door Schedule", "category": "OST_Doors", "fields": [ "Mark" ] } ],
//   "links": [ { "path": "other.json" } ], "imports": [ { "name": "site.dwg", "level": "Level 1" } ],
//   "warnings": [ { "description": "...", "elements": [ "w1" ] } ]
// }
// A family file (.rfa) is the same format with "isFamily": true, "category": "OST_Doors",
// "familyTypes": [ { "name": "...", "parameters": { "Width": 3 } } ] and
// "familyParameters": [ { "name": "Width", "spec": "autodesk.spec.aec:length-2.0.0", "isInstance": false } ].
// Lengths are in feet, angles in radians.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    internal static class ModelFile
    {
        internal static Document NewProject(Application app) => Loading(new Document(app, "Project1", string.Empty, false), Template);

        internal static Document Load(Application app, string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The model file '{path}' does not exist.");
            var json = JObject.Parse(File.ReadAllText(path));
            var title = (string?)json["title"] ?? Path.GetFileName(path);
            if ((bool?)json["isFamily"] == true)
                return Loading(new Document(app, title, path, true), doc => ReadFamilyDocument(doc, json, Path.GetFileNameWithoutExtension(path)));
            return Loading(new Document(app, title, path, false), doc => { Template(doc); Read(doc, json, Path.GetDirectoryName(path) ?? "."); });
        }

        internal static bool LoadFamily(Document doc, string path, IFamilyLoadOptions options, out Family family)
        {
            family = null!;
            if (!File.Exists(path)) return false;
            var text = File.ReadAllText(path);
            var json = JObject.Parse(text);
            if ((bool?)json["isFamily"] != true) throw new Autodesk.Revit.Exceptions.ArgumentException($"'{Path.GetFileName(path)}' is not a family file.");
            var name = Path.GetFileNameWithoutExtension(path);
            var existing = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null && existing.Source == text) return false; // the same family again: nothing to load
            var overwrite = false;
            if (existing != null && !options.OnFamilyFound(doc.Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == existing), out overwrite))
                return false;
            var loaded = existing ?? AddFamily(doc, name, Category(json["category"]));
            foreach (var type in Items(json["familyTypes"]))
            {
                var symbol = doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == loaded && s.Name == (string?)type["name"]);
                if (symbol == null) AddSymbol(doc, loaded, (string)type["name"]!, type["parameters"] as JObject);
                else if (overwrite) SetParameters(symbol, type["parameters"] as JObject);
            }
            loaded.Source = text;
            family = loaded;
            return true;
        }

        internal static void Save(Document doc, string path)
        {
            var json = doc.IsFamilyDocument ? WriteFamilyDocument(doc) : Write(doc);
            File.WriteAllText(path, json.ToString(Formatting.Indented));
        }

        private static Document Loading(Document doc, Action<Document> build)
        {
            doc.Loading = true;
            try { build(doc); }
            finally { doc.Loading = false; }
            return doc;
        }

        // ---- the template ----------------------------------------------------------------

        private static void Template(Document doc)
        {
            var level1 = Level.Create(doc, 0);
            var level2 = Level.Create(doc, 10);
            level1.Name = "Level 1";
            level2.Name = "Level 2";
            ViewFamilyType.EnsureDefaults(doc);
            doc.AddElement(new Phase(doc, "New Construction"));
            foreach (var (name, cls) in new[] { ("Concrete", "Concrete"), ("Brick", "Masonry"), ("Insulation", "Insulation"), ("Gypsum Board", "Gypsum"), ("Wood", "Wood"), ("Glass", "Glass") })
                Material(doc, name, cls);
            Layer[] L(params (string Function, string Material, double Width)[] layers) => layers.Select(l => new Layer(l.Function, l.Material, l.Width)).ToArray();
            HostType(doc, "wallTypes", "Generic - 200mm", "Interior", L(("Structure", "Concrete", 0.65617)));
            HostType(doc, "wallTypes", "Exterior - 300mm", "Exterior", L(("Finish1", "Brick", 0.32808), ("Insulation", "Insulation", 0.16404), ("Structure", "Concrete", 0.49213)));
            HostType(doc, "floorTypes", "Generic - 300mm", null, L(("Structure", "Concrete", 0.98425)));
            HostType(doc, "roofTypes", "Generic - 400mm", null, L(("Insulation", "Insulation", 0.32808), ("Structure", "Concrete", 0.98425)));
            HostType(doc, "ceilingTypes", "Gypsum 20mm", null, L(("Finish1", "Gypsum Board", 0.06562)));
            // The stub builds this dimension type with a constructor and adds it through
            // AddElement. In Revit, DimensionType has no public constructor, and new dimension
            // types are made by duplicating an existing one.
            doc.AddElement(new DimensionType(doc)).Name = "Linear - 2.5mm Arial";
            Family(doc, "Single-Flush", BuiltInCategory.OST_Doors, ("915 x 2134mm", 3.0, 0.0, 7.0), ("813 x 2134mm", 2.667, 0.0, 7.0));
            Family(doc, "Fixed", BuiltInCategory.OST_Windows, ("0915 x 1220mm", 3.0, 0.0, 4.0));
            Family(doc, "W Shapes", BuiltInCategory.OST_StructuralFraming, ("W12X26", 0.54, 0.0, 1.02), ("W10X12", 0.33, 0.0, 0.83));
            Family(doc, "Desk", BuiltInCategory.OST_Furniture, ("1525 x 762mm", 5.0, 2.5, 2.5));
            var info = doc.ProjectInformation;
            info.LookupParameter("Project Name")!.Set("Project Name");
            info.LookupParameter("Project Number")!.Set("0001");
            var plan = doc.Elements.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan);
            var first = ViewPlan.Create(doc, plan.Id, level1.Id);
            ViewPlan.Create(doc, plan.Id, level2.Id);
            View3D.CreateIsometric(doc, doc.Elements.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional).Id).Name = "{3D}";
            doc.ActiveViewId = first.Id;
        }

        private sealed record Layer(string Function, string Material, double Width);

        private static void Family(Document doc, string name, BuiltInCategory category, params (string Name, double Width, double Depth, double Height)[] types)
        {
            var family = AddFamily(doc, name, category);
            foreach (var t in types)
            {
                var parameters = new JObject { ["Width"] = t.Width, ["Height"] = t.Height };
                if (t.Depth > 0) parameters["Depth"] = t.Depth;
                AddSymbol(doc, family, t.Name, parameters);
            }
        }

        // ---- reading ---------------------------------------------------------------------

        private static void Read(Document doc, JObject json, string folder)
        {
            doc.IsWorkshared = (bool?)json["isWorkshared"] ?? false;
            if (json["projectInformation"] is JObject info) SetParameters(doc.ProjectInformation, info);
            if (json["projectPosition"] is JObject pos)
                doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition((double?)pos["eastWest"] ?? 0, (double?)pos["northSouth"] ?? 0, (double?)pos["elevation"] ?? 0, (double?)pos["angle"] ?? 0));
            foreach (var l in Items(json["levels"]))
            {
                var level = doc.Elements.OfType<Level>().FirstOrDefault(x => x.Name == (string?)l["name"]);
                if (level == null) { level = Level.Create(doc, (double?)l["elevation"] ?? 0); level.Name = (string)l["name"]!; }
                else level.Elevation = (double?)l["elevation"] ?? level.Elevation;
            }
            foreach (var m in Items(json["materials"])) Material(doc, (string)m["name"]!, (string?)m["materialClass"] ?? string.Empty);
            foreach (var key in new[] { "wallTypes", "floorTypes", "roofTypes", "ceilingTypes" })
                foreach (var t in Items(json[key]))
                    HostType(doc, key, (string)t["name"]!, (string?)t["function"], Items(t["layers"]).Select(l => new Layer((string?)l["function"] ?? "Structure", (string?)l["material"] ?? string.Empty, (double?)l["width"] ?? 0)).ToArray());
            foreach (var f in Items(json["families"]))
            {
                var family = doc.Elements.OfType<Family>().FirstOrDefault(x => x.Name == (string?)f["name"]) ?? AddFamily(doc, (string)f["name"]!, Category(f["category"]));
                family.IsInPlace = (bool?)f["inPlace"] ?? family.IsInPlace;
                family.SizeOnType = (bool?)f["sizeOnType"] ?? family.SizeOnType;
                if (f["referencePlanes"] is JArray planes) family.ReferencePlanes = planes.Select(p => Enum.Parse<FamilyInstanceReferenceType>((string)p!)).ToArray();
                foreach (var t in Items(f["types"]))
                    if (!doc.Elements.OfType<FamilySymbol>().Any(s => s.Family == family && s.Name == (string?)t["name"]))
                        AddSymbol(doc, family, (string)t["name"]!, t["parameters"] as JObject);
            }
            foreach (var v in Items(json["views"]))
            {
                if (doc.Elements.OfType<View>().Any(x => x.Name == (string?)v["name"])) continue;
                var viewType = (string?)v["viewType"];
                var family = viewType switch { "CeilingPlan" => ViewFamily.CeilingPlan, "ThreeD" => ViewFamily.ThreeDimensional, _ => ViewFamily.FloorPlan };
                var vft = doc.Elements.OfType<ViewFamilyType>().First(t => t.ViewFamily == family);
                View view = family == ViewFamily.ThreeDimensional ? View3D.CreateIsometric(doc, vft.Id) : ViewPlan.Create(doc, vft.Id, LevelNamed(doc, v["level"])!.Id);
                view.Name = (string)v["name"]!;
            }
            var ids = new Dictionary<string, ElementId>();
            foreach (var e in Items(json["elements"]))
            {
                var element = ReadElement(doc, e, ids);
                if ((string?)e["id"] is { } key) ids[key] = element.Id;
                if (e["parameters"] is JObject parameters) SetParameters(element, parameters);
            }
            foreach (var s in Items(json["schedules"]))
            {
                var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(Category(s["category"])));
                if ((string?)s["name"] is { } name) schedule.Name = name;
                // Each field is added here by its name as a string. Revit's
                // ScheduleDefinition.AddField has no string overload: it takes a SchedulableField,
                // or a ScheduleFieldType together with a parameter id.
                foreach (var field in Items(s["fields"])) schedule.Definition.AddField((string)field!);
            }
            foreach (var l in Items(json["links"]))
            {
                var path = Path.GetFullPath(Path.Combine(folder, (string)l["path"]!));
                // The stub builds the link type and its instance directly from a full path. Revit
                // instead uses RevitLinkType.Create with a ModelPath and RevitLinkOptions, then
                // RevitLinkInstance.Create with the new type's id.
                var type = doc.AddElement(new RevitLinkType(doc, path));
                type.Name = Path.GetFileName(path);
                doc.AddElement(new RevitLinkInstance(doc, type));
            }
            foreach (var i in Items(json["imports"]))
            {
                var import = doc.AddElement(new ImportInstance(doc));
                import.Name = (string?)i["name"] ?? "Import";
                if (LevelNamed(doc, i["level"]) is { } level) import.LevelId = level.Id;
            }
            foreach (var w in Items(json["warnings"]))
                doc.Warnings.Add(new FailureMessage((string?)w["description"] ?? string.Empty, Items(w["elements"]).Select(x => ids.TryGetValue((string)x!, out var id) ? id : ElementId.InvalidElementId).Where(id => id != ElementId.InvalidElementId)));
            if (doc.Elements.OfType<View>().FirstOrDefault(v => v.Name == (string?)json["activeView"]) is { } active) doc.ActiveViewId = active.Id;
        }

        private static Element ReadElement(Document doc, JToken e, Dictionary<string, ElementId> ids)
        {
            var points = Items(e["points"]).Select(p => new XYZ((double)p[0]!, (double)p[1]!, p.Count() > 2 ? (double)p[2]! : 0)).ToList();
            var level = LevelNamed(doc, e["level"]) ?? doc.Elements.OfType<Level>().OrderBy(l => l.Elevation).First();
            Element? Host() => (string?)e["host"] is { } key && ids.TryGetValue(key, out var id) ? doc.GetElement(id) : null;
            T TypeNamed<T>() where T : ElementType => doc.Elements.OfType<T>().FirstOrDefault(t => t.Name == (string?)e["type"]) ?? doc.Elements.OfType<T>().First();
            IList<CurveLoop> Profile() => new List<CurveLoop> { CurveLoop.FromPoints(points) };
            switch ((string?)e["class"])
            {
                case "Wall":
                    return Wall.Create(doc, Line.CreateBound(points[0], points[1]), TypeNamed<WallType>().Id, level.Id, (double?)e["height"] ?? 10, 0, false, false);
                case "Floor": return Floor.Create(doc, Profile(), TypeNamed<FloorType>().Id, level.Id);
                case "Ceiling": return Ceiling.Create(doc, Profile(), TypeNamed<CeilingType>().Id, level.Id);
                case "Roof":
                    var footprint = new CurveArray();
                    foreach (var curve in CurveLoop.FromPoints(points)) footprint.Append(curve);
                    return doc.Create.NewFootPrintRoof(footprint, level, TypeNamed<RoofType>(), out _);
                case "FamilyInstance":
                    var symbol = doc.Elements.OfType<FamilySymbol>().First(s => ((string?)e["family"] == null || s.FamilyName == (string?)e["family"]) && ((string?)e["type"] == null || s.Name == (string?)e["type"]));
                    symbol.Activate();
                    if (points.Count > 1) return doc.Create.NewFamilyInstance(Line.CreateBound(points[0], points[1]), symbol, level, symbol.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming ? StructuralType.Beam : StructuralType.NonStructural);
                    return Host() is { } host ? doc.Create.NewFamilyInstance(points[0], symbol, host, level, StructuralType.NonStructural) : doc.Create.NewFamilyInstance(points[0], symbol, level, StructuralType.NonStructural);
                case "Room":
                    var room = doc.Create.NewRoom(level, new UV(points[0].X, points[0].Y));
                    if ((string?)e["name"] is { } roomName) room.Name = roomName;
                    return room;
                case "Grid":
                    var grid = Grid.Create(doc, Line.CreateBound(points[0], points[1]));
                    if ((string?)e["name"] is { } gridName) grid.Name = gridName;
                    return grid;
                case "ModelLine":
                case "RoomSeparationLine":
                    var d = (points[1] - points[0]).Normalize();
                    var normal = Math.Abs(d.Z) > 0.99 ? XYZ.BasisX : Math.Abs(d.Z) < 1e-9 ? XYZ.BasisZ : d.CrossProduct(XYZ.BasisZ).CrossProduct(d);
                    var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal, points[0]));
                    var line = Line.CreateBound(points[0], points[1]);
                    if ((string?)e["class"] == "ModelLine") return doc.Create.NewModelCurve(line, plane);
                    var lines = new CurveArray();
                    lines.Append(line);
                    return doc.Create.NewRoomBoundaryLines(plane, lines, doc.Elements.OfType<ViewPlan>().First(v => v.LevelId == level.Id)).First();
                case "Opening":
                    return doc.Create.NewOpening(Host() as Wall ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An opening needs a host wall."), points[0], points[1]);
                case "Pipe":
                    // The stub builds a pipe from only a line and a diameter, which defaults to
                    // 0.5 ft, and sets the level afterwards. Revit's Pipe.Create takes a piping
                    // system type id, a pipe type id, a level id and two end points.
                    var pipe = doc.AddElement(new Pipe(doc, Line.CreateBound(points[0], points[1]), (double?)e["diameter"] ?? 0.5));
                    pipe.LevelId = level.Id;
                    pipe.Name = (string?)e["name"] ?? "Pipe";
                    return pipe;
                default:
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"Unknown element class '{e["class"]}' in the model file.");
            }
        }

        private static void ReadFamilyDocument(Document doc, JObject json, string name)
        {
            doc.OwnerFamily = AddFamily(doc, name, Category(json["category"]));
            var manager = doc.FamilyManager!;
            foreach (var p in Items(json["familyParameters"]))
                manager.AddParameter((string)p["name"]!, new ForgeTypeId(string.Empty), new ForgeTypeId((string?)p["spec"] ?? "autodesk.spec.aec:length-2.0.0"), (bool?)p["isInstance"] ?? false);
            foreach (var t in Items(json["familyTypes"]))
            {
                var type = manager.NewType((string)t["name"]!);
                foreach (var (key, value) in t["parameters"] as JObject ?? new JObject()) type.Values[key] = ((JValue)value!).Value;
            }
        }

        // ---- writing ---------------------------------------------------------------------

        private static JObject Write(Document doc)
        {
            string? LevelName(ElementId id) => doc.GetElement(id)?.Name;
            JArray Points(IEnumerable<XYZ> points) => new(points.Select(p => new JArray(p.X, p.Y, p.Z)));
            var position = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            var json = new JObject
            {
                ["title"] = doc.Title,
                ["isWorkshared"] = doc.IsWorkshared,
                ["projectInformation"] = StoredParameters(doc.ProjectInformation),
                ["projectPosition"] = new JObject { ["eastWest"] = position.EastWest, ["northSouth"] = position.NorthSouth, ["elevation"] = position.Elevation, ["angle"] = position.Angle },
                ["levels"] = new JArray(doc.Elements.OfType<Level>().Select(l => new JObject { ["name"] = l.Name, ["elevation"] = l.Elevation })),
                ["materials"] = new JArray(doc.Elements.OfType<Material>().Select(m => new JObject { ["name"] = m.Name, ["materialClass"] = m.MaterialClass })),
            };
            foreach (var (key, type) in new[] { ("wallTypes", typeof(WallType)), ("floorTypes", typeof(FloorType)), ("roofTypes", typeof(RoofType)), ("ceilingTypes", typeof(CeilingType)) })
                json[key] = new JArray(doc.Elements.OfType<HostObjAttributes>().Where(type.IsInstanceOfType).Select(t => new JObject
                {
                    ["name"] = t.Name,
                    ["function"] = (t as WallType)?.Function.ToString(),
                    ["layers"] = new JArray((t.GetCompoundStructure()?.GetLayers() ?? new List<CompoundStructureLayer>()).Select(l => new JObject
                        { ["function"] = l.Function.ToString(), ["material"] = doc.GetElement(l.MaterialId)?.Name, ["width"] = l.Width })),
                }));
            json["families"] = new JArray(doc.Elements.OfType<Family>().Select(f => new JObject
            {
                ["name"] = f.Name,
                ["category"] = f.FamilyCategoryValue.ToString(),
                ["inPlace"] = f.IsInPlace,
                ["sizeOnType"] = f.SizeOnType,
                ["referencePlanes"] = new JArray(f.ReferencePlanes.Select(p => p.ToString())),
                ["types"] = new JArray(doc.Elements.OfType<FamilySymbol>().Where(s => s.Family == f).Select(s => new JObject { ["name"] = s.Name, ["parameters"] = StoredParameters(s) })),
            }));
            var elements = new JArray();
            foreach (var element in doc.Elements)
            {
                var e = new JObject { ["id"] = element.Id.ToString() };
                switch (element)
                {
                    case Wall w: e["class"] = "Wall"; e["points"] = Points(new[] { w.Curve.GetEndPoint(0), w.Curve.GetEndPoint(1) }); e["height"] = w.Height; break;
                    case Floor f: e["class"] = "Floor"; e["points"] = Points(f.Profile[0].Points); break;
                    case Ceiling c: e["class"] = "Ceiling"; e["points"] = Points(c.Profile[0].Points); break;
                    case FootPrintRoof r: e["class"] = "Roof"; e["points"] = Points(r.Footprint); break;
                    case FamilyInstance i:
                        e["class"] = "FamilyInstance";
                        e["family"] = i.Symbol?.FamilyName;
                        e["points"] = Points(i.Location is LocationCurve lc ? new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) } : new[] { ((LocationPoint)i.Location).Point });
                        if (i.Host != null) e["host"] = i.Host.Id.ToString();
                        break;
                    case Room room when room.Location is LocationPoint p: e["class"] = "Room"; e["name"] = room.Name; e["points"] = Points(new[] { p.Point }); break;
                    case Grid g: e["class"] = "Grid"; e["name"] = g.Name; e["points"] = Points(new[] { g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1) }); break;
                    case ModelCurve m:
                        e["class"] = m.CategoryValue == BuiltInCategory.OST_RoomSeparationLines ? "RoomSeparationLine" : "ModelLine";
                        e["points"] = Points(new[] { m.GeometryCurve.GetEndPoint(0), m.GeometryCurve.GetEndPoint(1) });
                        break;
                    case Opening o: e["class"] = "Opening"; e["host"] = o.HostId.ToString(); e["points"] = Points(o.BoundaryRect); break;
                    case Pipe pipe when pipe.Location is LocationCurve pc:
                        e["class"] = "Pipe"; e["name"] = pipe.Name; e["diameter"] = pipe.LookupParameter("Diameter")?.AsDouble();
                        e["points"] = Points(new[] { pc.Curve.GetEndPoint(0), pc.Curve.GetEndPoint(1) });
                        break;
                    default: continue;
                }
                if (element is not Grid and not ModelCurve and not Opening) e["type"] = doc.GetElement(element.GetTypeId())?.Name;
                e["level"] = LevelName(element.LevelId);
                e["parameters"] = StoredParameters(element);
                elements.Add(e);
            }
            json["elements"] = elements;
            json["views"] = new JArray(doc.Elements.OfType<View>().Where(v => !v.IsTemplate && v.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.ThreeD)
                .Select(v => new JObject { ["name"] = v.Name, ["viewType"] = v.ViewType.ToString(), ["level"] = LevelName(v.LevelId) }));
            json["activeView"] = doc.ActiveView?.Name;
            json["schedules"] = new JArray(doc.Elements.OfType<ViewSchedule>().Select(s => new JObject
            {
                ["name"] = s.Name,
                ["category"] = ((BuiltInCategory)s.Definition.CategoryId.Value).ToString(),
                ["fields"] = new JArray(Enumerable.Range(0, s.Definition.GetFieldCount()).Select(i => s.Definition.GetField(i).GetName())),
            }));
            json["links"] = new JArray(doc.Elements.OfType<RevitLinkType>().Select(l => new JObject { ["path"] = l.Path }));
            json["imports"] = new JArray(doc.Elements.OfType<ImportInstance>().Select(i => new JObject { ["name"] = i.Name, ["level"] = LevelName(i.LevelId) }));
            json["warnings"] = new JArray(doc.Warnings.Select(w => new JObject { ["description"] = w.Description, ["elements"] = new JArray(w.FailingElements.Select(id => id.ToString())) }));
            return json;
        }

        private static JObject WriteFamilyDocument(Document doc)
        {
            var manager = doc.FamilyManager!;
            return new JObject
            {
                ["title"] = doc.Title,
                ["isFamily"] = true,
                ["category"] = (doc.OwnerFamily?.FamilyCategoryValue ?? BuiltInCategory.OST_GenericModel).ToString(),
                ["familyParameters"] = new JArray(manager.GetParameters().Select(p => new JObject { ["name"] = p.Definition.Name, ["spec"] = p.Definition.GetDataType().TypeId, ["isInstance"] = p.IsInstance })),
                ["familyTypes"] = new JArray(manager.Types.Select(t => new JObject { ["name"] = t.Name, ["parameters"] = new JObject(t.Values.Select(v => new JProperty(v.Key, v.Value))) })),
            };
        }

        // ---- helpers ---------------------------------------------------------------------

        private static IEnumerable<JToken> Items(JToken? token) => token as JArray ?? new JArray();

        private static BuiltInCategory Category(JToken? token) =>
            Enum.TryParse<BuiltInCategory>((string?)token, out var category) ? category : BuiltInCategory.OST_GenericModel;

        private static Level? LevelNamed(Document doc, JToken? name) => doc.Elements.OfType<Level>().FirstOrDefault(l => l.Name == (string?)name);

        private static void Material(Document doc, string name, string materialClass)
        {
            var material = doc.Elements.OfType<Material>().FirstOrDefault(m => m.Name == name) ?? (Material)doc.GetElement(Autodesk.Revit.DB.Material.Create(doc, name))!;
            material.MaterialClass = materialClass;
        }

        private static void HostType(Document doc, string key, string name, string? function, Layer[] layers)
        {
            // The stub builds the compound structure with a constructor over its layers. Revit has
            // no public constructor for CompoundStructure and builds one with the static
            // CompoundStructure.CreateSimpleCompoundStructure. A layer whose material name matches
            // no material gets InvalidElementId.
            var structure = new CompoundStructure(layers.Select(l => new CompoundStructureLayer(l.Width,
                Enum.TryParse<MaterialFunctionAssignment>(l.Function, out var f) ? f : MaterialFunctionAssignment.Structure,
                doc.Elements.OfType<Material>().FirstOrDefault(m => m.Name == l.Material)?.Id ?? ElementId.InvalidElementId)));
            var existing = doc.Elements.OfType<HostObjAttributes>().FirstOrDefault(t => t.Name == name && KeyOf(t) == key);
            if (existing != null)
            {
                existing.SetCompoundStructure(structure);
                if (existing is WallType wallType && function != null) wallType.Function = function == "Exterior" ? WallFunction.Exterior : WallFunction.Interior;
                return;
            }
            // The stub creates wall, floor, roof and ceiling types with constructors. In Revit
            // these types have no public constructors, and a new one comes from calling Duplicate
            // on an existing type of the same kind.
            HostObjAttributes type = key switch
            {
                "wallTypes" => new WallType(doc, structure, function == "Exterior" ? WallFunction.Exterior : WallFunction.Interior),
                "floorTypes" => new FloorType(doc, structure),
                "roofTypes" => new RoofType(doc, structure),
                _ => new CeilingType(doc, structure),
            };
            doc.AddElement(type).Name = name;
        }

        private static string KeyOf(HostObjAttributes type) => type switch { WallType => "wallTypes", FloorType => "floorTypes", RoofType => "roofTypes", _ => "ceilingTypes" };

        private static Family AddFamily(Document doc, string name, BuiltInCategory category)
        {
            // The stub creates the family directly with a category and then names it. In Revit a
            // Family cannot be constructed through the API: it enters a project only by loading a
            // family file, for example through Document.LoadFamily.
            var family = doc.AddElement(new Family(doc, category));
            family.Name = name;
            return family;
        }

        private static FamilySymbol AddSymbol(Document doc, Family family, string name, JObject? parameters)
        {
            var symbol = doc.AddElement(new FamilySymbol(doc, family));
            symbol.Name = name;
            SetParameters(symbol, parameters);
            return symbol;
        }

        /// <summary>Sets each named parameter (adding it when the element lacks it).</summary>
        private static void SetParameters(Element element, JObject? values)
        {
            foreach (var (name, token) in values ?? new JObject())
            {
                var parameter = element.LookupParameter(name);
                // A missing parameter is added to this one element, with Double storage for JSON
                // integers and floats and String storage for everything else. A Revit element has
                // no call that adds a parameter to it; its parameters come from project or shared
                // parameter bindings, or from its family.
                if (parameter == null)
                {
                    var storage = token!.Type switch { JTokenType.Integer or JTokenType.Float => StorageType.Double, _ => StorageType.String };
                    element.AddParameter(name, storage, storage == StorageType.Double ? (double)token : (string?)token ?? string.Empty);
                    continue;
                }
                if (parameter.IsReadOnly) continue;
                switch (parameter.StorageType)
                {
                    case StorageType.Double: parameter.Set((double)token!); break;
                    case StorageType.Integer: parameter.Set((int)token!); break;
                    case StorageType.String: parameter.Set((string?)token ?? string.Empty); break;
                }
            }
        }

        private static JObject StoredParameters(Element element) => new(element.Parameters
            .Where(p => !p.IsReadOnly && p.StorageType is StorageType.String or StorageType.Double or StorageType.Integer && p.HasValue)
            .GroupBy(p => p.Definition.Name).Select(g => g.First())
            .Select(p => new JProperty(p.Definition.Name, p.StorageType switch { StorageType.String => (JToken)p.AsString()!, StorageType.Integer => p.AsInteger(), _ => p.AsDouble() })));
    }
}
