 /*
  * Immutable record carrying a family symbol's numeric id, its name, its family name and its
  * category name.
  */
 namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;
 
 internal sealed record RevitFamilySymbolInfo(
     long Id,
     string Name,
     string FamilyName,
     string CategoryName);
