/*
 * Flattens a line segment into a wall baseline at a level's elevation. It rejects segments whose
 * plan (XY) length does not exceed a tolerance, builds new endpoints at the level height, and
 * flags whether that moved either point.
 */
using System;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.Geometry;

/// <summary>
/// Immutable horizontal baseline suitable for Revit wall location-line creation.
/// </summary>
public sealed record RevitWallBaseline(
    RevitPoint Start,
    RevitPoint End,
    bool ProjectedToLevelElevation);

/// <summary>
/// Converts an MCP line segment into a finite horizontal Revit wall baseline without
/// consulting the Revit API or mutating the source segment.
/// </summary>
public static class RevitWallCurveNormalizer
{
    /// <summary>
    /// Floor for the tolerance, so a zero tolerance still rejects a zero-length segment, because 0
    /// &lt;= 1e-9.
    /// </summary>
    private const double MinimumFallbackLengthFeet = 1e-9;
    private const double ZToleranceFeet = 1e-6;

    public static RevitWallBaseline NormalizeHorizontalBaseline(
        RevitLineSegment? segment,
        double levelElevation,
        double shortCurveTolerance)
    {
        if (segment == null) throw new ArgumentNullException(nameof(segment));
        if (segment.Start == null) throw new ArgumentNullException(nameof(segment.Start));
        if (segment.End == null) throw new ArgumentNullException(nameof(segment.End));

        var dx = segment.End.X - segment.Start.X;
        var dy = segment.End.Y - segment.Start.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        // A negative tolerance is taken by magnitude: -0.5 becomes 0.5, so a 0.3 ft segment
        // throws.
        var effectiveTolerance = Math.Max(Math.Abs(shortCurveTolerance), MinimumFallbackLengthFeet);

        if (length <= effectiveTolerance)
        {
            throw new InvalidOperationException(
                $"Wall segment baseline is too short or vertical: XY length {length:0.####} ft must be greater than {effectiveTolerance:0.####} ft.");
        }

        // True when either end is more than 1e-6 ft off the level or the two ends differ in
        // height; for example, ends at Z 10 give false on level 10 and true on level 0.
        var projected =
            Math.Abs(segment.Start.Z - levelElevation) > ZToleranceFeet ||
            Math.Abs(segment.End.Z - levelElevation) > ZToleranceFeet ||
            Math.Abs(segment.Start.Z - segment.End.Z) > ZToleranceFeet;

        return new RevitWallBaseline(
            new RevitPoint(segment.Start.X, segment.Start.Y, levelElevation),
            new RevitPoint(segment.End.X, segment.End.Y, levelElevation),
            projected);
    }
}
