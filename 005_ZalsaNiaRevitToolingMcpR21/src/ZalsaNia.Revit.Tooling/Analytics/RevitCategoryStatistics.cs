/*
 * Immutable per-category summary, serialized by Newtonsoft.Json under the camelCase keys given,
 * with per-type statistics nested under "types".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Analytics;

/// <summary>
/// As a record it compares by value, but Types is compared by list reference.
/// </summary>
public sealed record RevitCategoryStatistics(
    [property: JsonProperty("categoryName")] string CategoryName,
    [property: JsonProperty("elementCount")] int ElementCount,
    [property: JsonProperty("typeCount")] int TypeCount,
    [property: JsonProperty("familyCount")] int FamilyCount,
    [property: JsonProperty("types")] IReadOnlyList<RevitTypeStatistics> Types);
