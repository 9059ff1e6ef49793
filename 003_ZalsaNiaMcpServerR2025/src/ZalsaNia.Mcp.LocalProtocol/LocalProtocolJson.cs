/*
 * Converts local protocol messages to single-line camelCase JSON and back. On the way in it also
 * checks that the line's messageType matches the class the caller asked for. Both a type mismatch
 * and a JSON parse or binding failure reach the caller as LocalProtocolException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Mcp.LocalProtocol;

/// <summary>
/// Writes each message as one line of camelCase JSON and reads a line back into the
/// message type the caller expects.
/// </summary>
public sealed class LocalProtocolJson
{
    private readonly IAgentLog? _log;
    /// <summary>
    /// Camel-case names turn MessageType into the messageType key that Deserialize checks, and
    /// HandshakeNonce into handshakeNonce.
    /// </summary>
    private readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Formatting = Formatting.None,
    });

    public LocalProtocolJson(IAgentLog? log)
    {
        _log = log;
    }

    public string Serialize(LocalProtocolMessage message)
    {
        // MessageType is get-only, so it is written out but never read back; on the way in, the
        // class's own constant stands for it.
        return JObject.FromObject(message, _serializer).ToString(Formatting.None);
    }

    public T Deserialize<T>(string line) where T : LocalProtocolMessage, new()
    {
        try
        {
            var json = JObject.Parse(line);
            var message = json.ToObject<T>(_serializer)
                ?? throw new LocalProtocolException("Empty local protocol message.");
            // For example, Deserialize<ManifestRequestMessage> fails here on a line whose
            // messageType is "handshake.request", even when every property would bind. A line
            // without messageType gives null here and fails too.
            var messageType = json["messageType"]?.Value<string>();
            if (!string.Equals(messageType, message.MessageType, StringComparison.Ordinal))
            {
                throw new LocalProtocolException(
                    "Expected local message type '" + message.MessageType + "' but got '" + messageType + "'.");
            }
            return message;
        }
        catch (JsonException exception)
        {
            // Only the parser's message is logged, not the line itself. The original exception is
            // kept as the inner exception.
            _log?.Debug("Malformed local protocol message: " + exception.Message);
            throw new LocalProtocolException("Malformed local protocol message.", exception);
        }
    }
}

public sealed class LocalProtocolException : Exception
{
    public LocalProtocolException(string message) : base(message)
    {
    }

    public LocalProtocolException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
