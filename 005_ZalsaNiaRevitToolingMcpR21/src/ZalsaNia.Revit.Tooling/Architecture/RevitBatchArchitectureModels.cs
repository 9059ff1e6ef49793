/*
 * Defines the request and result shapes for batch architecture operations on grids, levels and
 * rooms. The request types are mutable classes with settable properties. The result types are
 * immutable positional records. Each record parameter carries a Newtonsoft.Json attribute, so its
 * JSON name is camelCase rather than the C# property name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Architecture;

public sealed record RevitGridSystemLineResult(
    [property: JsonProperty("elementId")] long ElementId,
    [property: JsonProperty("name")] string Name,
    [property: JsonProperty("requestedName")] string RequestedName,
    [property: JsonProperty("axis")] string Axis,
    [property: JsonProperty("positionFeet")] double PositionFeet,
    [property: JsonProperty("renamed")] bool Renamed);

/// <summary>
/// The counts are separate fields and nothing here derives them from Grids, so the code that builds
/// this record must keep them consistent.
/// </summary>
public sealed record RevitGridSystemResult(
    [property: JsonProperty("createdCount")] int CreatedCount,
    [property: JsonProperty("renamedCount")] int RenamedCount,
    [property: JsonProperty("grids")] IReadOnlyList<RevitGridSystemLineResult> Grids);

public sealed class RevitLevelCreationRequest
{
    /// <summary>
    /// Name starts as an empty string instead of null, so a request that never sets it still has a
    /// non-null value.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public double ElevationFeet { get; set; }
    public bool CreateFloorPlan { get; set; }
    public bool CreateCeilingPlan { get; set; }
    /// <summary>
    /// Unlike the two plan flags, which default to false, this one defaults to true when omitted.
    /// </summary>
    public bool IsBuildingStory { get; set; } = true;
}

/// <summary>
/// The two view ids are nullable, so the JSON can carry null when no view id is set.
/// </summary>
public sealed record RevitCreatedLevelResult(
    [property: JsonProperty("levelId")] long LevelId,
    [property: JsonProperty("name")] string Name,
    [property: JsonProperty("elevationFeet")] double ElevationFeet,
    [property: JsonProperty("floorPlanViewId")] long? FloorPlanViewId,
    [property: JsonProperty("ceilingPlanViewId")] long? CeilingPlanViewId);

public sealed record RevitCreateLevelsResult(
    [property: JsonProperty("createdCount")] int CreatedCount,
    [property: JsonProperty("levels")] IReadOnlyList<RevitCreatedLevelResult> Levels,
    [property: JsonProperty("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// Nothing here requires LevelId or LevelName to be set. X and Y are non-nullable, so they default
/// to 0 when not set.
/// </summary>
public sealed class RevitRoomCreationRequest
{
    public long? LevelId { get; set; }
    public string? LevelName { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public string? Name { get; set; }
    public string? Number { get; set; }
    public long? UpperLimitLevelId { get; set; }
    /// <summary>
    /// These offsets are nullable, so an unset offset stays distinct from an explicit 0.
    /// </summary>
    public double? UpperLimitOffsetFeet { get; set; }
    public double? BaseOffsetFeet { get; set; }
    public string? Department { get; set; }
    public string? Comments { get; set; }
}

public sealed record RevitCreatedRoomResult(
    [property: JsonProperty("roomId")] long RoomId,
    [property: JsonProperty("name")] string Name,
    [property: JsonProperty("number")] string Number,
    [property: JsonProperty("levelId")] long LevelId,
    [property: JsonProperty("levelName")] string LevelName,
    [property: JsonProperty("areaSquareFeet")] double AreaSquareFeet,
    [property: JsonProperty("perimeterFeet")] double PerimeterFeet);
