/*
 * Reduces a tool list to a 64-character lowercase hex SHA-256 digest that changes whenever any
 * tool's name, version or input schema changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenvaLin.Server
{
    public static class CatalogFingerprint
    {
        public static string Compute(IReadOnlyList<McpToolDescriptor> tools)
        {
            // Sorting by ordinal name makes the digest independent of list order. A null schema
            // counts as "{}", and an empty list hashes the empty string.
            string value = string.Join("\n", tools
                .OrderBy(tool => tool.Name, StringComparer.Ordinal)
                .Select(tool => tool.Name + "\n" + tool.Version + "\n" + (tool.InputSchema?.ToString() ?? "{}")));
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
