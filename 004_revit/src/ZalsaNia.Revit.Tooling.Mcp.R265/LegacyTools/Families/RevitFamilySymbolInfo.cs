namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;

/// <summary>Metadata describing a family symbol (family type) known to the Revit document.</summary>
internal sealed record RevitFamilySymbolInfo(
    long Id,
    string Name,
    string FamilyName,
    string? CategoryName);
