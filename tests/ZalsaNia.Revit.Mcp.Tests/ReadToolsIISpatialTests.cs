/*
 * Tests the spatial read tools (rooms, areas, distances, geometry, layers, take-offs, openings and
 * view checks) on a sample house. `SpatialHouse` opens house.json and reads element ids through
 * the Revit API so they can be passed as inputs; results are only ever read through the tool pipe.
 * `ReadToolsIISpatialTests` share one `SpatialHouse` as a class fixture and only read.
 * `ReadToolsIISpatialChangeTests` build a fresh `SpatialHouse` or `AddinSession` in each test,
 * change it with other tools, and read the outcome. Failures are checked with
 * `SpatialHouse.Error`, which expects a `tool_failed` reply.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>The sample house, opened once: ids of its elements (inputs only; results come through the pipe).</summary>
public sealed class SpatialHouse : IDisposable
{
    /// <summary>
    /// Every id list is sorted by id value, and the tests pick elements by index in these lists
    /// (for example, `Walls[0]` is the wall that holds the door).
    /// </summary>
    public SpatialHouse()
    {
        Session = new AddinSession("house.json");
        var doc = Session.Document;
        long[] Ids<T>() => new FilteredElementCollector(doc).OfClass(typeof(T)).Select(e => e.Id.Value).Order().ToArray();
        Walls = Ids<Wall>();
        // Indexing `[0]` throws if the house has no floor; the same holds for the room and the
        // roof type below.
        Floor = Ids<Floor>()[0];
        Room = Ids<Room>()[0];
        var instances = Ids<FamilyInstance>();
        (Door, Window, Desk) = (instances[0], instances[1], instances[2]);
        Levels = Ids<Level>();
        // Views are keyed by name, such as "Level 1" and "{3D}"; `ToDictionary` throws on a
        // repeated view name.
        Views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToDictionary(v => v.Name, v => v.Id.Value);
        Brick = new FilteredElementCollector(doc).OfClass(typeof(Material)).First(m => m.Name == "Brick").Id.Value;
        WallTypes = Ids<WallType>();
        RoofType = Ids<RoofType>()[0];
        // The exterior type's width feeds the expected wall volume and bounds; `Single` throws
        // unless exactly one type has that name.
        ExteriorWidth = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Single(t => t.Name == "Exterior - 300mm").Width;
    }

    public AddinSession Session { get; }
    public long[] Walls { get; }
    public long Floor { get; }
    public long Room { get; }
    public long Door { get; }
    public long Window { get; }
    public long Desk { get; }
    public long[] Levels { get; }
    public Dictionary<string, long> Views { get; }
    public long Brick { get; }
    public long[] WallTypes { get; }
    public long RoofType { get; }
    public double ExteriorWidth { get; }

    /// <summary>
    /// Invokes the tool through the raw client, asserts the `tool_failed` code, and returns the
    /// message.
    /// </summary>
    public static string Error(AddinSession session, string tool, object arguments)
    {
        var response = session.Client.Invoke(tool, arguments);
        Assert.Equal("tool_failed", (string?)response["code"]);
        return (string)response["message"]!;
    }

    /// <summary>
    /// Turns a contour's `Points` into [X, Y, Z] triples in the order given, so they can be
    /// compared exactly with expected corners.
    /// </summary>
    public static double[][] Corners(JToken contour) => contour["Points"]!.Select(p => new[] { (double)p["X"]!, (double)p["Y"]!, (double)p["Z"]! }).ToArray();

    public void Dispose() => Session.Dispose();
}

/// <summary>get_room_*, element area, measuring, volume search, geometry, compound layers, take-offs, openings,
/// floor boundary and verify_view_contains on the sample house (read only).</summary>
public class ReadToolsIISpatialTests(SpatialHouse house) : IClassFixture<SpatialHouse>
{
    private readonly AddinSession _s = house.Session;

    private string Error(string tool, object arguments) => SpatialHouse.Error(_s, tool, arguments);

    [Fact]
    public void Get_room_info_reads_the_room_enclosed_by_the_walls()
    {
        var room = _s.Call("get_room_info", new { roomId = house.Room });
        // Area 600 is the 30 x 20 plan, and perimeter 100 is 2 × (30 + 20).
        Assert.Equal(("Living", "101", 600.0, 100.0, house.Levels[0]),
            ((string)room["Name"]!, (string)room["Number"]!, (double)room["Area"]!, (double)room["Perimeter"]!, (long)room["LevelId"]!));
        // A wall id passed as a room id is reported as not found.
        Assert.Equal($"Room {house.Walls[0]} not found.", Error("get_room_info", new { roomId = house.Walls[0] }));
    }

    [Fact]
    public void Get_room_at_point_finds_the_room_within_its_plan_and_height()
    {
        // (2, 18) lies inside the 0–30 by 0–20 plan. Raising z to 11 takes the point above the
        // room's 10-foot height, and x = 31 is outside the plan. The messages echo the coordinates
        // as given.
        Assert.Equal(house.Room, (long)_s.Call("get_room_at_point", new { x = 2, y = 18, z = 9 })["Id"]!);
        Assert.Equal("No room at point (2, 18, 11).", Error("get_room_at_point", new { x = 2, y = 18, z = 11 }));
        Assert.Equal("No room at point (31, 5, 1).", Error("get_room_at_point", new { x = 31, y = 5, z = 1 }));
    }

    [Fact]
    public void Get_room_boundary_gives_the_walls_corners()
    {
        var loop = Assert.Single(_s.Call("get_room_boundary", new { roomId = house.Room }));
        // One loop, with corners starting at the origin and going counter-clockwise, all at z = 0.
        Assert.Equal(new[] { new[] { 0.0, 0, 0 }, new[] { 30.0, 0, 0 }, new[] { 30.0, 20, 0 }, new[] { 0.0, 20, 0 } }, SpatialHouse.Corners(loop));
        Assert.Equal($"Room {house.Floor} not found.", Error("get_room_boundary", new { roomId = house.Floor }));
    }

    [Fact]
    public void Get_element_area_reads_host_areas_less_inserts_and_room_areas()
    {
        double Area(long id) => (double)_s.Call("get_element_area", new { elementId = id });
        // Wall 0 is 30 x 10 = 300 gross, less the 3 x 7 door, giving 279. Wall 1 is 20 x 10 = 200,
        // less the 3 x 4 window, giving 188.
        Assert.Equal(300 - 3 * 7, Area(house.Walls[0]), 6);   // the door
        Assert.Equal(200 - 3 * 4, Area(house.Walls[1]), 6);   // the window
        Assert.Equal(600, Area(house.Floor), 6);
        Assert.Equal(600, Area(house.Room), 6);               // through the room's "Area"
        // A level has no area parameter; this message differs from the "not found" one for a
        // missing id.
        Assert.Equal($"Element {house.Levels[0]} has no area parameter.", Error("get_element_area", new { elementId = house.Levels[0] }));
        Assert.Equal("Element 999999 not found.", Error("get_element_area", new { elementId = 999999 }));
    }

    [Fact]
    public void Measure_between_elements_uses_location_points_then_box_centres()
    {
        // Walls 0 and 2 are the two 30-foot walls on opposite sides of the 20-foot-deep plan, so
        // they lie 20 apart.
        Assert.Equal(20, (double)_s.Call("measure_between_elements", new { firstId = house.Walls[0], secondId = house.Walls[2] }), 6);
        // The desk and the room's box centre differ by 10 on one axis and 5 on another, so the
        // distance is √125 ≈ 11.18.
        Assert.Equal(Math.Sqrt(10 * 10 + 5 * 5), (double)_s.Call("measure_between_elements", new { firstId = house.Desk, secondId = house.Room }), 6);
        // A material has neither a location nor a box, and the message names that element.
        Assert.Equal($"Element {house.Brick} has no location or bounding box.", Error("measure_between_elements", new { firstId = house.Brick, secondId = house.Room }));
        Assert.Equal("Element 999999 not found.", Error("measure_between_elements", new { firstId = house.Room, secondId = 999999 }));
    }

    [Fact]
    public void Get_elements_in_spatial_volume_lists_the_boxes_it_touches()
    {
        long[] Ids(object box) => _s.Call("get_elements_in_spatial_volume", box).Select(e => (long)e["Id"]!).ToArray();
        // The box straddles the wall-0 line near x = 10. Any overlap counts, so the wall, the door
        // in it, and the room whose box reaches that edge are all listed.
        Assert.Equal(new[] { house.Walls[0], house.Door, house.Room }, Ids(new { minX = 9, minY = -1, minZ = 1, maxX = 11, maxY = 1, maxZ = 2 }));
        Assert.Equal(new[] { house.Desk, house.Room }, Ids(new { minX = 4, minY = 4, minZ = 1, maxX = 6, maxY = 6, maxZ = 2 }));
        Assert.Empty(Ids(new { minX = 40, minY = 40, minZ = 0, maxX = 50, maxY = 50, maxZ = 5 }));
        // `maxItems = 1` cuts the same three hits down to one.
        Assert.Single(Ids(new { minX = 9, minY = -1, minZ = 1, maxX = 11, maxY = 1, maxZ = 2, maxItems = 1 }));
    }

    [Fact]
    public void Get_element_geometry_sums_solids_also_inside_family_instances()
    {
        var wall = _s.Call("get_element_geometry", new { elementId = house.Walls[0] });
        // Wall 0 is a single box solid with 6 faces and 12 edges, and its volume is 30 × 10 ×
        // width. Its bound's maximum Y of half the width puts the wall centred on its line.
        Assert.Equal((1, 6, 12), ((int)wall["SolidCount"]!, (int)wall["FaceCount"]!, (int)wall["EdgeCount"]!));
        Assert.Equal(30 * 10 * house.ExteriorWidth, (double)wall["Volume"]!, 6);
        Assert.Equal((30.0, house.ExteriorWidth / 2, 10.0), ((double)wall["Bounds"]!["Max"]!["X"]!, (double)wall["Bounds"]!["Max"]!["Y"]!, (double)wall["Bounds"]!["Max"]!["Z"]!));
        var desk = _s.Call("get_element_geometry", new { elementId = house.Desk });
        // The desk's solid comes from inside its family instance: 5 × 2.5 × 2.5 = 31.25.
        Assert.Equal((1, 5 * 2.5 * 2.5), ((int)desk["SolidCount"]!, (double)desk["Volume"]!));
        var material = _s.Call("get_element_geometry", new { elementId = house.Brick });
        // An element with no geometry gives a count of 0 and a null `Bounds` instead of an error.
        Assert.Equal((0, JTokenType.Null), ((int)material["SolidCount"]!, material["Bounds"]!.Type));
        Assert.Equal("Element 999999 not found.", Error("get_element_geometry", new { elementId = 999999 }));
    }

    [Fact]
    public void Get_compound_structure_reads_the_layers_of_an_element_or_its_type()
    {
        // Each layer is flattened to "Index:Function:MaterialName:Width", using the JSON values'
        // text.
        string[] Layers(long id) => _s.Call("get_compound_structure", new { elementId = id })
            .Select(l => $"{l["Index"]}:{l["Function"]}:{l["MaterialName"]}:{l["Width"]}").ToArray();
        Assert.Equal(new[] { "0:Finish1:Brick:0.32808", "1:Insulation:Insulation:0.16404", "2:Structure:Concrete:0.49213" }, Layers(house.Walls[0]));
        Assert.Equal(new[] { "0:Structure:Concrete:0.65617" }, Layers(house.Walls[3]));
        // Passing the wall type gives the same layers as the wall that uses it.
        Assert.Equal(Layers(house.Walls[0]), Layers(house.WallTypes[1]));
        Assert.Equal(new[] { "0:Structure:Concrete:0.98425" }, Layers(house.Floor));
        Assert.Equal($"Element {house.Levels[0]} has no compound structure.", Error("get_compound_structure", new { elementId = house.Levels[0] }));
    }

    [Fact]
    public void Get_room_surface_quantities_derive_from_area_perimeter_and_height()
    {
        var q = _s.Call("get_room_surface_quantities", new { roomId = house.Room });
        // Floor and ceiling both take the room area 600. Wall area is perimeter 100 × height 10 =
        // 1000, and volume is 600 × 10 = 6000.
        Assert.Equal((600.0, 600.0, 100 * 10.0, 600 * 10.0), ((double)q["FloorArea"]!, (double)q["CeilingArea"]!, (double)q["WallArea"]!, (double)q["Volume"]!));
        Assert.Equal($"Room {house.Walls[0]} not found.", Error("get_room_surface_quantities", new { roomId = house.Walls[0] }));
    }

    [Fact]
    public void Get_material_quantities_take_off_each_layer()
    {
        var wall = _s.Call("get_material_quantities", new { elementId = house.Walls[0] });
        Assert.Equal(new[] { "Brick", "Insulation", "Concrete" }, wall.Select(m => (string)m["MaterialName"]!));
        // Each layer gets wall 0's net area of 279 (300 − 21), and its volume is that area × the
        // layer width, e.g. 279 × 0.32808 ≈ 91.53.
        Assert.All(wall, m => Assert.Equal(279, (double)m["Area"]!, 6));
        Assert.Equal(279 * 0.32808, (double)wall[0]!["Volume"]!, 6);
        var floor = Assert.Single(_s.Call("get_material_quantities", new { elementId = house.Floor }));
        // The volume is rounded to 6 places first, because tuple equality is exact.
        Assert.Equal(("Concrete", 600.0, 600 * 0.98425), ((string)floor["MaterialName"]!, (double)floor["Area"]!, Math.Round((double)floor["Volume"]!, 6)));
        // The desk has no layers, so the result is an empty list, not an error.
        Assert.Empty(_s.Call("get_material_quantities", new { elementId = house.Desk }));
        Assert.Equal("Element 999999 not found.", Error("get_material_quantities", new { elementId = 999999 }));
    }

    [Fact]
    public void Get_opening_area_multiplies_the_inserts_width_and_height()
    {
        // Width × height, compared exactly: 3 × 7 = 21 for the door and 3 × 4 = 12 for the window.
        Assert.Equal(3 * 7.0, (double)_s.Call("get_opening_area", new { elementId = house.Door }));
        Assert.Equal(3 * 4.0, (double)_s.Call("get_opening_area", new { elementId = house.Window }));
        Assert.Equal($"Element {house.Levels[0]} has no width/height or area.", Error("get_opening_area", new { elementId = house.Levels[0] }));
    }

    [Fact]
    public void Get_floor_boundary_reads_the_top_face()
    {
        // The floor's top face gives the same 30 x 20 corners as the room.
        var loop = Assert.Single(_s.Call("get_floor_boundary", new { floorId = house.Floor }));
        Assert.Equal(new[] { new[] { 0.0, 0, 0 }, new[] { 30.0, 0, 0 }, new[] { 30.0, 20, 0 }, new[] { 0.0, 20, 0 } }, SpatialHouse.Corners(loop));
        Assert.Equal($"Floor {house.Walls[0]} not found.", Error("get_floor_boundary", new { floorId = house.Walls[0] }));
    }

    [Fact]
    public void Verify_view_contains_checks_the_views_scope()
    {
        // Each call checks wall 0 and the door in the named view.
        JToken Verify(string view) => _s.Call("verify_view_contains", new { viewId = house.Views[view], elementIds = new[] { house.Walls[0], house.Door } });
        Assert.Equal("All 2 element(s) present in view 'Level 1'.", (string)Verify("Level 1")["Message"]!);
        Assert.True((bool)Verify("{3D}")["Passed"]!);
        var upstairs = Verify("Level 2");
        // Neither element appears on Level 2, so `Matched` is 0 and the message counts 2 of 2.
        Assert.Equal((false, 0, "2 of 2 element(s) missing from view 'Level 2'."), ((bool)upstairs["Passed"]!, (int)upstairs["Matched"]!, (string)upstairs["Message"]!));
        // The failing ids come back in the order they were passed.
        Assert.Equal(new[] { house.Walls[0], house.Door }, upstairs["FailingElementIds"]!.Select(t => (long)t));
        Assert.Equal("No element ids provided.", Error("verify_view_contains", new { viewId = house.Views["{3D}"], elementIds = Array.Empty<long>() }));
        // A wall id used as a view id is reported as not found.
        Assert.Equal($"View {house.Walls[0]} not found.", Error("verify_view_contains", new { viewId = house.Walls[0], elementIds = new[] { house.Door } }));
    }
}

/// <summary>Roofs, rooms split by separation lines, wall openings, colours and model health: each on its own model.</summary>
public class ReadToolsIISpatialChangeTests
{
    /// <summary>
    /// Returns the first id from the tool's `ElementIds`.
    /// </summary>
    private static long Created(AddinSession session, string tool, object arguments) => (long)session.Call(tool, arguments)["ElementIds"]![0]!;

    /// <summary>
    /// Builds the `{ Points: [{ X, Y, Z }] }` shape that the create tools take and that `Corners`
    /// reads.
    /// </summary>
    private static object Contour(params (double X, double Y, double Z)[] points) => new { Points = points.Select(p => new { p.X, p.Y, p.Z }).ToArray() };

    [Fact]
    public void Get_roof_properties_reads_type_area_slope_and_level()
    {
        // Each test gets a fresh house because it changes the model; `using` disposes the session
        // at the end.
        using var house = new SpatialHouse();
        var s = house.Session;
        var roofLevel = house.Levels[^1];
        var big = Created(s, "create_roof", new { contour = Contour((0, 0, 20), (30, 0, 20), (30, 20, 20), (0, 20, 20)), levelId = roofLevel });
        var small = Created(s, "create_roof", new { contour = Contour((0, 0, 10), (10, 0, 10), (10, 10, 10)), levelId = house.Levels[1] });
        // Parameter values are passed as strings.
        s.Call("modify_element_parameter", new { elementId = big, parameterName = "Base Offset From Level", value = "3" });
        s.Call("modify_element_parameter", new { elementId = big, parameterName = "Slope", value = "0.5" });

        var roof = s.Call("get_roof_properties", new { roofId = big });
        // Area stays at the 30 x 20 footprint of 600 at slope 0.5, and the 3-foot base offset
        // leaves `LevelId` on the roof level.
        Assert.Equal(("Generic - 400mm", 600.0, 0.5, roofLevel), ((string)roof["TypeName"]!, (double)roof["Area"]!, (double)roof["Slope"]!, (long)roof["LevelId"]!));
        roof = s.Call("get_roof_properties", new { roofId = small });
        // The right triangle with 10-foot legs gives 50, and the slope defaults to 0.
        Assert.Equal((50.0, 0.0, house.Levels[1]), ((double)roof["Area"]!, (double)roof["Slope"]!, (long)roof["LevelId"]!));
        Assert.Equal($"Roof {house.Walls[0]} not found.", SpatialHouse.Error(s, "get_roof_properties", new { roofId = house.Walls[0] }));
    }

    [Fact]
    public void Get_roof_compound_structure_takes_a_roof_or_its_type_only()
    {
        using var house = new SpatialHouse();
        var s = house.Session;
        var roof = Created(s, "create_roof", new { contour = Contour((0, 0, 20), (30, 0, 20), (30, 20, 20), (0, 20, 20)), levelId = house.Levels[^1] });
        string[] Layers(long id) => s.Call("get_roof_compound_structure", new { roofId = id }).Select(l => $"{l["Function"]}:{l["MaterialName"]}:{l["Width"]}").ToArray();
        Assert.Equal(new[] { "Insulation:Insulation:0.32808", "Structure:Concrete:0.98425" }, Layers(roof));
        Assert.Equal(Layers(roof), Layers(house.RoofType));
        // A wall and a wall type are refused as "not a roof", while a missing id is "not found".
        Assert.Equal($"Element {house.Walls[0]} is not a roof.", SpatialHouse.Error(s, "get_roof_compound_structure", new { roofId = house.Walls[0] }));
        Assert.Equal($"Element {house.WallTypes[0]} is not a roof.", SpatialHouse.Error(s, "get_roof_compound_structure", new { roofId = house.WallTypes[0] }));
        Assert.Equal("Element 999999 not found.", SpatialHouse.Error(s, "get_roof_compound_structure", new { roofId = 999999 }));
    }

    [Fact]
    public void Rooms_are_bounded_by_the_nearest_walls_and_separation_lines_around_their_point()
    {
        using var house = new SpatialHouse();
        var s = house.Session;
        // The lines close off the strip from x = 20 to x = 30, and the east room is placed at (25,
        // 10) inside it.
        s.Call("create_room_separation_lines", new { contour = Contour((20, 0, 0), (30, 0, 0), (30, 20, 0), (20, 20, 0)) });
        var east = Created(s, "create_room", new { levelId = house.Levels[0], x = 25, y = 10 });
        var outside = Created(s, "create_room", new { levelId = house.Levels[0], x = 50, y = 50 });

        var living = s.Call("get_room_info", new { roomId = house.Room });
        // The living room shrinks to 20 x 20: area 400 and perimeter 80.
        Assert.Equal((400.0, 80.0), ((double)living["Area"]!, (double)living["Perimeter"]!));
        Assert.Equal(east, (long)s.Call("get_room_at_point", new { x = 25, y = 5, z = 1 })["Id"]!);
        Assert.Equal(house.Room, (long)s.Call("get_room_at_point", new { x = 15, y = 5, z = 1 })["Id"]!);
        var loop = Assert.Single(s.Call("get_room_boundary", new { roomId = east }));
        Assert.Equal(new[] { new[] { 20.0, 0, 0 }, new[] { 30.0, 0, 0 }, new[] { 30.0, 20, 0 }, new[] { 20.0, 20, 0 } }, SpatialHouse.Corners(loop));
        var q = s.Call("get_room_surface_quantities", new { roomId = east });
        // The east room is 10 x 20 = 200. Wall area is perimeter 60 × height 10, and volume is 200
        // × 10 = 2000.
        Assert.Equal((200.0, 60 * 10.0, 2000.0), ((double)q["FloorArea"]!, (double)q["WallArea"]!, (double)q["Volume"]!));

        // Not enclosed: no area, no boundary, not found at its own point.
        Assert.Equal(0.0, (double)s.Call("get_room_info", new { roomId = outside })["Area"]!);
        Assert.Empty(s.Call("get_room_boundary", new { roomId = outside }));
        Assert.Equal("No room at point (50, 50, 1).", SpatialHouse.Error(s, "get_room_at_point", new { x = 50, y = 50, z = 1 }));
    }

    [Fact]
    public void A_wall_opening_has_its_computed_area_and_takes_it_from_the_wall()
    {
        using var house = new SpatialHouse();
        var s = house.Session;
        // The corners (20, 20, 2) and (16, 20, 7) span 4 wide and 5 high, giving 20. Wall 2 lies
        // at y = 20 and drops from 300 to 280.
        var opening = Created(s, "create_wall_opening", new { wallId = house.Walls[2], x1 = 20, y1 = 20, z1 = 2, x2 = 16, y2 = 20, z2 = 7 });
        Assert.Equal(4 * 5.0, (double)s.Call("get_opening_area", new { elementId = opening }), 6);
        Assert.Equal(300 - 20.0, (double)s.Call("get_element_area", new { elementId = house.Walls[2] }), 6);
    }

    [Fact]
    public void Doors_and_windows_sized_on_their_type_give_the_types_width_times_height()
    {
        using var s = new AddinSession("stock-inserts.json"); // Width/Height on the types only
        var inserts = new FilteredElementCollector(s.Document).OfClass(typeof(FamilyInstance)).Select(e => e.Id.Value).Order().ToArray();
        Assert.Equal(3 * 7.0, (double)s.Call("get_opening_area", new { elementId = inserts[0] }));
        Assert.Equal(3 * 4.0, (double)s.Call("get_opening_area", new { elementId = inserts[1] }));
        // The two type-sized inserts give 21 + 12 = 33, over a gross exterior area of 300, so the
        // net is 267.
        Assert.Equal(33.0 / (300 - 33.0), (double)s.Call("get_facade_opening_ratio"), 9);
    }

    [Fact]
    public void Verify_elements_colored_compares_the_active_views_surface_colour()
    {
        using var house = new SpatialHouse();
        var s = house.Session;
        s.Call("color_elements", new { elementIds = new[] { house.Walls[0] }, red = 255, green = 0, blue = 0 });
        var both = s.Call("verify_elements_colored", new { elementIds = new[] { house.Walls[0], house.Walls[1] }, red = 255, green = 0, blue = 0 });
        // Only wall 0 was coloured, so 1 of the 2 matches and wall 1 is the failing id.
        Assert.Equal((false, 1, "1 of 2 element(s) not colored as expected."), ((bool)both["Passed"]!, (int)both["Matched"]!, (string)both["Message"]!));
        Assert.Equal(house.Walls[1], (long)Assert.Single(both["FailingElementIds"]!));
        // Out-of-range channels 300 and −5 read as 255 and 0, which matches the red set above.
        Assert.Equal("All 1 element(s) colored RGB(255,0,0).", (string)s.Call("verify_elements_colored", new { elementIds = new[] { house.Walls[0] }, red = 300, green = -5, blue = 0 })["Message"]!);
        Assert.False((bool)s.Call("verify_elements_colored", new { elementIds = new[] { house.Walls[0] }, red = 0, green = 0, blue = 255 })["Passed"]!);
        Assert.Equal("No element ids provided.", SpatialHouse.Error(s, "verify_elements_colored", new { elementIds = Array.Empty<long>(), red = 1, green = 2, blue = 3 }));
    }

    [Fact]
    public void Verify_view_contains_misses_hidden_and_deleted_elements()
    {
        using var house = new SpatialHouse();
        var s = house.Session;
        // Hiding the door here does not remove it from the {3D} view checked below. Deleting the
        // desk removes it from both views.
        s.Call("hide_elements_in_view", new { elementIds = new[] { house.Door } });
        s.Call("delete_elements", new { elementIds = new[] { house.Desk } });
        var plan = s.Call("verify_view_contains", new { viewId = house.Views["Level 1"], elementIds = new[] { house.Walls[0], house.Door, house.Desk } });
        Assert.Equal(new[] { house.Door, house.Desk }, plan["FailingElementIds"]!.Select(t => (long)t));
        var all = s.Call("verify_view_contains", new { viewId = house.Views["{3D}"], elementIds = new[] { house.Walls[0], house.Door, house.Desk } });
        Assert.Equal(house.Desk, (long)Assert.Single(all["FailingElementIds"]!));
    }

    [Fact]
    public void Check_model_health_counts_neither_sheets_nor_schedules_placed_on_them_as_unused_views()
    {
        using var session = new AddinSession();
        // This is the baseline count. The sheet and the schedule placed on it must not change it.
        var unused = (int)session.Call("check_model_health")["UnusedViews"]!;
        var sheet = (long)session.Call("create_sheet", new { number = "A-101" })["ElementIds"]![0]!;
        var schedule = (long)session.Call("create_schedule", new { categoryName = "Walls" })["ElementIds"]![0]!;
        session.Call("place_schedule_on_sheet", new { sheetId = sheet, scheduleId = schedule, x = 0.1, y = 1.5 });
        Assert.Equal(unused, (int)session.Call("check_model_health")["UnusedViews"]!);
    }

    [Fact]
    public void Check_model_health_scores_warnings_in_place_families_imports_unplaced_rooms()
    {
        using (var clean = new AddinSession())
        {
            var health = clean.Call("check_model_health");
            // A fresh session scores 100, grade A, with one recommendation.
            Assert.Equal((100, "A", "Model is in good health."), ((int)health["Score"]!, (string)health["Grade"]!, (string)Assert.Single(health["Recommendations"]!)!));
        }
        using var session = new AddinSession("i6b-health.json");
        var h = session.Call("check_model_health");
        // The tuple order is score, grade, warnings, in-place families, imported CAD, unplaced
        // rooms, detail lines.
        Assert.Equal((89, "B", 3, 1, 2, 2, 1),
            ((int)h["Score"]!, (string)h["Grade"]!, (int)h["Warnings"]!, (int)h["InPlaceFamilies"]!, (int)h["ImportedCad"]!, (int)h["UnplacedRooms"]!, (int)h["DetailLines"]!));
        // Each warning text carries a "count×" prefix, and the counts 2 + 1 add up to the 3
        // warnings.
        Assert.Equal(new[] { "2× Highlighted walls overlap.", "1× Room is not in a properly enclosed region." }, h["TopWarnings"]!.Select(t => (string)t!));
        // Recommendations come for in-place families, imports and unplaced rooms; none appear for
        // warnings or detail lines.
        Assert.Equal(new[] { "Convert 1 in-place families to loadable families.", "Remove or link 2 imported CAD instances.", "Place or delete 2 unplaced rooms." },
            h["Recommendations"]!.Select(t => (string)t!));
    }
}
