/*
 * Schedule contents as a header array and jagged row arrays; nothing makes row lengths match the
 * header count, and record equality compares array references rather than contents.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitScheduleData(string[] Headers, string[][] Rows);
