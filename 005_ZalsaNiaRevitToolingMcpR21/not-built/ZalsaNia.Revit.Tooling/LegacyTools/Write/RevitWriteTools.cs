/*
 * Exposes write tools that change the active Revit document: placing family instances at points,
 * creating walls or line-based families along segments, creating floors from contours, setting one
 * parameter, deleting elements and colouring elements in the active view. Each public method hands
 * a closure to RunInTransactionAsync, which runs it on the executor's Revit thread inside a
 * transaction named after the tool. The transaction is committed if the closure returns and rolled
 * back if it throws, so one bad input discards the whole batch. Parameter writes go through a
 * staged name resolver and then a storage-type-specific parser, with an element-name fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Geometry;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Write
{
    internal sealed class RevitWriteTools
    {
        /// <summary>
        /// Every wall made by CreateLineBasedElementsAsync gets this height, in Revit internal
        /// feet; no caller input overrides it.
        /// </summary>
        private const double DefaultWallHeightFeet = 10.0;

        /// <summary>
        /// Used only by RunInTransactionAsync to move each mutation onto the Revit thread.
        /// </summary>
        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitWriteTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<RevitWriteResult> CreatePointBasedElementsAsync(
            [Description("ElementId of the family type (FamilySymbol) to place.")] long familyTypeId,
            [Description("Locations to place instances at, in Revit internal feet.")] RevitPoint[] points,
            [Description("Optional level ElementId to host the instances on.")] long? levelId = null)
        {
            // Any exception inside this closure rolls back every instance already placed in this
            // call, so a partial batch is never committed.
            return RunInTransactionAsync("create_point_based_elements", uidoc =>
            {
                Document doc = uidoc.Document;
                FamilySymbol type = doc.GetElement(familyTypeId.ToElementId()) as FamilySymbol
                                    ?? throw new InvalidOperationException($"Family type {familyTypeId} not found.");
                // A FamilySymbol must be active before instances can be placed; the activation
                // becomes part of the same transaction.
                if (!type.IsActive)
                {
                    type.Activate();
                }

                // Unlike the line and surface tools, a missing levelId does not fall back to the
                // first level; the instance is placed with the overload that takes no level.
                Level level = levelId.HasValue
                    ? doc.GetElement(levelId.Value.ToElementId()) as Level ?? throw new InvalidOperationException($"Level {levelId.Value} not found.")
                    : null;
                var created = new List<long>();
                // A null array is treated as empty, which commits a transaction that creates
                // nothing and reports 0.
                foreach (RevitPoint point in points ?? Array.Empty<RevitPoint>())
                {
                    var xyz = new XYZ(point.X, point.Y, point.Z);
                    var instance = level != null
                        ? doc.Create.NewFamilyInstance(xyz, type, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(xyz, type, StructuralType.NonStructural);
                    created.Add(instance.Id.ToInt64());
                }

                // The tuple is packed into a RevitWriteResult by RunInTransactionAsync after the
                // commit succeeds.
                return (affected: created.Count, ids: created.ToArray(), message: $"Created {created.Count} instance(s) of '{type.Name}'.");
            });
        }

        public Task<RevitWriteResult> CreateLineBasedElementsAsync(
            [Description("ElementId of the type to place: a WallType creates walls, a FamilySymbol creates line-based family instances (beams, etc.).")] long familyTypeId,
            [Description("Segments (start/end points in Revit internal feet) to create one element per segment. WallType segments are horizontal baselines: Z is projected to the selected level elevation and start/end X/Y must differ.")] RevitLineSegment[] segments,
            [Description("Optional level ElementId; defaults to the first level in the document.")] long? levelId = null)
        {
            return RunInTransactionAsync("create_line_based_elements", uidoc =>
            {
                Document doc = uidoc.Document;
                // Fetched as a plain Element because the type decides per segment whether walls or
                // family instances are created.
                Element type = doc.GetElement(familyTypeId.ToElementId())
                               ?? throw new InvalidOperationException($"Type {familyTypeId} not found.");
                // Uses the given level, or otherwise whichever level the collector yields first.
                Level level = ResolveLevel(doc, levelId);
                var created = new List<long>();
                RevitLineSegment[] safeSegments = segments ?? Array.Empty<RevitLineSegment>();

                for (int i = 0; i < safeSegments.Length; i++)
                {
                    RevitLineSegment segment = safeSegments[i];
                    // The type test sits inside the loop, so an unsupported type only throws once
                    // a segment exists; with zero segments the call succeeds with 0 created.
                    if (type is WallType wallType)
                    {
                        // Walls use the normalized baseline, not the raw segment. The normalizer
                        // receives the level elevation and the application's short-curve
                        // tolerance, and its flag reports whether the Z values were moved.
                        RevitWallBaseline baseline = RevitWallCurveNormalizer.NormalizeHorizontalBaseline(
                            segment,
                            level.Elevation,
                            doc.Application.ShortCurveTolerance);
                        if (baseline.ProjectedToLevelElevation)
                        {
                            // Invariant culture keeps the logged numbers in '.'-decimal form on
                            // any machine locale.
                            _log.Warn(string.Format(
                                CultureInfo.InvariantCulture,
                                "Projected wall segment to level elevation; segmentIndex={0}, levelId={1}, levelElevation={2}, startZ={3}, endZ={4}.",
                                i,
                                level.Id.ToInt64(),
                                level.Elevation.ToString(CultureInfo.InvariantCulture),
                                segment.Start.Z.ToString(CultureInfo.InvariantCulture),
                                segment.End.Z.ToString(CultureInfo.InvariantCulture)));
                        }

                        Line line = Line.CreateBound(ToXyz(baseline.Start), ToXyz(baseline.End));
                        // The arguments are the baseline, the wall type, the level, the fixed
                        // height, a zero base offset, and false for both flip and structural.
                        Wall wall = Wall.Create(doc, line, wallType.Id, level.Id, DefaultWallHeightFeet, 0, false, false);
                        created.Add(wall.Id.ToInt64());
                        continue;
                    }

                    if (type is FamilySymbol symbol)
                    {
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                        }

                        // Family segments are used exactly as given, with no projection.
                        // Line.CreateBound throws on points closer than the short-curve tolerance,
                        // which rolls back the whole call.
                        Line line = Line.CreateBound(ToXyz(segment.Start), ToXyz(segment.End));
                        // Symbols in the Structural Framing category are placed as beams. For
                        // example, a steel beam family in that category gets StructuralType.Beam,
                        // while a family in any other category, or with no category, is
                        // non-structural.
                        StructuralType structuralType = symbol.Category != null && symbol.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralFraming
                            ? StructuralType.Beam
                            : StructuralType.NonStructural;
                        FamilyInstance instance = doc.Create.NewFamilyInstance(line, symbol, level, structuralType);
                        created.Add(instance.Id.ToInt64());
                        continue;
                    }

                    // Reached only when the type is neither a WallType nor a FamilySymbol. Because
                    // this throws, the entire batch is discarded.
                    throw new InvalidOperationException($"Type {familyTypeId} ('{type.Name}') is neither a WallType nor a FamilySymbol.");
                }

                _log.Debug($"[Tool.create_line_based_elements] type={type.GetType().Name}, segments={created.Count}.");
                return (affected: created.Count, ids: created.ToArray(), message: $"Created {created.Count} line-based element(s).");
            });
        }

        public Task<RevitWriteResult> CreateSurfaceBasedElementsAsync(
            [Description("ElementId of the FloorType to create.")] long floorTypeId,
            [Description("Closed boundary loops (≥3 points each, Revit internal feet); one floor per contour.")] RevitContour[] contours,
            [Description("Optional level ElementId; defaults to the first level in the document.")] long? levelId = null)
        {
            return RunInTransactionAsync("create_surface_based_elements", uidoc =>
            {
                Document doc = uidoc.Document;
                // Family documents are rejected before any type or level lookup.
                if (doc.IsFamilyDocument)
                {
                    throw new InvalidOperationException("create_surface_based_elements is not supported in family documents.");
                }

                ElementId typeId = floorTypeId.ToElementId();
                // The type is only verified here; the floor itself is created later from typeId.
                if (!(doc.GetElement(typeId) is FloorType))
                {
                    throw new InvalidOperationException($"Floor type {floorTypeId} not found.");
                }

                Level level = ResolveLevel(doc, levelId);
                var created = new List<long>();
                foreach (RevitContour contour in contours ?? Array.Empty<RevitContour>())
                {
                    // A contour with null points is treated as empty and then fails the count
                    // check below.
                    RevitPoint[] pts = contour.Points ?? Array.Empty<RevitPoint>();
                    // One short contour aborts the call and rolls back the floors already created
                    // from earlier contours.
                    if (pts.Length < 3)
                    {
                        throw new InvalidOperationException("Each surface contour needs at least 3 points.");
                    }

                    var loop = new CurveLoop();
                    // Each point is joined to the next, wrapping with modulo. For example, A,B,C
                    // gives A→B, B→C, C→A. For A,B,C,A, the last edge A→A is skipped by the check
                    // below, avoiding a zero-length line.
                    for (int i = 0; i < pts.Length; i++)
                    {
                        XYZ start = ToXyz(pts[i]);
                        XYZ end = ToXyz(pts[(i + 1) % pts.Length]);
                        if (i == pts.Length - 1 && start.IsAlmostEqualTo(end))
                        {
                            continue; // the contour repeats its first point: it is closed already
                        }

                        loop.Append(Line.CreateBound(start, end));
                    }

                    // Each floor gets a list holding exactly one loop, so every contour becomes a
                    // separate floor with no openings.
                    var floor = RevitApiAdapter.Default.CreateFloor(
                        doc,
                        new List<CurveLoop> { loop },
                        typeId,
                        level.Id);
                    created.Add(floor.Id.ToInt64());
                }

                _log.Debug($"[Tool.create_surface_based_elements] contours={created.Count}.");
                return (affected: created.Count, ids: created.ToArray(), message: $"Created {created.Count} surface-based element(s).");
            });
        }

        public Task<RevitWriteResult> ModifyElementParameterAsync(
            [Description("ElementId of the element to modify.")] long elementId,
            [Description("Parameter to set. Accepts the parameter's display name in the model's language, OR — recommended for built-in parameters on localized models — its language-independent BuiltInParameter enum identifier (e.g. ROOM_NAME, ROOM_NUMBER, ALL_MODEL_MARK, ALL_MODEL_INSTANCE_COMMENTS).")] string parameterName,
            [Description("New value (parsed to the parameter's storage type).")] string value)
        {
            return RunInTransactionAsync("modify_element_parameter", uidoc =>
            {
                Element element = uidoc.Document.GetElement(elementId.ToElementId())
                                  ?? throw new InvalidOperationException($"Element {elementId} not found.");
                _log.Debug($"modify_element_parameter input; elementId={elementId}; parameterName='{parameterName}'; category={element.Category?.Name ?? "(none)"}.");
                // Tries several lookup strategies in order; the stage string is used only for
                // logging.
                Parameter parameter = ResolveWritableParameter(element, parameterName, out string resolutionStage);
                if (parameter != null)
                {
                    // Checked before parsing, so a read-only parameter fails even when the value
                    // would be valid.
                    if (parameter.IsReadOnly)
                    {
                        throw new InvalidOperationException($"Parameter '{parameterName}' is read-only.");
                    }

                    // Parse or rejection errors thrown here are turned into a failed result, with
                    // the message, by RunInTransactionAsync.
                    SetParameter(parameter, value);
                    _log.Debug($"modify_element_parameter resolved via stage='{resolutionStage}'; elementId={elementId}; parameterName='{parameterName}'.");
                    return (affected: 1, ids: null, message: $"Set '{parameterName}' on element {elementId}.");
                }

                // Used only when no parameter matched and RevitParameterTokens counts the request
                // as a name token. A failure is logged and falls through to the not-found error
                // below, not the exception's own message.
                if (RevitParameterTokens.IsNameToken(parameterName))
                {
                    try
                    {
                        element.Name = value;
                        _log.Debug($"modify_element_parameter resolved via stage='element-name'; elementId={elementId}.");
                        return (affected: 1, ids: null, message: $"Set name to '{value}' on element {elementId}.");
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"modify_element_parameter Element.Name fallback failed; elementId={elementId}; reason={ex.Message}.");
                    }
                }

                _log.Warn($"modify_element_parameter could not resolve parameter; elementId={elementId}; parameterName='{parameterName}'.");
                // The error lists the element's parameters so the caller can retry with a valid
                // name or token.
                throw new InvalidOperationException(
                    BuildParameterNotFoundMessage(element, elementId, parameterName));
            });
        }

        public Task<RevitWriteResult> DeleteElementsAsync(
            [Description("ElementIds to delete.")] long[] elementIds)
        {
            return RunInTransactionAsync("delete_elements", uidoc =>
            {
                Document doc = uidoc.Document;
                // Ids that don't resolve to an element are dropped without error, so the reported
                // count only reflects existing elements.
                var ids = (elementIds ?? Array.Empty<long>())
                    .Select(id => id.ToElementId())
                    .Where(id => doc.GetElement(id) != null)
                    .ToList();
                // Revit returns every deleted id, including dependents, so the count can exceed
                // the input. For example, deleting a wall that hosts a door counts 2.
                ICollection<ElementId> deleted = doc.Delete(ids);
                return (affected: deleted.Count, ids: null, message: $"Deleted {deleted.Count} element(s) (including dependents).");
            });
        }

        public Task<RevitWriteResult> ColorElementsAsync(
            [Description("ElementIds to color in the active view.")] long[] elementIds,
            [Description("Red 0-255.")] int red,
            [Description("Green 0-255.")] int green,
            [Description("Blue 0-255.")] int blue)
        {
            return RunInTransactionAsync("color_elements", uidoc =>
            {
                Document doc = uidoc.Document;
                // Overrides apply only to the active view, not to the elements themselves.
                View view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
                // Clamping happens before the byte cast, which would otherwise wrap. For example,
                // 300 becomes 255 instead of 44, and -5 becomes 0.
                var color = new Color((byte)Clamp255(red), (byte)Clamp255(green), (byte)Clamp255(blue));
                var overrides = new OverrideGraphicSettings();
                // Only projection line colour and surface foreground pattern colour are set; all
                // other override settings keep their defaults.
                overrides.SetProjectionLineColor(color);
                overrides.SetSurfaceForegroundPatternColor(color);

                int colored = 0;
                foreach (long raw in elementIds ?? Array.Empty<long>())
                {
                    ElementId id = raw.ToElementId();
                    // Missing ids are skipped, so the count covers only the elements that actually
                    // got the override.
                    if (doc.GetElement(id) == null)
                    {
                        continue;
                    }

                    view.SetElementOverrides(id, overrides);
                    colored++;
                }

                return (affected: colored, ids: null, message: $"Colored {colored} element(s) in view '{view.Name}'.");
            });
        }

        /// <summary>
        /// Commits one element modification inside a Revit transaction on the executor's Revit thread.
        /// </summary>
        private Task<RevitWriteResult> RunInTransactionAsync(string toolName, Func<UIDocument, (int affected, long[] ids, string message)> mutate)
        {
            // No cancellation token is passed, so a queued mutation cannot be cancelled through
            // this call.
            return _executor.RunOnRevitAsync(
                (UIApplication app) =>
                {
                    UIDocument uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                    using (var transaction = new Transaction(uidoc.Document, toolName))
                    {
                        // The transaction is started before the closure runs, so every document
                        // change it makes belongs to this transaction.
                        transaction.Start();

                        try
                        {
                            var (affected, ids, message) = mutate(uidoc);
                            // The commit only happens after the closure returns, and the result is
                            // built only after the commit succeeds.
                            transaction.Commit();
                            _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                            return new RevitWriteResult(true, affected, message, ids);
                        }
                        catch (Exception ex)
                        {
                            // The rollback is attempted only while the transaction is still in the
                            // Started state. An exception raised after the status changed, for
                            // example by a failing commit, is logged without a rollback call.
                            if (transaction.GetStatus() == TransactionStatus.Started)
                            {
                                transaction.RollBack();
                            }

                            _log.Error($"[Tool.{toolName}] rolled back.", ex);
                            // Failures are returned rather than thrown: the Task completes
                            // normally, with a false flag, zero affected and the exception
                            // message.
                            return new RevitWriteResult(false, 0, ex.Message, null);
                        }
                    }
                },
                default(CancellationToken));
        }

        /// <summary>
        /// Stages run in order and the first hit wins: exact display name, normalized display name,
        /// BuiltInParameter enum parse, normalized enum name of each parameter, then English alias.
        /// Returns null if none match.
        /// </summary>
        private static Parameter ResolveWritableParameter(Element element, string requested, out string stage)
        {
            stage = "none";
            // A blank name resolves to nothing, leaving the caller to try the name fallback or
            // report not-found.
            if (string.IsNullOrWhiteSpace(requested))
            {
                return null;
            }

            string normalizedRequested = RevitParameterTokens.Normalize(requested);
            // An exact display-name match is tried first, before any normalized comparison.
            Parameter p = element.LookupParameter(requested);
            if (p != null)
            {
                stage = "lookup-display-name";
                return p;
            }

            foreach (Parameter candidate in element.GetOrderedParameters())
            {
                Definition definition = candidate.Definition;
                if (definition == null)
                {
                    continue;
                }

                if (RevitParameterTokens.Normalize(definition.Name) == normalizedRequested)
                {
                    stage = "display-name-ci";
                    return candidate;
                }
            }

            // Case-insensitive, so for example "room_name" resolves to ROOM_NAME; INVALID is
            // excluded so it never matches.
            if (Enum.TryParse<BuiltInParameter>(requested, ignoreCase: true, out BuiltInParameter builtInFromToken) &&
                builtInFromToken != BuiltInParameter.INVALID)
            {
                p = element.get_Parameter(builtInFromToken);
                if (p != null)
                {
                    stage = "builtin-enum-token";
                    return p;
                }
            }

            // Compares each parameter's normalized built-in enum name with the normalized request,
            // catching spellings that the plain enum parse rejects.
            foreach (Parameter candidate in element.GetOrderedParameters())
            {
                if (candidate.Definition is InternalDefinition internalDefinition &&
                    internalDefinition.BuiltInParameter != BuiltInParameter.INVALID &&
                    RevitParameterTokens.Normalize(internalDefinition.BuiltInParameter.ToString()) == normalizedRequested)
                {
                    stage = "builtin-enum-reverse";
                    return candidate;
                }
            }

            // Final stage: a name mapped through the English alias table to a built-in parameter.
            if (RevitParameterTokens.TryGetEnglishAlias(requested, out BuiltInParameter builtInEnum))
            {
                p = element.get_Parameter(builtInEnum);
                if (p != null)
                {
                    stage = "english-alias";
                    return p;
                }
            }

            return null;
        }

        private static string BuildParameterNotFoundMessage(Element element, long elementId, string parameterName)
        {
            // Builds a sorted, de-duplicated catalog in which built-in parameters carry their enum
            // token, for example "Comments [ALL_MODEL_INSTANCE_COMMENTS]".
            var available = element.GetOrderedParameters()
                .Select(p =>
                {
                    string name = p.Definition?.Name ?? "(unnamed)";
                    BuiltInParameter bip = (p.Definition as InternalDefinition)?.BuiltInParameter
                                                  ?? BuiltInParameter.INVALID;
                    return bip != BuiltInParameter.INVALID
                        ? $"{name} [{bip}]"
                        : name;
                })
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            // Caps the listing at 40 entries. For example, 55 available names yield 40 listed plus
            // "… (+15 more)".
            List<string> sample = available.Take(40).ToList();
            string suffix = available.Count > sample.Count ? $", … (+{available.Count - sample.Count} more)" : string.Empty;
            // An element without parameters reports "(none)" rather than an empty list.
            string catalog = sample.Count > 0 ? string.Join(", ", sample) + suffix : "(none)";
            return $"Parameter '{parameterName}' not found on element {elementId}. " +
                   "Pass the parameter's display name in the model's language, or its language-independent BuiltInParameter token shown in [brackets]. " +
                   "Available parameters: " + catalog + ".";
        }

        private static void SetParameter(Parameter parameter, string value)
        {
            bool set;
            // The text is parsed to the parameter's storage type using invariant culture, so "2.5"
            // parses but "2,5" throws for a double. Numbers are stored as given, without unit
            // conversion, and parse errors propagate to the transaction wrapper.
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
                    // An ElementId value is given as its numeric id in text form.
                    set = parameter.Set(long.Parse(value, CultureInfo.InvariantCulture).ToElementId());
                    break;
                default:
                    throw new InvalidOperationException($"Parameter storage type '{parameter.StorageType}' is not settable.");
            }

            // Parameter.Set signals rejection by returning false, not by throwing, so that case is
            // turned into an exception here.
            if (!set)
            {
                throw new InvalidOperationException($"Parameter '{parameter.Definition?.Name}' rejected the value '{value}'.");
            }
        }

        private static int Clamp255(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        private static XYZ ToXyz(RevitPoint point)
        {
            return new XYZ(point.X, point.Y, point.Z);
        }

        private static Level ResolveLevel(Document doc, long? levelId)
        {
            if (levelId.HasValue)
            {
                return doc.GetElement(levelId.Value.ToElementId()) as Level
                       ?? throw new InvalidOperationException($"Level {levelId.Value} not found.");
            }

            // The fallback is whichever level the collector returns first; no sorting by elevation
            // happens here.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement() as Level
                   ?? throw new InvalidOperationException("Document has no levels.");
        }
    }
}
