/*
 * Immutable value record for a room: its id, name, number, area, perimeter and a level id that may
 * be null.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitRoomInfo(long Id, string Name, string Number, double Area, double Perimeter, long? LevelId);
