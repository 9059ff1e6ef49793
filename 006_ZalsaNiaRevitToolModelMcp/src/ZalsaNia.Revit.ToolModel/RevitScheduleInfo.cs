/*
 * Immutable value record summarising a schedule: its id, its name, and its row and column counts.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitScheduleInfo(long Id, string Name, int RowCount, int ColumnCount);
