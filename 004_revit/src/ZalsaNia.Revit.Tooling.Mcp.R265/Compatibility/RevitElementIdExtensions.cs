using System;
using Autodesk.Revit.DB;

namespace ZalsaNia.Revit.Tooling.Compatibility
{
    /// <summary>
    /// Centralized ElementId carrying. Route through these extensions rather than reading
    /// ElementId values directly.
    /// </summary>
    public static class RevitElementIdExtensions
    {
        /// <summary>
        /// Converts an ElementId to its int64 carrying value.
        /// </summary>
        public static long ToInt64(this ElementId id)
        {
            // Throws with the parameter name instead of a NullReferenceException from reading
            // Value.
            if (id == null) throw new ArgumentNullException(nameof(id));
            return id.Value;
        }

        /// <summary>Creates an ElementId from an int64 carrying value.</summary>
        public static ElementId ToElementId(this long value)
        {
            return new ElementId(value);
        }

        /// <summary>Creates an ElementId from an int32 value via implicit long widening.</summary>
        public static ElementId ToElementId(this int value)
        {
            // The cast selects the long overload; without it the call binds to this method and
            // recurses forever. Widening keeps every int value, so -1 stays -1.
            return ToElementId((long)value);
        }
    }
}
