/*
 * Point-in-time view of an instance and its open documents.
 */
using System;
using System.Collections.Generic;
using ZalsaNia.Mcp.LocalProtocol;

namespace RenvaLin.Server;

public sealed class McpHostSnapshot
{
    public string RevitInstanceId { get; init; } = string.Empty;

    public IReadOnlyList<RevitDocumentInfo> Documents { get; init; }
        = Array.Empty<RevitDocumentInfo>();

    public string? ActiveDocumentInstanceId { get; init; }
}
