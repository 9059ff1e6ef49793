/*
 * Exercises the add-in's tools end to end: each test opens an AddinSession, either on a named
 * model file or on the default empty one, calls tools by name with anonymous-object arguments and
 * checks the JSON answers. The helpers Fails, Ids and Parameter wrap the calls most tests repeat,
 * and Fails insists on a "tool_failed" code. Some tests chain calls: they create elements, change
 * parameters or select elements, then check the effect through a second tool. The document-file
 * tests write their own inputs (zip parts, a PDF from PdfPig, an xls from NPOI) into an
 * i9-documents folder, and they expect files that the add-in creates to land in the exports
 * folder.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>Analytics, colour by parameter, batch architecture, framing, dimensions and document files.</summary>
public class AnalyticsBatchDocumentTests
{
    /// <summary>
    /// Every file that create_document_file writes is expected here, whatever folder the request
    /// names; the tests compare returned paths and read files against this folder.
    /// </summary>
    private static readonly string Exports = Path.Combine(TestEnvironment.Root, "ELTENO", "MCP", "exports");

    /// <summary>Calls a tool that must fail and returns its message.</summary>
    private static string Fails(AddinSession session, string tool, object arguments)
    {
        // Invoke returns the raw answer, so the code and message fields are available to read
        // here.
        var answer = session.Client.Invoke(tool, arguments);
        // The whole answer becomes the assertion message, so a call that unexpectedly succeeds
        // shows what it returned.
        Assert.True((string?)answer["code"] == "tool_failed", answer.ToString());
        // Callers check this text with Assert.Contains on fixed phrases, so changing the wording
        // of a tool's error breaks those checks.
        return (string)answer["message"]!;
    }

    /// <summary>
    /// The ids come back in the order filter_elements lists its matches, and tests index into them
    /// (walls[0] to walls[3]), so they depend on that order being the same for a given model.
    /// </summary>
    private static long[] Ids(AddinSession session, string category) =>
        session.Call("filter_elements", new { categoryName = category })["matches"]!.Select(m => (long)m["Id"]!).ToArray();

    /// <summary>
    /// First throws when the element has no parameter with exactly this name, and the value is read
    /// as a string, so numbers are compared as text such as "20.984".
    /// </summary>
    private static string? Parameter(AddinSession session, long elementId, string name) =>
        (string?)session.Call("get_element_parameters", new { elementId }).First(p => (string?)p["Name"] == name)["Value"];

    /// <summary>
    /// Single throws unless exactly one exported room has this number, so it also checks that room
    /// numbers stay unique.
    /// </summary>
    private static JToken Room(JToken export, string number) => export["rooms"]!.Single(r => (string?)r["number"] == number);

    // ---- analytics ------------------------------------------------------------------------

    [Fact]
    public void Model_statistics_count_elements_by_category_type_and_level()
    {
        using var session = new AddinSession("house.json");
        // A maxItems of 1000 is far above what house.json holds, so nothing should be cut and
        // truncated must be false.
        var statistics = session.Call("analyze_model_statistics", new { maxItems = 1000 });

        var walls = statistics["categories"]!.Single(c => (string?)c["categoryName"] == "Walls");
        Assert.Equal(4, (int)walls["elementCount"]!);
        Assert.Equal(2, (int)walls["typeCount"]!);
        // Four walls in two types, three of them Exterior - 300mm, leaves one wall of another
        // type; later tests reach that wall as walls[3].
        Assert.Equal(3, (int)walls["types"]!.Single(t => (string?)t["typeName"] == "Exterior - 300mm")["instanceCount"]!);
        var doors = statistics["categories"]!.Single(c => (string?)c["categoryName"] == "Doors");
        Assert.Equal("Single-Flush", (string?)doors["types"]![0]!["familyName"]);
        Assert.Equal(3, (int)statistics["totalFamilies"]!);
        Assert.Equal(new[] { "Level 1", "Level 2", "Roof" }, statistics["levels"]!.Select(l => (string?)l["levelName"]));
        Assert.False((bool)statistics["truncated"]!);

        // With detailed types off and a cap of 2, only two categories come back; their types
        // arrays are empty rather than absent, and truncated reports the cut.
        var brief = session.Call("analyze_model_statistics", new { includeDetailedTypes = false, maxItems = 2 });
        Assert.Equal(2, brief["categories"]!.Count());
        Assert.All(brief["categories"]!, c => Assert.Empty(c["types"]!));
        Assert.True((bool)brief["truncated"]!);

        // A string where a number is expected must fail argument checking rather than be coerced.
        Assert.Contains("received invalid arguments", Fails(session, "analyze_model_statistics", new { maxItems = "many" }));
    }

    [Fact]
    public void Room_data_carries_what_create_rooms_wrote_and_heights_from_the_limits()
    {
        using var session = new AddinSession("house.json");
        // The Id of Level 2 becomes the new room's upper limit, so the expected height depends on
        // that level's elevation.
        var level2 = session.Call("get_all_levels").Single(l => (string?)l["Name"] == "Level 2");
        session.Call("create_rooms", new { rooms = new object[]
        {
            new { levelName = "Level 1", x = 5, y = 5, name = "Office", number = "102", department = "Admin", comments = "corner",
                  upperLimitLevelId = (long)level2["Id"]!, upperLimitOffsetFeet = 2 },
        } });

        var export = session.Call("export_room_data", new { maxItems = 10 });
        // house.json already holds room 101, so the new room makes two; the 1200 total is 600 sq
        // ft for each room.
        Assert.Equal(2, (int)export["totalMatchingRooms"]!);
        Assert.Equal(1200, (double)export["totalAreaSquareFeet"]!, 6);
        var office = Room(export, "102");
        Assert.Equal("Office", (string?)office["name"]);
        Assert.Equal("Level 1", (string?)office["level"]);
        Assert.Equal("Admin", (string?)office["department"]);
        Assert.Equal("corner", (string?)office["comments"]);
        Assert.Equal("New Construction", (string?)office["phase"]);
        // The office token comes from the earlier export, so the changed occupancy is checked on a
        // fresh export.
        session.Call("modify_element_parameter", new { elementId = (long)office["id"]!, parameterName = "Occupancy", value = "Staff" });
        Assert.Equal("Staff", (string?)Room(session.Call("export_room_data"), "102")["occupancy"]);
        // The room's upper limit is Level 2 plus a 2 ft offset, so with no lower offset a height
        // of 12 means Level 2 lies 10 ft above Level 1.
        Assert.Equal(12, (double)office["unboundedHeightFeet"]!, 6);
        // Volume is area times unbounded height: 600 × 12 = 7200 cubic ft.
        Assert.Equal(600 * 12, (double)office["volumeCubicFeet"]!, 6);
        // A perimeter of 100 with an area of 600 fits a 30 by 20 ft enclosure: 2 × (30 + 20) = 100
        // and 30 × 20 = 600.
        Assert.Equal(100, (double)office["perimeterFeet"]!, 6);
        Assert.Equal(10, (double)Room(export, "101")["unboundedHeightFeet"]!, 6);
        // Two rooms match, but maxItems 1 limits the rooms array to one entry.
        Assert.Single(session.Call("export_room_data", new { maxItems = 1 })["rooms"]!);
        Assert.Contains("received invalid arguments", Fails(session, "export_room_data", new { maxItems = "x" }));
    }

    [Fact]
    public void Room_data_leaves_out_rooms_no_longer_enclosed_unless_asked()
    {
        using var session = new AddinSession("house.json");
        // Deleting the fourth wall opens the enclosure, which leaves the existing room unbounded.
        session.Call("delete_elements", new { elementIds = new[] { Ids(session, "Walls")[3] } });

        // By default a room that is no longer enclosed neither counts nor appears.
        Assert.Equal(0, (int)session.Call("export_room_data")["totalMatchingRooms"]!);
        var room = session.Call("export_room_data", new { includeNotEnclosedRooms = true })["rooms"]!.Single();
        Assert.Equal("notEnclosed", (string?)room["placementStatus"]);
        // Asked for explicitly, the unenclosed room is listed with zero area instead of being
        // dropped.
        Assert.Equal(0, (double)room["areaSquareFeet"]!);
    }

    [Fact]
    public void Material_quantities_add_up_layers_per_material_for_a_category_or_the_selection()
    {
        using var session = new AddinSession("house.json");
        var result = session.Call("get_project_material_quantities", new { categoryFilters = new[] { "Walls" } });

        // Faces: 300 + 200 + 300 + 200, less the door (3 x 7) and the window (3 x 4).
        var concrete = result["materials"]!.Single(m => (string?)m["materialName"] == "Concrete");
        Assert.Equal(967, (double)concrete["areaSquareFeet"]!, 6);
        Assert.Equal(4, (int)concrete["elementCount"]!);
        var brick = result["materials"]!.Single(m => (string?)m["materialName"] == "Brick");
        // Brick lacks the fourth wall's 200 sq ft face: 967 − 200 = 767, so the door and window
        // openings lie in the three brick-clad walls.
        Assert.Equal(767, (double)brick["areaSquareFeet"]!, 6);
        // The volume is face area times a 0.32808 ft brick layer, so a change to the layer's
        // thickness in the model changes this figure.
        Assert.Equal(767 * 0.32808, (double)brick["volumeCubicFeet"]!, 6);
        Assert.Equal("Masonry", (string?)brick["materialClass"]);
        // Three materials in total means the walls carry one more material besides concrete and
        // brick.
        Assert.Equal(3, (int)result["totalMaterials"]!);

        var generic = Ids(session, "Walls")[3];
        session.Call("select_elements", new { elementIds = new[] { generic } });
        // Only the selected fourth wall is measured, and it yields a single material; since
        // concrete counts all four walls, that material is its concrete layer of 200 sq ft.
        var selected = session.Call("get_project_material_quantities", new { selectedElementsOnly = true });
        var only = Assert.Single(selected["materials"]!);
        Assert.Equal(200, (double)only["areaSquareFeet"]!, 6);
        Assert.Equal(new[] { generic }, only["elementIds"]!.Select(id => (long)id));

        // A category name that resolves to nothing fails the call rather than returning empty
        // quantities.
        Assert.Contains("None of the requested category filters could be resolved.",
            Fails(session, "get_project_material_quantities", new { categoryFilters = new[] { "Nonsense" } }));
    }

    // ---- colour by parameter --------------------------------------------------------------

    [Fact]
    public void Colour_by_parameter_groups_values_ignoring_case_and_overrides_each_group()
    {
        using var session = new AddinSession("house.json");
        var walls = Ids(session, "Walls");
        session.Call("modify_element_parameter", new { elementId = walls[1], parameterName = "Comments", value = "east" });
        // The capital S matters: "South" must join the group of another wall whose comment is
        // already south in some case.
        session.Call("modify_element_parameter", new { elementId = walls[2], parameterName = "Comments", value = "South" });

        var result = session.Call("color_elements_by_parameter", new { categoryName = "Walls", parameterName = "Comments" });
        // Three walls have a comment to colour by; the remaining wall has none and is counted as
        // skipped.
        Assert.Equal(3, (int)result["coloredElementCount"]!);
        Assert.Equal(1, (int)result["skippedElementCount"]!);
        // The groups are listed in the order east then south, and south holds two walls: the one
        // set here and one from the model.
        Assert.Equal(new[] { "east", "south" }, result["groups"]!.Select(g => (string?)g["parameterValue"]));
        Assert.Equal(new[] { 1, 2 }, result["groups"]!.Select(g => (int)g["elementCount"]!));
        // The first and second wall share one colour because they fall into the same group; the
        // second group, south, takes 255, 127, 14.
        Assert.True((bool)session.Call("verify_elements_colored", new { elementIds = new[] { walls[0], walls[2] }, red = 255, green = 127, blue = 14 })["Passed"]!);
        // The first group, east, takes 31, 119, 180, so a change to the palette's order or values
        // breaks these checks.
        Assert.True((bool)session.Call("verify_elements_colored", new { elementIds = new[] { walls[1] }, red = 31, green = 119, blue = 180 })["Passed"]!);
    }

    [Fact]
    public void Colour_by_parameter_palettes_type_fallback_and_mistakes()
    {
        using var session = new AddinSession("house.json");
        var walls = Ids(session, "Walls");
        session.Call("modify_element_parameter", new { elementId = walls[1], parameterName = "Comments", value = "north" });
        JToken Colors(object arguments) => session.Call("color_elements_by_parameter", arguments)["groups"]!;

        // Here the groups are north and the model's south, and the gradient puts them at its two
        // ends: red goes 30 to 190 while blue goes 190 to 30.
        var gradient = Colors(new { categoryName = "Walls", parameterName = "Comments", useGradient = true });
        Assert.Equal(new[] { 30, 190 }, gradient.Select(g => (int)g["color"]!["red"]!));
        Assert.Equal(new[] { 190, 30 }, gradient.Select(g => (int)g["color"]!["blue"]!));
        var custom = Colors(new { categoryName = "Walls", parameterName = "Comments", customColors = new[] { new { red = 1, green = 2, blue = 3 } } });
        // With a single custom colour, every group must get that colour.
        Assert.All(custom, g => Assert.Equal(3, (int)g["color"]!["blue"]!));
        // The desk has no Width of its own: its type's is read.
        Assert.Equal("5", (string?)Colors(new { categoryName = "Furniture", parameterName = "Width" }).Single()["parameterValue"]);

        Assert.Contains("parameterName is required.", Fails(session, "color_elements_by_parameter", new { categoryName = "Walls" }));
        Assert.Contains("Every RGB channel must be between 0 and 255.", Fails(session, "color_elements_by_parameter",
            new { categoryName = "Walls", parameterName = "Comments", customColors = new[] { new { red = 300, green = 0, blue = 0 } } }));
        // A parameter that no element has gives the "no readable value" failure, not an empty
        // result.
        Assert.Contains("No visible elements have a readable value", Fails(session, "color_elements_by_parameter", new { categoryName = "Walls", parameterName = "Nope" }));
        Assert.Contains("not a valid Revit category", Fails(session, "color_elements_by_parameter", new { categoryName = "Spaceships", parameterName = "Comments" }));
    }

    // ---- batch architecture ---------------------------------------------------------------

    private static object GridArguments(string xStart = "Y", string xStyle = "alphabetic", string yStart = "9", string yStyle = "numeric", int xCount = 3) => new
    {
        xCount, xSpacingFeet = 20, xStartLabel = xStart, xNamingStyle = xStyle,
        yCount = 2, ySpacingFeet = 25, yStartLabel = yStart, yNamingStyle = yStyle,
        xExtentMinFeet = -5, xExtentMaxFeet = 45, yExtentMinFeet = -5, yExtentMaxFeet = 30,
    };

    [Fact]
    public void Grid_system_labels_lines_in_both_styles_and_suffixes_names_in_use()
    {
        using var session = new AddinSession();
        // The defaults lay three x lines from "Y" at 20 ft steps and two y lines from "9" at 25 ft
        // steps.
        var first = session.Call("create_grid_system", GridArguments());

        // Alphabetic labels roll over past Z the way spreadsheet columns do (Y, Z, AA), while
        // numeric labels count up (9, 10).
        Assert.Equal(new[] { "Y", "Z", "AA", "9", "10" }, first["grids"]!.Select(g => (string?)g["name"]));
        // The x lines sit at 0, 20 and 40 and the y lines at 0 and 25; each family starts at zero.
        Assert.Equal(new[] { 0.0, 20, 40, 0, 25 }, first["grids"]!.Select(g => (double)g["positionFeet"]!));
        Assert.Equal(0, (int)first["renamedCount"]!);
        var c = session.Call("get_bounding_box", new { elementId = (long)first["grids"]![2]!["elementId"]! });
        // The AA line at x = 40 spans the y extents −5 to 30, so a grid line runs across the whole
        // of the requested extent.
        Assert.Equal((40.0, -5.0, 30.0), ((double)c["Min"]!["X"]!, (double)c["Min"]!["Y"]!, (double)c["Max"]!["Y"]!));

        var second = session.Call("create_grid_system", GridArguments());
        // A second identical call finds every name taken, so each name gets a "-1" suffix and all
        // five count as renamed.
        Assert.Equal(new[] { "Y-1", "Z-1", "AA-1", "9-1", "10-1" }, second["grids"]!.Select(g => (string?)g["name"]));
        Assert.Equal(5, (int)second["renamedCount"]!);
    }

    [Fact]
    public void Grid_system_rejects_bad_counts_extents_and_labels()
    {
        using var session = new AddinSession();
        // A count of zero is below the allowed range of 1 to 500.
        Assert.Contains("Grid counts must be between 1 and 500.", Fails(session, "create_grid_system", GridArguments(xCount: 0)));
        Assert.Contains("xNamingStyle must be alphabetic or numeric.", Fails(session, "create_grid_system", GridArguments(xStyle: "roman")));
        Assert.Contains("yStartLabel must be an integer for numeric naming.", Fails(session, "create_grid_system", GridArguments(yStart: "A")));
        Assert.Contains("Alphabetic grid labels may contain only A-Z.", Fails(session, "create_grid_system", GridArguments(xStart: "A1")));
        // Here xExtentMinFeet is 10 and xExtentMaxFeet is 0; reversed extents must be refused even
        // when every other argument is valid.
        Assert.Contains("Grid minimum extents must be less than maximum extents.", Fails(session, "create_grid_system", new
        {
            xCount = 1, xSpacingFeet = 1, xStartLabel = "A", xNamingStyle = "alphabetic", yCount = 1, ySpacingFeet = 1, yStartLabel = "1",
            yNamingStyle = "numeric", xExtentMinFeet = 10, xExtentMaxFeet = 0, yExtentMinFeet = 0, yExtentMaxFeet = 10,
        }));
        // None of the failed calls may leave a grid behind.
        Assert.Empty(Ids(session, "Grids"));
    }

    [Fact]
    public void Create_levels_adds_levels_with_their_plans_and_story_flag()
    {
        using var session = new AddinSession();
        var result = session.Call("create_levels", new { levels = new object[]
        {
            new { name = "Level 3", elevationFeet = 24, createFloorPlan = true },
            new { name = "Roof", elevationFeet = 36, createCeilingPlan = true, isBuildingStory = false },
        } });

        // Building story is not given for Level 3; the later "1" shows it defaults to true, while
        // Roof turns it off explicitly.
        Assert.Equal(2, (int)result["createdCount"]!);
        var (level3, roof) = (result["levels"]![0]!, result["levels"]![1]!);
        Assert.Equal(36, (double)roof["elevationFeet"]!);
        // A plan that was not asked for comes back as null, not as a missing key.
        Assert.Null((long?)level3["ceilingPlanViewId"]);
        Assert.Null((long?)roof["floorPlanViewId"]);
        var views = session.Call("get_views");
        Assert.Equal(("Level 3", "FloorPlan"), ViewOf(views, (long)level3["floorPlanViewId"]!));
        Assert.Equal(("Roof", "CeilingPlan"), ViewOf(views, (long)roof["ceilingPlanViewId"]!));
        Assert.Equal("1", Parameter(session, (long)level3["levelId"]!, "Building Story"));
        Assert.Equal("0", Parameter(session, (long)roof["levelId"]!, "Building Story"));
        // The default session already holds Level 1 and Level 2, and the new levels follow them in
        // the list.
        Assert.Equal(new[] { "Level 1", "Level 2", "Level 3", "Roof" }, session.Call("get_all_levels").Select(l => (string?)l["Name"]));

        static (string?, string?) ViewOf(JToken views, long id)
        {
            // Single throws if a returned plan id matches no view or matches more than one.
            var view = views.Single(v => (long)v["Id"]! == id);
            return ((string?)view["Name"], (string?)view["ViewType"]);
        }
    }

    [Fact]
    public void Create_levels_checks_the_batch_and_rolls_back_on_a_name_in_use()
    {
        using var session = new AddinSession();
        Assert.Contains("levels must contain between 1 and 500 items.", Fails(session, "create_levels", new { levels = Array.Empty<object>() }));
        // The names "A" and "a" collide, so uniqueness within a batch ignores case.
        Assert.Contains("Level names must be unique within the batch.", Fails(session, "create_levels",
            new { levels = new[] { new { name = "A", elevationFeet = 1 }, new { name = "a", elevationFeet = 2 } } }));
        // Only the second name is in use, yet the whole batch fails.
        Assert.Contains("Every requested level name must be unique and absent from the document.", Fails(session, "create_levels",
            new { levels = new[] { new { name = "Mezzanine", elevationFeet = 5 }, new { name = "Level 1", elevationFeet = 2 } } }));
        // Mezzanine must not survive the failed batch, so a failing create_levels rolls everything
        // back.
        Assert.DoesNotContain("Mezzanine", session.Call("get_all_levels").Select(l => (string?)l["Name"]));
    }

    [Fact]
    public void Create_rooms_places_enclosed_rooms_and_rolls_back_the_batch_on_a_mistake()
    {
        using var session = new AddinSession("house.json");
        // Both points fall inside the house's single enclosure, and "level 1" in lower case must
        // still resolve to Level 1.
        var created = session.Call("create_rooms", new { rooms = new object[]
        {
            new { levelName = "Level 1", x = 5, y = 5, name = "Office", number = "102" },
            new { levelName = "level 1", x = 25, y = 15 },
        } });
        Assert.Equal(2, (int)created["createdCount"]!);
        // A room with no name is called "Room".
        Assert.Equal(new[] { "Office", "Room" }, created["rooms"]!.Select(r => (string?)r["name"]));
        // Each room fills the whole 30 by 20 ft enclosure, so each is 600 sq ft even though two
        // rooms share it.
        Assert.All(created["rooms"]!, r => Assert.Equal(600, (double)r["areaSquareFeet"]!, 6));
        // The unnamed room gets a number of its own, which must not repeat the 102 that was asked
        // for in the same batch.
        Assert.NotEqual("102", (string?)created["rooms"]![1]!["number"]);

        Assert.Contains("Every room requires levelId or levelName.", Fails(session, "create_rooms", new { rooms = new[] { new { x = 1, y = 1 } } }));
        // The number 101 belongs to the room already in house.json.
        Assert.Contains("Requested room numbers must be unique and absent from the document.",
            Fails(session, "create_rooms", new { rooms = new[] { new { levelName = "Level 1", x = 6, y = 6, number = "101" } } }));
        Assert.Contains("The requested levelName was not found.",
            Fails(session, "create_rooms", new { rooms = new[] { new { levelName = "Basement", x = 6, y = 6 } } }));
        // The second point (50, 5) lies outside the house, so the whole batch fails, including
        // room 103, whose point is fine.
        Assert.Contains("A requested room point is unplaced or not enclosed.", Fails(session, "create_rooms", new { rooms = new object[]
        {
            new { levelName = "Level 1", x = 6, y = 6, number = "103" },
            new { levelName = "Level 1", x = 50, y = 5 },
        } }));
        // Room 101 plus the two created earlier makes three; room 103 was rolled back with its
        // batch.
        Assert.Equal(3, (int)session.Call("export_room_data")["totalMatchingRooms"]!);
    }

    // ---- framing --------------------------------------------------------------------------

    private static object Framing(string justify = "center", string edge = "bottom", double spacing = 8, string? type = null, double offset = 0) => new
    {
        levelName = "Level 1", xMinFeet = 0, xMaxFeet = 30, yMinFeet = 0, yMaxFeet = 20,
        spacingFeet = spacing, directionEdge = edge, justify, beamTypeName = type, elevationOffsetFeet = offset,
    };

    [Fact]
    public void Framing_system_lays_beams_out_by_edge_spacing_and_justification()
    {
        using var session = new AddinSession();
        // The beam positions are checked through their bounding boxes, using the midpoint on the
        // axis across the span.
        JToken Box(long id) => session.Call("get_bounding_box", new { elementId = id });
        double Mid(JToken box, string axis) => ((double)box["Min"]![axis]! + (double)box["Max"]![axis]!) / 2;

        // Centre: 10, then 2 and 18 across the 20 ft width; beams run the 30 ft along the bottom edge.
        var centre = session.Call("create_structural_framing_system", Framing());
        // A fourth beam would lie at −6 or 26 ft, outside the 0 to 20 ft width, so three beams are
        // expected.
        Assert.Equal(3, (int)centre["beamCount"]!);
        // Without beamTypeName, W Shapes: W12X26 is expected as the default.
        Assert.Equal("W Shapes: W12X26", (string?)centre["beamTypeName"]);
        var boxes = centre["beamIds"]!.Select(id => Box((long)id)).ToList();
        Assert.Equal(new[] { 2.0, 10, 18 }, boxes.Select(b => Math.Round(Mid(b, "Y"), 6)).Order());
        Assert.All(boxes, b => Assert.Equal((0.0, 30.0), ((double)b["Min"]!["X"]!, (double)b["Max"]!["X"]!)));

        // "W10X12" is given without its family, and the answer reports the full "W Shapes:
        // W10X12", so the type is looked up by its type name alone.
        var beginning = session.Call("create_structural_framing_system", Framing(justify: "beginning", type: "W10X12"));
        // Laid from the beginning edge at 8 ft steps across the same 20 ft width, only two beams
        // fit, against three when centred.
        Assert.Equal(2, (int)beginning["beamCount"]!);
        Assert.Equal("W Shapes: W10X12", (string?)beginning["beamTypeName"]);

        // Along the left edge: 15, then 5 and 25 across the 30 ft width, raised by the offset.
        var left = session.Call("create_structural_framing_system", Framing(edge: "left", spacing: 10, offset: 2));
        boxes = left["beamIds"]!.Select(id => Box((long)id)).ToList();
        Assert.Equal(new[] { 5.0, 15, 25 }, boxes.Select(b => Math.Round(Mid(b, "X"), 6)).Order());
        // The beams now run the 20 ft in y, and the 2 ft offset raises their tops to z = 2.
        Assert.All(boxes, b => Assert.Equal((0.0, 20.0, 2.0), ((double)b["Min"]!["Y"]!, (double)b["Max"]!["Y"]!, (double)b["Max"]!["Z"]!)));
        // The offset is stored on each beam as both its start and its end level offset.
        Assert.Equal("2", Parameter(session, (long)left["beamIds"]![0]!, "Start Level Offset"));
        Assert.Equal("2", Parameter(session, (long)left["beamIds"]![0]!, "End Level Offset"));
        // The three calls made 3 + 2 + 3 = 8 beams.
        Assert.Equal(8, Ids(session, "Structural Framing").Length);
    }

    [Fact]
    public void Framing_system_rejects_bad_arguments_and_rolls_back_an_unknown_type()
    {
        using var session = new AddinSession();
        Assert.Contains("Boundary minimums must be less than maximums.", Fails(session, "create_structural_framing_system",
            new { levelName = "Level 1", xMinFeet = 10, xMaxFeet = 0, yMinFeet = 0, yMaxFeet = 20, spacingFeet = 5 }));
        Assert.Contains("spacingFeet must be positive.", Fails(session, "create_structural_framing_system", Framing(spacing: 0)));
        Assert.Contains("justify is invalid.", Fails(session, "create_structural_framing_system", Framing(justify: "left")));
        Assert.Contains("directionEdge is invalid.", Fails(session, "create_structural_framing_system", Framing(edge: "up")));
        Assert.Contains("levelId or levelName is required.", Fails(session, "create_structural_framing_system", new { xMinFeet = 0, xMaxFeet = 1, yMinFeet = 0, yMaxFeet = 1, spacingFeet = 1 }));
        // The type name is checked only after other work could have begun, so the two Empty checks
        // that follow show that nothing from this call survives.
        Assert.Contains("beamTypeName was not found.", Fails(session, "create_structural_framing_system", Framing(type: "W99X999")));
        Assert.Empty(Ids(session, "Structural Framing"));
        // No beam system may remain either, so a failed call also removes any beam system it made.
        Assert.Empty(Ids(session, "Structural Beam Systems"));
    }

    // ---- dimensions -----------------------------------------------------------------------

    [Fact]
    public void Dimensions_reference_grids_and_wall_faces_and_measure_between_them()
    {
        using var session = new AddinSession("house.json");
        // With xStart "A" the x grids are A, B and C at x = 0, 20 and 40; grids[0] to grids[2] are
        // those lines.
        var grids = session.Call("create_grid_system", GridArguments(xStart: "A"))["grids"]!.Select(g => (long)g["elementId"]!).ToArray();
        var walls = Ids(session, "Walls");
        // Each dimension line runs along x at the given y, from x = −5 to 45, so it crosses all
        // three x grids.
        object Along(double y, params long[] elementIds) => new { startPoint = new { x = -5, y, z = 0 }, endPoint = new { x = 45, y, z = 0 }, elementIds };

        var result = session.Call("create_dimensions", new { dimensions = new object[]
        {
            Along(-2, grids[0], grids[1]),
            Along(-2, grids[0], grids[1], grids[2]),
            new { startPoint = new { x = 5, y = -3, z = 0 }, endPoint = new { x = 5, y = 23, z = 0 }, elementIds = new[] { walls[0], walls[2] } },
        } });

        Assert.Equal(3, (int)result["createdCount"]!);
        // The second dimension has three references, and its value of 40 spans from the first grid
        // to the last.
        Assert.Equal(new[] { 2, 3, 2 }, result["dimensions"]!.Select(d => (int)d["referenceCount"]!));
        var ids = result["dimensions"]!.Select(d => (long)d["dimensionId"]!).ToArray();
        // Grids A and B are 20 ft apart.
        Assert.Equal("20", Parameter(session, ids[0], "Value"));
        Assert.Equal("40", Parameter(session, ids[1], "Value"));
        // The walls' outer faces: 20 ft between centrelines plus half of each 0.98425 ft wall.
        Assert.Equal("20.984", Parameter(session, ids[2], "Value"));
    }

    [Fact]
    public void Dimensions_measure_family_instances_to_the_centre_plane_across_the_line()
    {
        using var session = new AddinSession("i6a-campus.json");
        long panel = Ids(session, "Electrical Equipment")[0], desk = Ids(session, "Furniture")[0], window = Ids(session, "Windows")[0];
        var result = session.Call("create_dimensions", new { dimensions = new object[]
        {
            new { startPoint = new { x = -5, y = -2, z = 0 }, endPoint = new { x = 25, y = -2, z = 0 }, elementIds = new[] { panel, desk } },
            new { startPoint = new { x = 25, y = -2, z = 0 }, endPoint = new { x = 25, y = 20, z = 0 }, elementIds = new[] { desk, window } },
        } });

        var ids = result["dimensions"]!.Select(d => (long)d["dimensionId"]!).ToArray();
        // The panel's family has no centre plane, only one that is not a reference: its face at x = 2 (2 ft wide at x = 1)
        // is measured to the desk at x = 15; along y the desk (y = 5) and the window (y = 10) by their front/back planes.
        Assert.Equal("13", Parameter(session, ids[0], "Value"));
        // The desk at y = 5 and the window at y = 10 are 5 ft apart.
        Assert.Equal("5", Parameter(session, ids[1], "Value"));
    }

    [Fact]
    public void Dimensions_check_their_requests_views_and_styles()
    {
        using var session = new AddinSession("house.json");
        var walls = Ids(session, "Walls");
        // One builds a request for a single dimension along x = 5; changing endY, viewId or
        // dimensionStyleId produces each failing case.
        object One(long[] elementIds, double endY = 23, long? viewId = null, long? dimensionStyleId = null) => new { dimensions = new[]
        {
            new { startPoint = new { x = 5.0, y = -3.0, z = 0.0 }, endPoint = new { x = 5.0, y = endY, z = 0.0 }, elementIds, viewId, dimensionStyleId },
        } };

        Assert.Contains("Every dimension requires at least two elementIds.", Fails(session, "create_dimensions", One(new[] { walls[0] })));
        Assert.Contains("Dimension elementIds must be distinct.", Fails(session, "create_dimensions", One(new[] { walls[0], walls[0] })));
        // An endY of −3 equals the start's y, so the line would have no length.
        Assert.Contains("Dimension line startPoint and endPoint must differ.", Fails(session, "create_dimensions", One(new[] { walls[0], walls[2] }, endY: -3)));
        Assert.Contains("dimensions must contain between 1 and 100 items.", Fails(session, "create_dimensions", new { dimensions = Array.Empty<object>() }));
        // The id 424242 is not in house.json.
        Assert.Contains("A requested dimension element was not found.", Fails(session, "create_dimensions", One(new[] { walls[0], 424242L })));
        var view3D = (long)session.Call("get_views").Single(v => (string?)v["ViewType"] == "ThreeD")["Id"]!;
        Assert.Contains("does not support linear dimensions", Fails(session, "create_dimensions", One(new[] { walls[0], walls[2] }, viewId: view3D)));
        // A wall's id is not a DimensionType, so it must be rejected as a style.
        Assert.Contains("dimensionStyleId does not identify a DimensionType.", Fails(session, "create_dimensions", One(new[] { walls[0], walls[2] }, dimensionStyleId: walls[1])));
        // None of the failed requests may leave a dimension behind.
        Assert.Empty(Ids(session, "Dimensions"));
    }

    // ---- document files -------------------------------------------------------------------

    private static string Made(string name)
    {
        // CreateDirectory does nothing when the folder already exists, so every test can call
        // Made.
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "i9-documents")).FullName;
        var path = Path.Combine(folder, name);
        // File.Delete does not throw for a missing file; this clears what an earlier run left, so
        // the same helper also gives paths that must not exist.
        File.Delete(path);
        return path;
    }

    private static void Zip(string path, params (string Name, string Xml)[] parts)
    {
        // Create mode writes a fresh archive and fails if the path already exists, so callers pass
        // a path from Made.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
        {
            // ZipArchive in Create mode allows one open entry at a time; the using declaration
            // closes each writer at the end of its loop pass, before the next entry opens.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
    }

    /// <summary>
    /// These are the standard Office Open XML namespaces for worksheets, relationships and Word
    /// documents.
    /// </summary>
    private const string Sml = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Wml = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// The worksheet wraps the given rows in sheetData and nothing else.
    /// </summary>
    private static string Sheet(string rows) => $"""<worksheet xmlns="{Sml}"><sheetData>{rows}</sheetData></worksheet>""";

    private static string Workbook()
    {
        var path = Made("i9-book.xlsx");
        // The smallest workbook the test uses: two sheets, Rooms and Totals, whose text is in
        // inline strings (t="inlineStr") and whose numbers are plain values, with no
        // shared-strings part.
        Zip(path,
            ("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/worksheets/sheet2.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>"""),
            ("_rels/.rels", $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{Rel}/officeDocument" Target="xl/workbook.xml"/></Relationships>"""),
            ("xl/workbook.xml", $"""<workbook xmlns="{Sml}" xmlns:r="{Rel}"><sheets><sheet name="Rooms" sheetId="1" r:id="rId1"/><sheet name="Totals" sheetId="2" r:id="rId2"/></sheets></workbook>"""),
            ("xl/_rels/workbook.xml.rels", $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{Rel}/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="{Rel}/worksheet" Target="worksheets/sheet2.xml"/></Relationships>"""),
            ("xl/worksheets/sheet1.xml", Sheet("""<row r="1"><c r="A1" t="inlineStr"><is><t>Room</t></is></c><c r="B1" t="inlineStr"><is><t>Area</t></is></c></row><row r="2"><c r="A2" t="inlineStr"><is><t>Office</t></is></c><c r="B2"><v>12.5</v></c></row>""")),
            ("xl/worksheets/sheet2.xml", Sheet("""<row r="1"><c r="A1" t="inlineStr"><is><t>Total</t></is></c><c r="B1"><v>42</v></c></row>""")));
        return path;
    }

    [Fact]
    public void Check_file_exists_reports_presence_size_and_readable_format()
    {
        using var session = new AddinSession();
        var csv = Made("i9-check.csv");
        // File.WriteAllText writes UTF-8 without a byte-order mark, so "a,b\n" is exactly 4 bytes.
        File.WriteAllText(csv, "a,b\n");

        var found = session.Call("check_file_exists", new { filePath = csv });
        Assert.True((bool)found["exists"]!);
        Assert.Equal(4, (long)found["sizeBytes"]!);
        Assert.Equal(("csv", true), ((string?)found["format"], (bool)found["supported"]!));
        Assert.NotNull((string?)found["lastModifiedUtc"]);
        var missing = session.Call("check_file_exists", new { filePath = Made("i9-missing.xls") });
        // The format comes from the extension even when the file is missing, so a missing .xls
        // still reports xls as supported.
        Assert.Equal(("xls", true, false), ((string?)missing["format"], (bool)missing["supported"]!, (bool)missing["exists"]!));
        var legacy = session.Call("check_file_exists", new { filePath = Made("i9-old.doc") });
        // Legacy .doc is recognised as a format but marked unsupported.
        Assert.Equal(("doc", false), ((string?)legacy["format"], (bool)legacy["supported"]!));
        Assert.Contains("must be an absolute path", Fails(session, "check_file_exists", new { filePath = "relative.csv" }));
    }

    [Fact]
    public void Read_document_file_reads_csv_docx_and_pdf_the_test_made()
    {
        using var session = new AddinSession();
        var csv = Made("i9-read.csv");
        // This CSV mixes CRLF and LF endings and has a quoted comma, doubled quotes and a newline
        // inside quotes; it must still read as three rows.
        File.WriteAllText(csv, "name,note\r\nOffice,\"quoted, \"\"with\"\" comma\"\r\nHall,\"two\nlines\"\n");
        var table = session.Call("read_document_file", new { filePath = csv });
        Assert.Equal(3, (int)table["rowCount"]!);
        Assert.Equal("quoted, \"with\" comma", (string?)table["table"]![1]![1]);
        Assert.Equal("two\nlines", (string?)table["table"]![2]![1]);

        var docx = Made("i9-read.docx");
        // This zip holds only the document part and one footer part.
        Zip(docx,
            ("word/document.xml", $"""<w:document xmlns:w="{Wml}"><w:body><w:p><w:r><w:t>Room </w:t></w:r><w:r><w:t>schedule</w:t></w:r></w:p><w:tbl><w:tr><w:tc><w:p><w:r><w:t>Office</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>12.5</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>"""),
            ("word/footer1.xml", $"""<w:ftr xmlns:w="{Wml}"><w:p><w:r><w:t>Page footer</w:t></w:r></w:p></w:ftr>"""));
        // Runs in a paragraph join without a separator ("Room " + "schedule"), table cells are
        // joined by tabs, and the footer text follows the body; line endings are normalised before
        // comparing.
        Assert.Equal("Room schedule\nOffice\t12.5\nPage footer", ((string?)session.Call("read_document_file", new { filePath = docx })["text"])!.ReplaceLineEndings("\n"));

        var pdf = Made("i9-read.pdf");
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("First page", 12, new PdfPoint(50, 700), font);
        builder.AddPage(PageSize.A4).AddText("Second page", 12, new PdfPoint(50, 700), font);
        File.WriteAllBytes(pdf, builder.Build());
        var all = session.Call("read_document_file", new { filePath = pdf });
        Assert.Equal(2, (int)all["pageCount"]!);
        Assert.Contains("First page", (string?)all["text"]);
        // pageRange "2" limits the text to the second page only.
        var second = session.Call("read_document_file", new { filePath = pdf, pageRange = "2" });
        Assert.Equal("Second page", ((string?)second["text"])!.Trim());
        var none = session.Call("read_document_file", new { filePath = pdf, pageRange = "7" });
        // Page 7 does not exist, so the whole text is returned along with a warning rather than an
        // error.
        Assert.Contains("First page", (string?)none["text"]);
        Assert.Contains(none["warnings"]!, w => ((string?)w)!.Contains("matched no pages"));
    }

    [Fact]
    public void Read_document_file_reads_a_legacy_xls_workbook()
    {
        using var session = new AddinSession();
        var path = Made("i9-legacy.xls");
        var workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var sheet = workbook.CreateSheet("Doors");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("Mark");
        header.CreateCell(1).SetCellValue("Width");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("D1");
        row.CreateCell(1).SetCellValue(3.5);
        using (var stream = File.Create(path)) workbook.Write(stream);

        var read = session.Call("read_document_file", new { filePath = path });
        Assert.Equal(("Doors", 2), ((string?)read["sheetName"], (int)read["rowCount"]!));
        // Rows are joined by newlines and cells by tabs, and the number 3.5 reads back as "3.5".
        Assert.Equal("Mark\tWidth\nD1\t3.5", (string?)read["text"]);
    }

    [Fact]
    public void Read_document_file_picks_excel_sheets_caps_text_and_refuses_what_it_cannot_read()
    {
        using var session = new AddinSession();
        var book = Workbook();
        var first = session.Call("read_document_file", new { filePath = book });
        // With no sheet named, the first sheet, Rooms, is read; the sheet count still reports both
        // sheets.
        Assert.Equal(("Rooms", 2, 2), ((string?)first["sheetName"], (int)first["sheetCount"]!, (int)first["rowCount"]!));
        Assert.Equal("Room\tArea\nOffice\t12.5", (string?)first["text"]);
        // The lower-case "totals" finds the sheet Totals, so sheet names match regardless of case.
        Assert.Equal("42", (string?)session.Call("read_document_file", new { filePath = book, sheet = "totals" })["table"]![0]![1]);
        // The numeric selector "1" gives the second sheet, so numbers count sheets from zero.
        Assert.Equal("Totals", (string?)session.Call("read_document_file", new { filePath = book, sheet = "1" })["sheetName"]);
        var missing = session.Call("read_document_file", new { filePath = book, sheet = "Nope" });
        Assert.Equal("Rooms", (string?)missing["sheetName"]);
        Assert.Contains("Sheet 'Nope' not found; using first sheet.", missing["warnings"]!.Select(w => (string?)w));

        var capped = session.Call("read_document_file", new { filePath = book, maxChars = 6 });
        // The six characters "Room\tA" are R, o, o, m, the tab and A; the text is cut there and
        // flagged as truncated.
        Assert.Equal(("Room\tA", true), ((string?)capped["text"], (bool)capped["truncated"]!));

        var doc = Made("i9-legacy.doc");
        File.WriteAllText(doc, "binary");
        Assert.Contains("Legacy binary .doc files cannot be read.", Fails(session, "read_document_file", new { filePath = doc }));
        var txt = Made("i9-notes.txt");
        File.WriteAllText(txt, "text");
        // A .txt file is reported as the format 'unknown'.
        Assert.Contains("Unsupported file format 'unknown' for read.", Fails(session, "read_document_file", new { filePath = txt }));
        Assert.Contains("File does not exist", Fails(session, "read_document_file", new { filePath = Made("i9-gone.csv") }));
    }

    [Fact]
    public void Create_document_file_writes_only_into_the_export_folder_and_overwrites_only_when_asked()
    {
        using var session = new AddinSession();
        var table = new[] { new[] { "room", "note" }, new[] { "Office", "a, b" } };
        // The requested folder is ignored and only the file name is kept, so the file is written
        // into Exports.
        var created = session.Call("create_document_file", new { filePath = "/etc/elsewhere/i9-rooms.csv", table });

        var path = Path.Combine(Exports, "i9-rooms.csv");
        Assert.Equal(path, (string?)created["path"]);
        // Rows are separated by CRLF with no line ending after the last one, and a field that
        // contains a comma is quoted.
        Assert.Equal("room,note\r\nOffice,\"a, b\"", File.ReadAllText(path));
        Assert.Equal(new FileInfo(path).Length, (long)created["bytesWritten"]!);
        Assert.Equal("a, b", (string?)session.Call("read_document_file", new { filePath = path })["table"]![1]![1]);

        // Without overwrite an existing file is refused, and the next line checks that its content
        // is left as it was.
        Assert.Contains("File already exists", Fails(session, "create_document_file", new { filePath = "i9-rooms.csv", text = "replaced" }));
        Assert.Equal("room,note\r\nOffice,\"a, b\"", File.ReadAllText(path));
        session.Call("create_document_file", new { filePath = "i9-rooms.csv", text = "replaced", overwrite = true });
        Assert.Equal("replaced", File.ReadAllText(path));

        Assert.Contains("Unsupported file format 'pdf' for create.", Fails(session, "create_document_file", new { filePath = "i9-report.pdf", text = "x" }));
        // A path that ends in a separator names no file.
        Assert.Contains("must include a file name", Fails(session, "create_document_file", new { filePath = "folder/", text = "x" }));
    }

    [Fact]
    public void Create_document_file_reads_a_flat_list_of_scalars_as_one_row()
    {
        using var session = new AddinSession();
        var xlsx = session.Call("create_document_file", new { filePath = "i9-flat.xlsx", rows = new object[] { "Area", 12.5 } });
        var table = session.Call("read_document_file", new { filePath = (string)xlsx["path"]! })["table"]!;
        // A flat list of scalars becomes a single row, and the number 12.5 reads back as "12.5".
        Assert.Equal(new[] { "Area", "12.5" }, Assert.Single(table)!.Select(c => (string?)c));
    }

    [Fact]
    public void Create_document_file_writes_a_number_with_a_decimal_comma_as_text()
    {
        using var session = new AddinSession();
        var rows = new[] { new object[] { new { value = "1,5", type = "number" } } };
        var xlsx = session.Call("create_document_file", new { filePath = "i9-comma.xlsx", rows });
        // "1,5" is not accepted as a number, so it is written as text with a warning and reads
        // back unchanged.
        Assert.Contains(xlsx["warnings"]!, w => ((string?)w)!.Contains("typed 'number' but value '1,5' is not numeric"));
        Assert.Equal("1,5", (string?)session.Call("read_document_file", new { filePath = (string)xlsx["path"]! })["table"]![0]![0]);
    }

    [Fact]
    public void Create_document_file_writes_typed_xlsx_cells_and_docx_that_read_back()
    {
        using var session = new AddinSession();
        var rows = new[]
        {
            new object[] { new { value = "Area" }, new { value = "12.5", type = "number" }, new { value = "=B1*2", type = "formula" } },
            new object[] { new { value = "n/a", type = "number" } },
        };
        var xlsx = session.Call("create_document_file", new { filePath = "i9-typed.xlsx", rows, sheetName = "Take/off" });
        Assert.Contains(xlsx["warnings"]!, w => ((string?)w)!.Contains("typed 'number' but value 'n/a' is not numeric"));
        var read = session.Call("read_document_file", new { filePath = (string)xlsx["path"]! });
        // "/" is not allowed in Excel sheet names, and the expected name shows it replaced by "_".
        Assert.Equal("Take_off", (string?)read["sheetName"]);
        // The formula cell reads back as an empty string, so the reader returns no computed value
        // for it.
        Assert.Equal(new[] { "Area", "12.5", "" }, read["table"]![0]!.Select(c => (string?)c));
        Assert.Equal("n/a", (string?)read["table"]![1]![0]);

        // Asking for .doc creates a .docx instead and reports the swap through formatSubstituted.
        var docx = session.Call("create_document_file", new { filePath = "i9-notes.doc", text = "Line one\nLine two", table = new[] { new[] { "a", "b" } } });
        Assert.True((bool)docx["formatSubstituted"]!);
        Assert.Equal(Path.Combine(Exports, "i9-notes.docx"), (string?)docx["path"]);
        // The text lines come first, then the table row with its cells joined by tabs.
        Assert.Equal("Line one\nLine two\na\tb", ((string?)session.Call("read_document_file", new { filePath = (string)docx["path"]! })["text"])!.ReplaceLineEndings("\n"));
    }
}
