/*
 * Holds a project material quantity summary (totals, per-material entries, skipped-element count,
 * truncation flag) for JSON serialization with fixed key names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Analytics;

/// <summary>
/// The property-targeted attributes put JsonProperty on the generated properties, so Newtonsoft
/// writes these camelCase keys instead of the PascalCase names.
/// </summary>
public sealed record RevitProjectMaterialQuantitiesResult(
    [property: JsonProperty("totalMaterials")] int TotalMaterials,
    [property: JsonProperty("totalAreaSquareFeet")] double TotalAreaSquareFeet,
    [property: JsonProperty("totalVolumeCubicFeet")] double TotalVolumeCubicFeet,
    [property: JsonProperty("materials")] IReadOnlyList<RevitProjectMaterialQuantity> Materials,
    [property: JsonProperty("skippedElementCount")] int SkippedElementCount,
    [property: JsonProperty("truncated")] bool Truncated);
