/*
 * Exposes Revit editing operations for placing instances, walls and floors, setting one parameter,
 * deleting and coloring elements. Each public method hands a lambda to RunInTransactionAsync. That
 * helper runs the lambda on Revit through the executor inside one named transaction on the active
 * document. It commits on success, rolls back on any exception, and turns both outcomes into a
 * RevitWriteResult instead of throwing. Each lambda returns an affected count, optional created
 * ids and a summary text. Parameter edits go through a staged name resolver and a
 * storage-type-aware setter; failing that, they either rename the element or fail with a message
 * listing the available parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Geometry;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Write
{
    /// <summary>
    /// Revit mutation tools. Each one performs its work inside a single
    /// <see cref="Autodesk.Revit.DB.Transaction"/> on the Revit API thread
    /// (rolled back completely on any failure) and returns a structured summary.
    /// Parameters are nullable where relevant and default to sensible values.
    /// </summary>
    internal sealed class RevitWriteTools
    {
        /// <summary>
        /// Default unconnected wall height, in internal units (feet) — 10 ft, used when
        /// only a location line is supplied to
        /// <see cref="Wall.Create(Document,Curve,ElementId,ElementId,double,double,bool,bool)"/>.
        /// </summary>
        private const double DefaultWallHeightFeet = 10.0;

        /// <summary>
        /// Every public method reaches Revit only through this executor, via RunInTransactionAsync.
        /// </summary>
        private readonly IRevitExecutor _executor;
        /// <summary>
        /// Receives debug traces, warnings about projected walls and failed rename fallbacks, and
        /// errors for rolled-back transactions.
        /// </summary>
        private readonly IAgentLog _log;

        public RevitWriteTools(IRevitExecutor executor, IAgentLog log)
        {
            // Both dependencies are required, so a null argument fails here rather than later
            // inside a Revit callback.
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Places one instance of the given family type per point and returns the new ids. A null
        /// point array creates nothing but still commits an empty transaction. If placing a later
        /// point throws, the instances already placed are rolled back with it.
        /// </summary>
        public Task<RevitWriteResult> CreatePointBasedElementsAsync(
            [Description("ElementId of the family type (FamilySymbol) to place.")] long familyTypeId,
            [Description("Locations to place instances at, in Revit internal feet.")] RevitPoint[] points,
            [Description("Optional level ElementId to host the instances on.")] long? levelId = null)
        {
            return RunInTransactionAsync("create_point_based_elements", uidoc =>
            {
                var doc = uidoc.Document;
                var symbol = doc.GetElement(familyTypeId.ToElementId()) as FamilySymbol
                    ?? throw new InvalidOperationException($"Family type {familyTypeId} not found.");
                // An inactive symbol is activated before placement, because Revit does not place
                // instances of inactive family symbols.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }

                // A level id that is given but does not resolve fails the call instead of silently
                // falling back to the level-less overload.
                var level = levelId.HasValue
                    ? doc.GetElement(levelId.Value.ToElementId()) as Level
                        ?? throw new InvalidOperationException($"Level {levelId.Value} not found.")
                    : null;

                var created = new List<long>();
                foreach (var point in points ?? Array.Empty<RevitPoint>())
                {
                    var xyz = new XYZ(point.X, point.Y, point.Z);
                    // With a level, the instance is placed on it; otherwise the level-less
                    // overload is used. Both place it as non-structural.
                    var instance = level != null
                        ? doc.Create.NewFamilyInstance(xyz, symbol, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(xyz, symbol, StructuralType.NonStructural);
                    created.Add(instance.Id.ToInt64());
                }

                return (created.Count, created.ToArray(),
                    $"Created {created.Count} instance(s) of '{symbol.Name}'.");
            });
        }

        /// <summary>
        /// Creates one element per segment, and the kind depends on the resolved type: walls for a
        /// WallType, line-based instances for a FamilySymbol. Any other type aborts the whole
        /// batch. Unlike point placement, a level is always used, supplied by ResolveLevel.
        /// </summary>
        public Task<RevitWriteResult> CreateLineBasedElementsAsync(
            [Description("ElementId of the type to place: a WallType creates walls, a FamilySymbol creates line-based family instances (beams, etc.).")] long familyTypeId,
            [Description("Segments (start/end points in Revit internal feet) to create one element per segment. WallType segments are horizontal baselines: Z is projected to the selected level elevation and start/end X/Y must differ.")] RevitLineSegment[] segments,
            [Description("Optional level ElementId; defaults to the first level in the document.")] long? levelId = null)
        {
            return RunInTransactionAsync("create_line_based_elements", uidoc =>
            {
                var doc = uidoc.Document;
                var type = doc.GetElement(familyTypeId.ToElementId())
                    ?? throw new InvalidOperationException($"Type {familyTypeId} not found.");
                var level = ResolveLevel(doc, levelId);

                var created = new List<long>();
                var items = segments ?? Array.Empty<RevitLineSegment>();
                for (var segmentIndex = 0; segmentIndex < items.Length; segmentIndex++)
                {
                    var segment = items[segmentIndex];
                    switch (type)
                    {
                        case WallType wallType:
                            {
                                // Wall baselines go through the normalizer with the level
                                // elevation and the document's short-curve tolerance. It supplies
                                // the start and end used below and reports whether Z had to be
                                // moved.
                                var normalized = RevitWallCurveNormalizer.NormalizeHorizontalBaseline(
                                    segment,
                                    level.Elevation,
                                    doc.Application.ShortCurveTolerance);
                                if (normalized.ProjectedToLevelElevation)
                                {
                                    // Projection is not treated as an error. It is only logged,
                                    // with invariant-culture numbers, and the wall is still
                                    // created.
                                    _log.Warn($"Projected wall segment to level elevation; segmentIndex={segmentIndex}, levelId={level.Id.ToInt64()}, levelElevation={level.Elevation.ToString(CultureInfo.InvariantCulture)}, startZ={segment.Start.Z.ToString(CultureInfo.InvariantCulture)}, endZ={segment.End.Z.ToString(CultureInfo.InvariantCulture)}.");
                                }

                                var curve = Line.CreateBound(ToXyz(normalized.Start), ToXyz(normalized.End));
                                // Unconnected height is the 10 ft default, base offset 0, not
                                // flipped and not structural.
                                var wall = Wall.Create(doc, curve, wallType.Id, level.Id, DefaultWallHeightFeet, 0.0, false, false);
                                created.Add(wall.Id.ToInt64());
                            }
                            break;

                        case FamilySymbol symbol:
                            if (!symbol.IsActive)
                            {
                                symbol.Activate();
                            }

                            // Family segments are used exactly as given, without the normalization
                            // applied to walls.
                            var beamLine = Line.CreateBound(ToXyz(segment.Start), ToXyz(segment.End));
                            // Only symbols in the Structural Framing category are placed as beams.
                            // For example, a framing symbol gets StructuralType.Beam, a generic
                            // line-based family gets NonStructural, and a symbol with no category
                            // also falls to NonStructural.
                            var structuralType = symbol.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming
                                ? StructuralType.Beam
                                : StructuralType.NonStructural;
                            var instance = doc.Create.NewFamilyInstance(beamLine, symbol, level, structuralType);
                            created.Add(instance.Id.ToInt64());
                            break;

                        default:
                            // Throwing here rolls back every element already created for earlier
                            // segments.
                            throw new InvalidOperationException(
                                $"Type {familyTypeId} ('{type.Name}') is neither a WallType nor a FamilySymbol.");
                    }
                }

                _log.Debug($"[Tool.create_line_based_elements] type={type.GetType().Name}, segments={created.Count}.");
                return (created.Count, created.ToArray(), $"Created {created.Count} line-based element(s).");
            });
        }

        /// <summary>
        /// Creates one floor of the given type per contour on the resolved level. Each floor comes
        /// from a single boundary loop built from that contour's points.
        /// </summary>
        public Task<RevitWriteResult> CreateSurfaceBasedElementsAsync(
            [Description("ElementId of the FloorType to create.")] long floorTypeId,
            [Description("Closed boundary loops (≥3 points each, Revit internal feet); one floor per contour.")] RevitContour[] contours,
            [Description("Optional level ElementId; defaults to the first level in the document.")] long? levelId = null)
        {
            return RunInTransactionAsync("create_surface_based_elements", uidoc =>
            {
                var doc = uidoc.Document;
                // Family documents are rejected up front, before any type or level lookup.
                if (doc.IsFamilyDocument)
                {
                    throw new InvalidOperationException(
                        "create_surface_based_elements is not supported in family documents.");
                }

                var typeId = floorTypeId.ToElementId();
                // Only the element's class is checked here; the id itself is what the floor
                // creation call receives.
                if (!(doc.GetElement(typeId) is FloorType))
                {
                    throw new InvalidOperationException($"Floor type {floorTypeId} not found.");
                }

                var level = ResolveLevel(doc, levelId);
                var created = new List<long>();
                foreach (var contour in contours ?? Array.Empty<RevitContour>())
                {
                    var points = contour.Points ?? Array.Empty<RevitPoint>();
                    // A null point array counts as empty and fails here too. The throw also rolls
                    // back floors already created for earlier contours.
                    if (points.Length < 3)
                    {
                        throw new InvalidOperationException("Each surface contour needs at least 3 points.");
                    }

                    var loop = new CurveLoop();
                    // Each point is joined to the next, wrapping with modulo so the last joins the
                    // first. For example, A,B,C gives A-B, B-C, C-A; A,B,C,A gives the same three
                    // edges, and the final A-A step is skipped.
                    for (var i = 0; i < points.Length; i++)
                    {
                        var from = ToXyz(points[i]);
                        var to = ToXyz(points[(i + 1) % points.Length]);
                        // Only the wrap-around edge is tested for a repeated point. Any other
                        // consecutive pair is passed to Line.CreateBound as it stands.
                        if (i == points.Length - 1 && from.IsAlmostEqualTo(to))
                        {
                            continue; // the contour repeats its first point: it is closed already
                        }

                        loop.Append(Line.CreateBound(from, to));
                    }

                    var loops = new List<CurveLoop> { loop };
                    // Floor creation goes through the compatibility adapter rather than calling
                    // the API directly.
                    var floor = RevitApiAdapter.Default.CreateFloor(doc, loops, typeId, level.Id);
                    created.Add(floor.Id.ToInt64());
                }

                _log.Debug($"[Tool.create_surface_based_elements] contours={created.Count}.");
                return (created.Count, created.ToArray(), $"Created {created.Count} surface-based element(s).");
            });
        }

        /// <summary>
        /// Sets one parameter on an element from a string. It tries the staged resolver first and,
        /// failing that, the element's own name when the requested name is a name token.
        /// </summary>
        public Task<RevitWriteResult> ModifyElementParameterAsync(
            [Description("ElementId of the element to modify.")] long elementId,
            [Description("Parameter to set. Accepts the parameter's display name in the model's language, OR — " +
                         "recommended for built-in parameters on localized models — its language-independent " +
                         "BuiltInParameter enum identifier (e.g. ROOM_NAME, ROOM_NUMBER, ALL_MODEL_MARK, " +
                         "ALL_MODEL_INSTANCE_COMMENTS).")] string parameterName,
            [Description("New value (parsed to the parameter's storage type).")] string value)
        {
            return RunInTransactionAsync("modify_element_parameter", uidoc =>
            {
                var doc = uidoc.Document;
                var element = doc.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException($"Element {elementId} not found.");

                _log.Debug($"modify_element_parameter input; elementId={elementId}; parameterName='{parameterName}'; category={element.Category?.Name ?? "(none)"}.");

                // The resolution stage is used only for the debug log below.
                var parameter = ResolveWritableParameter(element, parameterName, out var resolutionStage);
                if (parameter != null)
                {
                    // Read-only parameters are reported by name rather than being passed to Set.
                    if (parameter.IsReadOnly)
                    {
                        throw new InvalidOperationException(
                            $"Parameter '{parameterName}' is read-only.");
                    }

                    // SetParameter throws on unparsable text or a rejected value, and that
                    // exception rolls the transaction back.
                    SetParameter(parameter, value);
                    _log.Debug($"modify_element_parameter resolved via stage='{resolutionStage}'; elementId={elementId}; parameterName='{parameterName}'.");
                    return (1, null, $"Set '{parameterName}' on element {elementId}.");
                }

                // When no parameter matches but the requested name is a name token, the element's
                // Name property is set instead.
                if (RevitParameterTokens.IsNameToken(parameterName))
                {
                    try
                    {
                        element.Name = value;
                        _log.Debug($"modify_element_parameter resolved via stage='element-name'; elementId={elementId}.");
                        return (1, null, $"Set name to '{value}' on element {elementId}.");
                    }
                    catch (Exception ex)
                    {
                        // A failed rename is only logged, so the caller still gets the not-found
                        // message with the available parameters.
                        _log.Warn($"modify_element_parameter Element.Name fallback failed; elementId={elementId}; reason={ex.Message}.");
                    }
                }

                _log.Warn($"modify_element_parameter could not resolve parameter; elementId={elementId}; parameterName='{parameterName}'.");
                throw new InvalidOperationException(BuildParameterNotFoundMessage(element, elementId, parameterName));
            });
        }

        /// <summary>
        /// Deletes the given elements in one transaction and reports how many Revit removed.
        /// </summary>
        public Task<RevitWriteResult> DeleteElementsAsync(
            [Description("ElementIds to delete.")] long[] elementIds)
        {
            return RunInTransactionAsync("delete_elements", uidoc =>
            {
                var doc = uidoc.Document;
                // Ids that resolve to no element are dropped first, so stale ids are ignored
                // instead of failing the whole call.
                var ids = (elementIds ?? Array.Empty<long>())
                    .Select(id => id.ToElementId())
                    .Where(id => doc.GetElement(id) != null)
                    .ToList();

                // The count comes from the set Revit returns, which includes dependents removed
                // along with the requested elements. It can therefore exceed the number of ids
                // passed.
                var deleted = doc.Delete(ids);
                return (deleted.Count, null, $"Deleted {deleted.Count} element(s) (including dependents).");
            });
        }

        /// <summary>
        /// Overrides the projection line color and surface foreground pattern color of each
        /// existing element, only in the active view.
        /// </summary>
        public Task<RevitWriteResult> ColorElementsAsync(
            [Description("ElementIds to color in the active view.")] long[] elementIds,
            [Description("Red 0-255.")] int red,
            [Description("Green 0-255.")] int green,
            [Description("Blue 0-255.")] int blue)
        {
            return RunInTransactionAsync("color_elements", uidoc =>
            {
                var doc = uidoc.Document;
                var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
                // Channels are clamped before the byte cast, so 300 becomes 255 and -5 becomes 0
                // instead of wrapping around.
                var color = new Color(
                    (byte)Clamp255(red),
                    (byte)Clamp255(green),
                    (byte)Clamp255(blue));

                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetSurfaceForegroundPatternColor(color);

                var affected = 0;
                // Ids with no element are skipped and not counted in the affected total.
                foreach (var id in elementIds ?? Array.Empty<long>())
                {
                    var elementId = id.ToElementId();
                    if (doc.GetElement(elementId) == null)
                    {
                        continue;
                    }

                    // The same settings object is applied to every element, and only in this view.
                    view.SetElementOverrides(elementId, overrides);
                    affected++;
                }

                return (affected, null, $"Colored {affected} element(s) in view '{view.Name}'.");
            });
        }

        /// <summary>
        /// Runs a mutation on Revit through the executor, inside a transaction named after the tool
        /// on the active document. After commit, it converts the mutation's tuple into a successful
        /// result. Any exception thrown by the mutation, including parse and not-found errors,
        /// becomes a failed result carrying the exception message and zero affected; it is not
        /// rethrown.
        /// </summary>
        private Task<RevitWriteResult> RunInTransactionAsync(
            string toolName,
            Func<UIDocument, (int affected, long[]? createdIds, string summary)> mutate)
        {
            return _executor.RunOnRevitAsync<RevitWriteResult>(app =>
            {
                // This check runs outside the try block, so its exception is not turned into a
                // RevitWriteResult here.
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                using var transaction = new Transaction(uidoc.Document, toolName);
                transaction.Start();
                try
                {
                    var (affected, createdIds, summary) = mutate(uidoc);
                    // Commit happens only after the whole mutation returns. Elements created
                    // before a failure in a later item are therefore not kept.
                    transaction.Commit();
                    _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                    return new RevitWriteResult(true, affected, summary, createdIds);
                }
                catch (Exception ex)
                {
                    // RollBack is called only while the transaction is still in the Started state.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }

                    _log.Error($"[Tool.{toolName}] rolled back.", ex);
                    return new RevitWriteResult(false, 0, ex.Message, null);
                }
            });
        }

        // Resolves a writable parameter by, in order: display name on the element, a
        // case-insensitive display-name scan over every parameter (locale/exotic
        // WYSIWYG labels), the language-independent BuiltInParameter enum token and its
        // reverse lookup (works on localized models too), and finally the English display
        // label of a few common built-ins. Type parameters are NOT consulted — this tool
        // modifies instances only.
        private static Parameter? ResolveWritableParameter(Element element, string requested, out string stage)
        {
            stage = "none";

            // Blank names never match here; the caller may then still try the name fallback or
            // report the parameter as not found.
            if (string.IsNullOrWhiteSpace(requested))
            {
                return null;
            }

            // Stages 2 and 4 compare normalized forms, of display names and enum identifiers
            // respectively. Stages 1, 3 and 5 use the raw request.
            var normalized = RevitParameterTokens.Normalize(requested);

            // 1) Plain instance-parameter lookup by display name.
            var byDisplayName = element.LookupParameter(requested);
            if (byDisplayName != null)
            {
                stage = "lookup-display-name";
                return byDisplayName;
            }

            // 2) Case-insensitive scan over every parameter's display name. This catches
            //    rare WYSIWYG/locale labels LookupParameter misses.
            foreach (var p in element.GetOrderedParameters())
            {
                var defName = p.Definition?.Name;
                if (defName != null && RevitParameterTokens.Normalize(defName) == normalized)
                {
                    stage = "display-name-ci";
                    return p;
                }
            }

            // 3) BuiltInParameter enum token (e.g. "ROOM_NAME") — locale independent.
            if (Enum.TryParse<BuiltInParameter>(requested, ignoreCase: true, out var builtIn)
                && builtIn != BuiltInParameter.INVALID)
            {
                var p = element.get_Parameter(builtIn);
                if (p != null)
                {
                    stage = "builtin-enum-token";
                    return p;
                }
            }

            // 4) Reverse lookup: match the requested token against the
            //    language-independent BuiltInParameter enum identifier resolved per
            //    definition on THIS element.
            foreach (var p in element.GetOrderedParameters())
            {
                // Only parameters whose internal definition is tied to a real BuiltInParameter are
                // candidates in this stage.
                if (p.Definition is not InternalDefinition internalDefinition
                    || internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
                {
                    continue;
                }

                if (RevitParameterTokens.Normalize(internalDefinition.BuiltInParameter.ToString()) == normalized)
                {
                    stage = "builtin-enum-reverse";
                    return p;
                }
            }

            // 5) English display label of a few common built-ins.
            if (RevitParameterTokens.TryGetEnglishAlias(requested, out var alias))
            {
                var p = element.get_Parameter(alias);
                if (p != null)
                {
                    stage = "english-alias";
                    return p;
                }
            }

            return null;
        }

        // Builds an actionable "not found" message listing the element's available
        // instance parameters (deduplicated by display name, with their BuiltInParameter
        // token appended in brackets where the parameter has one) — so the caller can
        // retry with either the localized display name or the language-independent
        // built-in token.
        private static string BuildParameterNotFoundMessage(Element element, long elementId, string parameterName)
        {
            // Each entry is the display name plus its token in brackets where one exists.
            // Identical entries collapse into one, and ordinal sorting keeps the list order stable
            // between calls.
            var available = element.GetOrderedParameters()
                .Select(p =>
                {
                    var displayName = p.Definition?.Name ?? "(unnamed)";
                    var builtIn = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                    return builtIn != BuiltInParameter.INVALID
                        ? $"{displayName} [{builtIn}]"
                        : displayName;
                })
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            // The listing is capped at 40 entries. For example, 55 entries show the first 40
            // followed by "… (+15 more)", and an element with no parameters shows "(none)".
            var preview = available.Take(40).ToList();
            var overflow = available.Count > preview.Count ? $", … (+{available.Count - preview.Count} more)" : string.Empty;
            var candidates = preview.Count > 0 ? string.Join(", ", preview) + overflow : "(none)";

            return $"Parameter '{parameterName}' not found on element {elementId}. " +
                   $"Pass the parameter's display name in the model's language, or its " +
                   $"language-independent BuiltInParameter token shown in [brackets]. " +
                   $"Available parameters: {candidates}.";
        }

        /// <summary>
        /// Converts the text according to the storage type, using the invariant culture. For
        /// example, "2.5" parses for a Double but "2,5" throws FormatException. Doubles go in as
        /// given, so in Revit internal units, and ElementId values are parsed from a long id. Parse
        /// exceptions propagate to the transaction wrapper.
        /// </summary>
        private static void SetParameter(Parameter parameter, string value)
        {
            bool set;
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    set = parameter.Set(value);
                    break;
                case StorageType.Integer:
                    set = parameter.Set(int.Parse(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.Double:
                    set = parameter.Set(double.Parse(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.ElementId:
                    set = parameter.Set(long.Parse(value, CultureInfo.InvariantCulture).ToElementId());
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Parameter storage type '{parameter.StorageType}' is not settable.");
            }

            // A false return from Set is turned into an exception, so the transaction rolls back
            // instead of reporting success.
            if (!set)
            {
                throw new InvalidOperationException($"Parameter '{parameter.Definition?.Name}' rejected the value '{value}'.");
            }
        }

        private static int Clamp255(int value) => Math.Max(0, Math.Min(255, value));

        private static XYZ ToXyz(RevitPoint point) => new XYZ(point.X, point.Y, point.Z);

        /// <summary>
        /// An explicit id must resolve to a Level, or the call fails. With no id, the first Level
        /// the collector returns is used, and a document without levels fails.
        /// </summary>
        private static Level ResolveLevel(Document doc, long? levelId)
        {
            if (levelId.HasValue)
            {
                return doc.GetElement(levelId.Value.ToElementId()) as Level
                    ?? throw new InvalidOperationException($"Level {levelId.Value} not found.");
            }

            return new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement() as Level
                ?? throw new InvalidOperationException("Document has no levels.");
        }
    }
}
