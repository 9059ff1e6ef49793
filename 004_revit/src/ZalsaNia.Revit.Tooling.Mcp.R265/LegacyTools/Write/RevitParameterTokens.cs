/*
 * Helpers for matching user-supplied parameter names. Normalize folds a token to a comparable key,
 * and IsNameToken uses that key to recognise the name parameter. TryGetEnglishAlias maps a short
 * English word to a built-in Revit parameter using a case-insensitive table.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Write
{
    /// <summary>
    /// Normalization and English/canonical aliases for parameter names on transaction paths.
    /// </summary>
    internal static class RevitParameterTokens
    {
        /// <summary>Lowercases and removes spaces/hyphens/underscores for map lookups.</summary>
        internal static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim().ToLowerInvariant();
            var sb = new System.Text.StringBuilder(trimmed.Length);
            foreach (var ch in trimmed)
            {
                if (ch == ' ' || ch == '-' || ch == '_')
                {
                    continue;
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        internal static bool IsNameToken(string requested)
        {
            // Because of normalization, "Na_me" and " NAME " both count as the name token, while
            // whitespace-only input is rejected before normalizing.
            return !string.IsNullOrWhiteSpace(requested) && Normalize(requested) == "name";
        }

        /// <summary>
        /// The comparer makes keys case-insensitive, so "Mark" and "MARK" both resolve to
        /// ALL_MODEL_MARK.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, BuiltInParameter> EnglishAliases =
            new Dictionary<string, BuiltInParameter>(StringComparer.OrdinalIgnoreCase)
            {
                ["name"] = BuiltInParameter.ROOM_NAME,
                ["number"] = BuiltInParameter.ROOM_NUMBER,
                ["comments"] = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                ["mark"] = BuiltInParameter.ALL_MODEL_MARK
            };

        internal static bool TryGetEnglishAlias(string requested, out BuiltInParameter builtInParameter)
        {
            // The out value is preset to INVALID so callers see a defined value when the method
            // returns false. Only surrounding whitespace is trimmed here, so "  comments " matches
            // but "com ments" does not.
            builtInParameter = BuiltInParameter.INVALID;
            return !string.IsNullOrWhiteSpace(requested)
                   && EnglishAliases.TryGetValue(requested.Trim(), out builtInParameter);
        }
    }
}
