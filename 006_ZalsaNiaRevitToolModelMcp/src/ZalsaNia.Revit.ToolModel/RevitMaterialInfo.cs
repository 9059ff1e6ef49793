/*
 * Immutable records for a material's id and name, and its area and volume totals.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitMaterialInfo(long Id, string Name);

public sealed record RevitMaterialQuantity(
    long MaterialId,
    string MaterialName,
    double Area,
    double Volume);
