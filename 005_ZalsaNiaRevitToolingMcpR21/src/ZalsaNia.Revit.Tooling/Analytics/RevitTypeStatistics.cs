/*
 * Record holding a type name, family name and instance count, serialized under camelCase JSON
 * keys.
 */
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Analytics;

public sealed record RevitTypeStatistics(
    [property: JsonProperty("typeName")] string TypeName,
    [property: JsonProperty("familyName")] string FamilyName,
    [property: JsonProperty("instanceCount")] int InstanceCount);
