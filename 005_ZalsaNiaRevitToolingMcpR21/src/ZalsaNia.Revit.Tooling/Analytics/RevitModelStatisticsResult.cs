/*
 * Top-level statistics payload that pairs model-wide totals with per-category and per-level lists,
 * and Newtonsoft.Json writes each property under its JsonProperty name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Analytics;

/// <summary>
/// Positional record: all eight values are fixed at construction and compared by value, with lists
/// compared by reference.
/// </summary>
public sealed record RevitModelStatisticsResult(
    [property: JsonProperty("totalElements")] int TotalElements,
    [property: JsonProperty("totalTypes")] int TotalTypes,
    [property: JsonProperty("totalFamilies")] int TotalFamilies,
    [property: JsonProperty("totalViews")] int TotalViews,
    [property: JsonProperty("totalSheets")] int TotalSheets,
    [property: JsonProperty("categories")] IReadOnlyList<RevitCategoryStatistics> Categories,
    [property: JsonProperty("levels")] IReadOnlyList<RevitLevelStatistics> Levels,
    [property: JsonProperty("truncated")] bool Truncated);
