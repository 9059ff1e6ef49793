/*
 * Immutable record of a link's numeric id, name and status text.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitLinkInfo(long Id, string Name, string Status);
