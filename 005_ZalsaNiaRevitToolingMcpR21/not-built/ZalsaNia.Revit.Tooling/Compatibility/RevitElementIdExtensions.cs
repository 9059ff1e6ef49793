using System;
using Autodesk.Revit.DB;

namespace ZalsaNia.Revit.Tooling.Compatibility
{
    /// <summary>
    /// Revit version-safe extensions for ElementId conversions.
    /// This build targets Revit 2021, where ElementId exposes its value through IntegerValue.
    /// </summary>
    public static class RevitElementIdExtensions
    {
        /// <summary>
        /// Widens IntegerValue to long so callers handle ids as long.
        /// </summary>
        public static long ToInt64(this ElementId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            return id.IntegerValue;
        }

        public static ElementId ToElementId(this long value)
        {
            // The checked cast throws OverflowException for values outside the int range rather
            // than wrapping to another element id.
            return new ElementId(checked((int)value));
        }

        public static ElementId ToElementId(this int value)
        {
            return ((long)value).ToElementId();
        }
    }
}
