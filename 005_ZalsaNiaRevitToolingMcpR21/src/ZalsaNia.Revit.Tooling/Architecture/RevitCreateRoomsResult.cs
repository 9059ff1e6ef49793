/*
 * Holds the outcome of creating rooms, which Newtonsoft.Json writes with the keys createdCount and
 * rooms.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Architecture;

public sealed record RevitCreateRoomsResult(
    [property: JsonProperty("createdCount")] int CreatedCount,
    [property: JsonProperty("rooms")] IReadOnlyList<RevitCreatedRoomResult> Rooms);
