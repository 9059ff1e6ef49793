/*
 * Immutable pair of points marking a segment's start and end.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitLineSegment(RevitPoint Start, RevitPoint End);
