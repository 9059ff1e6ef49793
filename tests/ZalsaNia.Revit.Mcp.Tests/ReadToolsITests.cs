/*
 * Integration tests that run read and selection tools through an add-in session and check their
 * JSON results. OfficesModel is an xUnit class fixture. It opens one session on i5-offices.json
 * and looks up element and level ids once. ReadToolsITests reuses those ids and that session in
 * every test, so a test there that changed the model or the selection would change what later
 * tests see. ReadToolsISelectionTests opens a fresh session inside each test instead. The two
 * static helpers turn a JSON list into ids and assert that a tool call failed.
 */
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

/// <summary>
/// Models/i5-offices.json: walls W1-W3 on Level 1 (W1, W2 "Exterior - 300mm", W3 "Generic - 200mm"),
/// W4 ("Exterior - 300mm", 12 ft) on Level 2; doors D1, D2 (two types) in W1, a window in W2, two desks
/// on Level 2, an opening in W3; a Basement level below Level 1; the active view is the Level 2 plan.
/// </summary>
public sealed class OfficesModel : IDisposable
{
    /// <summary>
    /// Each lookup goes through the session's tools rather than fixed ids. If the window or opening
    /// query does not return exactly one match, Single throws. The fixture then fails to build, and
    /// so does every test that uses it.
    /// </summary>
    public OfficesModel()
    {
        // The ids keep the order filter_elements returns. ReadToolsITests maps indices 0 to 3 onto
        // W1 to W4, so the tool's order must match the walls' order in the model.
        Walls = ReadToolsITests.Ids(Session.Call("filter_elements", new { categoryName = "Walls" })["matches"]!);
        Doors = ReadToolsITests.Ids(Session.Call("filter_elements", new { categoryName = "Doors" })["matches"]!);
        Window = ReadToolsITests.Ids(Session.Call("filter_elements", new { categoryName = "Windows" })["matches"]!).Single();
        Desks = ReadToolsITests.Ids(Session.Call("filter_elements", new { categoryName = "Furniture" })["matches"]!);
        // The built-in category token is used here because the opening's category is looked up by
        // that token, not by an English display name.
        Opening = ReadToolsITests.Ids(Session.Call("filter_elements", new { categoryName = "OST_SWallRectOpening" })["matches"]!).Single();
        // The tool's result is a bare number, so the whole response is cast to long.
        Level1 = (long)Session.Call("get_level_id_by_name", new { name = "Level 1" });
        Level2 = (long)Session.Call("get_level_id_by_name", new { name = "Level 2" });
        Basement = (long)Session.Call("get_level_id_by_name", new { name = "Basement" });
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so the session already exists
    /// when the lookups above call it.
    /// </summary>
    public AddinSession Session { get; } = new("i5-offices.json");
    public long[] Walls { get; }
    public long[] Doors { get; }
    public long Window { get; }
    public long[] Desks { get; }
    public long Opening { get; }
    public long Level1 { get; }
    public long Level2 { get; }
    public long Basement { get; }

    /// <summary>
    /// xUnit disposes the fixture once, after the last test in the class, which closes the shared
    /// session.
    /// </summary>
    public void Dispose() => Session.Dispose();
}

/// <summary>
/// One test per tool, followed by tests of shared rules. Everything runs against the single
/// OfficesModel session, so these tests only read; the exception is the current selection, which
/// none of them change.
/// </summary>
public class ReadToolsITests : IClassFixture<OfficesModel>
{
    private readonly OfficesModel _m;
    private readonly AddinSession _s;

    public ReadToolsITests(OfficesModel model)
    {
        _m = model;
        _s = model.Session;
    }

    /// <summary>
    /// Projects each entry's "Id" to a long and keeps the order the tool returned. This order
    /// matters wherever a test compares arrays without sorting.
    /// </summary>
    internal static long[] Ids(JToken list) => list.Select(e => (long)e["Id"]!).ToArray();

    /// <summary>
    /// Calls Client.Invoke directly to get the raw response envelope. It asserts the message type
    /// is "invocation.error" and returns the error text, so callers can compare the exact wording.
    /// </summary>
    internal static string Error(AddinSession session, string tool, object? arguments)
    {
        var response = session.Client.Invoke(tool, arguments);
        Assert.Equal("invocation.error", (string?)response["messageType"]);
        return (string)response["message"]!;
    }

    /// <summary>
    /// Binds the static helper to the shared fixture session.
    /// </summary>
    private string Error(string tool, object? arguments) => Error(_s, tool, arguments);

    /// <summary>
    /// Names W1 to W4 depend on the Walls order fixed in the fixture; W4 is the one on Level 2.
    /// </summary>
    private long W1 => _m.Walls[0];
    private long W2 => _m.Walls[1];
    private long W3 => _m.Walls[2];
    private long W4 => _m.Walls[3];

    // ---- one test a tool ------------------------------------------------------------------

    [Fact]
    public void GetCurrentViewInfo_DescribesTheModelsActiveView()
    {
        var view = _s.Call("get_current_view_info");
        Assert.Equal("Level 2", (string?)view["Name"]);
        Assert.Equal("FloorPlan", (string?)view["ViewType"]);
        var plan = _s.Call("get_views").Single(v => (string?)v["Name"] == "Level 2" && (string?)v["ViewType"] == "FloorPlan");
        Assert.Equal((long)plan["Id"]!, (long)view["Id"]!);
        // The raw text [1] is passed as the arguments instead of an object. It must be rejected as
        // malformed JSON, not as invalid argument values.
        Assert.Equal("Revit tool 'get_current_view_info' received malformed arguments JSON.", Error("get_current_view_info", "[1]"));
    }

    [Fact]
    public void GetCurrentViewElements_ListsWhatTheActivePlanShows()
    {
        // The active Level 2 plan shows W4 and the two desks and nothing else. Both sides are
        // sorted, so the tool's order is not checked.
        Assert.Equal(new[] { W4 }.Concat(_m.Desks).OrderBy(x => x), Ids(_s.Call("get_current_view_elements")).OrderBy(x => x));
        // maxItems caps the result: three elements exist, two come back.
        Assert.Equal(2, _s.Call("get_current_view_elements", new { maxItems = 2 }).Count());
        // A non-numeric maxItems fails argument binding with the generic invalid-arguments
        // message.
        Assert.Equal("Revit tool 'get_current_view_elements' received invalid arguments.", Error("get_current_view_elements", new { maxItems = "many" }));
    }

    [Fact]
    public void GetAvailableFamilyTypes_ListsTheLoadedSymbols()
    {
        var types = _s.Call("get_available_family_types");
        Assert.Contains(types, t => (string?)t["Family"] == "Single-Flush" && (string?)t["Name"] == "813 x 2134mm" && (string?)t["Category"] == "Doors");
        Assert.Contains(types, t => (string?)t["Family"] == "Desk" && (string?)t["Category"] == "Furniture");
        // The limit truncates the symbol list to exactly three entries.
        Assert.Equal(3, _s.Call("get_available_family_types", new { maxItems = 3 }).Count());
    }

    [Fact]
    public void ListCategories_FiltersTheCatalogByDomain()
    {
        var structure = _s.Call("list_categories", new { domain = "Structure" });
        // The Structure domain holds four catalog entries, and they come back in this fixed order.
        // That fixed order is what lets index 1 below be Structural Framing.
        Assert.Equal(4, (int)structure["count"]!);
        Assert.Equal(new[] { "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation", "OST_Rebar" },
            structure["categories"]!.Select(c => (string?)c["builtinCategory"]));
        var framing = structure["categories"]![1]!;
        Assert.Equal("Structural Framing", (string?)framing["liveName"]);
        // Each catalog entry carries localized names keyed by culture; here the ru-RU name is
        // checked.
        Assert.Equal("Каркас несущий", (string?)framing["localizedNames"]!["ru-RU"]);
        // The domain is given in lower case here, yet it still selects the 12 MEP entries.
        Assert.Equal(12, (int)_s.Call("list_categories", new { domain = "mep" })["count"]!);
        // With no domain the whole catalog of 33 comes back. An unknown domain gives 0 rather than
        // an error.
        Assert.Equal(33, (int)_s.Call("list_categories")["count"]!);
        Assert.Equal(0, (int)_s.Call("list_categories", new { domain = "space" })["count"]!);
    }

    [Fact]
    public void GetModelContext_SummarisesTitleViewLevelsAndCounts()
    {
        var context = _s.Call("get_model_context");
        Assert.Equal("Offices", (string?)context["DocumentTitle"]);
        Assert.Equal("Level 2", (string?)context["ActiveViewName"]);
        // Levels are ordered by elevation, so Basement (at -12) comes first.
        Assert.Equal(new[] { "Basement", "Level 1", "Level 2" }, context["Levels"]!.Select(l => (string?)l["Name"]));
        Assert.Equal(-12.0, (double)context["Levels"]![0]!["Elevation"]!);
        var counts = context["CategoryCounts"]!;
        // 4 walls, 2 doors, 1 window. The floors key is present with 0 even though the model has
        // no floor instances.
        Assert.Equal((4, 2, 1, 0), ((int)counts["walls"]!, (int)counts["doors"]!, (int)counts["windows"]!, (int)counts["floors"]!));
    }

    [Fact]
    public void GetSystemTypes_ListsTypesWithTheirInstanceCounts()
    {
        var walls = _s.Call("get_system_types", new { category = "Walls" });
        Assert.Equal("OST_Walls", (string?)walls["category"]!["builtinCategory"]);
        // ToDictionary throws on duplicate names, so this also asserts that each wall type name is
        // listed once.
        var items = walls["items"]!.ToDictionary(t => (string)t["Name"]!, t => (int)t["InstanceCount"]!);
        // Exterior - 300mm is used by W1, W2 and W4; Generic - 200mm only by W3.
        Assert.Equal(3, items["Exterior - 300mm"]);
        Assert.Equal(1, items["Generic - 200mm"]);
        // nameFilter "EXT" is matched ignoring case and picks out Exterior - 300mm alone. Single
        // fails if it matches a second type.
        var exterior = _s.Call("get_system_types", new { category = "Walls", nameFilter = "EXT" })["items"]!.Single();
        Assert.Equal("Basic Wall", (string?)exterior["FamilyName"]);
        // A Russian category name resolves to the floor types. Its only type exists but has no
        // instances, so HasInstances is false.
        var floors = _s.Call("get_system_types", new { category = "Перекрытия" });
        Assert.Equal("Generic - 300mm", (string?)floors["items"]!.Single()["Name"]);
        Assert.False((bool)floors["items"]![0]!["HasInstances"]!);
        // Doors come from loadable families, so the tool refuses the category; the check is a
        // prefix match on the message.
        Assert.StartsWith("Category 'OST_Doors' is not backed by a system family", Error("get_system_types", new { category = "Doors" }));
        Assert.StartsWith("Argument 'category' is not a recognized Revit category: 'xyz'.", Error("get_system_types", new { category = "xyz" }));
    }

    [Fact]
    public void GetAllLevels_SortsByElevation()
    {
        var levels = _s.Call("get_all_levels");
        // Sorted by elevation: Basement at -12, Level 1 at 0, Level 2 at 10.
        Assert.Equal(new[] { _m.Basement, _m.Level1, _m.Level2 }, Ids(levels));
        Assert.Equal(new[] { -12.0, 0.0, 10.0 }, levels.Select(l => (double)l["Elevation"]!));
    }

    [Fact]
    public void GetElementInfo_GivesTypeAndLevel()
    {
        var info = _s.Call("get_element_info", new { elementId = W4 });
        // LevelId is the host level's id: W4 sits on Level 2, and the second door on Level 1.
        Assert.Equal(("Walls", "Exterior - 300mm", _m.Level2), ((string?)info["Category"], (string?)info["TypeName"], (long)info["LevelId"]!));
        var door = _s.Call("get_element_info", new { elementId = _m.Doors[1] });
        Assert.Equal(("Doors", "813 x 2134mm", _m.Level1), ((string?)door["Category"], (string?)door["TypeName"], (long)door["LevelId"]!));
        // An id that does not exist gives "not found", while 0 fails the earlier positive-id
        // check.
        Assert.Equal("Element 999999 not found.", Error("get_element_info", new { elementId = 999999 }));
        Assert.Equal("Revit tool 'get_element_info' requires a positive elementId.", Error("get_element_info", new { elementId = 0 }));
    }

    [Fact]
    public void GetElementParameters_ReadsStoredAndComputedValues()
    {
        // Keys parameters by name; a duplicate name would make ToDictionary throw.
        Dictionary<string, JToken> Parameters(long id) => _s.Call("get_element_parameters", new { elementId = id }).ToDictionary(p => (string)p["Name"]!, p => p);
        var w4 = Parameters(W4);
        Assert.Equal("North", (string?)w4["Comments"]["Value"]);
        Assert.Equal("String", (string?)w4["Comments"]["StorageType"]);
        // Values come back as text in the model's units. W4 is 12 high and 40 long, and Length is
        // computed and therefore read-only.
        Assert.Equal("12", (string?)w4["Unconnected Height"]["Value"]);
        Assert.Equal("40", (string?)w4["Length"]["Value"]);
        Assert.True((bool)w4["Length"]["IsReadOnly"]!);
        var w2 = Parameters(W2);
        // W2's comment is lower case "east", which matters for the case-insensitive filter test
        // further down.
        Assert.Equal(("east", "30"), ((string?)w2["Comments"]["Value"], (string?)w2["Length"]["Value"]));
        // A negative id fails the same positive-id check as 0.
        Assert.Equal("Revit tool 'get_element_parameters' requires a positive elementId.", Error("get_element_parameters", new { elementId = -5 }));
    }

    [Fact]
    public void GetViews_ListsTheViews()
    {
        var views = _s.Call("get_views");
        // Ordinal sort makes the order independent of the tool. "{3D}" sorts last because '{'
        // comes after every letter ordinally.
        Assert.Equal(new[] { "Level 1/FloorPlan", "Level 2/FloorPlan", "{3D}/ThreeD" }, views.Select(v => $"{v["Name"]}/{v["ViewType"]}").OrderBy(x => x, StringComparer.Ordinal));
        Assert.Single(_s.Call("get_views", new { maxItems = 1 }));
    }

    [Fact]
    public void GetElementType_FollowsTheInstanceToItsType()
    {
        var generic = _s.Call("get_element_type", new { elementId = W3 });
        Assert.Equal(("Basic Wall", "Generic - 200mm", "Walls"), ((string?)generic["Family"], (string?)generic["Name"], (string?)generic["Category"]));
        var door = _s.Call("get_element_type", new { elementId = _m.Doors[0] });
        Assert.Equal(("Single-Flush", "915 x 2134mm"), ((string?)door["Family"], (string?)door["Name"]));
        // Levels have no element type, so asking for one names the level's id in the error.
        Assert.Equal($"Element {_m.Level1} has no element type.", Error("get_element_type", new { elementId = _m.Level1 }));
        Assert.Equal("Element 999999 not found.", Error("get_element_type", new { elementId = 999999 }));
    }

    [Fact]
    public void GetElementsByLevel_ListsTheLevelsElements()
    {
        // Entries whose Category is "Views" are dropped, so plan views tied to a level do not
        // count as model elements. Ids are sorted for comparison.
        long[] Model(long level) => _s.Call("get_elements_by_level", new { levelId = level }).Where(e => (string?)e["Category"] != "Views").Select(e => (long)e["Id"]!).Order().ToArray();
        Assert.Equal(new[] { W4 }.Concat(_m.Desks).Order(), Model(_m.Level2));
        // Level 1 holds three walls, the window, the opening and both doors. Basement holds
        // nothing.
        Assert.Equal(new[] { W1, W2, W3, _m.Window, _m.Opening }.Concat(_m.Doors).Order(), Model(_m.Level1));
        Assert.Empty(Model(_m.Basement));
        Assert.Equal("Revit tool 'get_elements_by_level' requires argument 'levelId'.", Error("get_elements_by_level", new { }));
    }

    [Fact]
    public void GetBoundingBox_IsTheWallsSolid()
    {
        // W4 runs along X from 0 to 40. Z spans 10 to 22, which is Level 2's elevation of 10 plus
        // the 12 ft height.
        var box = _s.Call("get_bounding_box", new { elementId = W4 });
        Assert.Equal((0.0, 40.0, 10.0, 22.0), ((double)box["Min"]!["X"]!, (double)box["Max"]!["X"]!, (double)box["Min"]!["Z"]!, (double)box["Max"]!["Z"]!));
        // The Y extent is the wall thickness in feet. 300 mm / 304.8 = 0.98425, checked to 5
        // decimals.
        Assert.Equal(0.98425, (double)box["Max"]!["Y"]! - (double)box["Min"]!["Y"]!, 5);
        var w3 = _s.Call("get_bounding_box", new { elementId = W3 });
        // W3 runs along Y from 0 to 30 and is 10 high from Level 1 at 0. Its X extent is 200 mm /
        // 304.8 = 0.65617.
        Assert.Equal((0.0, 30.0, 0.0, 10.0), ((double)w3["Min"]!["Y"]!, (double)w3["Max"]!["Y"]!, (double)w3["Min"]!["Z"]!, (double)w3["Max"]!["Z"]!));
        Assert.Equal(0.65617, (double)w3["Max"]!["X"]! - (double)w3["Min"]!["X"]!, 5);
        // A wall type element has no geometry, so its id yields the "no bounding box" error.
        var type = (long)_s.Call("get_element_type", new { elementId = W4 })["Id"]!;
        Assert.Equal($"Element {type} has no bounding box.", Error("get_bounding_box", new { elementId = type }));
        Assert.Equal("Element 999999 not found.", Error("get_bounding_box", new { elementId = 999999 }));
    }

    [Fact]
    public void GetElements_ListsModelElements()
    {
        // maxItems 1000 lifts the default cap. Assert.Subset takes the superset first, so every
        // listed id, the Basement level included, must appear in the result.
        var all = Ids(_s.Call("get_elements", new { maxItems = 1000 }));
        Assert.Subset(all.ToHashSet(), _m.Walls.Concat(_m.Doors).Concat(_m.Desks).Append(_m.Window).Append(_m.Basement).ToHashSet());
        // A smaller limit returns a prefix of the same ordering, which shows the listing order is
        // stable between calls.
        Assert.Equal(all.Take(3), Ids(_s.Call("get_elements", new { maxItems = 3 })));
    }

    [Fact]
    public void CountElements_CountsAllOrOneCategory()
    {
        Assert.Equal(4, (int)_s.Call("count_elements", new { categoryName = "Walls" })["count"]!);
        Assert.Equal(2, (int)_s.Call("count_elements", new { categoryName = "Furniture" })["count"]!);
        var all = _s.Call("count_elements");
        // Without a category, count_elements counts the same set get_elements lists, and the
        // category field is null.
        Assert.Equal(_s.Call("get_elements", new { maxItems = 1000 }).Count(), (int)all["count"]!);
        Assert.Equal(JTokenType.Null, all["category"]!.Type);
    }

    [Fact]
    public void FilterElements_ListsOneCategory()
    {
        var doors = _s.Call("filter_elements", new { categoryName = "Doors" });
        Assert.Equal(2, (int)doors["count"]!);
        // Doors come back in model order: D1 (915 wide) then D2 (813 wide).
        Assert.Equal(new[] { "915 x 2134mm", "813 x 2134mm" }, doors["matches"]!.Select(d => (string?)d["Name"]));
        var walls = _s.Call("filter_elements", new { categoryName = "Walls", maxItems = 2 });
        // With maxItems 2 only W1 and W2 come back, and count reports the 2 returned, not the 4
        // that exist.
        Assert.Equal(new[] { W1, W2 }, Ids(walls["matches"]!));
        Assert.Equal(2, (int)walls["count"]!);
        Assert.Equal("Revit tool 'filter_elements' requires argument 'categoryName'.", Error("filter_elements", new { }));
    }

    [Fact]
    public void FilterElementsByParameter_ComparesValueTextIgnoringCase()
    {
        // "NORTH" matches W1 and W4 ignoring case.
        Assert.Equal(new[] { W1, W4 }, Ids(_s.Call("filter_elements_by_parameter", new { parameterName = "Comments", value = "NORTH" })));
        Assert.Equal(new[] { W2 }, Ids(_s.Call("filter_elements_by_parameter", new { parameterName = "Comments", value = "east" })));
        // The computed Length is compared as text: "30" matches W2 and W3.
        Assert.Equal(new[] { W2, W3 }, Ids(_s.Call("filter_elements_by_parameter", new { parameterName = "Length", value = "30" })));
        // An unknown parameter name yields an empty list rather than an error.
        Assert.Empty(_s.Call("filter_elements_by_parameter", new { parameterName = "Nope", value = "north" }));
        Assert.Equal("Revit tool 'filter_elements_by_parameter' requires argument 'value'.", Error("filter_elements_by_parameter", new { parameterName = "Comments" }));
    }

    [Fact]
    public void FindSimilarElements_MatchesCategoryAndType()
    {
        // Similar means the same category and type, and the source itself is excluded. W1 gives W2
        // and W4, both Exterior - 300mm.
        Assert.Equal(new[] { W2, W4 }, Ids(_s.Call("find_similar_elements", new { elementId = W1 })));
        Assert.Equal(new[] { _m.Desks[1] }, Ids(_s.Call("find_similar_elements", new { elementId = _m.Desks[0] })));
        // W3 is the only Generic wall, and the two doors have different types, so both give empty
        // results.
        Assert.Empty(_s.Call("find_similar_elements", new { elementId = W3 }));
        Assert.Empty(_s.Call("find_similar_elements", new { elementId = _m.Doors[0] }));
        Assert.Equal("Element 999999 not found.", Error("find_similar_elements", new { elementId = 999999 }));
    }

    [Fact]
    public void GetElementsByHost_ListsTheHostedInstances()
    {
        // W1 hosts both doors in their model order, W2 hosts the window, and W4 hosts nothing.
        Assert.Equal(_m.Doors, Ids(_s.Call("get_elements_by_host", new { hostId = W1 })));
        Assert.Equal(new[] { _m.Window }, Ids(_s.Call("get_elements_by_host", new { hostId = W2 })));
        Assert.Empty(_s.Call("get_elements_by_host", new { hostId = W4 }));
        Assert.Equal("Revit tool 'get_elements_by_host' requires argument 'hostId'.", Error("get_elements_by_host", new { }));
    }

    [Fact]
    public void SearchFamilySymbols_MatchesFamilyOrTypeName()
    {
        // "FLUSH" matches the Single-Flush family ignoring case, and both door types come back in
        // the doors' order.
        var flush = _s.Call("search_family_symbols", new { query = "FLUSH" });
        Assert.Equal(new[] { "915 x 2134mm", "813 x 2134mm" }, flush.Select(t => (string?)t["Name"]));
        Assert.All(flush, t => Assert.Equal("Doors", (string?)t["Category"]));
        // "w1" matches type names that contain it, ignoring case, in the order shown.
        var shapes = _s.Call("search_family_symbols", new { query = "w1" });
        Assert.Equal(new[] { "W12X26", "W10X12" }, shapes.Select(t => (string?)t["Name"]));
        Assert.Empty(_s.Call("search_family_symbols", new { query = "zzz" }));
        Assert.Equal("Revit tool 'search_family_symbols' requires argument 'query'.", Error("search_family_symbols", new { }));
    }

    [Fact]
    public void GetTypeParameters_ReadsTheTypesOwnValues()
    {
        string? Value(long type, string name) => (string?)_s.Call("get_type_parameters", new { typeId = type }).Single(p => (string?)p["Name"] == name)["Value"];
        long TypeOf(long element) => (long)_s.Call("get_element_type", new { elementId = element })["Id"]!;
        // Type widths are in feet rounded to three decimals: 300 mm gives 0.984 and 200 mm gives
        // 0.656.
        Assert.Equal("0.984", Value(TypeOf(W1), "Width"));
        Assert.Equal("0.656", Value(TypeOf(W3), "Width"));
        var door = _s.Call("get_type_parameters", new { typeId = TypeOf(_m.Doors[1]) });
        // The door type exposes only Height and Width, in that order. 2134 mm is about 7 ft and
        // 813 mm is 2.667 ft.
        Assert.Equal(new[] { "Height=7", "Width=2.667" }, door.Select(p => $"{p["Name"]}={p["Value"]}"));
        // An instance id passed as typeId is rejected as "Element type ... not found".
        Assert.Equal($"Element type {W1} not found.", Error("get_type_parameters", new { typeId = W1 }));
    }

    [Fact]
    public void GetLevelIdByName_IgnoresCase()
    {
        // Level names are matched ignoring case; an unknown name gives "not found".
        Assert.Equal(_m.Level2, (long)_s.Call("get_level_id_by_name", new { name = "level 2" }));
        Assert.Equal(_m.Basement, (long)_s.Call("get_level_id_by_name", new { name = "BASEMENT" }));
        Assert.Equal("Level 'Attic' not found.", Error("get_level_id_by_name", new { name = "Attic" }));
    }

    [Fact]
    public void GetActiveDocument_GivesTheModelPath()
    {
        var path = (string)_s.Call("get_active_document")!;
        // The tool returns the path of the opened model file, which must equal the path
        // TestEnvironment resolves.
        Assert.Equal(TestEnvironment.Model("i5-offices.json"), path);
    }

    // ---- rules --------------------------------------------------------------------------

    [Fact]
    public void ResolveLevel_ReadsDigitsAsAnIndexByElevationAndTextAsAName()
    {
        JToken Resolve(string text) => _s.Call("resolve_level_by_name_or_index", new { nameOrIndex = text });
        // Digit text is an index into the levels sorted by elevation: 0 is Basement and 2 is Level
        // 2 at 10.
        Assert.Equal(_m.Basement, (long)Resolve("0")["Id"]!);
        Assert.Equal(("Level 2", 10.0), ((string?)Resolve("2")["Name"], (double)Resolve("2")["Elevation"]!));
        // Other text falls back to a case-insensitive name lookup.
        Assert.Equal(_m.Level1, (long)Resolve("level 1")["Id"]!);
        // With three levels the valid range is 0 to 2. "-1" is parsed as an index, not as a name,
        // so it gets the range message.
        Assert.Equal("Level index 3 out of range (0-2).", Error("resolve_level_by_name_or_index", new { nameOrIndex = "3" }));
        Assert.Equal("Level index -1 out of range (0-2).", Error("resolve_level_by_name_or_index", new { nameOrIndex = "-1" }));
        Assert.Equal("Level 'Attic' not found.", Error("resolve_level_by_name_or_index", new { nameOrIndex = "Attic" }));
    }

    [Fact]
    public void CategoryTokens_ResolveByEnglishRussianAliasOstAndLiveName()
    {
        // English singular and plural, any case, Russian singular and plural, the OST token and
        // "Walls_" all resolve to OST_Walls and count the same 4 walls.
        foreach (var token in new[] { "Walls", "walls", "Стены", "стена", "OST_Walls", "Walls_", "wall" })
        {
            var result = _s.Call("count_elements", new { categoryName = token });
            Assert.Equal(4, (int)result["count"]!);
            Assert.Equal("OST_Walls", (string?)result["category"]!["builtinCategory"]);
        }
        // Russian tokens also work in filter_elements, both plural (windows) and singular (door).
        Assert.Equal(new[] { _m.Window }, Ids(_s.Call("filter_elements", new { categoryName = "Окна" })["matches"]!));
        Assert.Equal(_m.Doors, Ids(_s.Call("filter_elements", new { categoryName = "дверь" })["matches"]!));
        // Not in the curated catalog: resolved through the document's own category names.
        var opening = _s.Call("count_elements", new { categoryName = "rectangular straight wall opening" });
        // The document's own category name is matched ignoring case, and the result reports its
        // live name.
        Assert.Equal(1, (int)opening["count"]!);
        Assert.Equal("OST_SWallRectOpening", (string?)opening["category"]!["builtinCategory"]);
        Assert.Equal("Rectangular Straight Wall Opening", (string?)opening["category"]!["liveName"]);
        // An unresolved token gives count 0 and a null category rather than an error.
        var unknown = _s.Call("count_elements", new { categoryName = "Nothing" });
        Assert.Equal(0, (int)unknown["count"]!);
        Assert.Equal(JTokenType.Null, unknown["category"]!.Type);
    }
}

/// <summary>Tools that change the selection or the model, each on its own session.</summary>
public class ReadToolsISelectionTests
{
    /// <summary>
    /// Selection is session state, so this test opens its own session and starts from an empty
    /// selection.
    /// </summary>
    [Fact]
    public void SelectElements_SetsWhatGetSelectedElementsAndModelContextRead()
    {
        using var s = new AddinSession("i5-offices.json");
        var walls = ReadToolsITests.Ids(s.Call("filter_elements", new { categoryName = "Walls" })["matches"]!);
        Assert.Empty(s.Call("get_selected_elements"));
        // The missing id 999999 is still counted in AffectedCount (3), but only the two existing
        // walls end up selected.
        var result = s.Call("select_elements", new { elementIds = new[] { walls[0], walls[3], 999999 } });
        Assert.Equal((true, 3, "Selected 3 element(s)."), ((bool)result["Success"]!, (int)result["AffectedCount"]!, (string?)result["Message"]));
        var selected = s.Call("get_selected_elements");
        Assert.Equal(new[] { walls[0], walls[3] }, ReadToolsITests.Ids(selected));
        Assert.All(selected, e => Assert.Equal("Walls", (string?)e["Category"]));
        // get_model_context reports the same selection size.
        Assert.Equal(2, (int)s.Call("get_model_context")["SelectionCount"]!);
        // A second call replaces the selection rather than adding to it.
        s.Call("select_elements", new { elementIds = new[] { walls[1] } });
        Assert.Equal(new[] { walls[1] }, ReadToolsITests.Ids(s.Call("get_selected_elements")));
        Assert.Equal("Revit tool 'select_elements' requires argument 'elementIds'.", ReadToolsITests.Error(s, "select_elements", new { }));
    }

    [Fact]
    public void ZoomToElements_ShowsExistingElementsOnly()
    {
        using var s = new AddinSession("i5-offices.json");
        var walls = ReadToolsITests.Ids(s.Call("filter_elements", new { categoryName = "Walls" })["matches"]!);
        // An enumerable is passed as elementIds; two existing walls zoom without error.
        Assert.Equal("Zoomed to 2 element(s).", (string?)s.Call("zoom_to_elements", new { elementIds = walls.Take(2) })["Message"]);
        // Unlike select_elements, one missing id fails the whole zoom.
        Assert.Equal("One or more element ids are not in the document.", ReadToolsITests.Error(s, "zoom_to_elements", new { elementIds = new[] { walls[0], 999999 } }));
        // A string in place of an id array is rejected as an invalid elementIds argument.
        Assert.Equal("Revit tool 'zoom_to_elements' received invalid argument 'elementIds'.", ReadToolsITests.Error(s, "zoom_to_elements", new { elementIds = "abc" }));
    }

    [Fact]
    public void NewProject_HasItsOwnTitleAndActiveView()
    {
        // With no model file the session starts a new project. Its title is Project1, its active
        // view is the Level 1 plan, and that view shows no elements.
        using var s = new AddinSession();
        Assert.Equal("Project1", (string?)s.Call("get_active_document"));
        Assert.Equal("Level 1", (string?)s.Call("get_current_view_info")["Name"]);
        Assert.Empty(s.Call("get_current_view_elements"));
    }

    /// <summary>
    /// Needs its own session because it adds 1001 desks to the model.
    /// </summary>
    [Fact]
    public void MaxItems_NonPositiveMeans200AndTheCeilingIs1000()
    {
        using var s = new AddinSession("i5-offices.json");
        var desk = (long)s.Call("search_family_symbols", new { query = "Desk" }).Single()["Id"]!;
        var level2 = (long)s.Call("get_level_id_by_name", new { name = "Level 2" });
        // 1001 points spaced 3 apart along X at Z = 10. That is more than the 1000 ceiling even
        // before counting existing elements.
        var points = Enumerable.Range(0, 1001).Select(i => new { x = i * 3.0, y = 50.0, z = 10.0 });
        // The desks are placed on Level 2, so the active Level 2 plan, the element list and the
        // Furniture filter all hold more than 1000 candidates.
        s.Call("create_point_based_elements", new { familyTypeId = desk, points, levelId = level2 });
        foreach (var tool in new[] { "get_elements", "get_current_view_elements", "filter_elements" })
        {
            // filter_elements needs categoryName and returns its list under "matches". The other
            // tools get no arguments at all when maxItems is null.
            int Count(int? maxItems) => (tool == "filter_elements"
                ? s.Call(tool, new { categoryName = "Furniture", maxItems })["matches"]!
                : s.Call(tool, maxItems is null ? null : new { maxItems })).Count();
            // Missing, zero and negative limits fall back to 200; 7 is honoured; 5000 is capped at
            // 1000.
            Assert.Equal(200, Count(null));
            Assert.Equal(200, Count(0));
            Assert.Equal(200, Count(-3));
            Assert.Equal(7, Count(7));
            Assert.Equal(1000, Count(5000));
        }
    }
}
