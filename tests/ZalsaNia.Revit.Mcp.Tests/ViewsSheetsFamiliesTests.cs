/*
 * Drives the view, sheet, schedule, family, workset and project-position tools over the pipe, with
 * one AddinSession per test on house.json, a family file or a workshared model. Each tool first
 * gets one test that checks its success message or new ids, its failure messages, and the model
 * state read back with other tools; a second group covers rules such as duplicate options, name
 * clashes that roll back, document-kind checks and all-or-nothing batches. SendCode sets the
 * confirmation answer to Yes only for the one call, and is used to read family data that the tools
 * here do not return.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>Views, sheets, schedules, families, worksets and the project position, through the pipe.</summary>
public class ViewsSheetsFamiliesTests
{
    /// <summary>
    /// An id that no element in these models has; the tools either report it as not found or leave
    /// it out of their counts.
    /// </summary>
    private const long Missing = 424242;

    /// <summary>
    /// The full result JSON is the assertion message; the result is returned so a caller can read
    /// its fields straight away.
    /// </summary>
    private static JToken Ok(JToken result)
    {
        Assert.True((bool)result["Success"]!, result.ToString());
        return result;
    }

    /// <summary>
    /// Only the start of Message is compared, so text after it is allowed.
    /// </summary>
    private static void Fails(JToken result, string message)
    {
        Assert.False((bool)result["Success"]!, result.ToString());
        Assert.StartsWith(message, (string?)result["Message"]);
    }

    /// <summary>
    /// Asserts success and returns the first entry of ElementIds.
    /// </summary>
    private static long NewId(JToken result) => (long)Ok(result)["ElementIds"]![0]!;

    private static long[] Ids(IEnumerable<JToken> list) => list.Select(e => (long)e["Id"]!).ToArray();

    private static string?[] Names(IEnumerable<JToken> list) => list.Select(e => (string?)e["Name"]).ToArray();

    /// <summary>
    /// Lists the ids that get_current_view_elements reports for the active view; a null category
    /// keeps all of them, otherwise the Category name must match.
    /// </summary>
    private static long[] Visible(AddinSession session, string? category = null) =>
        Ids(session.Call("get_current_view_elements").Where(e => category == null || (string?)e["Category"] == category));

    /// <summary>
    /// Single throws if two views share the name, so a name has to be unique when it is looked up.
    /// </summary>
    private static long ViewId(AddinSession session, string name) => (long)session.Call("get_views").Single(v => (string?)v["Name"] == name)["Id"]!;

    /// <summary>
    /// get_level_id_by_name returns the bare id as its result.
    /// </summary>
    private static long LevelId(AddinSession session, string name) => (long)session.Call("get_level_id_by_name", new { name });

    private static bool Contains(AddinSession session, long viewId, params long[] elementIds) =>
        (bool)session.Call("verify_view_contains", new { viewId, elementIds })["Passed"]!;

    /// <summary>
    /// Builds the JSON the loading test writes as the content of an .rfa file: a generic-model
    /// family with one type for each tuple, each setting Width.
    /// </summary>
    private static string Family(string name, params (string Type, double Width)[] types) => new JObject
    {
        ["isFamily"] = true,
        ["category"] = "OST_GenericModel",
        ["familyTypes"] = new JArray(types.Select(t => new JObject { ["name"] = t.Type, ["parameters"] = new JObject { ["Width"] = t.Width } })),
    }.ToString();

    /// <summary>
    /// The finally block sets the answer back to No even when Call's assertion fails; only the
    /// Result field of the code's answer is returned.
    /// </summary>
    private static JToken SendCode(AddinSession session, string code)
    {
        RevitHost.DialogAnswer = TaskDialogResult.Yes;
        try { return session.Call("send_code_to_revit", new { code })["Result"]!; }
        finally { RevitHost.DialogAnswer = TaskDialogResult.No; }
    }

    // ---- one test a tool ----------------------------------------------------------------

    [Fact]
    public void Create_view_adds_a_floor_plan_on_the_level()
    {
        using var session = new AddinSession("house.json");
        var level2 = LevelId(session, "Level 2");

        // With a name given, the plan takes that name on Level 2.
        Assert.Equal("Created floor plan 'L2 Plan' on level 'Level 2'.", (string?)Ok(session.Call("create_view", new { levelId = level2, name = "L2 Plan" }))["Message"]);
        // Without a name, the plan is named after its level, and "Level 2" already exists, so it
        // becomes "Level 2 (1)".
        Assert.Equal("Created floor plan 'Level 2 (1)' on level 'Level 2'.", (string?)Ok(session.Call("create_view", new { levelId = level2 }))["Message"]);
        Fails(session.Call("create_view", new { levelId = Missing }), $"Level {Missing} not found.");

        var plans = session.Call("get_views").Where(v => (string?)v["ViewType"] == "FloorPlan");
        // The two new plans follow the model's two original floor plans, in creation order.
        Assert.Equal(new[] { "Level 1", "Level 2", "L2 Plan", "Level 2 (1)" }, Names(plans));
    }

    [Fact]
    public void Duplicate_view_copies_a_view_under_a_new_name()
    {
        using var session = new AddinSession("house.json");
        var level1 = ViewId(session, "Level 1");

        var copy = NewId(session.Call("duplicate_view", new { viewId = level1, name = "Level 1 - Copy" }));
        // Without a name, the copy gets " Copy 1" appended to the source name.
        Assert.Equal("Duplicated view '{3D}' -> '{3D} Copy 1'.", (string?)Ok(session.Call("duplicate_view", new { viewId = ViewId(session, "{3D}") }))["Message"]);
        // An option outside the supported names is refused and quotes the given text.
        Fails(session.Call("duplicate_view", new { viewId = level1, option = "Twice" }), "Unsupported duplicate option 'Twice'.");
        Fails(session.Call("duplicate_view", new { viewId = Missing }), $"View {Missing} not found.");

        Assert.Equal(copy, ViewId(session, "Level 1 - Copy"));
        // house.json starts with three views, so two duplicates make five.
        Assert.Equal(5, session.Call("get_views").Count());
    }

    [Fact]
    public void Create_view_template_makes_a_template_that_is_not_a_view()
    {
        using var session = new AddinSession("house.json");

        var template = NewId(session.Call("create_view_template", new { viewId = ViewId(session, "Level 1"), name = "Plan Template" }));
        // Without a name, the template is named after its source view plus " Template".
        Assert.Equal("Created view template '{3D} Template'.", (string?)Ok(session.Call("create_view_template", new { viewId = ViewId(session, "{3D}") }))["Message"]);
        Fails(session.Call("create_view_template", new { viewId = Missing }), $"Source view {Missing} not found.");

        // Templates are left out of get_views, and isolate_category_in_view refuses them by id.
        Assert.DoesNotContain(template, Ids(session.Call("get_views")));
        Fails(session.Call("isolate_category_in_view", new { viewId = template, categoryName = "Walls" }), $"View {template} is a view template; categories cannot be isolated in a template.");
    }

    [Fact]
    public void Create_view_filter_hides_its_categories_in_the_active_view()
    {
        using var session = new AddinSession("house.json");
        var doors = Visible(session, "Doors");

        // The second category is given by a localized name; walls are hidden afterwards, so it
        // resolves to Walls, and the message counts two categories.
        var result = Ok(session.Call("create_view_filter", new { name = "Hide Doors", categoryNames = new[] { "Doors", "Стены" }, visible = false }));
        Assert.Equal("Created filter 'Hide Doors' on 2 category(ies) (visible=False).", (string?)result["Message"]);
        // A whitespace name and an empty category list each fail before any filter is created.
        Fails(session.Call("create_view_filter", new { name = " ", categoryNames = new[] { "Walls" } }), "Filter name is required.");
        Fails(session.Call("create_view_filter", new { name = "None", categoryNames = Array.Empty<string>() }), "At least one filterable category is required.");

        // The filter hides walls and doors in the active view only; the {3D} view still contains
        // the door.
        Assert.Empty(Visible(session, "Walls"));
        Assert.Empty(Visible(session, "Doors"));
        Assert.Single(Visible(session, "Windows"));
        Assert.True(Contains(session, ViewId(session, "{3D}"), doors));
    }

    [Fact]
    public void Hide_elements_in_view_hides_the_known_ids()
    {
        using var session = new AddinSession("house.json");
        var door = Visible(session, "Doors").Single();
        var window = Visible(session, "Windows").Single();

        // Missing is skipped, so two elements are hidden; a list with nothing valid in it is a
        // failure.
        var result = Ok(session.Call("hide_elements_in_view", new { elementIds = new[] { door, window, Missing } }));
        Assert.Equal("Hid 2 element(s) in view 'Level 1'.", (string?)result["Message"]);
        Fails(session.Call("hide_elements_in_view", new { elementIds = new[] { Missing } }), "No hideable elements provided.");

        // The active view shows 9 elements in house.json, so hiding two leaves 7.
        Assert.Equal(7, Visible(session).Length);
        Assert.DoesNotContain(door, Visible(session));
    }

    [Fact]
    public void Isolate_elements_in_view_shows_only_them()
    {
        using var session = new AddinSession("house.json");
        var keep = Visible(session, "Furniture").Concat(Visible(session, "Rooms")).ToArray();

        // AffectedCount leaves out Missing, and the kept elements come back in the order given.
        Assert.Equal(2, (int)Ok(session.Call("isolate_elements_in_view", new { elementIds = keep.Append(Missing) }))["AffectedCount"]!);
        // A list of only unknown ids is refused.
        Fails(session.Call("isolate_elements_in_view", new { elementIds = new[] { Missing } }), "No valid element ids provided.");

        Assert.Equal(keep, Visible(session));
    }

    [Fact]
    public void Isolate_category_in_view_hides_every_other_category()
    {
        using var session = new AddinSession("house.json");
        var level1 = ViewId(session, "Level 1");

        var result = Ok(session.Call("isolate_category_in_view", new { viewId = level1, categoryName = "OST_Walls" }));
        // The number of hidden categories depends on the model, so the message is matched with
        // \d+.
        Assert.Matches(@"^Isolated category 'OST_Walls' in view 'Level 1': hid \d+ category\(ies\)\.$", (string?)result["Message"]);
        Fails(session.Call("isolate_category_in_view", new { viewId = Missing, categoryName = "Walls" }), $"View {Missing} not found.");

        // Only the four walls stay visible.
        Assert.Equal(4, Visible(session).Length);
        Assert.Equal(Visible(session), Visible(session, "Walls"));
        // Isolating Doors afterwards replaces the walls, leaving the single door.
        Ok(session.Call("isolate_category_in_view", new { viewId = level1, categoryName = "Doors" }));
        Assert.Single(Visible(session));
    }

    [Fact]
    public void Reset_view_overrides_clears_overrides_and_the_temporary_isolation()
    {
        using var session = new AddinSession("house.json");
        var door = Visible(session, "Doors").Single();
        var window = Visible(session, "Windows").Single();
        // Both elements are colored red and the door is then isolated, so a reset has two things
        // to undo.
        Ok(session.Call("override_element_graphics", new { elementIds = new[] { door, window }, red = 255, green = 0, blue = 0 }));
        Ok(session.Call("isolate_elements_in_view", new { elementIds = new[] { door } }));

        // A reset of the door and Missing counts only the door.
        Assert.Equal(1, (int)Ok(session.Call("reset_view_overrides", new { elementIds = new[] { door, Missing } }))["AffectedCount"]!);

        // The reset also clears the temporary isolation (all 9 elements show again) and the door's
        // color, while the window stays red.
        Assert.Equal(9, Visible(session).Length);
        Assert.False((bool)session.Call("verify_elements_colored", new { elementIds = new[] { door }, red = 255, green = 0, blue = 0 })["Passed"]!);
        Assert.True((bool)session.Call("verify_elements_colored", new { elementIds = new[] { window }, red = 255, green = 0, blue = 0 })["Passed"]!);
        // Without ids, the reset covers all 9 elements in the active view and clears the window's
        // color too.
        Assert.Equal("Reset overrides for 9 element(s) in view 'Level 1'.", (string?)Ok(session.Call("reset_view_overrides"))["Message"]);
        Assert.False((bool)session.Call("verify_elements_colored", new { elementIds = new[] { window }, red = 255, green = 0, blue = 0 })["Passed"]!);
    }

    [Fact]
    public void Create_sheet_numbers_and_names_a_sheet()
    {
        using var session = new AddinSession("house.json");

        // This sheet gets both a number and a name.
        var sheet = NewId(session.Call("create_sheet", new { number = "A-101", name = "Ground Floor" }));
        // Without arguments, the sheet is numbered A101 and named Unnamed.
        Assert.Equal("Created sheet A101 - 'Unnamed'.", (string?)Ok(session.Call("create_sheet"))["Message"]);
        // A number already in use is refused.
        Fails(session.Call("create_sheet", new { number = "A-101" }), "Sheet number 'A-101' is already in use.");
        // Missing is not a title block type, so it is refused.
        Fails(session.Call("create_sheet", new { titleBlockTypeId = Missing }), "titleBlockTypeId is not a title block type.");

        var sheets = session.Call("get_views").Where(v => (string?)v["ViewType"] == "DrawingSheet").ToList();
        // Sheets are listed in creation order.
        Assert.Equal(new[] { "Ground Floor", "Unnamed" }, Names(sheets));
        Assert.Equal(sheet, (long)sheets[0]["Id"]!);
    }

    [Fact]
    public void Batch_create_sheets_makes_one_sheet_a_number()
    {
        using var session = new AddinSession("house.json");

        // The blank entry is skipped, so three entries make two sheets; a list of only blanks
        // fails.
        var result = Ok(session.Call("batch_create_sheets", new { sheetNumbers = new[] { "A-201", "A-202", " " } }));
        Assert.Equal("Created 2 sheet(s).", (string?)result["Message"]);
        Fails(session.Call("batch_create_sheets", new { sheetNumbers = new[] { " " } }), "At least one sheet number is required.");

        // The returned ids match the sheets in get_views, in the same order.
        Assert.Equal(result["ElementIds"]!.Select(id => (long)id), Ids(session.Call("get_views").Where(v => (string?)v["ViewType"] == "DrawingSheet")));
    }

    [Fact]
    public void Place_view_on_sheet_adds_a_viewport_once_per_view()
    {
        using var session = new AddinSession("house.json");
        var sheet = NewId(session.Call("create_sheet", new { number = "A-101" }));
        var other = NewId(session.Call("create_sheet", new { number = "A-102" }));
        var level2 = ViewId(session, "Level 2");

        // The first entry of ElementIds is the new viewport, which is later checked to be on the
        // sheet.
        var result = Ok(session.Call("place_view_on_sheet", new { sheetId = sheet, viewId = level2, x = 1.2, y = 0.9 }));
        Assert.Equal($"Placed view {level2} on sheet {sheet}.", (string?)result["Message"]);
        var viewport3D = NewId(session.Call("place_view_on_sheet", new { sheetId = sheet, viewId = ViewId(session, "{3D}"), x = 2, y = 1 }));
        // level2 is already on the first sheet, so placing it on the second is refused.
        Fails(session.Call("place_view_on_sheet", new { sheetId = other, viewId = level2, x = 0, y = 0 }), $"View {level2} cannot be placed on sheet {other} (it may already be on another sheet).");
        // Passing a view id as sheetId is refused because it is not a ViewSheet.
        Fails(session.Call("place_view_on_sheet", new { sheetId = level2, viewId = level2, x = 0, y = 0 }), $"Sheet {level2} not found or is not a ViewSheet.");

        Assert.True(Contains(session, sheet, (long)result["ElementIds"]![0]!, viewport3D));
    }

    [Fact]
    public void Place_schedule_on_sheet_adds_a_schedule_instance()
    {
        using var session = new AddinSession("house.json");
        var sheet = NewId(session.Call("create_sheet", new { number = "A-101" }));
        var walls = NewId(session.Call("create_schedule", new { categoryName = "Walls" }));
        var doors = NewId(session.Call("create_schedule", new { categoryName = "Doors" }));

        // Both schedules go on one sheet, and each placement returns its own instance id.
        var first = NewId(session.Call("place_schedule_on_sheet", new { sheetId = sheet, scheduleId = walls, x = 0.1, y = 1.5 }));
        var second = NewId(session.Call("place_schedule_on_sheet", new { sheetId = sheet, scheduleId = doors, x = 0.1, y = 0.5 }));
        var level1 = ViewId(session, "Level 1");
        // A floor plan passed as scheduleId is refused.
        Fails(session.Call("place_schedule_on_sheet", new { sheetId = sheet, scheduleId = level1, x = 0, y = 0 }), $"Schedule {level1} not found or is not a ViewSchedule.");

        Assert.True(Contains(session, sheet, first, second));
        // The schedule instance belongs to the sheet, not to the Level 1 plan.
        Assert.False(Contains(session, level1, first));
    }

    [Fact]
    public void Create_schedule_adds_a_schedule_of_the_category()
    {
        using var session = new AddinSession("house.json");

        // Without a name, a Walls schedule is named Wall Schedule.
        Assert.Equal("Created schedule 'Wall Schedule' for category 'Walls'.", (string?)Ok(session.Call("create_schedule", new { categoryName = "Walls" }))["Message"]);
        // A localized category name is accepted, and the schedule takes the given name.
        var doors = NewId(session.Call("create_schedule", new { categoryName = "Двери", name = "Doors by Mark" }));
        // An unknown category fails with the argument's name and its value.
        Fails(session.Call("create_schedule", new { categoryName = "Foo" }), "Argument 'categoryName' is not a valid Revit category name or BuiltInCategory: 'Foo'.");

        var schedules = session.Call("get_schedules");
        Assert.Equal(new[] { "Wall Schedule", "Doors by Mark" }, Names(schedules));
        // Schedules are listed in creation order, so the Doors one is second.
        Assert.Equal(doors, Ids(schedules)[1]);
    }

    [Fact]
    public void Load_family_from_file_loads_its_types()
    {
        using var session = new AddinSession("house.json");

        // i8-bracket.rfa loads with two types.
        var result = session.Call("load_family_from_file", new { path = TestEnvironment.Model("i8-bracket.rfa") });
        Assert.Equal("Loaded", (string?)result["Status"]);
        Assert.Equal("Loaded family 'i8-bracket' with 2 type(s).", (string?)result["Message"]);
        // A path that does not exist is Rejected, and the message names only the file.
        var missing = session.Call("load_family_from_file", new { path = "/nowhere/Nope.rfa" });
        Assert.Equal("Rejected", (string?)missing["Status"]);
        Assert.Equal("Family file 'Nope.rfa' was not found on the Revit host.", (string?)missing["Message"]);

        var found = session.Call("search_family_symbols", new { query = "i8-bracket" });
        // The symbols are compared after sorting, so search order does not matter.
        Assert.Equal(new[] { "Large", "Small" }, Names(found).Order());
        Assert.Equal(Ids(result["Symbols"]!).Order(), Ids(found).Order());
    }

    [Fact]
    public void Create_family_type_adds_a_type_to_the_family_document()
    {
        // The session opens the family file itself, so the family tools apply.
        using var session = new AddinSession("i8-bracket.rfa");

        Assert.Equal("Created family type 'Huge'.", (string?)Ok(session.Call("create_family_type", new { typeName = "Huge" }))["Message"]);
        Ok(session.Call("create_family_type", new { typeName = "Tiny" }));
        Fails(session.Call("create_family_type", new { typeName = " " }), "Type name is required.");
        // "Small" already exists in the family, so it is refused.
        Fails(session.Call("create_family_type", new { typeName = "Small" }), "The type name 'Small' is empty or already in use.");

        // Types are listed with the family's own Small and Large first, then the new ones in
        // creation order.
        Assert.Equal("Small,Large,Huge,Tiny", (string?)SendCode(session, "return string.Join(\",\", app.ActiveUIDocument.Document.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name));"));
    }

    [Fact]
    public void Add_family_parameter_adds_a_parameter_of_the_spec()
    {
        using var session = new AddinSession("i8-bracket.rfa");

        // An instance parameter of Length spec; the id it returns shows up in the parameter list
        // below.
        var depth = NewId(session.Call("add_family_parameter", new { name = "Depth", specType = "Length", isInstance = true }));
        // Without isInstance, the parameter is a type parameter.
        Assert.Equal("Added family parameter 'Note' (instance=False).", (string?)Ok(session.Call("add_family_parameter", new { name = "Note", specType = "Text" }))["Message"]);
        // Width already exists in the family, so it is refused.
        Fails(session.Call("add_family_parameter", new { name = "Width" }), "Family parameter 'Width' already exists.");

        const string code = "return string.Join(\";\", app.ActiveUIDocument.Document.FamilyManager.GetParameters().Select(p => p.Id.Value + \" \" + p.Definition.Name + \" \" + p.Definition.GetDataType().TypeId + \" \" + p.IsInstance));";
        // The code lists id, name, spec TypeId and instance flag for each parameter in id order:
        // the existing Width with id 1, then Depth, then Note with id 3.
        Assert.Equal($"1 Width autodesk.spec.aec:length-2.0.0 False;{depth} Depth autodesk.spec.aec:length-2.0.0 True;3 Note autodesk.spec:spec.string-2.0.0 False", (string?)SendCode(session, code));
    }

    [Fact]
    public void Add_family_parameter_of_the_material_spec_takes_revits_material_spec()
    {
        using var session = new AddinSession("i8-bracket.rfa");
        Ok(session.Call("add_family_parameter", new { name = "Finish", specType = "Material", isInstance = true }));
        const string code = "return app.ActiveUIDocument.Document.FamilyManager.get_Parameter(\"Finish\").Definition.GetDataType().TypeId;";
        // Material maps to the material reference spec rather than to a plain value spec.
        Assert.Equal("autodesk.spec.reference:material-1.0.0", (string?)SendCode(session, code));
    }

    [Fact]
    public void Create_workset_adds_worksets_elements_can_move_to()
    {
        using var session = new AddinSession("i8-workshared.json");
        var wall = Visible(session, "Walls")[0];

        // The first new workset gets id 2 and the next gets 3.
        Assert.Equal("Created workset 'Structure' (id 2).", (string?)Ok(session.Call("create_workset", new { name = "Structure" }))["Message"]);
        var services = NewId(session.Call("create_workset", new { name = "Services" }));
        // Names clash regardless of letter case, so "structure" is refused after "Structure".
        Fails(session.Call("create_workset", new { name = "structure" }), "The workset name 'structure' is empty or already in use.");
        Fails(session.Call("create_workset", new { name = " " }), "Workset name is required.");

        Ok(session.Call("assign_workset", new { elementIds = new[] { wall }, worksetId = services }));
        // After the move, the wall's Workset parameter reads "3", the id of Services.
        Assert.Equal("3", (string?)session.Call("get_element_parameters", new { elementId = wall }).Single(p => (string?)p["Name"] == "Workset")["Value"]);
    }

    [Fact]
    public void Assign_workset_moves_elements_to_an_existing_workset()
    {
        using var session = new AddinSession("i8-workshared.json");
        var walls = Visible(session, "Walls");
        string? WorksetOf(long id) => (string?)session.Call("get_element_parameters", new { elementId = id }).Single(p => (string?)p["Name"] == "Workset")["Value"];

        // Missing is skipped, so the two walls are assigned, and ElementIds lists them in the
        // order given.
        var result = Ok(session.Call("assign_workset", new { elementIds = walls.Append(Missing), worksetId = 1 }));
        Assert.Equal("Assigned workset 1 to 2 element(s).", (string?)result["Message"]);
        Assert.Equal(walls, result["ElementIds"]!.Select(id => (long)id));
        // Workset 999 does not exist, so nothing is assigned and the call fails.
        Fails(session.Call("assign_workset", new { elementIds = new[] { walls[0] }, worksetId = 999 }), "No elements could be assigned to the workset.");

        Assert.Equal(new[] { "1", "1" }, walls.Select(WorksetOf));
    }

    [Fact]
    public void Set_project_coordinates_keeps_the_values_it_is_not_given()
    {
        using var session = new AddinSession("house.json");

        Assert.Equal(1, (int)Ok(session.Call("set_project_coordinates", new { eastWest = 100, northSouth = -50, trueNorthAngleRadians = 0.5 }))["AffectedCount"]!);
        // Only elevation is given, so east-west, north-south and the angle keep their earlier
        // values.
        Ok(session.Call("set_project_coordinates", new { elevation = 12.5 }));

        var position = session.Call("get_project_coordinates");
        Assert.Equal(new[] { 100, -50, 12.5, 0.5 }, new[] { "EastWest", "NorthSouth", "Elevation", "AngleToTrueNorth" }.Select(k => (double)position[k]!));
        // The orientation is in degrees: 0.5 rad × 180/π ≈ 28.647889, compared to 6 decimal
        // places.
        Assert.Equal(0.5 * 180 / Math.PI, (double)session.Call("get_building_orientation"), 6);
    }

    // ---- rules and error paths ------------------------------------------------------------

    [Fact]
    public void Duplicate_view_options_copy_detailing_only_with_detailing_and_nest_no_dependents()
    {
        using var session = new AddinSession("house.json");
        var level1 = ViewId(session, "Level 1");
        // Counts wall tags in the model; tag_walls makes 4, one for each wall in house.json.
        int Tags() => (int)session.Call("count_elements", new { categoryName = "OST_WallTags" })["count"]!;
        Ok(session.Call("tag_walls"));

        Ok(session.Call("duplicate_view", new { viewId = level1, option = "Duplicate" }));
        // A plain duplicate copies no tags, so the count stays 4.
        Assert.Equal(4, Tags());
        Ok(session.Call("duplicate_view", new { viewId = level1, option = "withdetailing" }));
        // withdetailing is accepted in any letter case and copies the 4 tags, making 8.
        Assert.Equal(8, Tags());
        var dependent = NewId(session.Call("duplicate_view", new { viewId = level1, option = "AsDependent" }));
        // A dependent view adds no tags of its own.
        Assert.Equal(8, Tags());

        // The new views follow the model's three, named with " Copy N" or " - Dependent N".
        Assert.Equal(new[] { "Level 1 Copy 1", "Level 1 Copy 2", "Level 1 - Dependent 1" }, Names(session.Call("get_views")).Skip(3));
        // A dependent view cannot have a dependent, and neither can {3D}.
        Fails(session.Call("duplicate_view", new { viewId = dependent, option = "AsDependent" }), "View 'Level 1 - Dependent 1' cannot be duplicated with option AsDependent.");
        Fails(session.Call("duplicate_view", new { viewId = ViewId(session, "{3D}"), option = "AsDependent" }), "View '{3D}' cannot be duplicated with option AsDependent.");
        var sheet = NewId(session.Call("create_sheet"));
        // A sheet cannot be duplicated even with the default Duplicate option.
        Fails(session.Call("duplicate_view", new { viewId = sheet }), "View 'Unnamed' cannot be duplicated with option Duplicate.");
    }

    [Fact]
    public void A_visible_filter_keeps_its_categories_and_a_taken_name_rolls_back()
    {
        using var session = new AddinSession("house.json");

        // A filter with visible=true leaves its four walls showing.
        Ok(session.Call("create_view_filter", new { name = "Walls", categoryNames = new[] { "Walls" }, visible = true }));
        Assert.Equal(4, Visible(session, "Walls").Length);
        // "walls" clashes with "Walls" regardless of case; the failed call leaves the door
        // visible, so nothing of it was applied.
        Fails(session.Call("create_view_filter", new { name = "walls", categoryNames = new[] { "Doors" }, visible = false }), "The filter name 'walls' is empty or already in use.");
        Assert.Single(Visible(session, "Doors"));
        // Sheets are not a filterable category.
        Fails(session.Call("create_view_filter", new { name = "Sheets", categoryNames = new[] { "OST_Sheets" } }), "Category 'OST_Sheets' is not filterable.");
    }

    [Fact]
    public void Hidden_elements_stay_hidden_after_a_reset_and_cannot_be_hidden_twice()
    {
        using var session = new AddinSession("house.json");
        var desk = Visible(session, "Furniture").Single();
        var level = LevelId(session, "Level 1");

        // Once the desk is hidden, neither it nor a level counts as hideable, so the second call
        // fails.
        Ok(session.Call("hide_elements_in_view", new { elementIds = new[] { desk } }));
        Fails(session.Call("hide_elements_in_view", new { elementIds = new[] { desk, level } }), "No hideable elements provided.");
        Ok(session.Call("reset_view_overrides"));

        // A reset does not bring hidden elements back, and the desk is still in the {3D} view.
        Assert.DoesNotContain(desk, Visible(session));
        Assert.True(Contains(session, ViewId(session, "{3D}"), desk));
    }

    [Fact]
    public void Loading_the_same_family_again_or_a_changed_one_reports_its_status()
    {
        using var session = new AddinSession();
        // The family file is written to a fresh temp folder, so each load reads the current
        // content.
        var path = Path.Combine(Directory.CreateTempSubdirectory("i8-").FullName, "i8-shelf.rfa");
        File.WriteAllText(path, Family("i8-shelf", ("A", 1)));
        JToken Load(bool overwrite = false) => session.Call("load_family_from_file", new { path, overwriteParameterValues = overwrite });
        string? WidthOf(string type)
        {
            var id = (long)session.Call("search_family_symbols", new { query = "i8-shelf" }).Single(s => (string?)s["Name"] == type)["Id"]!;
            return (string?)session.Call("get_type_parameters", new { typeId = id }).Single(p => (string?)p["Name"] == "Width")["Value"];
        }

        var family = (long)Load()["FamilyId"]!;
        var again = Load();
        // Loading unchanged content reports AlreadyPresent with the same FamilyId.
        Assert.Equal(("AlreadyPresent", "Family 'i8-shelf' is already present in the project.", family), ((string?)again["Status"], (string?)again["Message"], (long)again["FamilyId"]!));

        File.WriteAllText(path, Family("i8-shelf", ("A", 2), ("B", 3)));
        // Changed content reports Reloaded for the same family; without overwrite, type A keeps
        // Width 1 and the new type B takes 3.
        var changed = Load();
        Assert.Equal(("Reloaded", "Loaded family 'i8-shelf' with 2 type(s).", family), ((string?)changed["Status"], (string?)changed["Message"], (long)changed["FamilyId"]!));
        Assert.Equal(("1", "3"), (WidthOf("A"), WidthOf("B")));

        File.WriteAllText(path, Family("i8-shelf", ("A", 4)));
        // With overwriteParameterValues, type A takes the file's Width of 4.
        Assert.Equal("Reloaded", (string?)Load(overwrite: true)["Status"]);
        Assert.Equal("4", WidthOf("A"));
    }

    [Fact]
    public void Family_paths_must_be_absolute_rfa_files_holding_a_family_loaded_into_a_project()
    {
        // Returns the Status and Message of one load attempt.
        string?[] Load(AddinSession session, string path)
        {
            var result = session.Call("load_family_from_file", new { path });
            return new[] { (string?)result["Status"], (string?)result["Message"] };
        }
        var folder = Directory.CreateTempSubdirectory("i8-").FullName;
        var project = Path.Combine(folder, "i8-project.rfa");
        // The workshared model copied under an .rfa name passes the path checks but fails as "not
        // a family file".
        File.Copy(TestEnvironment.Model("i8-workshared.json"), project);

        using (var session = new AddinSession())
        {
            // The error code is the message: blank path, relative path and wrong extension each
            // have their own code.
            Assert.Equal(new[] { "Rejected", "path_required" }, Load(session, " "));
            Assert.Equal(new[] { "Rejected", "absolute_path_required" }, Load(session, "Models/i8-bracket.rfa"));
            Assert.Equal(new[] { "Rejected", "rfa_extension_required" }, Load(session, TestEnvironment.Model("i8-workshared.json")));
            Assert.Equal(new[] { "Failed", "Failed to load family file 'i8-project.rfa': 'i8-project.rfa' is not a family file." }, Load(session, project));
            // A failed load adds no i8 symbols to the project.
            Assert.Empty(session.Call("search_family_symbols", new { query = "i8" }));
        }
        // In a family document, loading is refused because the tool supports project documents
        // only.
        using (var family = new AddinSession("i8-bracket.rfa"))
            Assert.Equal(new[] { "Rejected", "load_family_from_file currently supports project documents only." }, Load(family, TestEnvironment.Model("i8-bracket.rfa")));
    }

    [Fact]
    public void Family_tools_need_a_family_document_and_workset_tools_a_workshared_one()
    {
        using var session = new AddinSession("house.json");
        var wall = Visible(session, "Walls")[0];

        // house.json is a project and not workshared, so both family tools and both workset tools
        // refuse it.
        Fails(session.Call("create_family_type", new { typeName = "Large" }), "create_family_type can only be used in a family document.");
        Fails(session.Call("add_family_parameter", new { name = "Depth" }), "add_family_parameter can only be used in a family document.");
        Fails(session.Call("create_workset", new { name = "Structure" }), "Document is not workshared; cannot create a workset.");
        Fails(session.Call("assign_workset", new { elementIds = new[] { wall }, worksetId = 0 }), "Document is not workshared; cannot assign worksets.");
    }

    [Fact]
    public void A_failing_batch_of_sheets_creates_none()
    {
        using var session = new AddinSession("house.json");

        // "a-301" clashes with "A-301" from the same batch regardless of case, and the failure
        // creates none of the three sheets.
        Fails(session.Call("batch_create_sheets", new { sheetNumbers = new[] { "A-301", "A-302", "a-301" } }), "Sheet number 'a-301' is already in use.");

        Assert.DoesNotContain(session.Call("get_views"), v => (string?)v["ViewType"] == "DrawingSheet");
        // The same two numbers succeed afterwards, which shows the failed batch kept nothing.
        Assert.Equal(2, (int)Ok(session.Call("batch_create_sheets", new { sheetNumbers = new[] { "A-301", "A-302" } }))["AffectedCount"]!);
    }
}
