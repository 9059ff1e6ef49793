/*
 * Builds a fixed catalogue of Revit tool definitions and lets callers list them or look one up by
 * exact name. The constructor assembles every definition once. Some come from static factory
 * methods on newer tool classes that take a capability argument. Others wrap methods of older tool
 * classes through three small helpers, each of which pins one capability level. A name-keyed
 * dictionary built from that same list backs lookups, so listing and lookup see the same
 * definitions, and nothing is added or removed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalsaNia.Revit.Tooling.Analytics;
using ZalsaNia.Revit.Tooling.LegacyTools.Annotate;
using ZalsaNia.Revit.Tooling.Annotation;
using ZalsaNia.Revit.Tooling.Architecture;
using ZalsaNia.Revit.Tooling.LegacyTools.Create;
using ZalsaNia.Revit.Tooling.LegacyTools.Edit;
using ZalsaNia.Revit.Tooling.LegacyTools.Families;
using ZalsaNia.Revit.Tooling.LegacyTools.Project;
using ZalsaNia.Revit.Tooling.LegacyTools.Read;
using ZalsaNia.Revit.Tooling.LegacyTools.Sheets;
using ZalsaNia.Revit.Tooling.LegacyTools.Validation;
using ZalsaNia.Revit.Tooling.LegacyTools.Views;
using ZalsaNia.Revit.Tooling.LegacyTools.Write;
using ZalsaNia.Revit.Tooling.Documents;
using ZalsaNia.Revit.Tooling.Read;
using ZalsaNia.Revit.Tooling.Runtime;
using ZalsaNia.Revit.Tooling.Structure;
using ZalsaNia.Revit.Tooling.Views;
using RevitQueryTools = ZalsaNia.Revit.Tooling.LegacyTools.Read.RevitQueryTools;
using RevitViewTools = ZalsaNia.Revit.Tooling.LegacyTools.Views.RevitViewTools;

namespace ZalsaNia.Revit.Tooling;

/// <summary>
/// Implements IRevitToolRegistry with a catalogue fixed at construction. To change which tools
/// clients can call, edit the constructor list; no member here adds, removes or replaces a tool
/// later.
/// </summary>
public sealed class RevitToolRegistry : IRevitToolRegistry
{
    /// <summary>
    /// Holds the definitions in the order they are written in the constructor. Tools hands out this
    /// same instance, so that written order is the order callers enumerate.
    /// </summary>
    private readonly IReadOnlyList<RevitToolDefinition> _tools;
    /// <summary>
    /// Index over _tools keyed by each definition's Name with ordinal comparison. Keys match only
    /// on exact, case-sensitive text, so a lookup of "Get_Views" does not find "get_views".
    /// </summary>
    private readonly IReadOnlyDictionary<string, RevitToolDefinition> _byName;

    /// <summary>
    /// _tools must be assigned before _byName because the dictionary is projected from the finished
    /// list. Any exception thrown while building one entry or while indexing escapes the
    /// constructor, so a single bad entry stops the whole registry from being created.
    /// </summary>
    public RevitToolRegistry()
    {
        // Two kinds of entry are mixed here. Fully qualified calls into newer classes return
        // finished definitions and take their capability as an argument. Read, Ui and Write
        // entries wrap a named method of an older class. The short names RevitQueryTools and
        // RevitViewTools resolve to the LegacyTools classes through the aliases at the top. Those
        // aliases take precedence over the same names imported from the Read and Views namespaces,
        // which is why the newer classes with those names are spelled out in full.
        _tools =
        [
            ZalsaNia.Revit.Tooling.Read.RevitViewTools.GetCurrentViewInfo(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitReadTools.GetCurrentViewElements(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitReadTools.GetSelectedElements(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitReadTools.GetAvailableFamilyTypes(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitReadTools.ListCategories(RevitToolCapabilities.ReadOnly),
            RevitModelContextTool.GetModelContext(RevitToolCapabilities.ReadOnly),
            RevitSystemTypeTools.GetSystemTypes(RevitToolCapabilities.ReadOnly),
            RevitDocumentTools.CheckFileExists(RevitToolCapabilities.ReadOnly),
            RevitDocumentTools.ReadDocumentFile(RevitToolCapabilities.ReadOnly),
            RevitDocumentTools.CreateDocumentFile(RevitToolCapabilities.FileSystemWrite),
            ZalsaNia.Revit.Tooling.Read.RevitQueryTools.GetAllLevels(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitQueryTools.GetElementInfo(RevitToolCapabilities.ReadOnly),
            ZalsaNia.Revit.Tooling.Read.RevitQueryTools.GetElementParameters(RevitToolCapabilities.ReadOnly),
            Read<RevitQueryTools>("get_views", nameof(RevitQueryTools.GetViewsAsync), "List non-template views in the document (id, name, type, scale, detail level)."),
            Read<RevitQueryTools>("get_element_type", nameof(RevitQueryTools.GetElementTypeAsync), "Get the element type (id, family, name, category) of an element."),
            Read<RevitQueryTools>("get_elements_by_level", nameof(RevitQueryTools.GetElementsByLevelAsync), "List elements assigned to a given level (id, name, category)."),
            Read<RevitQueryTools>("get_bounding_box", nameof(RevitQueryTools.GetBoundingBoxAsync), "Get the model bounding box (min/max points in feet) of an element."),
            Read<RevitFilterTools>("get_elements", nameof(RevitFilterTools.GetElementsAsync), "List model elements (id, name, category), capped by maxItems."),
            Read<RevitFilterTools>("count_elements", nameof(RevitFilterTools.CountElementsAsync), "Count model elements, optionally filtered by category display name."),
            Read<RevitFilterTools>("filter_elements", nameof(RevitFilterTools.FilterElementsAsync), "List elements of a given category (by display name)."),
            Read<RevitFilterTools>("filter_elements_by_parameter", nameof(RevitFilterTools.FilterElementsByParameterAsync), "List elements whose named parameter equals a value (compared as text)."),
            Read<RevitFilterTools>("find_similar_elements", nameof(RevitFilterTools.FindSimilarElementsAsync), "Find elements with the same category and type as a reference element."),
            Read<RevitFilterTools>("get_elements_by_host", nameof(RevitFilterTools.GetElementsByHostAsync), "List family instances hosted on a given host element."),
            Read<RevitFilterTools>("search_family_symbols", nameof(RevitFilterTools.SearchFamilySymbolsAsync), "Search loadable family types by substring of family/type name. Use the returned FamilySymbol ids, or ids returned by load_family_from_file, for family placement tools."),
            Read<RevitFilterTools>("get_type_parameters", nameof(RevitFilterTools.GetTypeParametersAsync), "List the parameters of an element type (name, value, storage type, read-only)."),
            Read<RevitFilterTools>("get_level_id_by_name", nameof(RevitFilterTools.GetLevelIdByNameAsync), "Return the ElementId of a level by exact name."),
            Read<RevitFilterTools>("resolve_level_by_name_or_index", nameof(RevitFilterTools.ResolveLevelByNameOrIndexAsync), "Resolve a level by name or 0-based elevation index (id, name, elevation)."),
            Read<RevitFilterTools>("get_active_document", nameof(RevitFilterTools.GetActiveDocumentAsync), "Return the active document's path (or title if unsaved)."),
            Ui<RevitFilterTools>("select_elements", nameof(RevitFilterTools.SelectElementsAsync), "Set the active selection to the given ElementIds."),
            Ui<RevitFilterTools>("zoom_to_elements", nameof(RevitFilterTools.ZoomToElementsAsync), "Scroll/zoom the active view to show the given ElementIds."),
            Read<RevitProjectQueryTools>("get_project_coordinates", nameof(RevitProjectQueryTools.GetProjectCoordinatesAsync), "Get the project position at the internal origin (survey offsets in feet, angle to true north in radians)."),
            Read<RevitProjectQueryTools>("get_project_parameters", nameof(RevitProjectQueryTools.GetProjectParametersAsync), "List Project Information parameters (name, value, storage type, read-only)."),
            Read<RevitProjectQueryTools>("get_schedule_info", nameof(RevitProjectQueryTools.GetScheduleInfoAsync), "Get a schedule's id, name, and body row/column counts."),
            Read<RevitProjectQueryTools>("read_schedule_data", nameof(RevitProjectQueryTools.ReadScheduleDataAsync), "Read a schedule's cell text as a header row plus body rows."),
            Read<RevitProjectQueryTools>("get_linked_elements", nameof(RevitProjectQueryTools.GetLinkedElementsAsync), "List elements from a loaded Revit link instance (id, name, category)."),
            Read<RevitProjectQueryTools>("get_exterior_walls", nameof(RevitProjectQueryTools.GetExteriorWallsAsync), "List walls whose wall type function is Exterior."),
            Read<RevitModelQueryTools>("get_model_summary", nameof(RevitModelQueryTools.GetModelSummaryAsync), "Get high-level counts for the document (title, element/level/view/room counts, family flag)."),
            Read<RevitModelQueryTools>("get_model_type", nameof(RevitModelQueryTools.GetModelTypeAsync), "Return whether the active document is a 'Project' or a 'Family'."),
            Read<RevitModelQueryTools>("get_materials", nameof(RevitModelQueryTools.GetMaterialsAsync), "List materials in the document (id, name)."),
            Read<RevitModelQueryTools>("get_linked_files", nameof(RevitModelQueryTools.GetLinkedFilesAsync), "List linked files (Revit links) with id, name, and load status."),
            Read<RevitModelQueryTools>("get_schedules", nameof(RevitModelQueryTools.GetSchedulesAsync), "List schedules in the document (id, name)."),
            Read<RevitMepQueryTools>("get_pipes", nameof(RevitMepQueryTools.GetPipesAsync), "List pipes in the document (id, name, category)."),
            Read<RevitMepQueryTools>("get_electrical", nameof(RevitMepQueryTools.GetElectricalAsync), "List electrical equipment, fixtures, and lighting fixtures."),
            Read<RevitAnalyticsTools>("get_building_orientation", nameof(RevitAnalyticsTools.GetBuildingOrientationAsync), "Get the project's angle to true north, in degrees."),
            Read<RevitAnalyticsTools>("get_facade_by_direction", nameof(RevitAnalyticsTools.GetFacadeByDirectionAsync), "List exterior walls whose outward normal faces a cardinal direction (N/S/E/W)."),
            Read<RevitAnalyticsTools>("get_facade_opening_ratio", nameof(RevitAnalyticsTools.GetFacadeOpeningRatioAsync), "Approximate ratio of door/window area to exterior wall area."),
            Read<RevitAnalyticsTools>("get_domain_elements", nameof(RevitAnalyticsTools.GetDomainElementsAsync), "List elements in a discipline domain ('architecture', 'structure', or 'mep')."),
            Read<RevitAnalyticsTools>("get_recently_created_elements", nameof(RevitAnalyticsTools.GetRecentlyCreatedElementsAsync), "List the most recently created elements (highest ElementIds first)."),
            Read<RevitSpatialQueryTools>("get_room_info", nameof(RevitSpatialQueryTools.GetRoomInfoAsync), "Get a room's identity and metrics (name, number, area, perimeter, level)."),
            Read<RevitSpatialQueryTools>("get_room_at_point", nameof(RevitSpatialQueryTools.GetRoomAtPointAsync), "Get the room located at a point (Revit internal feet)."),
            Read<RevitSpatialQueryTools>("get_room_boundary", nameof(RevitSpatialQueryTools.GetRoomBoundaryAsync), "Get a room's boundary loops as point contours."),
            Read<RevitSpatialQueryTools>("get_element_area", nameof(RevitSpatialQueryTools.GetElementAreaAsync), "Get an element's computed area (square feet)."),
            Read<RevitSpatialQueryTools>("measure_between_elements", nameof(RevitSpatialQueryTools.MeasureBetweenElementsAsync), "Measure the distance (feet) between two elements (location points or bounding-box centers)."),
            Read<RevitSpatialQueryTools>("get_elements_in_spatial_volume", nameof(RevitSpatialQueryTools.GetElementsInSpatialVolumeAsync), "List elements whose bounding box intersects an axis-aligned volume (min/max corners in feet)."),
            Read<RevitGeometryQueryTools>("get_element_geometry", nameof(RevitGeometryQueryTools.GetElementGeometryAsync), "Summarize an element's geometry (solid/face/edge counts, volume, bounding box)."),
            Read<RevitGeometryQueryTools>("get_compound_structure", nameof(RevitGeometryQueryTools.GetCompoundStructureAsync), "List the compound-structure layers of a host element (function, material, width)."),
            Read<RevitGeometryQueryTools>("get_roof_compound_structure", nameof(RevitGeometryQueryTools.GetRoofCompoundStructureAsync), "List the compound-structure layers of a roof (function, material, width)."),
            Read<RevitGeometryQueryTools>("get_roof_properties", nameof(RevitGeometryQueryTools.GetRoofPropertiesAsync), "Get a roof's type, computed area, slope, and base level."),
            Read<RevitGeometryQueryTools>("get_room_surface_quantities", nameof(RevitGeometryQueryTools.GetRoomSurfaceQuantitiesAsync), "Approximate a room's floor/ceiling/wall areas and volume."),
            Read<RevitGeometryQueryTools>("get_material_quantities", nameof(RevitGeometryQueryTools.GetMaterialQuantitiesAsync), "Per-material area/volume take-off for an element."),
            Read<RevitGeometryQueryTools>("get_opening_area", nameof(RevitGeometryQueryTools.GetOpeningAreaAsync), "Get an opening's area (width x height, or computed area) in square feet."),
            Read<RevitGeometryQueryTools>("get_floor_boundary", nameof(RevitGeometryQueryTools.GetFloorBoundaryAsync), "Get a floor's top-face boundary loops as point contours."),
            Write<RevitWriteTools>("create_point_based_elements", nameof(RevitWriteTools.CreatePointBasedElementsAsync), "Place family instances of a given FamilySymbol id at one or more points (optionally on a level). After load_family_from_file, use one of the returned symbol ids and ask the user for the level/point(s) before calling this tool."),
            Write<RevitWriteTools>("create_line_based_elements", nameof(RevitWriteTools.CreateLineBasedElementsAsync), "Create line-based elements from start/end point segments, optionally on a level. For loaded line-based families, use a FamilySymbol id returned by load_family_from_file; for walls, pass a WallType id. Ask the user for the level and line segment(s) before calling this tool. WallType segments are horizontal wall baselines; Z is projected to the selected level elevation."),
            Write<RevitWriteTools>("create_surface_based_elements", nameof(RevitWriteTools.CreateSurfaceBasedElementsAsync), "Create surface-based elements (floors) from one or more closed boundary loops, optionally on a level. Not supported in family documents."),
            Write<RevitWriteTools>("modify_element_parameter", nameof(RevitWriteTools.ModifyElementParameterAsync), "Set a parameter value on an element (parsed to the parameter's storage type). The parameter may be given by its display name in the model's language, or — recommended for built-in parameters on localized models — by its language-independent BuiltInParameter enum token (e.g. ROOM_NAME, ROOM_NUMBER, ALL_MODEL_MARK)."),
            Write<RevitWriteTools>("delete_elements", nameof(RevitWriteTools.DeleteElementsAsync), "Delete one or more elements by ElementId."),
            Write<RevitWriteTools>("color_elements", nameof(RevitWriteTools.ColorElementsAsync), "Override the color of elements in the active view (RGB 0-255)."),
            Write<RevitCreateTools>("create_level", nameof(RevitCreateTools.CreateLevelAsync), "Create a level at an elevation (feet), with an optional name."),
            Write<RevitCreateTools>("create_grid", nameof(RevitCreateTools.CreateGridAsync), "Create a grid line between two points (feet), with an optional name."),
            Write<RevitCreateTools>("create_room", nameof(RevitCreateTools.CreateRoomAsync), "Create a room at a point on a level (the point must be in an enclosed region)."),
            Write<RevitCreateTools>("create_3d_view", nameof(RevitCreateTools.Create3DViewAsync), "Create a default isometric 3D view, with an optional name."),
            Write<RevitCreateTools>("create_ceiling", nameof(RevitCreateTools.CreateCeilingAsync), "Create a ceiling from a closed boundary loop on a level (optional ceiling type)."),
            Write<RevitCreateTools>("create_roof", nameof(RevitCreateTools.CreateRoofAsync), "Create a footprint roof from a closed loop on a level (optional roof type)."),
            Write<RevitCreateTools>("create_line", nameof(RevitCreateTools.CreateLineAsync), "Create a model line between two 3D points (feet)."),
            Write<RevitCreateTools>("create_room_separation_lines", nameof(RevitCreateTools.CreateRoomSeparationLinesAsync), "Create room separation lines from a loop of points in the active view."),
            Write<RevitWallTools>("create_wall_type", nameof(RevitWallTools.CreateWallTypeAsync), "Create a new wall type by duplicating a base type (or the first wall type)."),
            Write<RevitWallTools>("duplicate_wall_type", nameof(RevitWallTools.DuplicateWallTypeAsync), "Duplicate a wall type under a new name."),
            Write<RevitWallTools>("create_wall_opening", nameof(RevitWallTools.CreateWallOpeningAsync), "Create a rectangular opening in a wall defined by two opposite corner points."),
            Write<RevitWallTools>("create_door", nameof(RevitWallTools.CreateDoorAsync), "Insert a door family instance hosted in a wall at a point."),
            Write<RevitWallTools>("create_window", nameof(RevitWallTools.CreateWindowAsync), "Insert a window family instance hosted in a wall at a point."),
            Read<RevitWallTools>("find_wall_types_by_thickness", nameof(RevitWallTools.FindWallTypesByThicknessAsync), "Find wall types whose width matches a thickness within a tolerance (feet)."),
            Read<RevitWallTools>("get_wall_warnings", nameof(RevitWallTools.GetWallWarningsAsync), "List document warnings that involve walls (description + element ids)."),
            Write<RevitCreateTools>("create_beam_along_curve", nameof(RevitCreateTools.CreateBeamAlongCurveAsync), "Create a structural beam along a line between two points (optional level)."),
            Write<RevitEditTools>("move_element", nameof(RevitEditTools.MoveElementAsync), "Move an element by a translation vector (feet)."),
            Write<RevitEditTools>("rotate_element", nameof(RevitEditTools.RotateElementAsync), "Rotate an element by an angle (radians) about an axis defined by two points (feet); defaults to a vertical axis."),
            Write<RevitEditTools>("copy_elements", nameof(RevitEditTools.CopyElementsAsync), "Copy elements by a translation vector (feet); returns the new element ids."),
            Write<RevitEditTools>("change_element_type", nameof(RevitEditTools.ChangeElementTypeAsync), "Change one or more elements to a different ElementType."),
            Write<RevitEditTools>("override_element_graphics", nameof(RevitEditTools.OverrideElementGraphicsAsync), "Override element graphics in the active view: color (RGB 0-255), transparency (0-100), and halftone."),
            Write<RevitEditTools>("set_type_parameters", nameof(RevitEditTools.SetTypeParametersAsync), "Set one or more parameters on an element type (values parsed to each parameter's storage type)."),
            Write<RevitEditTools>("bulk_modify_parameter_values", nameof(RevitEditTools.BulkModifyParameterValuesAsync), "Modify a named parameter across many elements (operation: set | prefix | suffix | find_replace | clear)."),
            Write<RevitEditTools>("color_element", nameof(RevitEditTools.ColorElementAsync), "Override the color of a single element in the active view (RGB 0-255)."),
            Write<RevitEditTools>("create_or_get_material", nameof(RevitEditTools.CreateOrGetMaterialAsync), "Find a material by name (case-insensitive) or create it (optionally setting its material class)."),
            Write<RevitViewTools>("create_view", nameof(RevitViewTools.CreateViewAsync), "Create a floor plan view for a level, with an optional name."),
            Write<RevitViewTools>("duplicate_view", nameof(RevitViewTools.DuplicateViewAsync), "Duplicate a view (option: Duplicate | WithDetailing | AsDependent), with an optional name."),
            Write<RevitViewTools>("create_view_template", nameof(RevitViewTools.CreateViewTemplateAsync), "Create a view template from a source view, with an optional name."),
            Write<RevitViewTools>("create_view_filter", nameof(RevitViewTools.CreateViewFilterAsync), "Create a category filter and add it to the active view, setting matched-element visibility."),
            Write<RevitViewTools>("hide_elements_in_view", nameof(RevitViewTools.HideElementsInViewAsync), "Hide elements in the active view (permanent per-view hide)."),
            Write<RevitViewTools>("isolate_elements_in_view", nameof(RevitViewTools.IsolateElementsInViewAsync), "Temporarily isolate elements in the active view (temporary hide/isolate mode)."),
            Write<RevitViewTools>("isolate_category_in_view", nameof(RevitViewTools.IsolateCategoryInViewAsync), "Show only one category in a view by hiding all other categories (by display name)."),
            Write<RevitViewTools>("reset_view_overrides", nameof(RevitViewTools.ResetViewOverridesAsync), "Clear per-element graphic overrides in the active view (all elements when none given) and disable temporary hide/isolate."),
            Write<RevitSheetTools>("create_sheet", nameof(RevitSheetTools.CreateSheetAsync), "Create a sheet (optional title block FamilySymbol, sheet number, and name)."),
            Write<RevitSheetTools>("batch_create_sheets", nameof(RevitSheetTools.BatchCreateSheetsAsync), "Create multiple sheets, one per sheet number, optionally sharing a title block."),
            Write<RevitSheetTools>("place_view_on_sheet", nameof(RevitSheetTools.PlaceViewOnSheetAsync), "Place a view on a sheet as a viewport at a center point (feet)."),
            Write<RevitSheetTools>("place_schedule_on_sheet", nameof(RevitSheetTools.PlaceScheduleOnSheetAsync), "Place a schedule on a sheet at a point (feet)."),
            Write<RevitSheetTools>("create_schedule", nameof(RevitSheetTools.CreateScheduleAsync), "Create a schedule for a category (by display name), with an optional name."),
            Write<RevitFamilyTools>("load_family_from_file", nameof(RevitFamilyTools.LoadFamilyFromFileAsync), "Load a Revit family file (.rfa) from an absolute path on the Revit host into the active project document. Returns the loaded family and FamilySymbol ids for follow-up placement with create_point_based_elements or create_line_based_elements."),
            Write<RevitFamilyTools>("create_family_type", nameof(RevitFamilyTools.CreateFamilyTypeAsync), "Create a new family type in the active family document."),
            Write<RevitFamilyTools>("add_family_parameter", nameof(RevitFamilyTools.AddFamilyParameterAsync), "Add a family parameter (spec: Length|Text|Number|YesNo|Angle|Area|Material) to the active family document."),
            Write<RevitProjectTools>("create_workset", nameof(RevitProjectTools.CreateWorksetAsync), "Create a workset in a workshared document."),
            Write<RevitProjectTools>("assign_workset", nameof(RevitProjectTools.AssignWorksetAsync), "Move elements to a workset (by workset id) in a workshared document."),
            Write<RevitProjectTools>("set_project_coordinates", nameof(RevitProjectTools.SetProjectCoordinatesAsync), "Set the project position: survey offsets (feet) and/or true-north angle (radians); omitted values are kept."),
            Read<RevitValidationTools>("check_model_health", nameof(RevitValidationTools.CheckModelHealthAsync), "Score model health (0-100 + grade) from warnings, in-place families, imported CAD, unplaced rooms, and unused views."),
            Read<RevitValidationTools>("verify_view_contains", nameof(RevitValidationTools.VerifyViewContainsAsync), "Verify that the given elements are visible in a view; reports any missing ids."),
            Read<RevitValidationTools>("verify_elements_colored", nameof(RevitValidationTools.VerifyElementsColoredAsync), "Verify that elements have the expected surface color (RGB 0-255) in the active view."),
            Write<RevitAnnotateTools>("tag_walls", nameof(RevitAnnotateTools.TagWallsAsync), "Tag walls in the active view by category (specific ElementIds, or every wall in the view when omitted)."),
            Write<RevitAnnotateTools>("tag_rooms", nameof(RevitAnnotateTools.TagRoomsAsync), "Tag rooms in the active view by category (specific ElementIds, or every room in the view when omitted)."),
            Write<RevitAnnotateTools>("create_room_tag", nameof(RevitAnnotateTools.CreateRoomTagAsync), "Tag a single room at a given point (Revit internal feet) in the active view."),
            RevitProjectAnalyticsTools.AnalyzeModelStatistics(RevitToolCapabilities.ReadOnly),
            RevitProjectAnalyticsTools.ExportRoomData(RevitToolCapabilities.ReadOnly),
            RevitProjectAnalyticsTools.GetProjectMaterialQuantities(RevitToolCapabilities.ReadOnly),
            RevitColorByParameterTools.ColorElementsByParameter(RevitToolCapabilities.TransactionWrite),
            RevitBatchArchitectureTools.CreateGridSystem(RevitToolCapabilities.TransactionWrite),
            RevitBatchArchitectureTools.CreateLevels(RevitToolCapabilities.TransactionWrite),
            RevitBatchArchitectureTools.CreateRooms(RevitToolCapabilities.TransactionWrite),
            RevitStructuralFramingTools.CreateStructuralFramingSystem(RevitToolCapabilities.TransactionWrite),
            RevitDimensionTools.CreateDimensions(RevitToolCapabilities.TransactionWrite)
        ];
        // ToDictionary throws ArgumentException on a repeated key, so two entries sharing a Name
        // make construction fail. Every tool name in the list must therefore be unique under
        // ordinal comparison. Names differing only in case, such as "get_views" and "Get_Views",
        // count as distinct and would both be kept. A null Name would throw during indexing.
        _byName = _tools.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Exposes the list in constructor order as an IReadOnlyList, so callers can enumerate and
    /// index it but the interface offers them no way to add or remove entries.
    /// </summary>
    public IReadOnlyList<RevitToolDefinition> Tools => _tools;

    /// <summary>
    /// Looks up a definition by exact, case-sensitive name through _byName. It returns true with
    /// the definition when found. For an unknown name it returns false and leaves tool at its
    /// default value, null for this reference type, so callers must check the result before using
    /// tool.
    /// </summary>
    public bool TryGetTool(string name, out RevitToolDefinition tool)
    {
        // The explicit check makes a null name fail with an ArgumentNullException naming this
        // method's own parameter. An empty string is not rejected; it is looked up like any other
        // name and returns false, because no entry is registered under it.
        if (name == null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        // This is a single dictionary probe, so lookup cost does not grow with the number of
        // registered tools. Calling TryGetTool("get_views", out var t) returns true and sets t to
        // the definition built by Read<RevitQueryTools> for that name.
        return _byName.TryGetValue(name, out tool);
    }

    /// <summary>
    /// Version string for the tool set, reachable only inside this assembly. It is a constant
    /// literal and does not change with the contents of the constructor list.
    /// </summary>
    internal static string ToolVersion => "1.1.0";

    /// <summary>
    /// Wraps a method of TTool as a ReadOnly tool. The methodName arguments are produced with
    /// nameof against the same class, so renaming or removing the method breaks the build here
    /// rather than at lookup. The capability label comes from the helper chosen, not from the
    /// class. For example, RevitWallTools has create_wall_type through Write but
    /// find_wall_types_by_thickness and get_wall_warnings through Read. Switching an entry between
    /// helpers changes only this capability value.
    /// </summary>
    private static RevitToolDefinition Read<TTool>(
        string name,
        string methodName,
        string description)
        where TTool : class => RevitToolDefinitionFactory.FromLegacyMethod<TTool>(
            name,
            methodName,
            description,
            RevitToolCapabilities.ReadOnly);

    /// <summary>
    /// Same wrapping as Read, but the definition is labelled UiOnlyMutation. In this list only
    /// select_elements and zoom_to_elements use it. These tools change the selection or the visible
    /// region of the active view rather than model data, so they fall into neither the read-only
    /// group nor the transaction-write group.
    /// </summary>
    private static RevitToolDefinition Ui<TTool>(
        string name,
        string methodName,
        string description)
        where TTool : class => RevitToolDefinitionFactory.FromLegacyMethod<TTool>(
            name,
            methodName,
            description,
            RevitToolCapabilities.UiOnlyMutation);

    /// <summary>
    /// Same wrapping as Read, but the definition is labelled TransactionWrite. Several descriptions
    /// passed through these helpers name other tools as plain text. For example,
    /// create_point_based_elements and search_family_symbols point to load_family_from_file, and
    /// load_family_from_file points to create_point_based_elements and create_line_based_elements.
    /// Nothing checks those strings, so renaming a tool means updating every description that
    /// mentions it by hand.
    /// </summary>
    private static RevitToolDefinition Write<TTool>(
        string name,
        string methodName,
        string description)
        where TTool : class => RevitToolDefinitionFactory.FromLegacyMethod<TTool>(
            name,
            methodName,
            description,
            RevitToolCapabilities.TransactionWrite);
}
