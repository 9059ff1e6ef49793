/*
 * Outcome of a write; ElementIds is null when no ids are given.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitWriteResult(bool Success, int AffectedCount, string Message, long[]? ElementIds = null);
