/*
 * Defines the data shapes returned to callers as JSON through Newtonsoft attributes. They are the
 * category metadata built by the catalog, plus result records for element filtering and counting
 * that each carry that metadata. Metadata string and collection properties start empty rather than
 * null, so a partly filled object still serializes every field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.Categories
{
    public sealed class RevitCategoryMetadata
    {
        [JsonProperty("categoryId")] public long CategoryId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("liveName")] public string LiveName { get; set; } = string.Empty;
        [JsonProperty("localizedNames")] public IReadOnlyDictionary<string, string> LocalizedNames { get; set; }
            = new Dictionary<string, string>();
        [JsonProperty("builtinCategory")] public string BuiltinCategory { get; set; } = string.Empty;
        [JsonProperty("domain")] public string Domain { get; set; } = string.Empty;
        [JsonProperty("aliases")] public IReadOnlyList<string> Aliases { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Count is a separate field from Matches and is set by whoever constructs the record.
    /// </summary>
    public sealed record RevitFilterElementsResult(
        [property: JsonProperty("matches")] IReadOnlyList<RevitElementInfo> Matches,
        [property: JsonProperty("count")] int Count,
        [property: JsonProperty("category")] RevitCategoryMetadata Category);

    public sealed record RevitCountElementsResult(
        [property: JsonProperty("count")] int Count,
        [property: JsonProperty("category")] RevitCategoryMetadata Category);
}
