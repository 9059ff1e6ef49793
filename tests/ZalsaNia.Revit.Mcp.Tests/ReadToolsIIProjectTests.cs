/*
 * Tests the read tools against a campus model and against models that other tools have just
 * changed. Every check runs the tool through the session's pipe, either with `Call` or with the
 * raw `Client.Invoke` when a `tool_failed` reply is expected. `CampusSession` is an xUnit class
 * fixture, so it opens the campus once and all `ReadToolsIIProjectTests` share it; those tests
 * only read. `ReadToolsIIProjectChangeTests` open a fresh `AddinSession` in each test and dispose
 * it at the end with `using`, so their changes stay in that test.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>The campus model (i6a-campus.json): a 20 x 10 ft box of four exterior walls drawn clockwise
/// (west, north, east, south), an interior wall, a window (3 x 4) in the north wall, a door (3 x 7) in the
/// south wall, a beam, a desk, a light, a panel (its family's one reference plane is not a reference), two pipes, a room, two schedules and two links.</summary>
public sealed class CampusSession : IDisposable
{
    public AddinSession Session { get; } = new("i6a-campus.json");

    /// <summary>
    /// Looks the link up straight through the Revit API on the open document, not through a tool.
    /// `Single` throws unless exactly one link instance has that name.
    /// </summary>
    public long LinkInstance(string name) =>
        new FilteredElementCollector(Session.Document).OfClass(typeof(RevitLinkInstance)).Single(l => l.Name == name).Id.Value;

    public void Dispose() => Session.Dispose();
}

/// <summary>
/// xUnit hands the one shared `CampusSession` to each test in this class, so any change a test made
/// would be seen by the rest.
/// </summary>
public class ReadToolsIIProjectTests : IClassFixture<CampusSession>
{
    private readonly CampusSession _campus;
    private AddinSession S => _campus.Session;

    public ReadToolsIIProjectTests(CampusSession campus) { _campus = campus; }

    /// <summary>
    /// Uses `Client.Invoke` rather than `Call` so the error reply can be inspected. It asserts the
    /// reply's code is `tool_failed` and returns the tool's own message text.
    /// </summary>
    internal static string Failure(AddinSession session, string tool, object? arguments)
    {
        var response = session.Client.Invoke(tool, arguments);
        Assert.Equal("tool_failed", (string?)response["code"]);
        return (string)response["message"]!;
    }

    private static string[] Names(JToken items) => items.Select(i => (string)i["Name"]!).ToArray();

    /// <summary>
    /// Resolves a schedule id by its name from `get_schedules`; `Single` throws if the name is
    /// missing or repeated.
    /// </summary>
    private long Schedule(string name) => (long)S.Call("get_schedules").Single(s => (string?)s["Name"] == name)["Id"]!;

    [Fact]
    public void Project_coordinates_are_the_project_position()
    {
        var position = S.Call("get_project_coordinates");
        // The four values are compared in this key order with a 1e-9 tolerance. The angle π/6
        // radians is the 30 degrees that the next test expects.
        Assert.Equal(new[] { 100.0, -50.0, 12.5, Math.PI / 6 },
            new[] { "EastWest", "NorthSouth", "Elevation", "AngleToTrueNorth" }.Select(k => (double)position[k]!), new DoubleTolerance());
    }

    [Fact]
    public void Building_orientation_is_the_true_north_angle_in_degrees() =>
        Assert.Equal(30.0, (double)S.Call("get_building_orientation"), 9);

    [Fact]
    public void Project_parameters_are_the_project_information_sorted_by_name()
    {
        var parameters = S.Call("get_project_parameters");
        var names = Names(parameters);
        // Sorting is case-insensitive ordinal, and comparing a sorted copy with the original
        // checks the tool's own order.
        Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
        JToken Named(string name) => parameters.Single(p => (string?)p["Name"] == name);
        Assert.Equal("Campus", (string?)Named("Project Name")["Value"]);
        Assert.Equal("Zalsa", (string?)Named("Client Name")["Value"]);
        // The Author parameter is listed with a JSON null value but still reports String storage.
        Assert.Equal(JTokenType.Null, Named("Author")["Value"]!.Type);
        Assert.Equal("String", (string?)Named("Author")["StorageType"]);
    }

    [Fact]
    public void Schedule_info_counts_the_heading_row_the_scheduled_elements_and_the_fields()
    {
        var walls = S.Call("get_schedule_info", new { scheduleId = Schedule("Wall Schedule") });
        // Six rows are one heading row plus the five walls (four exterior, one interior), and two
        // columns are the Type and Comments fields. The door schedule has 2 rows (heading plus the
        // one door) and 1 field.
        Assert.Equal(("Wall Schedule", 6, 2), ((string)walls["Name"]!, (int)walls["RowCount"]!, (int)walls["ColumnCount"]!));
        var doors = S.Call("get_schedule_info", new { scheduleId = Schedule("Door Schedule") });
        Assert.Equal((2, 1), ((int)doors["RowCount"]!, (int)doors["ColumnCount"]!));
    }

    [Fact]
    public void Schedule_data_is_the_headings_and_up_to_maxRows_rows()
    {
        var data = S.Call("read_schedule_data", new { scheduleId = Schedule("Wall Schedule"), maxRows = 2 });
        Assert.Equal(new[] { "Type", "Comments" }, data["Headers"]!.ToObject<string[]>());
        Assert.Equal(new[] { new[] { "Exterior - 300mm", "west" }, new[] { "Exterior - 300mm", "north" } }, data["Rows"]!.ToObject<string[][]>());
        // With no `maxRows` all five wall rows come back, so `Rows` leaves out the heading row
        // that `RowCount` counted (6 against 5).
        Assert.Equal(5, S.Call("read_schedule_data", new { scheduleId = Schedule("Wall Schedule") })["Rows"]!.Count());
    }

    [Fact]
    public void Linked_elements_are_read_from_the_link_document()
    {
        var link = _campus.LinkInstance("i6a-structure.json");
        // `maxItems = 1000` is large enough to lift the cap. Three walls and no pipes or rooms,
        // both of which exist in the host campus, show the elements come from the link's document.
        var all = S.Call("get_linked_elements", new { linkInstanceId = link, maxItems = 1000 });
        Assert.Equal(3, all.Count(e => (string?)e["Category"] == "Walls"));
        Assert.DoesNotContain(all, e => (string?)e["Category"] is "Pipes" or "Rooms");
        Assert.Equal(5, S.Call("get_linked_elements", new { linkInstanceId = link, maxItems = 5 }).Count());
    }

    [Fact]
    public void Exterior_walls_are_the_walls_of_an_exterior_type()
    {
        var walls = S.Call("get_exterior_walls");
        Assert.Equal(4, walls.Count());
        Assert.All(walls, w => Assert.Equal(("Exterior - 300mm", "Walls"), ((string)w["Name"]!, (string)w["Category"]!)));
        // `maxItems` cuts the list at the front.
        Assert.Equal(2, S.Call("get_exterior_walls", new { maxItems = 2 }).Count());
    }

    [Fact]
    public void Model_summary_counts_the_model()
    {
        var summary = S.Call("get_model_summary");
        // Tuple order is title, family flag, levels, views, rooms.
        Assert.Equal(("Campus", false, 3, 5, 1), ((string)summary["Title"]!, (bool)summary["IsFamily"]!,
            (int)summary["LevelCount"]!, (int)summary["ViewCount"]!, (int)summary["RoomCount"]!));
    }

    [Fact]
    public void Model_type_of_a_project_is_Project() => Assert.Equal("Project", (string?)S.Call("get_model_type"));

    [Fact]
    public void Materials_list_the_model_materials()
    {
        var materials = Names(S.Call("get_materials"));
        Assert.Contains("Terracotta", materials);
        Assert.Contains("Concrete", materials);
        // The capped list must be the first two entries of the uncapped list, in the same order.
        Assert.Equal(materials.Take(2), Names(S.Call("get_materials", new { maxItems = 2 })));
    }

    [Fact]
    public void Linked_files_give_each_link_with_its_status()
    {
        var links = S.Call("get_linked_files");
        // The order is the listing order, and the link whose file is missing still appears, with
        // status `NotFound`.
        Assert.Equal(new[] { ("i6a-structure.json", "Loaded"), ("i6a-missing.json", "NotFound") },
            links.Select(l => ((string)l["Name"]!, (string)l["Status"]!)));
    }

    [Fact]
    public void Schedules_are_listed_by_name() =>
        Assert.Equal(new[] { ("Wall Schedule", "Schedule"), ("Door Schedule", "Schedule") },
            S.Call("get_schedules").Select(s => ((string)s["Name"]!, (string)s["Category"]!)));

    [Fact]
    public void Pipes_are_the_pipe_elements()
    {
        Assert.Equal(new[] { ("Supply", "Pipes"), ("Return", "Pipes") }, S.Call("get_pipes").Select(p => ((string)p["Name"]!, (string)p["Category"]!)));
        // `maxItems = 1` keeps the first pipe in listing order.
        Assert.Equal(new[] { "Supply" }, Names(S.Call("get_pipes", new { maxItems = 1 })));
        Assert.Equal(2, S.Call("get_pipes", new { maxItems = 0 }).Count()); // 0 or less means the default limit
    }

    [Fact]
    public void Electrical_gives_lighting_fixtures_and_electrical_equipment_only() =>
        Assert.Equal(new[] { ("60W", "Lighting Fixtures"), ("400A", "Electrical Equipment") },
            S.Call("get_electrical").Select(p => ((string)p["Name"]!, (string)p["Category"]!)));

    [Fact]
    public void Facade_by_direction_gives_the_exterior_walls_facing_that_way()
    {
        var walls = S.Call("get_exterior_walls").Select(w => (long)w["Id"]!).ToArray();
        // `Assert.Single` fails if no wall, or more than one, faces the given direction.
        long Facing(string direction) => (long)Assert.Single(S.Call("get_facade_by_direction", new { direction }))["Id"]!;
        // Drawn clockwise: west, north, east, south.
        Assert.Equal(walls, new[] { "W", "north", "east", " s " }.Select(Facing));
    }

    [Fact]
    public void Facade_opening_ratio_is_door_and_window_area_over_net_exterior_wall_area() =>
        // window 3 x 4 and door 3 x 7 over walls 100 + (200 - 12) + 100 + (200 - 21)
        Assert.Equal(33.0 / 567.0, (double)S.Call("get_facade_opening_ratio"), 9);

    [Fact]
    public void Domain_elements_are_the_elements_of_the_domain_categories()
    {
        // Category names come back distinct, in order of first appearance.
        string[] Categories(string domain) => S.Call("get_domain_elements", new { domain }).Select(e => (string)e["Category"]!).Distinct().ToArray();
        Assert.Equal(new[] { "Walls", "Windows", "Doors", "Rooms" }, Categories("architecture"));
        Assert.Equal(new[] { "Structural Framing" }, Categories("structural"));
        Assert.Equal(new[] { "Lighting Fixtures", "Electrical Equipment", "Pipes" }, Categories("MEP"));
        // Domain names match case-insensitively ("MEP" and "mep"), and `maxItems` caps the result.
        Assert.Equal(2, S.Call("get_domain_elements", new { domain = "mep", maxItems = 2 }).Count());
    }

    [Fact]
    public void Mistaken_ids_and_names_fail_with_the_tools_own_message()
    {
        var wall = (long)S.Call("get_exterior_walls")[0]!["Id"]!;
        // An id that exists but belongs to a wall fails with the same "not found" wording as an id
        // that does not exist (999999).
        Assert.Equal($"Schedule {wall} not found.", Failure(S, "get_schedule_info", new { scheduleId = wall }));
        Assert.Equal("Schedule 999999 not found.", Failure(S, "read_schedule_data", new { scheduleId = 999999 }));
        Assert.Equal($"Link instance {wall} not found.", Failure(S, "get_linked_elements", new { linkInstanceId = wall }));
        var missing = _campus.LinkInstance("i6a-missing.json");
        // A link instance whose file did not load gets its own message, not "not found".
        Assert.Equal($"Link {missing} is not loaded.", Failure(S, "get_linked_elements", new { linkInstanceId = missing }));
        Assert.Equal("Direction must be N, S, E, or W.", Failure(S, "get_facade_by_direction", new { direction = "NE" }));
        // With no arguments at all, the message names the missing `direction` argument.
        Assert.Contains("'direction'", Failure(S, "get_facade_by_direction", null));
        Assert.Equal("Domain must be 'architecture', 'structure', or 'mep'.", Failure(S, "get_domain_elements", new { domain = "landscape" }));
    }

    /// <summary>
    /// An absolute tolerance of 1e-9. `GetHashCode` returns a constant so that values treated as
    /// equal never hash apart.
    /// </summary>
    private sealed class DoubleTolerance : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double value) => 0;
    }
}

/// <summary>Reads on documents other than the campus, and reads after tools change the document.</summary>
public class ReadToolsIIProjectChangeTests
{
    [Fact]
    public void Recently_created_elements_come_newest_first()
    {
        using var session = new AddinSession();
        var level = (long)session.Call("create_level", new { elevation = 30.0, name = "Level 3" })["ElementIds"]![0]!;
        var material = (long)session.Call("create_or_get_material", new { name = "Terracotta" })["ElementIds"]![0]!;
        // The material was created after the level, so newest-first puts it first.
        Assert.Equal(new[] { material, level }, session.Call("get_recently_created_elements", new { count = 2 }).Select(e => (long)e["Id"]!));
        Assert.Equal("Terracotta", (string?)Assert.Single(session.Call("get_recently_created_elements", new { count = 1 }))["Name"]);
    }

    [Fact]
    public void Reads_follow_changes_made_by_other_tools()
    {
        using var session = new AddinSession();
        // Only east-west and the angle are set; π/4 radians should read back as 45 degrees.
        session.Call("set_project_coordinates", new { eastWest = 7.0, trueNorthAngleRadians = Math.PI / 4 });
        Assert.Equal(7.0, (double)session.Call("get_project_coordinates")["EastWest"]!);
        Assert.Equal(45.0, (double)session.Call("get_building_orientation"), 9);

        var before = session.Call("get_model_summary");
        session.Call("create_schedule", new { categoryName = "Walls", name = "Walls" });
        var after = session.Call("get_model_summary");
        // A new schedule adds exactly one view and one element to the summary counts.
        Assert.Equal((int)before["ViewCount"]! + 1, (int)after["ViewCount"]!);
        Assert.Equal((int)before["ElementCount"]! + 1, (int)after["ElementCount"]!);
        // The fresh session has no other schedules, so the new one is the only one listed.
        Assert.Equal(new[] { "Walls" }, session.Call("get_schedules").Select(s => (string)s["Name"]!));
    }

    [Fact]
    public void A_family_document_is_a_Family()
    {
        using var session = new AddinSession("i6a-chair.rfa");
        Assert.Equal("Family", (string?)session.Call("get_model_type"));
        var summary = session.Call("get_model_summary");
        Assert.Equal(("Chair", true), ((string)summary["Title"]!, (bool)summary["IsFamily"]!));
    }

    [Fact]
    public void Facade_opening_ratio_leaves_out_a_door_in_an_interior_wall()
    {
        using var session = new AddinSession("i6a-campus.json");
        // The interior wall is found by its type name through the API, and the door type is found
        // with `search_family_symbols`. The point (10, 5, 0) lies on the interior wall inside the
        // 20 x 10 box.
        var wall = new FilteredElementCollector(session.Document).OfClass(typeof(Wall)).Single(w => w.Name == "Generic - 200mm").Id.Value;
        var door = (long)session.Call("search_family_symbols", new { query = "915 x 2134mm" }).Single()["Id"]!;
        session.Call("create_door", new { wallId = wall, doorTypeId = door, x = 10, y = 5, z = 0 });
        // The ratio is still 33/567 because a door in a non-exterior wall counts toward neither
        // the openings nor the wall area.
        Assert.Equal(33.0 / 567.0, (double)session.Call("get_facade_opening_ratio"), 9);
    }

    [Fact]
    public void Facade_opening_ratio_without_exterior_walls_is_zero()
    {
        using var session = new AddinSession();
        // With no exterior walls the tool returns exactly 0.0, compared without tolerance.
        Assert.Equal(0.0, (double)session.Call("get_facade_opening_ratio"));
    }
}
