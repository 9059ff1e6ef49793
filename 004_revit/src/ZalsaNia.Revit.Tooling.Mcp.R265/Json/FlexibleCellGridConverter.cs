/*
 * Reads a JSON 'rows' value into a grid of CellSpec rows, and accepts loose shapes as well as the
 * expected array of arrays of cell objects. ReadJson decides what counts as the list of rows and
 * builds each row's cells through ReadCell. Every shape it has to coerce is tallied in one counter
 * that ReadCell updates by reference. If a logger was supplied, one warning with that total is
 * logged at the end. Writing is not supported.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalsaNia.Revit.Tooling.Documents;

namespace ZalsaNia.Revit.Tooling.Json;

internal sealed class FlexibleCellGridConverter : JsonConverter<List<List<CellSpec>>>
{
    private readonly IRevitToolLogger _log;
    private readonly string _toolName;

    public FlexibleCellGridConverter(IRevitToolLogger log = null, string toolName = "create_document_file")
    {
        _log = log;
        _toolName = toolName;
    }

    /// <summary>
    /// With CanWrite false the serializer does not send output through this converter, so WriteJson
    /// is only reached by a direct call.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, List<List<CellSpec>> value, JsonSerializer serializer)
        => throw new NotSupportedException("FlexibleCellGridConverter is input-only.");

    public override List<List<CellSpec>> ReadJson(JsonReader reader, Type objectType,
        List<List<CellSpec>> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        if (token.Type == JTokenType.Null)
            return null;

        var normalizations = 0;

        IEnumerable<JToken> rowTokens;
        // The top value is taken as the list of rows only when it is an empty array or holds at
        // least one nested array. A flat array such as ["a", 1] is wrapped whole instead and
        // becomes one row of two cells.
        if (token is JArray topArray && (topArray.Count == 0 || topArray.Any(t => t is JArray)))
            rowTokens = topArray;
        else
        {
            // A single scalar/object rows value, or a flat list of them, instead of an array of rows: one row.
            normalizations++;
            rowTokens = new[] { token };
        }

        var grid = new List<List<CellSpec>>();
        foreach (var rowToken in rowTokens)
        {
            if (rowToken is JArray rowArray)
            {
                var row = new List<CellSpec>();
                foreach (var cellToken in rowArray)
                    row.Add(ReadCell(cellToken, ref normalizations));
                grid.Add(row);
            }
            else
            {
                // A single scalar/object rows value, or a bare entry beside cell arrays: a one-cell row.
                normalizations++;
                // A bare scalar at the top is counted twice, once for the wrap and once here, so
                // "abc" ends with three normalizations once its string cell is added.
                grid.Add(new List<CellSpec> { ReadCell(rowToken, ref normalizations) });
            }
        }

        if (normalizations > 0)
            _log?.Warn($"Tool '{_toolName}' normalized {normalizations} non-standard 'rows' shape(s) " +
                       "(single cell or scalar where an array/object was expected).");

        return grid;
    }

    /// <summary>
    /// Object tokens are deserialized as CellSpec, and every other kind is coerced and counted.
    /// Numbers pass through double and invariant formatting, so 3 becomes "3" and 2.5 becomes
    /// "2.5".
    /// </summary>
    private static CellSpec ReadCell(JToken token, ref int normalizations)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                return token.ToObject<CellSpec>() ?? new CellSpec();
            case JTokenType.String:
                normalizations++;
                return new CellSpec { Value = token.Value<string>() ?? string.Empty, Type = "text" };
            case JTokenType.Integer:
            case JTokenType.Float:
                normalizations++;
                return new CellSpec { Value = token.Value<double>().ToString(CultureInfo.InvariantCulture), Type = "number" };
            case JTokenType.Boolean:
                normalizations++;
                return new CellSpec { Value = token.Value<bool>() ? "true" : "false", Type = "text" };
            default:
                normalizations++;
                return new CellSpec(); // JSON null or other cell -> empty placeholder
        }
    }
}
