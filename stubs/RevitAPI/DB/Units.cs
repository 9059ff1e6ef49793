// Stand-in for the Revit API (not Revit): the spec and parameter group identifiers the
// add-in names (the type ids are Revit's).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only the few specs the add-in names, while Revit's SpecTypeId has many more, so a spec
    /// that is absent here may still exist in Revit.
    /// </summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number => new("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Area => new("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle => new("autodesk.spec.aec:angle-2.0.0");
        public static class Int { public static ForgeTypeId Integer => new("autodesk.spec:spec.int64-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo => new("autodesk.spec:spec.bool-1.0.0"); }
        public static class String
        {
            public static ForgeTypeId Text => new("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url => new("autodesk.spec.string:url-2.0.0");
        }
        public static class Reference { public static ForgeTypeId Material => new("autodesk.spec.reference:material-1.0.0"); }

        /// <summary>How a parameter of this spec is stored.</summary>
        internal static StorageType StorageOf(ForgeTypeId spec) =>
            spec.TypeId.Contains("int64") || spec.TypeId.Contains("bool") ? StorageType.Integer
            : spec.TypeId.Contains("string") ? StorageType.String
            : spec.TypeId.Contains(":length") || spec.TypeId.Contains(":number") || spec.TypeId.Contains(":area") || spec.TypeId.Contains(":volume") || spec.TypeId.Contains(":angle") ? StorageType.Double
            : StorageType.ElementId;
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Text => new("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId General => new("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Constraints => new("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Data => new("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Geometry => new("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData => new("autodesk.parameter.group:identityData-1.0.0");
    }
}
