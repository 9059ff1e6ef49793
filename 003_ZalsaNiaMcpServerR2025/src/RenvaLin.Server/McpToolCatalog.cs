/*
 * Declares the JSON shape of one tool and the catalog contract the pipe server calls: GetTools for
 * manifests and fingerprints, and InvokeAsync to run a tool. JsonProperty fixes the lower-camel
 * wire names. A new descriptor has an empty name and description, version 1.0.0 and an empty
 * capability map with ordinal keys.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

#nullable enable

namespace RenvaLin.Server
{
    /// <summary>
    /// Standalone MCP tool descriptor (JSON-serializable).
    /// </summary>
    public sealed class McpToolDescriptor
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("inputSchema")]
        public object? InputSchema { get; set; }

        [JsonProperty("annotations")]
        public Dictionary<string, object> Annotations { get; set; } = new();

        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0";

        [JsonProperty("capabilities")]
        public Dictionary<string, string> Capabilities { get; set; } =
            new(StringComparer.Ordinal);
    }

    public interface IMcpToolCatalog
    {
        IReadOnlyList<McpToolDescriptor> GetTools();
        /// <summary>
        /// A null result means the tool isn't served, which the pipe server reports as
        /// unknown_tool.
        /// </summary>
        Task<string?> InvokeAsync(McpInvocationContext context);
    }
}
