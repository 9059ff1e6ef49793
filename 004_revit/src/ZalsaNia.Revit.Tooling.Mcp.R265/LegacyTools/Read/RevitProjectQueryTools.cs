/*
 * Reads project-level data from the active Revit document: survey position, ProjectInformation
 * parameters, schedule size and contents, elements of a loaded link, and exterior walls. Each
 * public method runs inside a callback passed to IRevitExecutor.RunOnRevitAsync. The callback
 * resolves the active document through RequireDocument, looks up or collects elements, maps them
 * to contract records and logs a debug line. Lookups by id throw InvalidOperationException when
 * the element is missing or of the wrong type. Clamp turns a non-positive limit into 200 and caps
 * others at 1000.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

/// <summary>
/// Revit project-query tools. Reads Revit data via <see cref="IRevitExecutor"/>.
/// </summary>
internal sealed class RevitProjectQueryTools
{
    /// <summary>
    /// Default row or item limit, used when a caller passes zero or less.
    /// </summary>
    private const int DefaultLimit = 200;
    /// <summary>
    /// Cap on any caller-supplied row or item limit.
    /// </summary>
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitProjectQueryTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Returns the Revit project position (east-west, north-south, elevation, angle).</summary>
    public Task<RevitProjectCoordinates> GetProjectCoordinatesAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Reads the position at the internal origin of the active project location, and a null
            // result becomes an exception. The values are passed through without unit conversion.
            ProjectPosition position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero)
                ?? throw new InvalidOperationException("No project position available.");

            _log.Debug($"[Tool.get_project_coordinates] angle={position.Angle}.");
            return new RevitProjectCoordinates(
                position.EastWest,
                position.NorthSouth,
                position.Elevation,
                position.Angle);
        });
    }

    /// <summary>Returns the ProjectInfo parameters of the active document, sorted by name.</summary>
    public Task<IReadOnlyList<RevitParameterInfo>> GetProjectParametersAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Each value prefers AsValueString and falls back to AsString; a parameter without a
            // value yields null, and a missing Definition yields the name "(unnamed)".
            List<RevitParameterInfo> parameters = document.ProjectInformation.Parameters
                .Cast<Parameter>()
                .Select(parameter => new RevitParameterInfo(
                    parameter.Definition?.Name ?? "(unnamed)",
                    parameter.HasValue ? (parameter.AsValueString() ?? parameter.AsString()) : null,
                    parameter.StorageType.ToString(),
                    parameter.IsReadOnly))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _log.Debug($"[Tool.get_project_parameters] count={parameters.Count}.");
            return (IReadOnlyList<RevitParameterInfo>)parameters;
        });
    }

    /// <summary>Returns the name and body size of a schedule without reading its cells.</summary>
    public Task<RevitScheduleInfo> GetScheduleInfoAsync(
        [Description("ElementId of the schedule.")] long scheduleId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // The as-cast gives null both for an unknown id and for an element that is not a
            // schedule, so both cases throw the same "not found" error.
            ViewSchedule schedule = document.GetElement(scheduleId.ToElementId()) as ViewSchedule
                ?? throw new InvalidOperationException($"Schedule {scheduleId} not found.");

            // Only the Body section is measured. Its row count includes row 0, which
            // ReadScheduleDataAsync treats as column headers.
            TableSectionData data = schedule.GetTableData().GetSectionData(SectionType.Body);

            _log.Debug($"[Tool.get_schedule_info] id={scheduleId}, rows={data.NumberOfRows}, cols={data.NumberOfColumns}.");
            return new RevitScheduleInfo(
                schedule.Id.ToInt64(),
                schedule.Name,
                data.NumberOfRows,
                data.NumberOfColumns);
        });
    }

    /// <summary>Returns headers and body rows of a schedule, capped at maxRows.</summary>
    public Task<RevitScheduleData> ReadScheduleDataAsync(
        [Description("ElementId of the schedule to read.")] long scheduleId,
        [Description("Maximum number of body rows to return (1-1000).")] int maxRows = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            ViewSchedule schedule = document.GetElement(scheduleId.ToElementId()) as ViewSchedule
                ?? throw new InvalidOperationException($"Schedule {scheduleId} not found.");

            TableSectionData bodySection = schedule.GetTableData().GetSectionData(SectionType.Body);
            int columns = bodySection.NumberOfColumns;
            int totalRows = bodySection.NumberOfRows;

            // Row 0 of the body is returned as headers; a schedule with no body rows gives empty
            // headers and no data rows.
            string[] headers = totalRows > 0 ? ReadRow(0) : Array.Empty<string>();

            int firstBodyRow = 1;
            // Math.Max keeps the count from going to -1 when there are no rows, because
            // Enumerable.Range throws on a negative count.
            int availableBodyRows = Math.Max(0, totalRows - firstBodyRow);
            // Example: totalRows 5 and maxRows 0 give Clamp 200 and 4 available rows, so rows 1 to
            // 4 are read.
            int bodyCount = Math.Min(availableBodyRows, Clamp(maxRows));

            string[][] rows = Enumerable.Range(firstBodyRow, bodyCount)
                .Select(ReadRow)
                .ToArray();

            _log.Debug($"[Tool.read_schedule_data] id={scheduleId}, headers={headers.Length}, rows={rows.Length}.");
            return new RevitScheduleData(headers, rows);

            // This local function captures schedule and columns. Null cell text becomes an empty
            // string, so every row has exactly columns entries.
            string[] ReadRow(int rowIndex) => Enumerable.Range(0, columns)
                .Select(column => schedule.GetCellText(SectionType.Body, rowIndex, column) ?? string.Empty)
                .ToArray();
        });
    }

    /// <summary>Returns the elements of a loaded Revit link document, capped at maxItems.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetLinkedElementsAsync(
        [Description("ElementId of the RevitLinkInstance to read elements from.")] long linkInstanceId,
        [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // A missing id and a non-link element both fail the as-cast and throw.
            RevitLinkInstance instance = document.GetElement(linkInstanceId.ToElementId()) as RevitLinkInstance
                ?? throw new InvalidOperationException($"Link instance {linkInstanceId} not found.");

            // A null link document is reported as a link that is not loaded.
            Document linkDocument = instance.GetLinkDocument()
                ?? throw new InvalidOperationException($"Link {linkInstanceId} is not loaded.");

            // Elements come from the linked document, so the returned ids belong to that document
            // and not to the host.
            List<RevitElementInfo> elements = new FilteredElementCollector(linkDocument)
                .WhereElementIsNotElementType()
                .Take(Clamp(maxItems))
                .Select(element => new RevitElementInfo(
                    element.Id.ToInt64(),
                    element.Name,
                    element.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_linked_elements] link={linkInstanceId}, count={elements.Count}.");
            return (IReadOnlyList<RevitElementInfo>)elements;
        });
    }

    /// <summary>Returns the wall elements of the active document whose type is an exterior wall.</summary>
    public Task<IReadOnlyList<RevitElementInfo>> GetExteriorWallsAsync(
        [Description("Maximum number of walls to return (1-1000).")] int maxItems = DefaultLimit)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            Document document = RequireDocument(app);
            // Walls whose type is not a WallType are skipped. The filter runs before Take, so the
            // cap counts only exterior walls, but every wall's type is looked up until the cap is
            // reached.
            List<RevitElementInfo> walls = new FilteredElementCollector(document)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(wall => document.GetElement(wall.GetTypeId()) is WallType wallType
                    && wallType.Function == WallFunction.Exterior)
                .Take(Clamp(maxItems))
                .Select(wall => new RevitElementInfo(
                    wall.Id.ToInt64(),
                    wall.Name,
                    wall.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_exterior_walls] count={walls.Count}.");
            return (IReadOnlyList<RevitElementInfo>)walls;
        });
    }

    /// <summary>
    /// Every tool calls this first, so a session with no open document fails before any lookup is
    /// attempted.
    /// </summary>
    private static Document RequireDocument(UIApplication app)
    {
        Document? document = app.ActiveUIDocument?.Document;
        if (document is null)
        {
            throw new InvalidOperationException("No active Revit document.");
        }

        return document;
    }

    /// <summary>
    /// Example: -3 gives 200, 250 gives 250, 2000 gives 1000.
    /// </summary>
    private static int Clamp(int value) =>
        value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
}
