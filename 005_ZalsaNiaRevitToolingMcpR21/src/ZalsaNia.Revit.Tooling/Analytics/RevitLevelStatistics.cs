/*
 * Immutable per-level summary that Newtonsoft.Json writes under explicit camelCase keys such as
 * levelId and elevationFeet.
 */
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Analytics;

public sealed record RevitLevelStatistics(
    [property: JsonProperty("levelId")] long LevelId,
    [property: JsonProperty("levelName")] string LevelName,
    [property: JsonProperty("elevationFeet")] double ElevationFeet,
    [property: JsonProperty("elementCount")] int ElementCount);
