/*
 * A warning's text together with the ids of the elements it concerns.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitWarningInfo(string Description, long[] ElementIds);
