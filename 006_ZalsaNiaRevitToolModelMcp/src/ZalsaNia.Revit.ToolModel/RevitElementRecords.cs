/*
 * Immutable positional records carry element, family type, level, compound layer and geometry data
 * as plain values with record value equality; they share point and bounding box records but hold
 * no behavior.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitBoundingBox(RevitPoint Min, RevitPoint Max);

public sealed record RevitCompoundLayer(
    int Index,
    string Function,
    string MaterialName,
    double Width);

public sealed record RevitContour(RevitPoint[] Points);

/// <summary>
/// Type and level fields are nullable, so a detail can be built for an element without them.
/// </summary>
public sealed record RevitElementDetail(
    long Id,
    string Name,
    string Category,
    long? TypeId,
    string? TypeName,
    long? LevelId);

public sealed record RevitElementInfo(long Id, string Name, string? Category);

public sealed record RevitFamilyTypeInfo(long Id, string Family, string Name, string? Category);

public sealed record RevitGeometrySummary(
    int SolidCount,
    int FaceCount,
    int EdgeCount,
    double Volume,
    RevitBoundingBox Bounds);

public sealed record RevitLevelInfo(long Id, string Name, double Elevation);
