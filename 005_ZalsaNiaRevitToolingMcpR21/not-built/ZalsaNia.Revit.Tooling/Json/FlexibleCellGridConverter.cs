using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalsaNia.Revit.Tooling.Documents;

namespace ZalsaNia.Revit.Tooling.Json;

/// <summary>
/// Lenient reader for a grid of <c>{value, type}</c> cells. Besides the conformant shape it accepts:
///   - bare scalar cell: <c>"Z"</c>, <c>1</c>, <c>true</c> → <c>{value, type}</c>
///   - bare grid row: scalar, or a flat scalar list → one-row (or one-cell) grid
/// Every normalization is counted and reported once through the optional tool logger.
/// </summary>
internal sealed class FlexibleCellGridConverter : JsonConverter<List<List<CellSpec>>>
{
    private readonly IRevitToolLogger? _log;
    private readonly string _toolName;

    public FlexibleCellGridConverter(IRevitToolLogger? log = null, string toolName = "create_document_file")
    {
        _log = log;
        _toolName = toolName;
    }

    /// <summary>
    /// Reading only. With CanWrite false, Json.NET never calls WriteJson and serializes grids
    /// itself.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, List<List<CellSpec>>? value, JsonSerializer serializer)
    {
        throw new NotSupportedException("FlexibleCellGridConverter is input-only.");
    }

    public override List<List<CellSpec>>? ReadJson(JsonReader reader, Type objectType, List<List<CellSpec>>? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The whole value is loaded first so its shape can be inspected before deciding how to
        // read it.
        JToken token = JToken.Load(reader);
        // An explicit null stays null instead of becoming an empty grid.
        if (token.Type == JTokenType.Null)
        {
            return null;
        }

        int normalizations = 0;
        IEnumerable<JToken> rows;
        // An array counts as a list of rows if it is empty or holds at least one array. A mixed
        // array such as [["a"], "b"] is still read as rows, and the scalar row is wrapped below.
        if (token is JArray array && (array.Count == 0 || array.Any(item => item is JArray)))
        {
            rows = array;
        }
        else
        {
            // Scalar, or a flat list of scalars, where an array of rows was expected — one row of those cells.
            normalizations++;
            // The input counts as one row here. A flat list ["a", 1] gives one normalization for
            // the wrap plus one per cell, 3 in total. A bare "Z" also totals 3: the wrap, the
            // single-cell row and the scalar cell.
            rows = new[] { token };
        }

        List<List<CellSpec>> grid = new List<List<CellSpec>>();
        foreach (JToken row in rows)
        {
            if (row is JArray rowArray)
            {
                List<CellSpec> cells = new List<CellSpec>();
                foreach (JToken cell in rowArray)
                {
                    cells.Add(ReadCell(cell, ref normalizations));
                }

                grid.Add(cells);
            }
            else
            {
                normalizations++;
                // A non-array row, including a lone {value, type} object, becomes a one-cell row.
                grid.Add(new List<CellSpec> { ReadCell(row, ref normalizations) });
            }
        }

        // Emits at most one warning per grid, however many normalizations were counted.
        if (normalizations > 0)
        {
            _log?.Warn($"Tool '{_toolName}' normalized {normalizations} non-standard " +
                       "'rows' shape(s) (single cell or scalar where an array/object was expected).");
        }

        return grid;
    }

    private static CellSpec ReadCell(JToken token, ref int normalizations)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                // Conformant {value, type} cell.
                return token.ToObject<CellSpec>() ?? new CellSpec();
            case JTokenType.String:
                normalizations++;
                return new CellSpec
                {
                    Value = token.Value<string>() ?? string.Empty,
                    Type = "text",
                };
            case JTokenType.Integer:
            case JTokenType.Float:
                normalizations++;
                // Integers and floats both go through double and are formatted in the invariant
                // culture, so 2.5 becomes "2.5" regardless of the machine locale.
                return new CellSpec
                {
                    Value = token.Value<double>().ToString(CultureInfo.InvariantCulture),
                    Type = "number",
                };
            case JTokenType.Boolean:
                normalizations++;
                return new CellSpec
                {
                    Value = token.Value<bool>() ? "true" : "false",
                    Type = "text",
                };
            default:
                normalizations++;
                // Any other token, such as null or a nested array, becomes an empty cell and is
                // still counted.
                return new CellSpec();
        }
    }
}
