/*
 * Adapts Revit 2021 API calls to the version-neutral IRevitApiAdapter surface. Callers pass plain
 * strings for parameter data types and parameter groups, and two private switch tables map them
 * onto the 2021 enums ParameterType and BuiltInParameterGroup. ElementId conversions go through
 * the RevitElementIdExtensions helpers, which narrow values to int. Every public method either
 * forwards directly to a Revit API call or checks its arguments first and then forwards. The class
 * keeps no fields, so the shared Default instance can serve every caller.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZalsaNia.Revit.Tooling.Compatibility
{
    /// <summary>
    /// Revit API adapter that routes version-specific API calls through the R21 DLLs.
    /// </summary>
    public sealed class RevitApiAdapter : IRevitApiAdapter
    {
        /// <summary>
        /// A single shared instance is enough because every member works only on its arguments and
        /// static helpers.
        /// </summary>
        public static IRevitApiAdapter Default { get; } = new RevitApiAdapter();

        public string RevitVersion
        {
            // This is a fixed value, so it reports 2021 however the adapter is reached.
            get { return "2021"; }
        }

        public long GetElementIdValue(ElementId id)
        {
            // ToInt64 throws ArgumentNullException for a null id and otherwise widens
            // IntegerValue, so the result always fits in an int.
            return id.ToInt64();
        }

        public ElementId CreateElementId(long value)
        {
            // The extension narrows with a checked cast, so any value outside the int range throws
            // OverflowException instead of wrapping; for example, 3000000000 throws.
            return value.ToElementId();
        }

        public string GetParameterDataType(Definition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }

            // The result is the enum member name, and it round-trips through ResolveParameterType
            // once lower-cased. Length becomes "Length", which maps to "length" and back to
            // Length. URL maps through "url". A type that is not in the switch comes back as Text.
            return definition.ParameterType.ToString();
        }

        public ExternalDefinition CreateExternalDefinition(DefinitionGroup group, string name, string dataType, string description = null)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            // A null description becomes an empty string. The definition is always created
            // visible.
            ExternalDefinitionCreationOptions creationOptions = new ExternalDefinitionCreationOptions(name, ResolveParameterType(dataType))
            {
                Visible = true,
                Description = description ?? string.Empty
            };

            ExternalDefinition definition = group.Definitions.Create(creationOptions) as ExternalDefinition;
            // The as-cast gives null if Create returns anything other than an ExternalDefinition,
            // and that case is turned into an exception that names the definition.
            if (definition == null)
            {
                throw new InvalidOperationException("Failed to create external definition '" + name + "'.");
            }

            return definition;
        }

        public bool InsertParameterBinding(Document document, ExternalDefinition definition, ElementBinding binding, string groupUnder)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }

            if (binding == null)
            {
                throw new ArgumentNullException("binding");
            }

            // The bool from ParameterBindings.Insert is passed back unchanged. An unrecognised or
            // null groupUnder still binds, but under PG_IDENTITY_DATA.
            return document.ParameterBindings.Insert(definition, binding, ResolveBuiltInParameterGroup(groupUnder));
        }

        public FamilyParameter AddFamilyParameter(FamilyManager manager, string name, string groupUnder, string dataType, bool isInstance)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // Both strings go through the same lenient resolvers as shared parameters, so unknown
            // values fall back to Text and PG_IDENTITY_DATA.
            return manager.AddParameter(name, ResolveBuiltInParameterGroup(groupUnder), ResolveParameterType(dataType), isInstance);
        }

        /// <summary>
        /// These four rule builders pass their arguments straight to ParameterFilterRuleFactory
        /// without checking them.
        /// </summary>
        public FilterRule CreateEqualsRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, caseSensitive);
        }

        public FilterRule CreateContainsRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateContainsRule(parameterId, value, caseSensitive);
        }

        public FilterRule CreateBeginsWithRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value, caseSensitive);
        }

        public FilterRule CreateEndsWithRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value, caseSensitive);
        }

        public Floor CreateFloor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            if (profile.Count == 0)
            {
                throw new ArgumentException("Profile must contain at least one curve loop.", "profile");
            }

            CurveArray loopCurves = new CurveArray();
            // Only profile[0] is copied into the CurveArray. Any later loops in the list are not
            // passed to NewFloor.
            foreach (Curve curve in profile[0])
            {
                loopCurves.Append(curve);
            }

            // The as-casts give null when an id points to an element of another type, and that
            // null goes straight into NewFloor.
            FloorType floorType = document.GetElement(floorTypeId) as FloorType;
            Level level = document.GetElement(levelId) as Level;
            // The final false argument asks for a non-structural floor.
            return document.Create.NewFloor(loopCurves, floorType, level, false);
        }

        public Ceiling CreateCeiling(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            // This always throws, whatever the arguments are.
            throw new NotSupportedException("Ceiling creation is not supported in Revit API prior to 2022.");
        }

        private static ParameterType ResolveParameterType(string dataType)
        {
            // A null dataType is read as "Text", and input is trimmed and lower-cased before
            // matching. For example, " YesNo " becomes "yesno" and resolves to YesNo. Unmatched
            // names fall to the default branch.
            switch ((dataType ?? "Text").Trim().ToLowerInvariant())
            {
                case "integer":
                    return ParameterType.Integer;
                case "number":
                    return ParameterType.Number;
                case "length":
                    return ParameterType.Length;
                case "area":
                    return ParameterType.Area;
                case "volume":
                    return ParameterType.Volume;
                case "yesno":
                case "boolean":
                    return ParameterType.YesNo;
                case "url":
                    return ParameterType.URL;
                case "material":
                    return ParameterType.Material;
                case "angle":
                    return ParameterType.Angle;
                default:
                    return ParameterType.Text;
            }
        }

        private static BuiltInParameterGroup ResolveBuiltInParameterGroup(string groupName)
        {
            // A null name becomes empty and falls to PG_IDENTITY_DATA. Matching ignores case and
            // surrounding spaces and accepts names with or without the PG_ prefix, so " data"
            // resolves to PG_DATA.
            switch ((groupName ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "PG_TEXT":
                case "TEXT":
                    return BuiltInParameterGroup.PG_TEXT;
                case "PG_GENERAL":
                case "GENERAL":
                    return BuiltInParameterGroup.PG_GENERAL;
                case "PG_CONSTRAINTS":
                case "CONSTRAINTS":
                    return BuiltInParameterGroup.PG_CONSTRAINTS;
                case "PG_DATA":
                case "DATA":
                    return BuiltInParameterGroup.PG_DATA;
                case "PG_GEOMETRY":
                case "GEOMETRY":
                    return BuiltInParameterGroup.PG_GEOMETRY;
                default:
                    return BuiltInParameterGroup.PG_IDENTITY_DATA;
            }
        }
    }
}
