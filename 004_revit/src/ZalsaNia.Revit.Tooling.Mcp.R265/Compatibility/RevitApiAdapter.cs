/*
 * Implements IRevitApiAdapter for Revit 2026 by mapping version-neutral calls onto the 2026 API.
 * These calls cover element id numbers, parameter data type strings, parameter group names, string
 * filter rules, and floor and ceiling creation. Data type and group strings go through two private
 * lookup switches with fallbacks (Text and Identity Data), so an unrecognized name never throws
 * there. The class keeps no state and exposes one shared instance through Default.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ZalsaNia.Revit.Tooling.Compatibility
{
    /// <summary>
    /// Revit-version-specific API access for the 2026 build:
    ///  - ElementId carrying: <see cref="RevitElementIdExtensions"/>.
    ///  - Parameter data type: <c>GetDataType().TypeId</c>.
    ///  - ExternalDefinition: creation options + DefinitionGroup.Definitions.Create.
    ///  - FamilyManager.AddParameter: GroupTypeId + SpecTypeId.
    ///  - Floor.Create / Ceiling.Create: (Document, IList&lt;CurveLoop&gt;, ElementId, ElementId).
    /// </summary>
    public sealed class RevitApiAdapter : IRevitApiAdapter
    {
        /// <summary>
        /// The adapter has no fields, so one shared instance serves every caller.
        /// </summary>
        public static IRevitApiAdapter Default { get; } = new RevitApiAdapter();

        public string RevitVersion { get { return "2026"; } }

        /// <summary>
        /// Goes through RevitElementIdExtensions.ToInt64, which throws ArgumentNullException for a
        /// null id before reading Value.
        /// </summary>
        public long GetElementIdValue(ElementId id)
        {
            return RevitElementIdExtensions.ToInt64(id);
        }

        public ElementId CreateElementId(long value)
        {
            return RevitElementIdExtensions.ToElementId(value);
        }

        public string GetParameterDataType(Definition definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            // Returns the TypeId string of the definition's ForgeTypeId, rather than a name from
            // this adapter's lookup table.
            return definition.GetDataType().TypeId;
        }

        public ExternalDefinition CreateExternalDefinition(DefinitionGroup group, string name, string dataType, string description = null)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));
            // The data type string is resolved before the options are built, so an unknown or null
            // type creates a text parameter. The definition is always visible, and a null
            // description becomes an empty string.
            var options = new ExternalDefinitionCreationOptions(name, ResolveSpecTypeId(dataType))
            {
                Visible = true,
                Description = description ?? string.Empty,
            };
            // The result is cast with as, so a created definition that is not an
            // ExternalDefinition ends in an InvalidOperationException that names the definition.
            var definition = group.Definitions.Create(options) as ExternalDefinition;
            if (definition == null) throw new InvalidOperationException("Failed to create external definition '" + name + "'.");
            return definition;
        }

        public bool InsertParameterBinding(Document document, ExternalDefinition definition, ElementBinding binding, string groupUnder)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            // Returns Insert's own bool. The groupUnder string is resolved first, so a null or
            // unknown group places the binding under Identity Data.
            return document.ParameterBindings.Insert(definition, binding, ResolveGroupTypeId(groupUnder));
        }

        public FamilyParameter AddFamilyParameter(FamilyManager manager, string name, string groupUnder, string dataType, bool isInstance)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            // Group and spec are resolved by the same lookups as the shared-parameter path;
            // isInstance is passed through as given.
            return manager.AddParameter(name, ResolveGroupTypeId(groupUnder), ResolveSpecTypeId(dataType), isInstance);
        }

        public FilterRule CreateEqualsRule(ElementId parameterId, string value, bool caseSensitive)
        {
            // Each of the four rule builders hands the parameter id and value to the matching
            // ParameterFilterRuleFactory method.
            return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
        }

        public FilterRule CreateContainsRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateContainsRule(parameterId, value);
        }

        public FilterRule CreateBeginsWithRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value);
        }

        public FilterRule CreateEndsWithRule(ElementId parameterId, string value, bool caseSensitive)
        {
            return ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value);
        }

        public Floor CreateFloor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            // The document and profile are rejected when null before Floor.Create is called with
            // the 2026 signature of document, curve loops, type id and level id.
            return Floor.Create(document, profile, floorTypeId, levelId);
        }

        public Ceiling CreateCeiling(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            return Ceiling.Create(document, profile, ceilingTypeId, levelId);
        }

        private static ForgeTypeId ResolveSpecTypeId(string dataType)
        {
            // A null data type becomes "Text", and the input is trimmed and lower-cased before
            // matching. For example, " YesNo " becomes "yesno", which maps to Boolean.YesNo;
            // "Currency" matches no case and falls to String.Text.
            switch ((dataType ?? "Text").Trim().ToLowerInvariant())
            {
                case "integer": return SpecTypeId.Int.Integer;
                case "number": return SpecTypeId.Number;
                case "length": return SpecTypeId.Length;
                case "area": return SpecTypeId.Area;
                case "volume": return SpecTypeId.Volume;
                case "boolean": case "yesno": return SpecTypeId.Boolean.YesNo;
                case "url": return SpecTypeId.String.Url;
                case "material": return SpecTypeId.Reference.Material;
                case "angle": return SpecTypeId.Angle;
                default: return SpecTypeId.String.Text;
            }
        }

        private static ForgeTypeId ResolveGroupTypeId(string groupName)
        {
            // A null group becomes an empty string, and the input is trimmed and upper-cased. Each
            // group accepts both its PG_ prefixed and plain name: "pg_data" becomes "PG_DATA",
            // which maps to Data, while an empty string falls to Identity Data.
            switch ((groupName ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "PG_TEXT": case "TEXT": return GroupTypeId.Text;
                case "GENERAL": case "PG_GENERAL": return GroupTypeId.General;
                case "PG_CONSTRAINTS": case "CONSTRAINTS": return GroupTypeId.Constraints;
                case "PG_DATA": case "DATA": return GroupTypeId.Data;
                case "PG_GEOMETRY": case "GEOMETRY": return GroupTypeId.Geometry;
                default: return GroupTypeId.IdentityData;
            }
        }
    }
}
