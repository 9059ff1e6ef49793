/*
 * Defines the messages the MCP sidecar and the Revit add-in exchange one line at a time, the
 * records those messages carry, and the discovery record the add-in publishes. The messages are
 * named in request/result pairs for handshake, manifest, invocation and cancellation, plus an
 * invocation error message. Each class fixes its MessageType string, and LocalProtocolJson rejects
 * a line whose messageType names a different class. String properties default to empty and lists
 * to new instances, so a property absent from the JSON does not read back as null.
 */
using System.Collections.Generic;

namespace ZalsaNia.Mcp.LocalProtocol;

/// <summary>
/// One line of the local protocol between the MCP sidecar and the Revit add-in.
/// The wire name of each message is its <c>messageType</c>.
/// </summary>
public abstract class LocalProtocolMessage
{
    public abstract string MessageType { get; }

    /// <summary>
    /// Empty by default. Deserialize does not check it, so matching a reply to its request is left
    /// to the caller.
    /// </summary>
    public string CorrelationId { get; set; } = string.Empty;
}

public sealed class HandshakeRequestMessage : LocalProtocolMessage
{
    public override string MessageType => "handshake.request";

    /// <summary>
    /// Carries a nonce of the kind McpAddinApplication generates: 32 random bytes written as 64
    /// lowercase hex characters and published in the discovery record.
    /// </summary>
    public string HandshakeNonce { get; set; } = string.Empty;

    public string McpSessionId { get; set; } = string.Empty;

    public int SidecarProcessId { get; set; }
}

public sealed class HandshakeResultMessage : LocalProtocolMessage
{
    public override string MessageType => "handshake.result";

    public bool Accepted { get; set; }

    public string RevitInstanceId { get; set; } = string.Empty;

    public List<RevitDocumentInfo> Documents { get; set; } = new();

    /// <summary>
    /// Nullable, unlike the other strings here, so it is null when no error code is given.
    /// </summary>
    public string? ErrorCode { get; set; }
}

public sealed class ManifestRequestMessage : LocalProtocolMessage
{
    public override string MessageType => "manifest.request";
}

public sealed class ManifestResultMessage : LocalProtocolMessage
{
    public override string MessageType => "manifest.result";

    public string CatalogVersion { get; set; } = string.Empty;

    public string CatalogFingerprint { get; set; } = string.Empty;

    public List<RevitToolMetadata> Tools { get; set; } = new();
}

public sealed class InvocationRequestMessage : LocalProtocolMessage
{
    public override string MessageType => "invocation.request";

    public string McpSessionId { get; set; } = string.Empty;

    public string RevitInstanceId { get; set; } = string.Empty;

    public string DocumentInstanceId { get; set; } = string.Empty;

    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string, so an unset value is still
    /// valid JSON.
    /// </summary>
    public string ArgumentsJson { get; set; } = "{}";
}

public sealed class InvocationResultMessage : LocalProtocolMessage
{
    public override string MessageType => "invocation.result";

    public string ResultJson { get; set; } = string.Empty;
}

public sealed class InvocationErrorMessage : LocalProtocolMessage
{
    public override string MessageType => "invocation.error";

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public sealed class CancellationRequestMessage : LocalProtocolMessage
{
    public override string MessageType => "cancellation.request";

    /// <summary>
    /// Names the CorrelationId of the invocation to cancel; the message's own CorrelationId
    /// identifies this cancellation request.
    /// </summary>
    public string TargetCorrelationId { get; set; } = string.Empty;
}

public sealed class CancellationResultMessage : LocalProtocolMessage
{
    public override string MessageType => "cancellation.result";

    public bool Cancelled { get; set; }
}

/// <summary>
/// InputSchemaJson holds the schema as JSON text, not as a nested object.
/// </summary>
public sealed record RevitToolMetadata(
    string Name,
    string Description,
    string InputSchemaJson,
    string Version,
    IReadOnlyDictionary<string, string> Capabilities);

/// <summary>
/// DocumentInstanceId is an id the add-in assigns for the session, not a file path. PathName is
/// empty for a document that has never been saved.
/// </summary>
public sealed record RevitDocumentInfo(
    string DocumentInstanceId,
    string Title,
    string PathName,
    bool IsFamilyDocument,
    bool IsActive);

public sealed class RevitDiscoveryRecord
{
    /// <summary>
    /// McpAddinApplication writes 1.
    /// </summary>
    public int DiscoveryFormatVersion { get; set; }

    public string RevitInstanceId { get; set; } = string.Empty;

    public string PipeName { get; set; } = string.Empty;

    public string HandshakeNonce { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    /// <summary>
    /// Start time in UTC ticks. Together with ProcessId, it identifies the publishing process even
    /// if its id is later reused.
    /// </summary>
    public long ProcessStartTimeUtcTicks { get; set; }

    public DateTime HeartbeatUtc { get; set; }

    public List<RevitDocumentInfo> Documents { get; set; } = new();

    /// <summary>
    /// Null when no document is active; otherwise the DocumentInstanceId of the Documents entry
    /// whose IsActive is true.
    /// </summary>
    public string? ActiveDocumentInstanceId { get; set; }

    /// <summary>
    /// McpAddinApplication fills this with the fingerprint it computes once from its tool list at
    /// startup.
    /// </summary>
    public string? CatalogFingerprint { get; set; }
}
