/*
 * Drives the add-in's wall, edit and annotation tools end to end through an AddinSession loaded
 * from a JSON model. Every test builds its own House, which loads the model, collects element ids
 * by category and offers helpers that call a tool and assert success or failure, read parameters
 * and flatten bounding boxes. A test reads a baseline, calls one or more write tools, checks the
 * model again through read tools, and mostly ends on the exact message for a bad id or input. Each
 * House is disposed by its using declaration, so no model state passes from one test to the next.
 */
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>Issue 7, second half: wall, edit and annotate write tools, through the pipe.</summary>
public class WriteToolsEditTests
{
    // house.json: walls w1 (0,0)-(30,0), w2, w3 (Exterior - 300mm), w4 (0,20)-(0,0) (Generic - 200mm),
    // a floor, door d1 in w1 at x 10, window n1 in w2, a desk at (5,5), room "Living" at (15,10).
    private sealed class House : IDisposable
    {
        /// <summary>
        /// All helpers call tools through this one session, which Dispose closes.
        /// </summary>
        public readonly AddinSession S;
        /// <summary>
        /// Kept in the order get_elements returns them; tests use Walls[0] to Walls[3] as w1 to w4
        /// of the model comment, so they depend on that order.
        /// </summary>
        public readonly long[] Walls;
        /// <summary>
        /// Each holds the first id of its category, or 0 if the model has none, because of
        /// FirstOrDefault.
        /// </summary>
        public readonly long Floor, Door, Desk, Room;
        public House(string model = "house.json")
        {
            S = new AddinSession(model);
            var elements = (JArray)S.Call("get_elements");
            // Category names must match exactly; an element without an Id makes the cast throw
            // while the House is built.
            long[] Of(string category) => elements.Where(e => (string?)e["Category"] == category).Select(e => (long)e["Id"]!).ToArray();
            Walls = Of("Walls");
            Floor = Of("Floors").FirstOrDefault();
            Door = Of("Doors").FirstOrDefault();
            Desk = Of("Furniture").FirstOrDefault();
            Room = Of("Rooms").FirstOrDefault();
        }
        /// <summary>
        /// w1 carries the Exterior type and w4 the Generic type, so these read the type back from
        /// those walls rather than from a fixed id.
        /// </summary>
        public long ExteriorType => TypeOf(Walls[0]);
        public long GenericType => TypeOf(Walls[3]);
        public long TypeOf(long id) => (long)S.Call("get_element_type", new { elementId = id })["Id"]!;
        /// <summary>
        /// Takes the first match of the search; an empty result throws here instead of returning an
        /// id.
        /// </summary>
        public long Symbol(string query) => (long)S.Call("search_family_symbols", new { query })[0]!["Id"]!;
        public JToken Ok(string tool, object args)
        {
            var result = S.Call(tool, args);
            // The whole result is the assertion message, so a failing call shows the tool's own
            // message.
            Assert.True((bool)result["Success"]!, result.ToString());
            return result;
        }
        public string Fail(string tool, object args)
        {
            var result = S.Call(tool, args);
            Assert.False((bool)result["Success"]!, result.ToString());
            // Returned so callers can compare the exact error text.
            return (string)result["Message"]!;
        }
        /// <summary>
        /// Id of the first element a successful call reports in ElementIds.
        /// </summary>
        public long Created(string tool, object args) => (long)Ok(tool, args)["ElementIds"]![0]!;
        /// <summary>
        /// Single throws when the name is missing or repeated, so an unknown parameter fails here
        /// instead of reading as null.
        /// </summary>
        public string? Param(long id, string name) => (string?)S.Call("get_element_parameters", new { elementId = id }).Single(p => (string?)p["Name"] == name)["Value"];
        public string? TypeParam(long id, string name) => (string?)S.Call("get_type_parameters", new { typeId = id }).Single(p => (string?)p["Name"] == name)["Value"];
        public double[] Box(long id)
        {
            var box = S.Call("get_bounding_box", new { elementId = id });
            // Flattened as [MinX, MinY, MinZ, MaxX, MaxY, MaxZ]; index i % 3 therefore picks the
            // axis, which the move and copy tests use to shift one axis.
            return new[] { "Min", "Max" }.SelectMany(k => new[] { "X", "Y", "Z" }.Select(a => (double)box[k]![a]!)).ToArray();
        }
        /// <summary>
        /// Midpoint per axis, e.g. Min (3.75, 2.5) and Max (6.25, 7.5) give (5, 5) in plan.
        /// </summary>
        public double[] Centre(long id) { var b = Box(id); return new[] { (b[0] + b[3]) / 2, (b[1] + b[4]) / 2, (b[2] + b[5]) / 2 }; }
        public long[] WallTypes(double thickness, double tolerance = 0.01) =>
            S.Call("find_wall_types_by_thickness", new { thickness, tolerance }).Select(t => (long)t["Id"]!).ToArray();
        public void Dispose() => S.Dispose();
    }

    /// <summary>
    /// Compares pairwise within 1e-6 and prints both arrays on failure.
    /// </summary>
    private static void Near(double[] expected, double[] actual) =>
        Assert.True(expected.Zip(actual).All(p => Math.Abs(p.First - p.Second) < 1e-6), $"expected [{string.Join(", ", expected)}] got [{string.Join(", ", actual)}]");

    // ---- walls ----------------------------------------------------------------------------

    [Fact]
    public void Create_wall_type_duplicates_the_given_or_the_first_wall_type()
    {
        // With baseTypeId the new type copies that type; without it the copy has the Generic
        // width, the first wall type here.
        using var h = new House();
        var thick = h.Created("create_wall_type", new { name = "Exterior copy", baseTypeId = h.ExteriorType });
        var plain = h.Created("create_wall_type", new { name = "Generic copy" });

        // Results list the existing type before its copy, so the order is part of what is checked.
        Assert.Equal(new[] { h.ExteriorType, thick }, h.WallTypes(0.98425));
        Assert.Equal(new[] { h.GenericType, plain }, h.WallTypes(0.65617));
        // Reusing a name that now exists is rejected.
        Assert.Contains("already in use", h.Fail("create_wall_type", new { name = "Exterior copy" }));
    }

    [Fact]
    public void Duplicate_wall_type_copies_that_type_under_the_new_name()
    {
        using var h = new House();
        var copy = h.Created("duplicate_wall_type", new { wallTypeId = h.GenericType, name = "Copy A" });

        var found = h.S.Call("find_wall_types_by_thickness", new { thickness = 0.65617 });
        Assert.Equal("Copy A", (string?)found.Single(t => (long)t["Id"]! == copy)["Name"]);
        var floorType = h.TypeOf(h.Floor);
        // A floor type is a type but not a wall type, so the lookup fails with a wall-specific
        // message.
        Assert.Equal($"Wall type {floorType} not found.", h.Fail("duplicate_wall_type", new { wallTypeId = floorType, name = "Copy B" }));
    }

    [Fact]
    public void Find_wall_types_by_thickness_matches_the_width_within_the_tolerance()
    {
        using var h = new House();
        // 0.66 lies 0.00383 from the Generic width, inside the default tolerance of 0.01.
        Assert.Equal(new[] { h.GenericType }, h.WallTypes(0.66));
        // 0.98 lies 0.00425 from the Exterior width, and a negative tolerance still matches it
        // here.
        Assert.Equal(new[] { h.ExteriorType }, h.WallTypes(0.98, tolerance: -0.01));
        // 0.001 is smaller than the 0.00383 gap, so nothing matches.
        Assert.Empty(h.WallTypes(0.66, tolerance: 0.001));
        // Invoke skips the Call wrapper; a missing required argument comes back as a protocol
        // error under lowercase "message", not as a tool result.
        var missing = h.S.Client.Invoke("find_wall_types_by_thickness", new { tolerance = 1 });
        Assert.Contains("requires argument 'thickness'", (string?)missing["message"]);
    }

    [Fact]
    public void Create_wall_opening_cuts_a_rectangle_out_of_the_wall()
    {
        using var h = new House();
        var wall = h.Walls[0];
        // Area comes back as text and is parsed with the invariant culture so a decimal point
        // reads the same everywhere.
        var area = double.Parse(h.Param(wall, "Area")!, System.Globalization.CultureInfo.InvariantCulture);
        // This opening is 3 long (x 15 to 18) and 5 high (z 2 to 7), so 15; the next is 2 by 4, so
        // 8.
        var opening = h.Created("create_wall_opening", new { wallId = wall, x1 = 15, y1 = 0, z1 = 2, x2 = 18, y2 = 0, z2 = 7 });
        var small = h.Created("create_wall_opening", new { wallId = wall, x1 = 20, y1 = 0, z1 = 1, x2 = 22, y2 = 0, z2 = 5 });

        Assert.Equal(15.0, (double)h.S.Call("get_opening_area", new { elementId = opening }), 6);
        Assert.Equal(8.0, (double)h.S.Call("get_opening_area", new { elementId = small }), 6);
        // Together the two openings remove 15 + 8 = 23 from the wall's area.
        Assert.Equal(area - 23, double.Parse(h.Param(wall, "Area")!, System.Globalization.CultureInfo.InvariantCulture), 3);
        // A floor id is rejected as a host even though the element exists.
        Assert.Equal($"Wall {h.Floor} not found.", h.Fail("create_wall_opening", new { wallId = h.Floor, x1 = 0, y1 = 0, z1 = 0, x2 = 1, y2 = 0, z2 = 1 }));
    }

    [Fact]
    public void Create_door_inserts_the_type_in_the_wall_at_the_point()
    {
        using var h = new House();
        var narrow = h.Symbol("813 x 2134");
        // w1 lies along y = 0 from x 0 to 30, so x = 22 falls on it.
        var door = h.Created("create_door", new { wallId = h.Walls[0], doorTypeId = narrow, x = 22, y = 0, z = 0 });

        Assert.Contains(door, h.S.Call("get_elements_by_host", new { hostId = h.Walls[0] }).Select(e => (long)e["Id"]!));
        Assert.Equal(narrow, h.TypeOf(door));
        // The door's box is centred on the given x.
        Assert.Equal(22, h.Centre(door)[0], 6);
        // 999 is not an id in the model.
        Assert.Equal("Family type 999 not found.", h.Fail("create_door", new { wallId = h.Walls[0], doorTypeId = 999, x = 22, y = 0, z = 0 }));
    }

    [Fact]
    public void Create_window_inserts_the_type_in_the_wall_at_the_point()
    {
        using var h = new House();
        // w4 runs along x = 0, so the point (0, 6, 3) lies on it.
        var window = h.Created("create_window", new { wallId = h.Walls[3], windowTypeId = h.Symbol("0915"), x = 0, y = 6, z = 3 });

        Assert.Contains(window, h.S.Call("get_elements_by_host", new { hostId = h.Walls[3] }).Select(e => (long)e["Id"]!));
        var centre = h.Centre(window);
        Assert.Equal(6, centre[1], 6);
        // The box centre sits at z 5 although the point was given at z 3; only the plan position
        // matches the point exactly.
        Assert.Equal(5, centre[2], 6);
        // A desk is not a wall, so it cannot host the window.
        Assert.Equal($"Wall {h.Desk} not found.", h.Fail("create_window", new { wallId = h.Desk, windowTypeId = h.Symbol("0915"), x = 0, y = 6, z = 3 }));
    }

    [Fact]
    public void Get_wall_warnings_lists_the_warnings_naming_walls_while_they_exist()
    {
        // Loads a different model in which all the walls overlap.
        using var h = new House("i7b-warnings.json");
        var warning = Assert.Single(h.S.Call("get_wall_warnings"));
        Assert.Equal("Highlighted walls overlap.", (string?)warning["Description"]);
        // The warning lists every wall, in the same order as Walls.
        Assert.Equal(h.Walls, warning["ElementIds"]!.Select(id => (long)id!));

        // Deleting one wall removes the warning, so warnings are read from the current model on
        // each call.
        h.Ok("delete_elements", new { elementIds = new[] { h.Walls[1] } });
        Assert.Empty(h.S.Call("get_wall_warnings"));
    }

    // ---- edit -----------------------------------------------------------------------------

    [Fact]
    public void Move_element_translates_the_element_and_what_it_hosts()
    {
        using var h = new House();
        var wall = h.Box(h.Walls[0]);
        var door = h.Box(h.Door);
        var desk = h.Box(h.Desk);
        h.Ok("move_element", new { elementId = h.Walls[0], dx = 0, dy = 5, dz = 0 });
        h.Ok("move_element", new { elementId = h.Desk, dx = 3, dy = -1, dz = 2 });

        // Index i % 3 == 1 is Y, so both MinY and MaxY of the wall move by 5.
        Near(wall.Select((v, i) => i % 3 == 1 ? v + 5 : v).ToArray(), h.Box(h.Walls[0]));
        // The door was not moved directly; it follows its host wall.
        Near(door.Select((v, i) => i % 3 == 1 ? v + 5 : v).ToArray(), h.Box(h.Door));
        // Each coordinate moves by the offset of its own axis: 3 in X, -1 in Y, 2 in Z.
        Near(desk.Select((v, i) => v + new[] { 3.0, -1, 2 }[i % 3]).ToArray(), h.Box(h.Desk));
        Assert.Equal("Element 999 not found.", h.Fail("move_element", new { elementId = 999, dx = 1, dy = 0, dz = 0 }));
    }

    [Fact]
    public void Rotate_element_turns_about_the_axis_given_or_the_vertical_through_the_origin()
    {
        using var h = new House();
        // Box X 2.5 to 7.5, Y 3.75 to 6.25.
        var desk = h.Box(h.Desk); // 5 x 2.5 centred at (5, 5)
        // A zero-length axis turns about the vertical through its point.
        h.Ok("rotate_element", new { elementId = h.Desk, angleRadians = Math.PI / 2, axisX1 = 5, axisY1 = 5, axisX2 = 5, axisY2 = 5, axisZ2 = 0 });
        // A quarter turn about (5, 5) swaps the extents: X becomes 3.75 to 6.25 and Y 2.5 to 7.5,
        // with Z unchanged.
        Near(new[] { 3.75, 2.5, desk[2], 6.25, 7.5, desk[5] }, h.Box(h.Desk));

        // With no axis given the turn is about the vertical through the origin, mapping (x, y) to
        // (-y, x).
        h.Ok("rotate_element", new { elementId = h.Desk, angleRadians = Math.PI / 2 });
        // Y 2.5 to 7.5 becomes X -7.5 to -2.5, and X 3.75 to 6.25 becomes Y 3.75 to 6.25.
        Near(new[] { -7.5, 3.75, desk[2], -2.5, 6.25, desk[5] }, h.Box(h.Desk));
        Assert.Equal("Element 999 not found.", h.Fail("rotate_element", new { elementId = 999, angleRadians = 1 }));
    }

    [Fact]
    public void Copy_elements_returns_new_elements_at_the_offset()
    {
        using var h = new House();
        var result = h.Ok("copy_elements", new { elementIds = new[] { h.Walls[3], h.Desk }, dx = 0, dy = 40, dz = 0 });
        // Copies come back in the order of the input ids, so copies[0] is the wall and copies[1]
        // the desk.
        var copies = result["ElementIds"]!.Select(id => (long)id!).ToArray();

        Assert.Equal(2, (int)result["AffectedCount"]!);
        Assert.Equal(h.GenericType, h.TypeOf(copies[0]));
        // The copy sits 40 further along Y than the source wall, which itself stays put.
        Near(h.Box(h.Walls[3]).Select((v, i) => i % 3 == 1 ? v + 40 : v).ToArray(), h.Box(copies[0]));
        Near(h.Box(h.Desk).Select((v, i) => i % 3 == 1 ? v + 40 : v).ToArray(), h.Box(copies[1]));
        // An empty id list is a failure, not a no-op.
        Assert.Equal("No element ids provided.", h.Fail("copy_elements", new { elementIds = Array.Empty<long>(), dx = 0, dy = 1, dz = 0 }));
    }

    [Fact]
    public void Change_element_type_gives_the_elements_the_new_type()
    {
        using var h = new House();
        // w1 appears twice but is changed once, hence 2 elements in the message.
        var result = h.Ok("change_element_type", new { elementIds = new[] { h.Walls[0], h.Walls[1], h.Walls[0] }, typeId = h.GenericType });

        Assert.Equal("Changed type to 'Generic - 200mm' for 2 element(s).", (string?)result["Message"]);
        Assert.Equal(h.GenericType, h.TypeOf(h.Walls[1]));
        var box = h.Box(h.Walls[0]);
        // w1 runs along X, so its Y extent is its thickness, now the Generic width.
        Assert.Equal(0.65617, box[4] - box[1], 6);
        // A wall instance id is not a type, so it is reported as a missing element type.
        Assert.Equal($"Element type {h.Walls[2]} not found.", h.Fail("change_element_type", new { elementIds = new[] { h.Walls[0] }, typeId = h.Walls[2] }));
        // A wall type cannot be given to a door.
        Assert.Contains("not a valid type", h.Fail("change_element_type", new { elementIds = new[] { h.Door }, typeId = h.GenericType }));
    }

    [Fact]
    public void Override_element_graphics_colors_the_found_elements_in_the_active_view()
    {
        using var h = new House();
        // 999 is skipped silently; red 300 and blue -5 are brought into 0 to 255, as the check
        // below with 255, 128, 0 shows.
        var result = h.Ok("override_element_graphics", new { elementIds = new[] { h.Walls[0], h.Walls[1], 999 }, red = 300, green = 128, blue = -5, transparency = 150, halftone = true });

        // The active view is named 'Level 1'.
        Assert.Equal("Overrode graphics for 2 element(s) in view 'Level 1'.", (string?)result["Message"]);
        Assert.True((bool)h.S.Call("verify_elements_colored", new { elementIds = new[] { h.Walls[0], h.Walls[1] }, red = 255, green = 128, blue = 0 })["Passed"]!);
        var other = h.S.Call("verify_elements_colored", new { elementIds = new[] { h.Walls[2] }, red = 255, green = 128, blue = 0 });
        // The untouched wall is reported as failing the colour check.
        Assert.Equal(new[] { h.Walls[2] }, other["FailingElementIds"]!.Select(id => (long)id!));
    }

    [Fact]
    public void Color_element_colors_one_element_in_the_active_view()
    {
        using var h = new House();
        h.Ok("color_element", new { elementId = h.Desk, red = 0, green = 255, blue = 0 });

        Assert.True((bool)h.S.Call("verify_elements_colored", new { elementIds = new[] { h.Desk }, red = 0, green = 255, blue = 0 })["Passed"]!);
        // The check compares the exact colour, so a different one fails.
        Assert.False((bool)h.S.Call("verify_elements_colored", new { elementIds = new[] { h.Desk }, red = 255, green = 0, blue = 0 })["Passed"]!);
        Assert.Equal("Element 999 not found.", h.Fail("color_element", new { elementId = 999, red = 0, green = 255, blue = 0 }));
    }

    [Fact]
    public void Set_type_parameters_sets_each_named_parameter_on_the_type()
    {
        using var h = new House();
        var type = h.TypeOf(h.Door);
        var result = h.Ok("set_type_parameters", new { typeId = type, parameters = new[] { new { name = "Width", value = "4" }, new { name = "Height", value = "7.5" } } });

        Assert.Equal($"Set 2 type parameter(s) on type {type}: Width, Height.", (string?)result["Message"]);
        Assert.Equal("4", h.TypeParam(type, "Width"));
        Assert.Equal("7.5", h.TypeParam(type, "Height"));
        // The door instance reads the Width its type was given.
        Assert.Equal("4", h.Param(h.Door, "Width"));
        Assert.Equal("No parameter assignments provided.", h.Fail("set_type_parameters", new { typeId = type, parameters = Array.Empty<object>() }));
    }

    [Fact]
    public void Bulk_modify_parameter_values_applies_the_operation_to_each_element()
    {
        // Comments before the calls: w1 "south", w2 and w3 empty.
        using var h = new House(); // w1 Comments "south", the others empty
        var (w1, w2, w3) = (h.Walls[0], h.Walls[1], h.Walls[2]);
        // Prefixing gives w1 "EXT-south" and the empty w2 just "EXT-".
        h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { w1, w2 }, parameterName = "Comments", operation = "prefix", value = "EXT-" });
        // With no operation the value is set; onlyEmpty leaves w1 and w2, which now have text, so
        // only w3 becomes "north".
        var set = h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { w1, w2, w3 }, parameterName = "Comments", value = "north", onlyEmpty = true });
        // The operation name is matched in any case; w1 becomes "E/south" and w2 "E/", while w3
        // holds no "EXT-".
        var replaced = h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { w1, w2, w3 }, parameterName = "Comments", operation = "FIND_REPLACE", findText = "EXT-", replaceText = "E/" });

        Assert.Equal("Bulk 'set' on 'Comments': changed 1, skipped 2.", (string?)set["Message"]);
        // ElementIds lists only the elements actually changed, so w3 is absent.
        Assert.Equal(new[] { w1, w2 }, replaced["ElementIds"]!.Select(id => (long)id!));
        Assert.Equal(new[] { "E/south", "E/", "north" }, new[] { w1, w2, w3 }.Select(id => h.Param(id, "Comments")));
        Assert.Equal("Unknown operation 'upper'.", h.Fail("bulk_modify_parameter_values", new { elementIds = new[] { w1 }, parameterName = "Comments", operation = "upper" }));
        // An empty id list fails before any parameter is looked up.
        Assert.Equal("No element ids provided.", h.Fail("bulk_modify_parameter_values", new { elementIds = Array.Empty<long>(), parameterName = "Comments" }));
    }

    [Fact]
    public void Create_or_get_material_creates_once_and_then_reuses_by_name_in_any_case()
    {
        using var h = new House();
        var created = h.Ok("create_or_get_material", new { name = "Concrete C30", materialClass = "Concrete" });
        // A name differing only in case finds the material made above.
        var reused = h.Ok("create_or_get_material", new { name = "concrete c30" });

        var id = (long)created["ElementIds"]![0]!;
        Assert.Equal(1, (int)created["AffectedCount"]!);
        // The message gives the stored name, not the one just passed.
        Assert.Equal($"Reused existing material 'Concrete C30' ({id}).", (string?)reused["Message"]);
        // The second call added no material.
        Assert.Single(h.S.Call("get_materials"), m => (long)m["Id"]! == id && (string?)m["Name"] == "Concrete C30");
        // A name of only spaces counts as missing.
        Assert.Equal("Material name is required.", h.Fail("create_or_get_material", new { name = "  " }));
    }

    // ---- annotate -------------------------------------------------------------------------

    [Fact]
    public void Tag_walls_tags_each_wall_of_the_active_view_at_its_centre()
    {
        using var h = new House();
        // With no ids, every wall shown in the active view is tagged.
        var tags = h.Ok("tag_walls", new { })["ElementIds"]!.Select(id => (long)id!).ToArray();

        Assert.Equal(4, tags.Length);
        // Tags come back in wall order, each centred on its wall's box.
        foreach (var (tag, wall) in tags.Zip(h.Walls)) Near(h.Centre(wall), h.Centre(tag));
        var view = (long)h.S.Call("get_views").First(v => (string?)v["Name"] == "Level 1")["Id"]!;
        Assert.True((bool)h.S.Call("verify_view_contains", new { viewId = view, elementIds = tags })["Passed"]!);
        // 999 is skipped rather than failing the call, so one tag is made.
        Assert.Equal(1, (int)h.Ok("tag_walls", new { wallIds = new[] { h.Walls[2], 999 } })["AffectedCount"]!);
    }

    [Fact]
    public void Tag_walls_without_ids_skips_walls_the_view_does_not_show()
    {
        using var h = new House();
        h.Ok("hide_elements_in_view", new { elementIds = new[] { h.Walls[1] } });

        var tags = h.Ok("tag_walls", new { })["ElementIds"]!.Select(id => (long)id!).ToArray();
        Assert.Equal(3, tags.Length);
        // Walls[1] is hidden, so tags[1] belongs to Walls[2]; the order of the rest is kept.
        Near(h.Centre(h.Walls[2]), h.Centre(tags[1]));
    }

    [Fact]
    public void Tag_rooms_tags_each_room_at_its_centre()
    {
        using var h = new House();
        var tag = (long)Assert.Single(h.Ok("tag_rooms", new { })["ElementIds"]!)!;

        var (centre, box) = (h.Centre(h.Room), h.Box(h.Room));
        // The tag sits at the room's plan centre but at the bottom of its box, not the middle.
        Near(new[] { centre[0], centre[1], box[2] }, h.Centre(tag));
        Assert.Equal("Room Tags", (string?)h.S.Call("get_elements").Single(e => (long)e["Id"]! == tag)["Category"]);
        // An unknown room id gives zero tags, not a failure.
        Assert.Equal(0, (int)h.Ok("tag_rooms", new { roomIds = new[] { 999L } })["AffectedCount"]!);
    }

    [Fact]
    public void Create_room_tag_places_the_tag_at_the_point()
    {
        using var h = new House();
        var tag = h.Created("create_room_tag", new { roomId = h.Room, x = 3, y = 4 });

        // The tag's box is a single point at (3, 4, 0).
        Near(new[] { 3.0, 4, 0, 3, 4, 0 }, h.Box(tag));
        Assert.Equal("Room 999 not found.", h.Fail("create_room_tag", new { roomId = 999, x = 3, y = 4 }));
    }

    // ---- rules ----------------------------------------------------------------------------

    [Fact]
    public void A_batch_whose_later_part_fails_changes_nothing()
    {
        // Each failing call must leave the model as it found it.
        using var h = new House();
        var doorType = h.TypeOf(h.Door);
        var walls = h.S.Call("get_elements").Count(e => (string?)e["Category"] == "Walls");

        // w1 comes first and is valid; the failure on the door still leaves w1 with the Exterior
        // type.
        Assert.Contains("not a valid type", h.Fail("change_element_type", new { elementIds = new[] { h.Walls[0], h.Door }, typeId = h.GenericType }));
        Assert.Equal(h.ExteriorType, h.TypeOf(h.Walls[0]));
        // Width is listed before the missing Depth, yet Width keeps its value of 3.
        Assert.Equal($"Parameter 'Depth' not found on type {doorType}.", h.Fail("set_type_parameters", new { typeId = doorType, parameters = new[] { new { name = "Width", value = "5" }, new { name = "Depth", value = "1" } } }));
        Assert.Equal("3", h.TypeParam(doorType, "Width"));
        // A type id cannot be copied, and the valid wall is not copied either.
        Assert.Contains("cannot be copied", h.Fail("copy_elements", new { elementIds = new[] { h.Walls[0], doorType }, dx = 0, dy = 40, dz = 0 }));
        Assert.Equal(walls, h.S.Call("get_elements").Count(e => (string?)e["Category"] == "Walls"));
    }

    [Fact]
    public void Values_are_parsed_to_the_parameter_storage_type()
    {
        using var h = new House();
        var levels = (JArray)h.S.Call("get_elements");
        long Level(string name) => (long)levels.First(e => (string?)e["Category"] == "Levels" && (string?)e["Name"] == name)["Id"]!;
        void Set(long id, string name, string value) => h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { id }, parameterName = name, value });

        // The text is parsed as a number, so the wall's top moves to 12.5.
        Set(h.Walls[0], "Unconnected Height", "12.5");
        Set(Level("Level 2"), "Building Story", "0");
        // An element id is given as text and read back as the level's name.
        Set(h.Room, "Upper Limit", Level("Roof").ToString());

        Assert.Equal(12.5, h.Box(h.Walls[0])[5], 6);
        Assert.Equal("0", h.Param(Level("Level 2"), "Building Story"));
        Assert.Equal("Roof", h.Param(h.Room, "Upper Limit"));
        // find_replace works on the id text of the level, not on its shown name.
        h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { h.Room }, parameterName = "Upper Limit", operation = "find_replace", findText = Level("Roof").ToString(), replaceText = Level("Level 2").ToString() });
        Assert.Equal("Level 2", h.Param(h.Room, "Upper Limit"));
        // Text that does not parse for a numeric parameter fails the call.
        Assert.Contains("not in a correct format", h.Fail("set_type_parameters", new { typeId = h.TypeOf(h.Door), parameters = new[] { new { name = "Width", value = "wide" } } }));
        // Clearing leaves empty text, which cannot be parsed as a number either.
        Assert.Contains("not in a correct format", h.Fail("bulk_modify_parameter_values", new { elementIds = new[] { h.Walls[0] }, parameterName = "Unconnected Height", operation = "clear" }));
        // The failed clear left the earlier value in place.
        Assert.Equal("12.5", h.Param(h.Walls[0], "Unconnected Height"));
    }

    [Fact]
    public void Parameters_are_found_by_their_exact_display_name_and_read_only_ones_are_skipped()
    {
        using var h = new House();
        string Bulk(string parameterName) => (string)h.Ok("bulk_modify_parameter_values", new { elementIds = new[] { h.Walls[0] }, parameterName, value = "1" })["Message"]!;

        // Lowercase does not match "Comments"; bulk edits skip an unmatched name instead of
        // failing.
        Assert.Equal("Bulk 'set' on 'comments': changed 0, skipped 1.", Bulk("comments"));
        // The internal name is not matched; only display names are.
        Assert.Equal("Bulk 'set' on 'ALL_MODEL_INSTANCE_COMMENTS': changed 0, skipped 1.", Bulk("ALL_MODEL_INSTANCE_COMMENTS"));
        // Length is read-only, so it is skipped.
        Assert.Equal("Bulk 'set' on 'Length': changed 0, skipped 1.", Bulk("Length"));
        // None of the three calls above changed the comment.
        Assert.Equal("south", h.Param(h.Walls[0], "Comments"));
        var type = h.TypeOf(h.Door);
        // set_type_parameters matches names exactly too, but fails the whole call on a missing
        // one.
        Assert.Equal($"Parameter 'width' not found on type {type}.", h.Fail("set_type_parameters", new { typeId = type, parameters = new[] { new { name = "width", value = "4" } } }));
    }
}
