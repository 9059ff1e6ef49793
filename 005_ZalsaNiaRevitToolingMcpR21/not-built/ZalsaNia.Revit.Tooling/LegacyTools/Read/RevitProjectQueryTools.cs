/*
 * Reads the active Revit document and its links: project location coordinates, project information
 * parameters, schedule size and cell text, elements of a loaded link, and walls whose type is
 * marked exterior. Every public method runs its lambda through the injected executor's
 * RunOnRevitAsync, resolves the document with RequireDocument, and throws
 * InvalidOperationException when a required element or linked document is missing. Methods that
 * accept a limit pass it through Clamp before applying it, and each writes one debug line before
 * returning.
 */
namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;


/// <summary>
/// Read-only MCP tools for querying Revit model metadata, schedules, and linked files.
/// All operations run on the Revit main thread via <c>RunOnRevitAsync</c>.
/// </summary>
internal sealed class RevitProjectQueryTools
{
    /// <summary>
    /// Default result count for non-positive requests; MaxLimit caps larger ones.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    /// <summary>
    /// Null dependencies are rejected at construction so every query can use them directly.
    /// </summary>
    public RevitProjectQueryTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<RevitProjectCoordinates> GetProjectCoordinatesAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // The position is taken at the internal origin (XYZ.Zero); a null result becomes an
            // exception rather than zero offsets.
            var position = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero)
                ?? throw new InvalidOperationException("No project position available.");

            _log.Debug($"[Tool.get_project_coordinates] angle={position.Angle}.");
            return new RevitProjectCoordinates(
                position.EastWest, position.NorthSouth, position.Elevation, position.Angle);
        });

    public Task<IReadOnlyList<RevitParameterInfo>> GetProjectParametersAsync()
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);

            // One entry per Project Information parameter: the value prefers AsValueString, falls
            // back to AsString, and is null when HasValue is false; nameless definitions become
            // (unnamed), and sorting by name ignoring case keeps the order fixed between calls.
            var parameters = doc.ProjectInformation.Parameters.Cast<Parameter>()
                .Select(parameter => new RevitParameterInfo(
                    parameter.Definition?.Name ?? "(unnamed)",
                    parameter.HasValue ? parameter.AsValueString() ?? parameter.AsString() : null,
                    parameter.StorageType.ToString(),
                    parameter.IsReadOnly))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _log.Debug($"[Tool.get_project_parameters] count={parameters.Count}.");
            return (IReadOnlyList<RevitParameterInfo>)parameters;
        });

    public Task<RevitScheduleInfo> GetScheduleInfoAsync(
        [Description("ElementId of the schedule.")] long scheduleId)
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // A missing id and an element that is not a ViewSchedule both produce the same
            // not-found exception.
            var schedule = doc.GetElement(scheduleId.ToElementId()) as ViewSchedule
                ?? throw new InvalidOperationException($"Schedule {scheduleId} not found.");

            var tableData = schedule.GetTableData();
            // Only the body section is measured, so header and footer rows are not in the reported
            // counts.
            var section = tableData.GetSectionData(SectionType.Body);

            _log.Debug($"[Tool.get_schedule_info] id={scheduleId}, rows={section.NumberOfRows}, cols={section.NumberOfColumns}.");
            return new RevitScheduleInfo(
                schedule.Id.ToInt64(), schedule.Name,
                section.NumberOfRows, section.NumberOfColumns);
        });

    public Task<RevitScheduleData> ReadScheduleDataAsync(
        [Description("ElementId of the schedule to read.")] long scheduleId,
        [Description("Maximum number of body rows to return (1-1000).")] int maxRows = DefaultLimit)
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var schedule = doc.GetElement(scheduleId.ToElementId()) as ViewSchedule
                ?? throw new InvalidOperationException($"Schedule {scheduleId} not found.");

            var tableData = schedule.GetTableData();
            var section = tableData.GetSectionData(SectionType.Body);
            var columnCount = section.NumberOfColumns;

            // Reads every column of one body row, replacing null cell text with an empty string so
            // each array has columnCount entries.
            string[] ReadRow(int row) => Enumerable.Range(0, columnCount)
                .Select(column => schedule.GetCellText(SectionType.Body, row, column) ?? string.Empty)
                .ToArray();

            // Body row 0 becomes the headers and data starts at row 1: with 10 body rows and
            // maxRows 3, Range(1, min(9, 3)) reads rows 1 to 3; with 0 rows the count is held at 0
            // and both arrays are empty.
            var headers = section.NumberOfRows > 0 ? ReadRow(0) : Array.Empty<string>();
            var dataRows = Enumerable.Range(1, Math.Max(0, Math.Min(section.NumberOfRows - 1, Clamp(maxRows))))
                .Select(ReadRow)
                .ToArray();

            _log.Debug($"[Tool.read_schedule_data] id={scheduleId}, headers={headers.Length}, rows={dataRows.Length}.");
            return new RevitScheduleData(headers, dataRows);
        });

    public Task<IReadOnlyList<RevitElementInfo>> GetLinkedElementsAsync(
        [Description("ElementId of the RevitLinkInstance to read elements from.")] long linkInstanceId,
        [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // The id must be a placed RevitLinkInstance, not a link type; a null link document
            // means the link is not loaded and is reported as an error.
            var linkInstance = doc.GetElement(linkInstanceId.ToElementId()) as RevitLinkInstance
                ?? throw new InvalidOperationException($"Link instance {linkInstanceId} not found.");
            var linkedDoc = linkInstance.GetLinkDocument()
                ?? throw new InvalidOperationException($"Link {linkInstanceId} is not loaded.");

            // Elements come from the linked document, so returned ids belong to that document;
            // element types are skipped and Take applies the clamped limit in collector order.
            var elements = new FilteredElementCollector(linkedDoc).WhereElementIsNotElementType()
                .Take(Clamp(maxItems))
                .Select(element => new RevitElementInfo(
                    element.Id.ToInt64(), element.Name, element.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_linked_elements] link={linkInstanceId}, count={elements.Count}.");
            return (IReadOnlyList<RevitElementInfo>)elements;
        });

    public Task<IReadOnlyList<RevitElementInfo>> GetExteriorWallsAsync(
        [Description("Maximum number of walls to return (1-1000).")] int maxItems = DefaultLimit)
        => _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);

            // A wall is exterior only when its type resolves to a WallType whose Function is
            // Exterior; any other type yields false.
            bool IsExterior(Wall wall)
            {
                var type = doc.GetElement(wall.GetTypeId()) as WallType;
                return type?.Function == WallFunction.Exterior;
            }

            // The exterior filter runs before Take, so the limit counts exterior walls only.
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(IsExterior)
                .Take(Clamp(maxItems))
                .Select(wall => new RevitElementInfo(
                    wall.Id.ToInt64(), wall.Name, wall.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.get_exterior_walls] count={walls.Count}.");
            return (IReadOnlyList<RevitElementInfo>)walls;
        });

    // --- Helpers ---

    private static Document RequireDocument(UIApplication app)
        => app.ActiveUIDocument?.Document
            ?? throw new InvalidOperationException("No active Revit document.");

    /// <summary>
    /// Non-positive requests become 200; larger ones are capped at 1000.
    /// </summary>
    private static int Clamp(int value)
        => value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
}
