/*
 * Holds a red, green and blue color, serialized under lower-case JSON names.
 */
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Views;

public sealed record RevitRgbColor(
    [property: JsonProperty("red")] int Red,
    [property: JsonProperty("green")] int Green,
    [property: JsonProperty("blue")] int Blue);
