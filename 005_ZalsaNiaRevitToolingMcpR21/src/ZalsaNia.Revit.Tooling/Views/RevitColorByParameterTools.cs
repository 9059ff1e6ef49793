/*
 * Provides a tool that colors elements of one category in the active view according to a parameter
 * value. InvokeAsync reads and validates the arguments, then runs ApplyColors inside a single
 * transaction through RevitTransactionRunner. ApplyColors collects the elements, groups them by
 * the parameter's text, and gives each group a palette color in sorted key order. It applies that
 * color as a view-specific override and returns per-group counts along with the number of skipped
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;
using ZalsaNia.Revit.Tooling.Transactions;

namespace ZalsaNia.Revit.Tooling.Views;

/// <summary>
/// There is one entry per distinct parameter text, with the color that was applied to all elements
/// in that group.
/// </summary>
public sealed record RevitParameterColorGroup(
    [property: JsonProperty("parameterValue")] string ParameterValue,
    [property: JsonProperty("elementCount")] int ElementCount,
    [property: JsonProperty("color")] RevitRgbColor Color);

/// <summary>
/// ColoredElementCount is the sum of the group element counts. SkippedElementCount counts elements
/// with no parameter, no value, or blank text.
/// </summary>
public sealed record RevitColorByParameterResult(
    [property: JsonProperty("coloredElementCount")] int ColoredElementCount,
    [property: JsonProperty("groupCount")] int GroupCount,
    [property: JsonProperty("skippedElementCount")] int SkippedElementCount,
    [property: JsonProperty("groups")] IReadOnlyList<RevitParameterColorGroup> Groups);

public static class RevitColorByParameterTools
{
    /// <summary>
    /// The palette holds twelve colors that are reused cyclically, so a thirteenth group gets the
    /// first color again.
    /// </summary>
    private static readonly RevitRgbColor[] DefaultPalette =
    [
        new(31, 119, 180), new(255, 127, 14), new(44, 160, 44), new(214, 39, 40), new(148, 103, 189),
        new(140, 86, 75), new(227, 119, 194), new(127, 127, 127), new(188, 189, 34), new(23, 190, 207),
        new(57, 59, 121), new(206, 219, 156),
    ];

    public static RevitToolDefinition ColorElementsByParameter(IReadOnlyDictionary<string, string> capabilities) =>
        new(
            "color_elements_by_parameter",
            "Group elements of a category in the active view by an instance/type parameter and apply deterministic per-group graphic overrides.",
            RevitToolSchemas.FromParameters(
            [
                new("categoryName", RevitToolSchemas.String("Category name in English/Russian or an OST_* token."), true),
                new("parameterName", RevitToolSchemas.String("Instance parameter name; falls back to the element type parameter."), true),
                new("useGradient", RevitToolSchemas.Boolean("Use a deterministic blue-to-red gradient. Default false."), false),
                new("customColors", RevitToolSchemas.ArrayOf(RevitToolSchemas.CreateObject(
                [
                    new("red", RevitToolSchemas.Integer("Red channel, 0-255.", 0, 255), true),
                    new("green", RevitToolSchemas.Integer("Green channel, 0-255.", 0, 255), true),
                    new("blue", RevitToolSchemas.Integer("Blue channel, 0-255.", 0, 255), true),
                ])), false),
            ]),
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeAsync);

    /// <summary>
    /// Arguments are validated before any work is queued to Revit. The colored count is passed as
    /// the affected count for the commit log line.
    /// </summary>
    private static async Task<string> InvokeAsync(RevitToolInvocationContext context)
    {
        var arguments = RevitToolJson.ReadArguments<ColorByParameterArguments>(context.ToolName, context.ArgumentsJson, context.Log);
        ValidateArguments(arguments);
        try
        {
            var result = await RevitTransactionRunner.RunAsync(context.Executor, context.Log, context.ToolName, "ELTENO MCP: Color by parameter",
                document => ApplyColors(document, arguments), value => value.ColoredElementCount, context.CancellationToken).ConfigureAwait(false);
            // Skipped elements only produce a warning; the call still succeeds and returns the
            // result.
            if (result.SkippedElementCount > 0)
            {
                context.Log.Warn($"[Tool.{context.ToolName}] Elements without a readable parameter skipped; count={result.SkippedElementCount}.");
            }

            return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
        }
        catch (Exception ex)
        {
            context.Log.Error($"[Tool.{context.ToolName}] Parameter coloring failed.", ex);
            throw;
        }
    }

    private static RevitColorByParameterResult ApplyColors(Document document, ColorByParameterArguments arguments)
    {
        // The view is read inside the transaction, and overrides are set on this view alone.
        var view = document.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
        if (view.IsTemplate)
        {
            throw new InvalidOperationException("A view template cannot receive element overrides.");
        }

        var categoryId = RevitCategoryCatalog.ResolveCategoryId(document, arguments.CategoryName, "categoryName");
        // Keys are compared ignoring case, so "Wall" and "wall" merge into one group that keeps
        // the first spelling seen. The sorted order fixes which palette color each value gets,
        // regardless of the order in which elements are collected.
        var buckets = new SortedDictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        // Collecting with the view id limits the set to elements in this view, and instances only,
        // never types.
        foreach (var element in new FilteredElementCollector(document, view.Id).OfCategoryId(categoryId).WhereElementIsNotElementType().ToElements())
        {
            var parameter = FindParameter(document, element, arguments.ParameterName);
            if (parameter is not { HasValue: true })
            {
                skipped++;
                continue;
            }

            var value = ReadParameterValue(document, parameter);
            if (string.IsNullOrWhiteSpace(value))
            {
                skipped++;
                continue;
            }

            if (!buckets.TryGetValue(value, out var elementIds))
            {
                elementIds = [];
                buckets.Add(value, elementIds);
            }

            elementIds.Add(element.Id);
        }

        // Throwing here rolls back the surrounding transaction, so no overrides are committed.
        if (buckets.Count == 0)
        {
            throw new InvalidOperationException("No visible elements have a readable value for the requested parameter.");
        }

        // The palette has exactly one color per bucket, so paletteIndex never runs past its end.
        var palette = BuildPalette(buckets.Count, arguments);
        var solidFill = FindSolidFillPatternId(document);
        var groups = new List<RevitParameterColorGroup>(buckets.Count);
        var paletteIndex = 0;
        foreach (var bucket in buckets)
        {
            var rgb = palette[paletteIndex++];
            // The casts cannot wrap. Custom channels are checked to lie between 0 and 255, and
            // gradient and default channels already stay in that range.
            var color = new Color((byte)rgb.Red, (byte)rgb.Green, (byte)rgb.Blue);
            var overrides = new OverrideGraphicSettings();
            overrides.SetProjectionLineColor(color);
            overrides.SetSurfaceForegroundPatternColor(color);
            overrides.SetCutForegroundPatternColor(color);
            // Without a solid fill pattern in the document, only the colors are set and the fill
            // patterns are left unchanged.
            if (solidFill != ElementId.InvalidElementId)
            {
                overrides.SetSurfaceForegroundPatternId(solidFill);
                overrides.SetCutForegroundPatternId(solidFill);
            }

            foreach (var elementId in bucket.Value)
            {
                view.SetElementOverrides(elementId, overrides);
            }

            groups.Add(new RevitParameterColorGroup(bucket.Key, bucket.Value.Count, rgb));
        }

        return new RevitColorByParameterResult(groups.Sum(group => group.ElementCount), groups.Count, skipped, groups);
    }

    /// <summary>
    /// The instance parameter is tried first. If the element has no parameter of that name, the
    /// same name is looked up on its type element, and null is returned if neither has it.
    /// </summary>
    private static Parameter FindParameter(Document document, Element element, string parameterName)
    {
        var direct = element.LookupParameter(parameterName);
        if (direct is not null)
        {
            return direct;
        }

        var typeId = element.GetTypeId();
        return typeId == ElementId.InvalidElementId ? null : document.GetElement(typeId)?.LookupParameter(parameterName);
    }

    private static string ReadParameterValue(Document document, Parameter parameter)
    {
        // The formatted value string is preferred. Raw storage is used only when that string is
        // blank, and doubles use "G17" so different raw values do not collapse into one group.
        var readable = parameter.AsValueString();
        if (!string.IsNullOrWhiteSpace(readable))
        {
            return readable;
        }

        return parameter.StorageType switch
        {
            StorageType.String => parameter.AsString(),
            StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.Double => parameter.AsDouble().ToString("G17", CultureInfo.InvariantCulture),
            StorageType.ElementId => ReadElementIdValue(document, parameter.AsElementId()),
            _ => null,
        };
    }

    private static string ReadElementIdValue(Document document, ElementId id)
    {
        if (id == ElementId.InvalidElementId)
        {
            return null;
        }

        // An element id resolves to the referenced element's name, or to the numeric id when that
        // element is not found.
        return document.GetElement(id)?.Name ?? id.ToInt64().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Custom colors take precedence over the gradient, which takes precedence over the default
    /// palette. Custom colors cycle, so two colors for three groups give first, second, first. With
    /// a gradient and three groups, the colors are (30,70,190), (110,70,110) and (190,70,30). A
    /// gradient with a single group falls through to the default palette.
    /// </summary>
    private static IReadOnlyList<RevitRgbColor> BuildPalette(int count, ColorByParameterArguments arguments)
    {
        if (arguments.CustomColors is { Length: > 0 })
        {
            return Enumerable.Range(0, count).Select(index => arguments.CustomColors[index % arguments.CustomColors.Length]).ToList();
        }

        if (arguments.UseGradient && count > 1)
        {
            return Enumerable.Range(0, count).Select(index =>
            {
                var ratio = index / (double)(count - 1);
                return new RevitRgbColor((int)Math.Round(30 + (160 * ratio)), 70, (int)Math.Round(190 - (160 * ratio)));
            }).ToList();
        }

        return Enumerable.Range(0, count).Select(index => DefaultPalette[index % DefaultPalette.Length]).ToList();
    }

    /// <summary>
    /// The first solid fill pattern the collector returns is used. InvalidElementId signals that
    /// the document has none.
    /// </summary>
    private static ElementId FindSolidFillPatternId(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// The deserialized defaults are empty strings, so missing keys fail these checks. A null
    /// customColors is allowed and means the array is not used.
    /// </summary>
    private static void ValidateArguments(ColorByParameterArguments arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments.CategoryName)) throw new ArgumentException("categoryName is required.", "categoryName");
        if (string.IsNullOrWhiteSpace(arguments.ParameterName)) throw new ArgumentException("parameterName is required.", "parameterName");
        foreach (var color in arguments.CustomColors ?? [])
        {
            if (color.Red is < 0 or > 255 || color.Green is < 0 or > 255 || color.Blue is < 0 or > 255)
            {
                throw new ArgumentOutOfRangeException("customColors", "Every RGB channel must be between 0 and 255.");
            }
        }
    }

    private sealed class ColorByParameterArguments
    {
        public string CategoryName { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        public bool UseGradient { get; set; }
        public RevitRgbColor[] CustomColors { get; set; }
    }
}
