/*
 * Plain summary of a Revit view, with its element id as a number.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitViewInfo(long Id, string Name, string ViewType, int Scale, string DetailLevel);
