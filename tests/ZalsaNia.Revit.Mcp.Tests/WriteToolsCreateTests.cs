/*
 * Runs the add-in's create and write tools inside an AddinSession and checks each effect by
 * reading it back through a different read tool. Each test opens its own session, either empty or
 * built from a named model file, and disposes it at the end. Calls go through s.Call with an
 * anonymous object whose lower-case property names form the tool's arguments, and they return JSON
 * that the helpers at the bottom unpack. The last three tests cover rules shared by several tools:
 * parameter name lookup, parsing values by storage type, and rollback of a whole call when any
 * part of it fails.
 */
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>Issue 7, first half: the create and write tools, each read back through another tool.</summary>
public class WriteToolsCreateTests
{
    // ---- one test a tool ----------------------------------------------------------------

    [Fact]
    public void Create_point_based_elements_places_instances_at_the_points_on_the_level()
    {
        using var s = new AddinSession();
        var desk = Symbol(s, "Desk");
        var level2 = Level(s, "Level 2");
        // The second point carries Z 1. Level 2 sits at elevation 10, so this tests whether the Z
        // given is kept.
        var r = Ok(s.Call("create_point_based_elements", new { familyTypeId = desk, points = new[] { P(2, 2), P(10, 3, 1) }, levelId = level2 }));

        Assert.Equal(2, (int)r["AffectedCount"]!);
        Assert.Equal("Created 2 instance(s) of '1525 x 762mm'.", (string?)r["Message"]);
        Assert.Equal(level2, (long)s.Call("get_element_info", new { elementId = Id(r, 1) })["LevelId"]!);
        // The minimum corner lies 2.5 ft and 1.25 ft short of the point (10, 3) in X and Y, which
        // shows the point is the desk's plan centre. Z stays at 1 and is not lifted to the level's
        // elevation.
        AssertPoint(s.Call("get_bounding_box", new { elementId = Id(r, 1) })["Min"]!, 7.5, 1.75, 1);
        // A level id is a valid element id but not a family type, so the lookup fails on the kind
        // of element and not on its absence.
        Fails(s.Call("create_point_based_elements", new { familyTypeId = level2, points = new[] { P(0, 0) } }), $"Family type {level2} not found.");
    }

    [Fact]
    public void Create_line_based_elements_makes_walls_on_the_level_and_beams_from_symbols()
    {
        using var s = new AddinSession();
        var wallType = SystemType(s, "Walls", "Generic - 200mm");
        var level2 = Level(s, "Level 2");
        var walls = Ok(s.Call("create_line_based_elements", new { familyTypeId = wallType, segments = new[] { Seg(0, 0, 20, 0, 3), Seg(20, 0, 20, 8, 3) }, levelId = level2 }));
        var beam = Ok(s.Call("create_line_based_elements", new { familyTypeId = Symbol(s, "W12X26"), segments = new[] { Seg(0, 0, 12, 0, 10) } }));

        Assert.Equal(2, Matches(s, "Walls").Count());
        var box = s.Call("get_bounding_box", new { elementId = Id(walls, 1) });
        // The 200 mm type gives a half-width of 0.328085 ft on each side of the baseline at x 20,
        // so 20 - 0.328085 = 19.671915. The box runs from Z 10 to Z 20.
        AssertPoint(box["Min"]!, 19.671915, 0, 10); // Z 3 projected to the level's elevation
        AssertPoint(box["Max"]!, 20.328085, 8, 20);
        Assert.Equal(Id(beam), (long)Matches(s, "Structural Framing").Single()["Id"]!);
        var floorType = SystemType(s, "Floors", "Generic - 300mm");
        // A floor type is a system type that is neither of the two accepted kinds, so the call is
        // rejected.
        Fails(s.Call("create_line_based_elements", new { familyTypeId = floorType, segments = new[] { Seg(0, 0, 5, 0) } }), "is neither a WallType nor a FamilySymbol");
    }

    /// <summary>
    /// Reading the beam-only "Start Level Offset" parameter shows the symbol was placed as a
    /// structural beam and not as a plain family instance.
    /// </summary>
    [Fact]
    public void Create_line_based_elements_places_a_framing_symbol_as_a_structural_beam()
    {
        using var s = new AddinSession();
        var beam = Ok(s.Call("create_line_based_elements", new { familyTypeId = Symbol(s, "W12X26"), segments = new[] { Seg(0, 0, 12, 0, 10) } }));
        Assert.Equal("0", Param(s, Id(beam), "Start Level Offset")); // a structural beam's own parameter
    }

    [Fact]
    public void Create_surface_based_elements_makes_one_floor_per_contour()
    {
        using var s = new AddinSession();
        var floorType = SystemType(s, "Floors", "Generic - 300mm");
        var level2 = Level(s, "Level 2");
        // The second contour has only three points. The tool closes it into a triangle, so its
        // area is 10 × 5 / 2 = 25.
        var r = Ok(s.Call("create_surface_based_elements", new
        {
            floorTypeId = floorType,
            contours = new[] { Contour(P(0, 0), P(20, 0), P(20, 10), P(0, 10)), Contour(P(30, 0), P(40, 0), P(40, 5)) },
            levelId = level2,
        }));

        // The rectangle measures 20 × 10 = 200, compared to 6 decimal places.
        Assert.Equal(200.0, (double)s.Call("get_element_area", new { elementId = Id(r, 0) }), 6);
        Assert.Equal(25.0, (double)s.Call("get_element_area", new { elementId = Id(r, 1) }), 6);
        Assert.Equal(level2, (long)s.Call("get_element_info", new { elementId = Id(r, 1) })["LevelId"]!);
        var wallType = SystemType(s, "Walls", "Generic - 200mm");
        // A wall type id is rejected as a floor type, which shows that the id's kind is checked
        // and not just its existence.
        Fails(s.Call("create_surface_based_elements", new { floorTypeId = wallType, contours = new[] { Contour(P(0, 0), P(1, 0), P(1, 1)) } }), $"Floor type {wallType} not found.");
    }

    [Fact]
    public void Modify_element_parameter_sets_the_value_read_back_by_get_element_parameters()
    {
        // "house.json" supplies a model whose first wall has the Comments value "south".
        using var s = new AddinSession("house.json");
        var wall = (long)Matches(s, "Walls")[0]!["Id"]!;
        Assert.Equal("south", Param(s, wall, "Comments"));

        var r = Ok(s.Call("modify_element_parameter", new { elementId = wall, parameterName = "Comments", value = "north" }));

        Assert.Equal($"Set 'Comments' on element {wall}.", (string?)r["Message"]);
        Assert.Equal("north", Param(s, wall, "Comments"));
        Fails(s.Call("modify_element_parameter", new { elementId = 999999L, parameterName = "Comments", value = "x" }), "Element 999999 not found.");
    }

    [Fact]
    public void Delete_elements_removes_the_elements_and_their_hosted_inserts()
    {
        using var s = new AddinSession("house.json");
        var south = (long)Matches(s, "Walls")[0]!["Id"]!; // hosts the door

        // One id exists and one does not. The missing id does not fail the call, and an
        // AffectedCount of 2 is asserted for this request.
        var r = Ok(s.Call("delete_elements", new { elementIds = new[] { south, 999999L } }));

        Assert.Equal(2, (int)r["AffectedCount"]!);
        // Removing one wall leaves 3 walls. The door hosted in it goes with it, while the window,
        // which lives in another wall, remains.
        Assert.Equal(3, Matches(s, "Walls").Count());
        Assert.Empty(Matches(s, "Doors"));
        Assert.Single(Matches(s, "Windows"));
    }

    [Fact]
    public void Color_elements_overrides_the_colour_in_the_active_view()
    {
        using var s = new AddinSession("house.json");
        var walls = Matches(s, "Walls").Select(w => (long)w["Id"]!).ToArray();

        var r = Ok(s.Call("color_elements", new { elementIds = new[] { walls[0], walls[1], 999999L }, red = 300, green = 0, blue = 10 }));

        Assert.Equal("Colored 2 element(s) in view 'Level 1'.", (string?)r["Message"]);
        Assert.True((bool)s.Call("verify_elements_colored", new { elementIds = walls.Take(2), red = 255, green = 0, blue = 10 })["Passed"]!);
        // Only walls[1] and walls[2] are checked. walls[1] was coloured but walls[2] was not, so
        // walls[2] is the single failing id.
        Assert.Equal(new[] { walls[2] }, s.Call("verify_elements_colored", new { elementIds = walls.Skip(1).Take(2), red = 255, green = 0, blue = 10 })["FailingElementIds"]!.Select(t => (long)t));
    }

    [Fact]
    public void Create_level_adds_levels_listed_by_get_all_levels()
    {
        using var s = new AddinSession();
        var named = Ok(s.Call("create_level", new { elevation = 12.5, name = "Mezzanine" }));
        var unnamed = Ok(s.Call("create_level", new { elevation = 30.0 }));

        var levels = s.Call("get_all_levels"); // ordered by elevation
        // The session starts with levels at 0 and 10. The new levels at 12.5 and 30 fall into
        // elevation order, so the named level ends up at index 2.
        Assert.Equal(new[] { 0.0, 10.0, 12.5, 30.0 }, levels.Select(l => (double)l["Elevation"]!));
        Assert.Equal((Id(named), "Mezzanine"), ((long)levels[2]!["Id"]!, (string)levels[2]!["Name"]!));
        Assert.Equal(Id(unnamed), (long)levels[3]!["Id"]!);
        Assert.Equal("Created level at 12.5 ft.", (string?)named["Message"]);
    }

    [Fact]
    public void Create_grid_adds_named_and_numbered_grids()
    {
        using var s = new AddinSession();
        var a = Ok(s.Call("create_grid", new { x1 = 0.0, y1 = 0.0, x2 = 0.0, y2 = 30.0, name = "A" }));
        Ok(s.Call("create_grid", new { x1 = -5.0, y1 = 4.0, x2 = 25.0, y2 = 4.0 }));

        Assert.Equal(new[] { "A", "1" }, Matches(s, "Grids").Select(g => (string)g["Name"]!));
        AssertPoint(s.Call("get_bounding_box", new { elementId = Id(a) })["Max"]!, 0, 30, 0);
        Fails(s.Call("create_grid", new { x1 = 1.0, y1 = 1.0, x2 = 1.0, y2 = 1.0, name = "B" }), "too small");
        Assert.Equal(2, Matches(s, "Grids").Count());
    }

    [Fact]
    public void Create_room_fills_the_region_its_point_lies_in()
    {
        using var s = new AddinSession();
        var level1 = Level(s, "Level 1");
        // Four walls on Level 1 enclose the 20 × 10 rectangle that the first room fills.
        Ok(s.Call("create_line_based_elements", new { familyTypeId = SystemType(s, "Walls", "Generic - 200mm"), segments = new[] { Seg(0, 0, 20, 0), Seg(20, 0, 20, 10), Seg(20, 10, 0, 10), Seg(0, 10, 0, 0) } }));

        var inside = Ok(s.Call("create_room", new { levelId = level1, x = 10.0, y = 5.0 }));
        var outside = Ok(s.Call("create_room", new { levelId = level1, x = 50.0, y = 5.0 }));

        var room = s.Call("get_room_info", new { roomId = Id(inside) });
        Assert.Equal(200.0, (double)room["Area"]!, 6);
        Assert.Equal(level1, (long)room["LevelId"]!);
        Assert.Equal(0.0, (double)s.Call("get_room_info", new { roomId = Id(outside) })["Area"]!);
        Fails(s.Call("create_room", new { levelId = 999999L, x = 10.0, y = 5.0 }), "Level 999999 not found.");
    }

    [Fact]
    public void Create_3d_view_adds_views_with_unique_names()
    {
        using var s = new AddinSession();
        var named = Ok(s.Call("create_3d_view", new { name = "Agent 3D" }));
        var unnamed = Ok(s.Call("create_3d_view"));
        Fails(s.Call("create_3d_view", new { name = "Agent 3D" }), "already in use");

        var views = s.Call("get_views").Where(v => (string)v["ViewType"]! == "ThreeD").ToList();
        // The count of 3 means one ThreeD view exists besides the two made here, because the
        // failed duplicate adds nothing.
        Assert.Equal(3, views.Count);
        Assert.Equal("Agent 3D", (string?)views.Single(v => (long)v["Id"]! == Id(named))["Name"]);
        Assert.Contains(views, v => (long)v["Id"]! == Id(unnamed));
    }

    [Fact]
    public void Create_ceiling_uses_the_contour_and_the_first_ceiling_type()
    {
        using var s = new AddinSession();
        var level1 = Level(s, "Level 1");
        // A triangle with legs of 20 and 10 gives an area of 100. The given Z 9 does not stop the
        // ceiling from reporting Level 1.
        var r = Ok(s.Call("create_ceiling", new { contour = Contour(P(0, 0, 9), P(20, 0, 9), P(20, 10, 9)), levelId = level1 }));

        Assert.Equal(100.0, (double)s.Call("get_element_area", new { elementId = Id(r) }), 6);
        var info = s.Call("get_element_info", new { elementId = Id(r) });
        Assert.Equal(("Ceilings", "Gypsum 20mm", level1), ((string)info["Category"]!, (string)info["TypeName"]!, (long)info["LevelId"]!));
        // Two points cannot bound an area, so the point count is checked before the level.
        Fails(s.Call("create_ceiling", new { contour = Contour(P(0, 0), P(20, 0)), levelId = level1 }), "Contour needs at least 3 points.");
        Fails(s.Call("create_ceiling", new { contour = Contour(P(0, 0), P(20, 0), P(20, 10)), levelId = 999999L }), "Level 999999 not found.");
    }

    [Fact]
    public void Create_roof_makes_a_footprint_roof_on_the_level()
    {
        using var s = new AddinSession();
        var roofLevel = Id(Ok(s.Call("create_level", new { elevation = 20.0, name = "Roof" })));
        // The level is created at elevation 20 first so the roof can sit on it. The 24 × 10
        // footprint gives an area of 240.
        var r = Ok(s.Call("create_roof", new { contour = Contour(P(0, 0, 20), P(24, 0, 20), P(24, 10, 20), P(0, 10, 20)), levelId = roofLevel }));

        var roof = s.Call("get_roof_properties", new { roofId = Id(r) });
        Assert.Equal(240.0, (double)roof["Area"]!, 6);
        Assert.Equal(roofLevel, (long)roof["LevelId"]!);
        Assert.Equal("Generic - 400mm", (string?)roof["TypeName"]);
        Fails(s.Call("create_roof", new { contour = Contour(P(0, 0), P(24, 0), P(24, 10)), levelId = 999999L }), "Level 999999 not found.");
    }

    [Fact]
    public void Create_line_makes_model_lines_in_any_direction()
    {
        using var s = new AddinSession();
        var flat = Ok(s.Call("create_line", new { x1 = 0.0, y1 = 0.0, z1 = 0.0, x2 = 10.0, y2 = 5.0, z2 = 0.0 }));
        var vertical = Ok(s.Call("create_line", new { x1 = 3.0, y1 = 3.0, z1 = 0.0, x2 = 3.0, y2 = 3.0, z2 = 8.0 }));

        Assert.Equal(2, Matches(s, "Lines").Count());
        AssertPoint(s.Call("get_bounding_box", new { elementId = Id(flat) })["Max"]!, 10, 5, 0);
        AssertPoint(s.Call("get_bounding_box", new { elementId = Id(vertical) })["Max"]!, 3, 3, 8);
        // The start equals the end, so the line has zero length and is rejected.
        Fails(s.Call("create_line", new { x1 = 1.0, y1 = 1.0, z1 = 0.0, x2 = 1.0, y2 = 1.0, z2 = 0.0 }), "too small");
    }

    [Fact]
    public void Create_room_separation_lines_bound_a_room()
    {
        using var s = new AddinSession();
        // Four points give 4 lines, so the contour is closed back to its first point. The ids come
        // back in the same order that filtering by the built-in category token lists them.
        var r = Ok(s.Call("create_room_separation_lines", new { contour = Contour(P(30, 0), P(40, 0), P(40, 10), P(30, 10)) }));
        Assert.Equal(4, (int)r["AffectedCount"]!);
        Assert.Equal(r["ElementIds"]!.Select(t => (long)t), Matches(s, "OST_RoomSeparationLines").Select(m => (long)m["Id"]!));

        var room = Ok(s.Call("create_room", new { levelId = Level(s, "Level 1"), x = 35.0, y = 5.0 }));
        // A room placed inside the separation lines takes the 10 × 10 = 100 square foot area they
        // bound, with no walls present.
        Assert.Equal(100.0, (double)s.Call("get_room_info", new { roomId = Id(room) })["Area"]!, 6);
        // Two points give 1 line, so an open pair is not closed into a loop.
        Assert.Equal(1, (int)Ok(s.Call("create_room_separation_lines", new { contour = Contour(P(50, 0), P(60, 0)) }))["AffectedCount"]!);
        Fails(s.Call("create_room_separation_lines", new { contour = Contour(P(50, 0)) }), "Room separation lines need at least 2 points.");
    }

    [Fact]
    public void Create_beam_along_curve_places_a_framing_instance_along_the_line()
    {
        using var s = new AddinSession();
        var level2 = Level(s, "Level 2");
        var r = Ok(s.Call("create_beam_along_curve", new { beamTypeId = Symbol(s, "W10X12"), x1 = 0.0, y1 = 0.0, z1 = 10.0, x2 = 20.0, y2 = 0.0, z2 = 12.0, levelId = level2 }));

        var info = s.Call("get_element_info", new { elementId = Id(r) });
        Assert.Equal(("Structural Framing", "W10X12", level2), ((string)info["Category"]!, (string)info["TypeName"]!, (long)info["LevelId"]!));
        var box = s.Call("get_bounding_box", new { elementId = Id(r) });
        // The box runs from X 0 to X 20 and its top is Z 12, the higher endpoint. The beam follows
        // the given endpoints rather than the level.
        Assert.Equal((0.0, 20.0, 12.0), ((double)box["Min"]!["X"]!, (double)box["Max"]!["X"]!, (double)box["Max"]!["Z"]!));
        var wallType = SystemType(s, "Walls", "Generic - 200mm");
        Fails(s.Call("create_beam_along_curve", new { beamTypeId = wallType, x1 = 0.0, y1 = 0.0, z1 = 0.0, x2 = 1.0, y2 = 0.0, z2 = 0.0 }), $"Beam type {wallType} not found.");
    }

    // ---- the rules the tools rest on -------------------------------------------------------

    [Fact]
    public void Parameters_resolve_by_display_name_any_case_or_builtin_token()
    {
        using var s = new AddinSession("house.json");
        var wall = (long)Matches(s, "Walls")[0]!["Id"]!;
        // A local helper that requires success and discards the result. Each call below varies
        // only the name's spelling.
        void Set(string name, string value) => Ok(s.Call("modify_element_parameter", new { elementId = wall, parameterName = name, value }));

        Set("Comments", "exact");
        Assert.Equal("exact", Param(s, wall, "Comments"));
        Set("  base-OFFSET ", "1.5");                      // display name, case, spaces and dashes ignored
        Assert.Equal("1.5", Param(s, wall, "Base Offset"));
        Set("all_model_mark", "M-1");                      // BuiltInParameter enum token
        Assert.Equal("M-1", Param(s, wall, "Mark"));
        // The enum token WALL_USER_HEIGHT_PARAM, written as spaced words, still resolves. It maps
        // to the display name "Unconnected Height".
        Set("Wall User Height Param", "12");               // the token, spaced as words
        Assert.Equal("12", Param(s, wall, "Unconnected Height"));

        var level1 = Level(s, "Level 1");
        // Level elements accept "name" in any case. The same name on a wall fails below, so the
        // lookup depends on the element.
        Ok(s.Call("modify_element_parameter", new { elementId = level1, parameterName = "name", value = "Ground" }));
        Assert.Equal("Ground", (string?)s.Call("get_all_levels")[0]!["Name"]);

        var wallName = s.Call("modify_element_parameter", new { elementId = wall, parameterName = "Name", value = "x" });
        Fails(wallName, $"Parameter 'Name' not found on element {wall}.");
        // The failure message lists the parameters that are available, each with its built-in
        // token in brackets.
        Assert.Contains("Mark [ALL_MODEL_MARK]", (string)wallName["Message"]!);
        Fails(s.Call("modify_element_parameter", new { elementId = wall, parameterName = "Length", value = "5" }), "Parameter 'Length' is read-only.");
    }

    [Fact]
    public void Values_are_parsed_to_the_parameters_storage_type()
    {
        using var s = new AddinSession("house.json");
        var wall = (long)Matches(s, "Walls")[1]!["Id"]!; // 20 ft long, a window in it
        var room = (long)Matches(s, "Rooms").Single()["Id"]!;
        var level1 = Level(s, "Level 1");
        var roofLevel = Level(s, "Roof");
        // This helper returns the raw result instead of calling Ok, so the same helper can assert
        // failures.
        JToken Set(long id, string name, string value) => s.Call("modify_element_parameter", new { elementId = id, parameterName = name, value });

        var area = double.Parse(Param(s, wall, "Area")!, System.Globalization.CultureInfo.InvariantCulture);
        Ok(Set(wall, "Unconnected Height", "12.5"));       // Double, invariant culture
        // Raising the height to 12.5 adds 20 × 2.5 = 50 to the area. This implies the height was
        // 10 before, and the window's opening does not change the difference.
        Assert.Equal(area + 20 * 2.5, double.Parse(Param(s, wall, "Area")!, System.Globalization.CultureInfo.InvariantCulture), 3);
        Ok(Set(level1, "Building Story", "0"));            // Integer
        Assert.Equal("0", Param(s, level1, "Building Story"));
        Ok(Set(room, "Upper Limit", roofLevel.ToString())); // ElementId
        Assert.Equal("Roof", Param(s, room, "Upper Limit"));

        Fails(Set(wall, "Unconnected Height", "tall"), "'tall' was not in a correct format");
        Fails(Set(level1, "Building Story", "1.5"), "not in a correct format");
        // An ElementId value must be a number. A level name is not looked up.
        Fails(Set(room, "Upper Limit", "Level 2"), "not in a correct format");
        // These reads show that none of the failed parses changed the stored values.
        Assert.Equal("12.5", Param(s, wall, "Unconnected Height"));
        Assert.Equal("0", Param(s, level1, "Building Story"));
    }

    [Fact]
    public void A_failing_part_rolls_back_the_whole_call()
    {
        using var s = new AddinSession();
        var wallType = SystemType(s, "Walls", "Generic - 200mm");
        var floorType = SystemType(s, "Floors", "Generic - 300mm");

        Fails(s.Call("create_line_based_elements", new { familyTypeId = wallType, segments = new[] { Seg(0, 0, 20, 0), Seg(5, 5, 5, 5) } }),
            "Wall segment baseline is too short or vertical: XY length 0 ft must be greater than 0.0026 ft.");
        Assert.Empty(Matches(s, "Walls"));

        Fails(s.Call("create_surface_based_elements", new { floorTypeId = floorType, contours = new[] { Contour(P(0, 0), P(9, 0), P(9, 9)), Contour(P(0, 0), P(9, 0)) } }),
            "Each surface contour needs at least 3 points.");
        Assert.Empty(Matches(s, "Floors"));

        // A duplicate level name fails, and the levels stay as they were, in elevation order.
        Fails(s.Call("create_level", new { elevation = 40.0, name = "Level 1" }), "already in use");
        Assert.Equal(new[] { "Level 1", "Level 2" }, s.Call("get_all_levels").Select(l => (string)l["Name"]!));
    }

    // ---- helpers ---------------------------------------------------------------------------

    private static object P(double x, double y, double z = 0) => new { x, y, z };

    /// <summary>
    /// Both endpoints share one Z, which defaults to 0.
    /// </summary>
    private static object Seg(double x1, double y1, double x2, double y2, double z = 0) => new { start = P(x1, y1, z), end = P(x2, y2, z) };

    private static object Contour(params object[] points) => new { points };

    /// <summary>
    /// Reads the id at the given position of a result's ElementIds array. Index 0 is the first
    /// created element.
    /// </summary>
    private static long Id(JToken result, int index = 0) => (long)result["ElementIds"]![index]!;

    private static JToken Ok(JToken result)
    {
        // The tool's message becomes the assertion text, so a failing test shows why the call was
        // refused.
        Assert.True((bool)result["Success"]!, (string?)result["Message"]);
        return result;
    }

    private static void Fails(JToken result, string message)
    {
        // Every refusal must also report AffectedCount 0, which ties failure to nothing being
        // changed.
        Assert.False((bool)result["Success"]!, result.ToString());
        Assert.Contains(message, (string)result["Message"]!);
        Assert.Equal(0, (int)result["AffectedCount"]!);
    }

    private static void AssertPoint(JToken point, double x, double y, double z)
    {
        // Compares each coordinate to 5 decimal places, which absorbs millimetre-to-foot rounding
        // such as 0.328085.
        Assert.Equal(x, (double)point["X"]!, 5);
        Assert.Equal(y, (double)point["Y"]!, 5);
        Assert.Equal(z, (double)point["Z"]!, 5);
    }

    /// <summary>
    /// Single throws unless exactly one level has this name, so a renamed or duplicated level stops
    /// the test here.
    /// </summary>
    private static long Level(AddinSession s, string name) => (long)s.Call("get_all_levels").Single(l => (string)l["Name"]! == name)["Id"]!;

    private static long SystemType(AddinSession s, string category, string name) =>
        (long)s.Call("get_system_types", new { category })["items"]!.Single(t => (string)t["Name"]! == name)["Id"]!;

    /// <summary>
    /// Takes the first search hit, so the query must be specific enough that the intended symbol
    /// comes first.
    /// </summary>
    private static long Symbol(AddinSession s, string query) => (long)s.Call("search_family_symbols", new { query })[0]!["Id"]!;

    private static JArray Matches(AddinSession s, string categoryName) => (JArray)s.Call("filter_elements", new { categoryName })["matches"]!;

    /// <summary>
    /// Looks up the parameter by its exact display name. The value is read as a string, which may
    /// be null.
    /// </summary>
    private static string? Param(AddinSession s, long elementId, string name) =>
        (string?)s.Call("get_element_parameters", new { elementId }).Single(p => (string)p["Name"]! == name)["Value"];
}
