using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Tooling.Json;

/// <summary>
/// Parses tool argument JSON without masking malformed payloads as defaults.
/// </summary>
public static class RevitToolJson
{
    /// <summary>
    /// Canonical empty-object payload used only when the caller supplies no arguments.
    /// </summary>
    public const string EmptyArgumentsJson = "{}";

    /// <summary>
    /// Selects the raw argument text without silently changing malformed non-empty input.
    /// </summary>
    public static string NormalizeArguments(string argumentsJson)
    {
        // Null, empty or whitespace-only input becomes "{}"; any other text passes through
        // unchanged, even when malformed.
        return string.IsNullOrWhiteSpace(argumentsJson) ? EmptyArgumentsJson : argumentsJson;
    }

    /// <summary>
    /// Parses JSON and throws with the original parser detail when the payload is malformed.
    /// </summary>
    public static JObject ParseObject(string toolName, string argumentsJson, IRevitToolLogger log)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));

        var normalized = NormalizeArguments(argumentsJson);

        try
        {
            // Arrays and literals such as "null" also throw here, because JObject.Parse accepts
            // only a JSON object.
            var parsed = JObject.Parse(normalized);
            // payloadBytes is the string length in UTF-16 characters, not encoded bytes; only
            // counts are logged, never the payload.
            log.Debug($"[Tool.{toolName}] Arguments parsed; payloadBytes={normalized.Length}; propertyCount={parsed.Count}.");
            return parsed;
        }
        catch (JsonException ex)
        {
            log.Warn($"[Tool.{toolName}] Malformed arguments JSON; payloadBytes={normalized.Length}; message={ex.Message}");
            // The parser exception stays as the inner exception, so its detail reaches callers
            // that catch InvalidOperationException.
            throw new InvalidOperationException(
                "Revit tool '" + toolName + "' received malformed arguments JSON.", ex);
        }
    }

    /// <summary>
    /// Binds typed tool arguments, falling back to a new instance when the payload
    /// deserializes to null.
    /// </summary>
    public static T ReadArguments<T>(string toolName, string argumentsJson, IRevitToolLogger log, params JsonConverter[] converters)
        where T : new()
    {
        var normalized = NormalizeArguments(argumentsJson);
        // Validates first so a malformed or non-object payload fails with the parse message; this
        // call also supplies the null check on log.
        ParseObject(toolName, normalized, log);

        try
        {
            // A null or empty converter array uses the plain overload.
            var parsed = converters != null && converters.Length > 0
                ? JsonConvert.DeserializeObject<T>(normalized, converters)
                : JsonConvert.DeserializeObject<T>(normalized);
            return parsed ?? new T();
        }
        catch (JsonException ex)
        {
            log.Warn($"[Tool.{toolName}] Argument binding failed; payloadBytes={normalized.Length}; message={ex.Message}");
            throw new InvalidOperationException(
                "Revit tool '" + toolName + "' received invalid arguments.", ex);
        }
    }

    /// <summary>
    /// Serializes result payloads and logs serialization failures before rethrowing.
    /// </summary>
    public static string SerializeResult<T>(string toolName, T result, IRevitToolLogger log)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        try
        {
            var json = JsonConvert.SerializeObject(result);
            log.Debug($"[Tool.{toolName}] Result serialized; resultBytes={json.Length}.");
            return json;
        }
        catch (JsonException ex)
        {
            log.Error($"[Tool.{toolName}] Result serialization failed.", ex);
            // A bare throw keeps the original stack; exceptions that are not JsonException
            // propagate without being logged.
            throw;
        }
    }
}
