/*
 * Outcome of a family load, serialized by name, for example "AlreadyPresent", rather than by
 * number.
 */
namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
internal enum RevitFamilyLoadStatus
{
    Loaded,
    Reloaded,
    AlreadyPresent,
    Failed,
    Rejected
}
