/*
 * Immutable Revit room and material-quantity records, each property pinned to a fixed camelCase
 * JSON key through Newtonsoft.Json attributes, so serialized output keeps those keys even if the
 * C# names change.
 */
namespace ZalsaNia.Revit.Tooling.Analytics;

using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Measures are plain doubles whose unit is carried only by the property name and JSON key; no
/// conversion or validation happens here.
/// </summary>
public sealed record RevitRoomData(
    [property: JsonProperty("id")] long Id,
    [property: JsonProperty("uniqueId")] string UniqueId,
    [property: JsonProperty("name")] string Name,
    [property: JsonProperty("number")] string Number,
    [property: JsonProperty("level")] string Level,
    [property: JsonProperty("areaSquareFeet")] double AreaSquareFeet,
    [property: JsonProperty("volumeCubicFeet")] double VolumeCubicFeet,
    [property: JsonProperty("perimeterFeet")] double PerimeterFeet,
    [property: JsonProperty("unboundedHeightFeet")] double UnboundedHeightFeet,
    [property: JsonProperty("department")] string Department,
    [property: JsonProperty("comments")] string Comments,
    [property: JsonProperty("phase")] string Phase,
    [property: JsonProperty("occupancy")] string Occupancy,
    [property: JsonProperty("placementStatus")] string PlacementStatus);

/// <summary>
/// TotalMatchingRooms and TotalAreaSquareFeet are stored apart from Rooms, so nothing in this
/// record ties them to Rooms.Count or the sum of its areas.
/// </summary>
public sealed record RevitRoomDataResult(
    [property: JsonProperty("totalMatchingRooms")] int TotalMatchingRooms,
    [property: JsonProperty("totalAreaSquareFeet")] double TotalAreaSquareFeet,
    [property: JsonProperty("rooms")] IReadOnlyList<RevitRoomData> Rooms,
    [property: JsonProperty("truncated")] bool Truncated);

/// <summary>
/// ElementCount is likewise held apart from ElementIds, so the record does not require the list
/// length to match the count.
/// </summary>
public sealed record RevitProjectMaterialQuantity(
    [property: JsonProperty("materialId")] long MaterialId,
    [property: JsonProperty("materialName")] string MaterialName,
    [property: JsonProperty("materialClass")] string MaterialClass,
    [property: JsonProperty("areaSquareFeet")] double AreaSquareFeet,
    [property: JsonProperty("volumeCubicFeet")] double VolumeCubicFeet,
    [property: JsonProperty("elementCount")] int ElementCount,
    [property: JsonProperty("elementIds")] IReadOnlyList<long> ElementIds,
    [property: JsonProperty("elementIdsTruncated")] bool ElementIdsTruncated);
