/*
 * Holds four fixed sets of capability flags that describe how a tool touches Revit, and classifies
 * any such set as a write tool or not. Each set stores its flags as the strings "true" or "false"
 * under case-sensitive (ordinal) keys. All four presets run on the externalEvent thread and differ
 * in readOnly, requiresTransaction and one extra flag. IsWriteTool reads each flag through
 * bool.TryParse, so a missing or unparseable value counts as unknown rather than false.
 */
using System;
using System.Collections.Generic;

namespace ZalsaNia.Revit.Tooling
{
    public static class RevitToolCapabilities
    {
        public static IReadOnlyDictionary<string, string> ReadOnly { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["readOnly"] = "true",
                ["requiresTransaction"] = "false",
                ["revitApiThread"] = "externalEvent",
            };

        public static IReadOnlyDictionary<string, string> UiOnlyMutation { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["readOnly"] = "false",
                ["requiresTransaction"] = "false",
                ["revitApiThread"] = "externalEvent",
                ["mutatesUiOnly"] = "true",
            };

        public static IReadOnlyDictionary<string, string> TransactionWrite { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["readOnly"] = "false",
                ["requiresTransaction"] = "true",
                ["revitApiThread"] = "externalEvent",
            };

        public static IReadOnlyDictionary<string, string> FileSystemWrite { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["readOnly"] = "false",
                ["requiresTransaction"] = "false",
                ["revitApiThread"] = "externalEvent",
                ["filesystemWrite"] = "true",
            };

        public static bool IsWriteTool(IReadOnlyDictionary<string, string>? capabilities)
        {
            if (capabilities == null) return false;
            // && binds tighter than ||, so the result is true if requiresTransaction is true, or
            // if readOnly is exactly false and mutatesUiOnly is not true. UiOnlyMutation gives
            // false, FileSystemWrite gives true, and a set with neither key gives false.
            return ReadBoolean(capabilities, "requiresTransaction") == true
                || ReadBoolean(capabilities, "readOnly") == false
                && ReadBoolean(capabilities, "mutatesUiOnly") != true;
        }

        private static bool? ReadBoolean(
            IReadOnlyDictionary<string, string> capabilities,
            string key)
        {
            // Returns null when the key is absent or its text is not a bool; bool.TryParse ignores
            // case, so "True" also parses.
            return capabilities.TryGetValue(key, out var value)
                && bool.TryParse(value, out var parsed)
                    ? parsed
                    : null;
        }
    }
}
