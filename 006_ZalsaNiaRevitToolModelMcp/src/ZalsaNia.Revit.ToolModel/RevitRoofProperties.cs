/*
 * Immutable value record for a roof: its id, type name and area, plus a slope and level id that
 * may be null.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitRoofProperties(long Id, string TypeName, double Area, double? Slope, long? LevelId);
