/*
 * Immutable snapshot of the document, active view, selection count, levels and per-category
 * counts.
 */
using System.Collections.Generic;

namespace ZalsaNia.Revit.ToolModel;

/// <summary>
/// Record equality compares the level list and count dictionary by reference, not by contents.
/// </summary>
public sealed record RevitModelContext(
    string DocumentTitle,
    string ActiveViewName,
    string ActiveViewType,
    int SelectionCount,
    IReadOnlyList<RevitModelContextLevel> Levels,
    IReadOnlyDictionary<string, int> CategoryCounts);

public sealed record RevitModelContextLevel(string Name, double Elevation);
