/*
 * Produces JSON Schema strings that describe tool arguments. Most public helpers pass a list of
 * SchemaProperty to CreateObject, which builds the properties map and the required list and
 * forbids extra properties, and then serialize the result with Json.NET. Leaf builders such as
 * String, Integer, Number, Boolean, ArrayOf, PointSchema and ContourSchema return JObjects that
 * nest inside one another. MaxItems and ElementId serialize anonymous objects directly, so their
 * key order can differ from the CreateObject-based helpers.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Tooling.Schemas;

public static class RevitToolSchemas
{
    /// <summary>
    /// Has no properties and disallows additional ones, so only {} validates.
    /// </summary>
    public const string EmptyObject = @"{""type"":""object"",""properties"":{},""additionalProperties"":false}";

    public static string MaxItems(string description, int defaultValue, int minimum, int maximum) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            type = "object",
            properties = new
            {
                maxItems = new
                {
                    type = "integer",
                    description,
                    @default = defaultValue,
                    minimum,
                    maximum
                }
            },
            additionalProperties = false
        });

    /// <summary>
    /// A JObject nested in an anonymous type serializes as its own JSON; elementId is required and
    /// has no bounds.
    /// </summary>
    public static string ElementId(string description) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            type = "object",
            properties = new
            {
                elementId = new JObject
                {
                    ["type"] = "integer",
                    ["description"] = description
                }
            },
            required = new[] { "elementId" },
            additionalProperties = false
        });

    /// <summary>
    /// A required array of integers with no length limits, so an empty array validates.
    /// </summary>
    public static string ElementIds(string description) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty("elementIds", ArrayOf(Integer(description)), true)
        }));

    public static string LevelId(string description) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty("levelId", Integer(description), true)
        }));

    /// <summary>
    /// With required set to false, CreateObject omits the "required" key entirely, rather than
    /// emitting an empty array.
    /// </summary>
    public static string CategoryFilter(string description, bool required = true) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty("categoryName", String(description), required)
        }));

    /// <summary>
    /// Same shape as CategoryFilter, except that the caller chooses the property name.
    /// </summary>
    public static string NameFilter(string propertyName, string description, bool required = true) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty(propertyName, String(description), required)
        }));

    /// <summary>
    /// All four properties are required; each channel is limited to 0-255 inclusive, while the id
    /// has no bounds.
    /// </summary>
    public static string Rgb(string idPropertyName, string idDescription) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty(idPropertyName, Integer(idDescription), true),
            new SchemaProperty("red", Integer("Red channel, 0-255.", 0, 255), true),
            new SchemaProperty("green", Integer("Green channel, 0-255.", 0, 255), true),
            new SchemaProperty("blue", Integer("Blue channel, 0-255.", 0, 255), true)
        }));

    public static string Point(string propertyName, string description, bool required = true) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty(propertyName, PointSchema(description), required)
        }));

    public static string Contour(string propertyName, string description, bool required = true) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty(propertyName, ContourSchema(description), required)
        }));

    /// <summary>
    /// An empty values collection produces a plain string property with no enum.
    /// </summary>
    public static string EnumString(string propertyName, string description, IReadOnlyCollection<string> values, bool required = true) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(new[]
        {
            new SchemaProperty(propertyName, String(description, values), required)
        }));

    public static string FromParameters(params IReadOnlyList<SchemaProperty> properties) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(CreateObject(properties));

    /// <summary>
    /// Properties keep the input order; a repeated name overwrites the earlier schema in properties
    /// but is added to required a second time.
    /// </summary>
    internal static JObject CreateObject(params IReadOnlyList<SchemaProperty> properties)
    {
        var objectProperties = new JObject();
        var required = new JArray();
        foreach (var property in properties)
        {
            objectProperties[property.Name] = property.Schema;
            if (property.Required)
            {
                required.Add(property.Name);
            }
        }

        var result = new JObject
        {
            ["type"] = "object",
            ["properties"] = objectProperties,
            ["additionalProperties"] = false
        };
        // Leaving out an empty required array keeps objects whose properties are all optional
        // valid under strict schema checkers.
        if (required.Count > 0)
        {
            result["required"] = required;
        }
        return result;
    }

    public sealed record SchemaProperty(string Name, JObject Schema, bool Required);

    /// <summary>
    /// Calling String(description) with no values passes an empty params collection rather than
    /// null, so both cases skip the enum.
    /// </summary>
    public static JObject String(string description, params IReadOnlyCollection<string>? values)
    {
        var result = new JObject
        {
            ["type"] = "string",
            ["description"] = description
        };
        if (values is not null && values.Count > 0)
        {
            result["enum"] = new JArray(values);
        }
        return result;
    }

    /// <summary>
    /// Each bound is written only when it is supplied, and JSON Schema treats both bounds as
    /// inclusive.
    /// </summary>
    public static JObject Integer(string description, int? minimum = null, int? maximum = null)
    {
        var result = new JObject
        {
            ["type"] = "integer",
            ["description"] = description
        };
        if (minimum.HasValue) result["minimum"] = minimum.Value;
        if (maximum.HasValue) result["maximum"] = maximum.Value;
        return result;
    }

    public static JObject Number(string description) =>
        new()
        {
            ["type"] = "number",
            ["description"] = description
        };

    public static JObject Boolean(string description) =>
        new()
        {
            ["type"] = "boolean",
            ["description"] = description
        };

    /// <summary>
    /// Adds no minItems or maxItems constraint.
    /// </summary>
    public static JObject ArrayOf(JObject itemSchema) =>
        new()
        {
            ["type"] = "array",
            ["items"] = itemSchema
        };

    /// <summary>
    /// x, y and z are all required and no other keys are allowed, so a partial point such as
    /// {"x":1,"y":2} is rejected.
    /// </summary>
    public static JObject PointSchema(string description) =>
        new()
        {
            ["type"] = "object",
            ["description"] = description,
            ["properties"] = new JObject
            {
                ["x"] = Number("X coordinate in Revit internal feet."),
                ["y"] = Number("Y coordinate in Revit internal feet."),
                ["z"] = Number("Z coordinate in Revit internal feet.")
            },
            ["required"] = new JArray("x", "y", "z"),
            ["additionalProperties"] = false
        };

    /// <summary>
    /// Requires the points array but sets no minimum count, so a contour with zero points
    /// validates.
    /// </summary>
    public static JObject ContourSchema(string description) =>
        new()
        {
            ["type"] = "object",
            ["description"] = description,
            ["properties"] = new JObject
            {
                ["points"] = ArrayOf(PointSchema("Boundary point in Revit internal feet."))
            },
            ["required"] = new JArray("points"),
            ["additionalProperties"] = false
        };
}
