/*
 * Immutable value record with four room quantities: floor area, ceiling area, wall area and
 * volume.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitRoomSurfaceQuantities(double FloorArea, double CeilingArea, double WallArea, double Volume);
