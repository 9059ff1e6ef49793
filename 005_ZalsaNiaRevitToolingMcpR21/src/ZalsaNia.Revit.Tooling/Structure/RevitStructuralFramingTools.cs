/*
 * Exposes a tool that creates a rectangular structural beam system on an existing level and
 * returns its beams as JSON. CreateStructuralFramingSystem builds the argument schema and
 * registers InvokeAsync as the handler. InvokeAsync parses and validates the arguments before
 * touching the model, then runs Create inside a transaction through RevitTransactionRunner. Create
 * resolves the level and beam type and builds a four-edge boundary at the offset elevation. It
 * then creates the beam system with a fixed-distance layout, regenerates, and writes the offset to
 * each beam's end elevations. The edge and justification strings are checked twice: once by
 * Validate and again when Create maps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Transactions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Structure
{
    /// <summary>
    /// Serialized result of one creation. BeamIds is sorted ascending and BeamCount equals its
    /// length. SpacingFeet is read back from the layout rule, not copied from the request.
    /// </summary>
    public sealed record RevitStructuralFramingSystemResult(
        [property: JsonProperty("beamSystemId")] long BeamSystemId,
        [property: JsonProperty("beamIds")] IReadOnlyList<long> BeamIds,
        [property: JsonProperty("beamCount")] int BeamCount,
        [property: JsonProperty("levelId")] long LevelId,
        [property: JsonProperty("levelName")] string LevelName,
        [property: JsonProperty("beamTypeId")] long BeamTypeId,
        [property: JsonProperty("beamTypeName")] string BeamTypeName,
        [property: JsonProperty("spacingFeet")] double SpacingFeet,
        [property: JsonProperty("elevationOffsetFeet")] double ElevationOffsetFeet);

    public static class RevitStructuralFramingTools
    {
        /// <summary>
        /// Only the four boundary numbers and spacingFeet are required, because NumberProperty
        /// defaults to required. The either-or rule for levelId and levelName is not expressed
        /// here; Validate enforces it.
        /// </summary>
        public static RevitToolDefinition CreateStructuralFramingSystem(IReadOnlyDictionary<string, string> capabilities)
        {
            var schema = RevitToolSchemas.FromParameters([
                new RevitToolSchemas.SchemaProperty("levelId", RevitToolSchemas.Integer("Existing Level ElementId; required when levelName is omitted."), false),
                new RevitToolSchemas.SchemaProperty("levelName", RevitToolSchemas.String("Exact existing level name; required when levelId is omitted."), false),
                NumberProperty("xMinFeet", "Minimum X coordinate of the rectangular boundary in feet."),
                NumberProperty("xMaxFeet", "Maximum X coordinate of the rectangular boundary in feet."),
                NumberProperty("yMinFeet", "Minimum Y coordinate of the rectangular boundary in feet."),
                NumberProperty("yMaxFeet", "Maximum Y coordinate of the rectangular boundary in feet."),
                NumberProperty("spacingFeet", "Fixed distance between beams in feet."),
                new RevitToolSchemas.SchemaProperty("directionEdge", RevitToolSchemas.String("Boundary edge that defines beam direction.", new[] { "bottom", "right", "top", "left" }), false),
                new RevitToolSchemas.SchemaProperty("justify", RevitToolSchemas.String("Fixed-distance layout justification.", new[] { "beginning", "center", "end", "directionline" }), false),
                new RevitToolSchemas.SchemaProperty("beamTypeId", RevitToolSchemas.Integer("Optional structural framing FamilySymbol ElementId."), false),
                new RevitToolSchemas.SchemaProperty("beamTypeName", RevitToolSchemas.String("Optional exact beam type or 'Family: Type' name."), false),
                NumberProperty("elevationOffsetFeet", "Vertical offset from the selected level in feet. Default 0.", false),
                new RevitToolSchemas.SchemaProperty("is3d", RevitToolSchemas.Boolean("Create a 3D beam system. Default false."), false)]);

            return new RevitToolDefinition(
                "create_structural_framing_system",
                "Create a rectangular structural beam system on an existing level using a fixed-distance layout. Coordinates, spacing and elevation offset use Revit internal feet.",
                schema, RevitToolRegistry.ToolVersion, capabilities, InvokeAsync);
        }

        /// <summary>
        /// Parsing and Validate run outside the try, so bad input throws without the failure log
        /// entry. Only errors from the transaction or serialization are logged, and they are
        /// rethrown unchanged.
        /// </summary>
        private static async Task<string> InvokeAsync(
            RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<StructuralFramingArguments>(
                context.ToolName, context.ArgumentsJson, context.Log);
            Validate(arguments);

            try
            {
                // Create runs against the document inside the named transaction. The second lambda
                // hands the runner the beam count taken from the result.
                var result = await RevitTransactionRunner.RunAsync(context.Executor,
                    context.Log,
                    context.ToolName,
                    "Fabrikam MCP: Create structural framing system",
                    document => Create(document, arguments),
                    value => value.BeamCount,
                    context.CancellationToken).ConfigureAwait(false);

                return RevitToolJson.SerializeResult(
                    context.ToolName, result, context.Log);
            }
            catch (Exception exception)
            {
                context.Log.Error(
                    "[Tool." + context.ToolName + "] Structural framing system creation failed.",
                    exception);
                throw;
            }
        }

        private static RevitStructuralFramingSystemResult Create(
            Document document,
            StructuralFramingArguments arguments)
        {
            // A planar system needs a floor or structural plan view to be active. A 3D system
            // skips this check and accepts any active view.
            var view = document.ActiveView
                ?? throw new InvalidOperationException("No active Revit view.");
            if (!arguments.Is3D && view.ViewType != ViewType.FloorPlan &&
                view.ViewType != ViewType.EngineeringPlan) {
                throw new InvalidOperationException(
                    "A floor plan or structural plan must be active for a planar beam system.");
            }

            var level = ResolveLevel(document, arguments.LevelId, arguments.LevelName);
            var beamType = ResolveBeamType(document, arguments.BeamTypeId, arguments.BeamTypeName);
            // An inactive symbol is activated before it is assigned to the system. This edits the
            // document, so it has to stay inside the transaction.
            if (!beamType.IsActive) {
                beamType.Activate();
            }

            // For example, a level at 10.0 ft with elevationOffsetFeet 1.5 places the boundary
            // profile at Z 11.5.
            var elevation = level.Elevation + arguments.ElevationOffsetFeet;
            var profile = BuildProfile(arguments, elevation);
            // The direction index picks which profile curve sets the beam direction. It therefore
            // depends on the curve order fixed in BuildProfile.
            var system = BeamSystem.Create(
                document,
                profile,
                level,
                DirectionCurveIndex(arguments.DirectionEdge),
                arguments.Is3D);
            system.BeamType = beamType;
            var layout = new LayoutRuleFixedDistance(
                arguments.SpacingFeet,
                MapJustification(arguments.Justify));
            system.LayoutRule = layout;
            // Regeneration runs before the beam ids are read, so the ids come from the system
            // after its type and layout were assigned.
            document.Regenerate();
            // Ids are converted to 64-bit values and sorted, which gives the result list a stable
            // order.
            var beamIds = system.GetBeamIds()
                .Select(id => id.ToInt64())
                .OrderBy(id => id)
                .ToList();

            // An offset within 1e-9 of zero skips the per-beam edit. Otherwise both end elevations
            // of every beam are set to the offset value. A missing, read-only or rejected
            // parameter on any beam throws inside the transaction and aborts the whole creation.
            if (Math.Abs(arguments.ElevationOffsetFeet) > 1e-9) {
                foreach (var beamId in system.GetBeamIds()) {
                    foreach (var end in new[] { BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION }) {
                        var elevationParameter = document.GetElement(beamId)?.get_Parameter(end);
                        if (elevationParameter == null || elevationParameter.IsReadOnly ||
                            !elevationParameter.Set(arguments.ElevationOffsetFeet)) {
                            throw new InvalidOperationException(
                                "The beam system elevation offset could not be applied to every beam.");
                        }
                    }
                }
            }

            // The beam type is reported in the same 'Family: Type' form that ResolveBeamType
            // accepts as input.
            return new RevitStructuralFramingSystemResult(
                system.Id.ToInt64(),
                beamIds,
                beamIds.Count,
                level.Id.ToInt64(),
                level.Name,
                beamType.Id.ToInt64(),
                beamType.FamilyName + ": " + beamType.Name,
                layout.Spacing,
                arguments.ElevationOffsetFeet);
        }

        /// <summary>
        /// Returns a closed counterclockwise loop of four lines at one Z, in the order bottom,
        /// right, top, left. DirectionCurveIndex maps onto that order as 0 to 3. For example, xMin
        /// 0, xMax 20, yMin 0 and yMax 10 make curve 0 run from (0,0) to (20,0). Validate
        /// guarantees min &lt; max, so no line has zero length.
        /// </summary>
        private static List<Curve> BuildProfile(
            StructuralFramingArguments arguments,
            double elevation)
        {
            var lowerLeft = new XYZ(arguments.XMinFeet, arguments.YMinFeet, elevation);
            var lowerRight = new XYZ(arguments.XMaxFeet, arguments.YMinFeet, elevation);
            var upperRight = new XYZ(arguments.XMaxFeet, arguments.YMaxFeet, elevation);
            var upperLeft = new XYZ(arguments.XMinFeet, arguments.YMaxFeet, elevation);
            return new List<Curve>(4) {
                Line.CreateBound(lowerLeft, lowerRight),
                Line.CreateBound(lowerRight, upperRight),
                Line.CreateBound(upperRight, upperLeft),
                Line.CreateBound(upperLeft, lowerLeft)
            };
        }

        /// <summary>
        /// levelId wins when both are given, and levelName is not checked against it. A name is
        /// trimmed and matched case-insensitively, and the first collector hit is returned if
        /// several levels match.
        /// </summary>
        private static Level ResolveLevel(
            Document document,
            long? levelId,
            string levelName)
        {
            if (levelId.HasValue) {
                return document.GetElement(levelId.Value.ToElementId()) as Level
                    ?? throw new InvalidOperationException("levelId does not identify an existing level.");
            }
            if (string.IsNullOrWhiteSpace(levelName)) {
                throw new ArgumentException("levelId or levelName is required.");
            }
            return new FilteredElementCollector(document)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .FirstOrDefault(level => string.Equals(
                        level.Name, levelName.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("levelName was not found.");
        }

        /// <summary>
        /// A given beamTypeId must be a FamilySymbol in the structural framing category. Otherwise
        /// the loaded structural framing symbols are searched, case-insensitively and trimmed, by
        /// plain type name or by 'Family: Type'. With no name, the first symbol in collector order
        /// is used, so the default type depends on the document.
        /// </summary>
        private static FamilySymbol ResolveBeamType(
            Document document,
            long? beamTypeId,
            string beamTypeName)
        {
            if (beamTypeId.HasValue) {
                return document.GetElement(beamTypeId.Value.ToElementId()) as FamilySymbol is
                           { Category: not null } symbol &&
                           symbol.Category.Id.ToInt64() ==
                               (long)BuiltInCategory.OST_StructuralFraming
                        ? symbol
                        : throw new InvalidOperationException(
                              "beamTypeId does not identify a structural framing FamilySymbol.");
            }
            var symbols = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilySymbol>()
                .ToList();
            if (!string.IsNullOrWhiteSpace(beamTypeName)) {
                var requested = beamTypeName.Trim();
                return symbols.FirstOrDefault(symbol =>
                           string.Equals(symbol.Name, requested, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(symbol.FamilyName + ": " + symbol.Name,
                               requested, StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException("beamTypeName was not found.");
            }
            return symbols.FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "No structural framing FamilySymbol is loaded.");
        }

        /// <summary>
        /// Maps edge names to the profile curve indices from BuildProfile. Matching is
        /// case-insensitive, and any other value throws.
        /// </summary>
        private static int DirectionCurveIndex(string directionEdge) =>
            directionEdge.ToLowerInvariant() switch
            {
                "bottom" => 0,
                "right" => 1,
                "top" => 2,
                "left" => 3,
                _ => throw new ArgumentException("directionEdge is invalid.", nameof(directionEdge))
            };

        /// <summary>
        /// Maps justification names case-insensitively to the layout's justify type. Unknown values
        /// throw.
        /// </summary>
        private static BeamSystemJustifyType MapJustification(string justify) =>
            justify.ToLowerInvariant() switch
            {
                "beginning" => BeamSystemJustifyType.Beginning,
                "center" => BeamSystemJustifyType.Center,
                "end" => BeamSystemJustifyType.End,
                "directionline" => BeamSystemJustifyType.DirectionLine,
                _ => throw new ArgumentException("justify is invalid.", nameof(justify))
            };

        /// <summary>
        /// Rejects bad input before any transaction starts: no level reference, a boundary whose
        /// minimum is equal to or above its maximum, or spacing of zero or less. The last two calls
        /// are made only so unknown strings throw early.
        /// </summary>
        private static void Validate(StructuralFramingArguments arguments)
        {
            if (!arguments.LevelId.HasValue && string.IsNullOrWhiteSpace(arguments.LevelName)) {
                throw new ArgumentException("levelId or levelName is required.");
            }
            if (arguments.XMinFeet >= arguments.XMaxFeet ||
                arguments.YMinFeet >= arguments.YMaxFeet) {
                throw new ArgumentException("Boundary minimums must be less than maximums.");
            }
            if (arguments.SpacingFeet <= 0d) {
                throw new ArgumentOutOfRangeException(
                    "spacingFeet", "spacingFeet must be positive.");
            }
            DirectionCurveIndex(arguments.DirectionEdge);
            MapJustification(arguments.Justify);
        }

        private static RevitToolSchemas.SchemaProperty NumberProperty(
            string name,
            string description,
            bool required = true) =>
            new RevitToolSchemas.SchemaProperty(
                name, RevitToolSchemas.Number(description), required);

        /// <summary>
        /// Deserialization target for the tool arguments. An omitted edge or justify falls back to
        /// bottom or center. Omitted numbers default to 0, so a missing offset means none and a
        /// missing is3d means a planar system.
        /// </summary>
        private sealed class StructuralFramingArguments
        {
            public long? LevelId { get; set; }
            public string LevelName { get; set; }
            public double XMinFeet { get; set; }
            public double XMaxFeet { get; set; }
            public double YMinFeet { get; set; }
            public double YMaxFeet { get; set; }
            public double SpacingFeet { get; set; }
            public string DirectionEdge { get; set; } = "bottom";
            public string Justify { get; set; } = "center";
            public long? BeamTypeId { get; set; }
            public string BeamTypeName { get; set; }
            public double ElevationOffsetFeet { get; set; }
            public bool Is3D { get; set; }
        }
    }
}
