/*
 * Exposes Revit model edits (moving, rotating, copying, retyping, graphic overrides, parameter
 * writes and material lookup) as async methods that each hand a lambda to RunInTransactionAsync.
 * That helper runs the work through the injected IRevitExecutor, opens one named Transaction on
 * the active document, runs the lambda and commits. Each lambda returns an affected count, the
 * touched or created element ids and a summary, and these become a RevitWriteResult. An exception
 * thrown inside the lambda rolls the transaction back and becomes a failed result that carries the
 * exception message. Parameter values travel as invariant-culture strings, and SetParameter
 * converts them according to the parameter's storage type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Edit
{
    /// <summary>
    /// Write tools — element transforms, color overrides, parameter
    /// edits, materials. Every mutating method runs inside a single
    /// Revit Transaction with automatic rollback on failure.
    /// </summary>
    internal sealed class RevitEditTools
    {
        /// <summary>
        /// Used only by RunInTransactionAsync, through RunOnRevitAsync; the public methods reach
        /// Revit in no other way.
        /// </summary>
        private readonly IRevitExecutor _executor;
        /// <summary>
        /// Receives one Debug line for each commit and one Error line, with the exception, for each
        /// rollback.
        /// </summary>
        private readonly IAgentLog _log;

        /// <summary>
        /// Both dependencies are required, so a null one throws ArgumentNullException at
        /// construction rather than on the first tool call.
        /// </summary>
        public RevitEditTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<RevitWriteResult> MoveElementAsync(
            [Description("ElementId of the element to move.")] long elementId,
            [Description("Translation along X (feet).")] double dx,
            [Description("Translation along Y (feet).")] double dy,
            [Description("Translation along Z (feet).")] double dz)
        {
            return RunInTransactionAsync("move_element", doc =>
            {
                var id = elementId.ToElementId();
                // A missing id is rejected before the move, so the failure names the element id
                // and the rollback leaves the model untouched.
                if (doc.GetElement(id) == null)
                {
                    throw new InvalidOperationException($"Element {elementId} not found.");
                }
                // The vector is applied as given, in Revit internal feet; a zero vector still
                // reports one affected element.
                ElementTransformUtils.MoveElement(doc, id, new XYZ(dx, dy, dz));
                return (1, new[] { elementId }, $"Moved element {elementId} by ({dx}, {dy}, {dz}) ft.");
            });
        }

        /// <summary>
        /// When every axis argument keeps its default, the axis runs from the origin to (0,0,1).
        /// That is a vertical axis through the project origin, not through the element.
        /// </summary>
        public Task<RevitWriteResult> RotateElementAsync(
            [Description("ElementId of the element to rotate.")] long elementId,
            [Description("Rotation angle in radians (counter-clockwise when looking down the axis).")] double angleRadians,
            [Description("Axis start point X (feet).")] double axisX1 = 0.0,
            [Description("Axis start point Y (feet).")] double axisY1 = 0.0,
            [Description("Axis start point Z (feet).")] double axisZ1 = 0.0,
            [Description("Axis end point X (feet).")] double axisX2 = 0.0,
            [Description("Axis end point Y (feet).")] double axisY2 = 0.0,
            [Description("Axis end point Z (feet); defaults to a vertical axis.")] double axisZ2 = 1.0)
        {
            return RunInTransactionAsync("rotate_element", doc =>
            {
                var id = elementId.ToElementId();
                if (doc.GetElement(id) == null)
                {
                    throw new InvalidOperationException($"Element {elementId} not found.");
                }
                var start = new XYZ(axisX1, axisY1, axisZ1);
                var end = new XYZ(axisX2, axisY2, axisZ2);
                // Line.CreateBound cannot build a zero-length line, so coincident or nearly
                // coincident endpoints are replaced by a vertical axis through the start point.
                // For example, start = end = (5,5,5) becomes (5,5,5) to (5,5,6).
                if (start.IsAlmostEqualTo(end)) end = start + XYZ.BasisZ;
                // The angle is passed through unchanged in radians, and its sense follows the axis
                // direction, so swapping start and end reverses the rotation.
                ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(start, end), angleRadians);
                return (1, new[] { elementId }, $"Rotated element {elementId} by {angleRadians} rad.");
            });
        }

        public Task<RevitWriteResult> CopyElementsAsync(
            [Description("ElementIds to copy.")] long[] elementIds,
            [Description("Translation along X (feet).")] double dx,
            [Description("Translation along Y (feet).")] double dy,
            [Description("Translation along Z (feet).")] double dz)
        {
            return RunInTransactionAsync("copy_elements", doc =>
            {
                var ids = new List<ElementId>();
                // Every id is checked before any copy is made, so one missing id fails the call
                // without copying anything. Duplicates are not removed and reach CopyElements as
                // given.
                foreach (var id in elementIds ?? Array.Empty<long>())
                {
                    var elementId = id.ToElementId();
                    if (doc.GetElement(elementId) == null)
                    {
                        throw new InvalidOperationException($"Element {id} not found.");
                    }
                    ids.Add(elementId);
                }

                // A null or empty array ends here, inside the transaction, so it comes back as a
                // failed result instead of being thrown to the caller.
                if (ids.Count == 0)
                {
                    throw new InvalidOperationException("No element ids provided.");
                }

                // The returned ids belong to the new copies, not the sources, and their count
                // becomes the affected total.
                var copied = ElementTransformUtils
                    .CopyElements(doc, ids, new XYZ(dx, dy, dz))
                    .Select(id => id.ToInt64())
                    .ToArray();

                return (copied.Length, copied, $"Copied {copied.Length} element(s) by ({dx}, {dy}, {dz}) ft.");
            });
        }

        public Task<RevitWriteResult> ChangeElementTypeAsync(
            [Description("ElementIds whose type to change.")] long[] elementIds,
            [Description("ElementId of the target ElementType.")] long typeId)
        {
            return RunInTransactionAsync("change_element_type", doc =>
            {
                // The target is resolved first and must be an ElementType; an id that names any
                // other kind of element gives the same "not found" failure.
                var type = doc.GetElement(typeId.ToElementId()) as ElementType;
                if (type == null)
                {
                    throw new InvalidOperationException($"Element type {typeId} not found.");
                }

                var changed = new List<long>();
                // Distinct stops ChangeTypeId from being called twice on one element and stops
                // that element from being counted twice in the result.
                var unique = (elementIds ?? Array.Empty<long>()).Distinct();
                foreach (var id in unique)
                {
                    // A missing element stops the loop part way through. The rollback undoes the
                    // earlier type changes, so the call is all-or-nothing.
                    var element = doc.GetElement(id.ToElementId())
                        ?? throw new InvalidOperationException($"Element {id} not found.");
                    element.ChangeTypeId(type.Id);
                    changed.Add(id);
                }

                // Reached only when no ids were given, because every listed id either changes or
                // throws.
                if (changed.Count == 0)
                {
                    throw new InvalidOperationException("No element ids provided.");
                }

                return (changed.Count, changed.ToArray(), $"Changed type to '{type.Name}' for {changed.Count} element(s).");
            });
        }

        public Task<RevitWriteResult> OverrideElementGraphicsAsync(
            [Description("ElementIds to override in the active view.")] long[] elementIds,
            [Description("Red 0-255.")] int red,
            [Description("Green 0-255.")] int green,
            [Description("Blue 0-255.")] int blue,
            [Description("Surface/projection transparency 0-100 (0 = opaque).")] int transparency = 0,
            [Description("Render the elements halftone.")] bool halftone = false)
        {
            // Uses the UIApplication overload so it can read the active view from the active
            // UIDocument.
            return RunInTransactionAsync("override_element_graphics", app =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                var doc = uidoc.Document;
                var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");

                // Each channel is clamped before the byte cast so out-of-range input saturates
                // instead of wrapping. For example, 300 becomes 255 and -5 becomes 0, where a bare
                // cast would give 44 and 251.
                var color = new Color(
                    (byte)Clamp(red, 0, 255),
                    (byte)Clamp(green, 0, 255),
                    (byte)Clamp(blue, 0, 255));
                // One settings object is built and applied to every element, so all of them get
                // the same line colour, surface pattern colour, transparency and halftone.
                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetSurfaceForegroundPatternColor(color);
                overrides.SetSurfaceTransparency(Clamp(transparency, 0, 100));
                overrides.SetHalftone(halftone);

                var applied = 0;
                // Unlike the single-element tools, this skips missing ids silently, and applied
                // counts only elements that exist. An empty list succeeds with 0, and no ids are
                // returned.
                foreach (var id in elementIds ?? Array.Empty<long>())
                {
                    var elementId = id.ToElementId();
                    if (doc.GetElement(elementId) != null)
                    {
                        view.SetElementOverrides(elementId, overrides);
                        applied++;
                    }
                }

                return (applied, null, $"Overrode graphics for {applied} element(s) in view '{view.Name}'.");
            });
        }

        public Task<RevitWriteResult> SetTypeParametersAsync(
            [Description("ElementId of the element type to modify.")] long typeId,
            [Description("Name/value parameter assignments to apply to the type.")] RevitParameterAssignment[] parameters)
        {
            return RunInTransactionAsync("set_type_parameters", doc =>
            {
                // Any element id is accepted here, not only an ElementType, and parameters are
                // looked up on whatever element it names.
                var type = doc.GetElement(typeId.ToElementId())
                    ?? throw new InvalidOperationException($"Type {typeId} not found.");
                var assignments = parameters ?? Array.Empty<RevitParameterAssignment>();
                if (assignments.Length == 0)
                {
                    throw new InvalidOperationException("No parameter assignments provided.");
                }

                var applied = new List<string>();
                foreach (var assignment in assignments)
                {
                    // Parameters are matched by name. The first missing or read-only name throws
                    // and rolls back any assignments already applied in this call.
                    var parameter = type.LookupParameter(assignment.Name);
                    if (parameter == null)
                    {
                        throw new InvalidOperationException($"Parameter '{assignment.Name}' not found on type {typeId}.");
                    }
                    if (parameter.IsReadOnly)
                    {
                        throw new InvalidOperationException($"Parameter '{assignment.Name}' is read-only on type {typeId}.");
                    }
                    // A value that cannot be parsed for the parameter's storage type also throws,
                    // from SetParameter, and rolls back the whole batch.
                    SetParameter(parameter, assignment.Value);
                    applied.Add(assignment.Name);
                }

                return (applied.Count, null, $"Set {applied.Count} type parameter(s) on type {typeId}: {string.Join(", ", applied)}.");
            });
        }

        public Task<RevitWriteResult> BulkModifyParameterValuesAsync(
            [Description("ElementIds to modify.")] long[] elementIds,
            [Description("Name of the parameter to modify on each element.")] string parameterName,
            [Description("Operation: set | prefix | suffix | find_replace | clear.")] string operation = "set",
            [Description("Value for set/prefix/suffix operations.")] string value = null,
            [Description("Substring to find (find_replace only).")] string findText = null,
            [Description("Replacement text (find_replace only).")] string replaceText = null,
            [Description("Only modify elements whose parameter is currently empty (set/prefix/suffix).")] bool onlyEmpty = false)
        {
            return RunInTransactionAsync("bulk_modify_parameter_values", doc =>
            {
                // Argument checks sit inside the lambda, so bad input comes back as a failed
                // result carrying this message.
                if (string.IsNullOrWhiteSpace(parameterName))
                {
                    throw new InvalidOperationException("parameterName is required.");
                }

                // Normalises the operation text: null means set, and " Prefix " becomes "prefix".
                var op = (operation ?? "set").Trim().ToLowerInvariant();
                var ids = (elementIds ?? Array.Empty<long>()).Distinct().ToArray();
                if (ids.Length == 0)
                {
                    throw new InvalidOperationException("No element ids provided.");
                }

                var changed = new List<long>();
                var skipped = 0;
                foreach (var id in ids)
                {
                    var element = doc.GetElement(id.ToElementId());
                    var parameter = element?.LookupParameter(parameterName);
                    // Missing elements, missing parameters and read-only parameters are counted as
                    // skipped rather than failing the batch.
                    if (parameter == null || parameter.IsReadOnly)
                    {
                        skipped++;
                        continue;
                    }

                    // Builds the current value as text. Integers and doubles use invariant culture
                    // and the raw stored value, so a Double length is in internal units (e.g.
                    // 3.5). A valid ElementId becomes its numeric id. Strings and an invalid
                    // ElementId fall back to the display string, then the raw string, then empty.
                    var current = parameter.StorageType switch
                    {
                        StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
                        StorageType.Double => parameter.AsDouble().ToString(CultureInfo.InvariantCulture),
                        StorageType.ElementId when parameter.AsElementId() != ElementId.InvalidElementId => parameter.AsElementId().ToInt64().ToString(CultureInfo.InvariantCulture),
                        _ => parameter.AsValueString() ?? parameter.AsString() ?? string.Empty,
                    };
                    string next;
                    switch (op)
                    {
                        case "set":
                            // onlyEmpty applies only to set, prefix and suffix; find_replace and
                            // clear ignore it.
                            if (onlyEmpty && current.Length > 0) { skipped++; continue; }
                            next = value ?? string.Empty;
                            break;
                        case "prefix":
                            if (onlyEmpty && current.Length > 0) { skipped++; continue; }
                            // Prefix and suffix join text, so on a numeric parameter the result
                            // may not parse. For example, prefix "A-" on integer 3 gives "A-3",
                            // which makes SetParameter throw and rolls back the whole batch.
                            next = (value ?? string.Empty) + current;
                            break;
                        case "suffix":
                            if (onlyEmpty && current.Length > 0) { skipped++; continue; }
                            next = current + (value ?? string.Empty);
                            break;
                        case "find_replace":
                            // Contains and Replace match ordinally and case-sensitively, and
                            // Replace changes every occurrence. For example, find "L" with replace
                            // "Level " turns "L1/L2" into "Level 1/Level 2". Elements without a
                            // match are skipped.
                            if (string.IsNullOrEmpty(findText) || !current.Contains(findText))
                            {
                                skipped++;
                                continue;
                            }
                            next = current.Replace(findText, replaceText ?? string.Empty);
                            break;
                        case "clear":
                            // Writes an empty string. SetParameter stores it directly on String
                            // parameters but cannot parse it for Integer, Double or ElementId
                            // ones.
                            next = string.Empty;
                            break;
                        default:
                            // An unrecognised operation throws on the first element that reaches
                            // this switch, which fails the whole call. If every element was
                            // skipped earlier, the call instead succeeds with nothing changed.
                            throw new InvalidOperationException($"Unknown operation '{operation}'.");
                    }

                    SetParameter(parameter, next);
                    changed.Add(id);
                }

                // Only ids that were actually written are returned. skipped counts both unusable
                // elements and those filtered out by onlyEmpty or find_replace.
                return (
                    changed.Count,
                    changed.ToArray(),
                    $"Bulk '{op}' on '{parameterName}': changed {changed.Count}, skipped {skipped}.");
            });
        }

        public Task<RevitWriteResult> ColorElementAsync(
            [Description("ElementId to color in the active view.")] long elementId,
            [Description("Red 0-255.")] int red,
            [Description("Green 0-255.")] int green,
            [Description("Blue 0-255.")] int blue)
        {
            return RunInTransactionAsync("color_element", app =>
            {
                var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                var doc = uidoc.Document;
                var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");

                // Unlike OverrideElementGraphicsAsync, a missing id fails this call, and only the
                // two colours are set; transparency and halftone are not overridden.
                var id = elementId.ToElementId();
                if (doc.GetElement(id) == null)
                {
                    throw new InvalidOperationException($"Element {elementId} not found.");
                }

                var color = new Color(
                    (byte)Clamp(red, 0, 255),
                    (byte)Clamp(green, 0, 255),
                    (byte)Clamp(blue, 0, 255));
                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetSurfaceForegroundPatternColor(color);
                view.SetElementOverrides(id, overrides);
                return (1, null, $"Colored element {elementId} in view '{view.Name}'.");
            });
        }

        public Task<RevitWriteResult> CreateOrGetMaterialAsync(
            [Description("Material name to find (case-insensitive) or create.")] string name,
            [Description("Optional material class to set when creating (e.g. 'Concrete').")] string materialClass = null)
        {
            return RunInTransactionAsync("create_or_get_material", doc =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new InvalidOperationException("Material name is required.");
                }

                // Matches names across all materials, ignoring case, so "concrete" reuses
                // "Concrete" and the summary shows the stored spelling.
                var existing = new FilteredElementCollector(doc)
                    .OfClass(typeof(Material))
                    .Cast<Material>()
                    .FirstOrDefault(material => material.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    // A reused material reports 0 affected but still returns its id, and the
                    // transaction commits with no change.
                    return (0, new[] { existing.Id.ToInt64() }, $"Reused existing material '{existing.Name}' ({existing.Id.ToInt64()}).");
                }

                // Material.Create returns an ElementId, and the element is fetched back only when
                // a class has to be set. The class is never applied to a reused material.
                var created = Material.Create(doc, name);
                if (!string.IsNullOrWhiteSpace(materialClass) && doc.GetElement(created) is Material createdMaterial)
                {
                    createdMaterial.MaterialClass = materialClass;
                }
                return (1, new[] { created.ToInt64() }, $"Created material '{name}' ({created.ToInt64()}).");
            });
        }

        /// <summary>
        /// Converts text to the parameter's storage type using invariant culture, so "2.5" parses
        /// but "2,5" or "1,000" throws FormatException. Doubles are raw internal units, not display
        /// units. Parse failures propagate to RunInTransactionAsync, which rolls the transaction
        /// back.
        /// </summary>
        private static void SetParameter(Parameter parameter, string value)
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    parameter.Set(value);
                    break;
                case StorageType.Integer:
                    parameter.Set(int.Parse(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.Double:
                    parameter.Set(double.Parse(value, CultureInfo.InvariantCulture));
                    break;
                case StorageType.ElementId:
                    // The text is read as a 64-bit id and converted with ToElementId, the same
                    // conversion used for the tool arguments.
                    parameter.Set(long.Parse(value, CultureInfo.InvariantCulture).ToElementId());
                    break;
                default:
                    // StorageType.None, and any storage type not listed above, has no setter here.
                    throw new InvalidOperationException(
                        $"Parameter storage type '{parameter.StorageType}' is not settable.");
            }
        }

        /// <summary>
        /// Caps at max first, then raises to min. For example, Clamp(150, 0, 100) gives 100 and
        /// Clamp(-3, 0, 255) gives 0.
        /// </summary>
        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Adapter for tools that need only the model. It resolves the active UIDocument's Document
        /// and passes it to the mutation, which runs inside the transaction opened by the overload
        /// below.
        /// </summary>
        private Task<RevitWriteResult> RunInTransactionAsync(
            string toolName,
            Func<Document, (int Affected, long[] ElementIds, string Summary)> mutate)
        {
            return RunInTransactionAsync(toolName, app =>
            {
                // Reads the same active document that the outer overload opened the transaction
                // on, so the mutation and the transaction act on one document.
                var doc = app.ActiveUIDocument?.Document
                    ?? throw new InvalidOperationException("No active Revit document.");
                return mutate(doc);
            });
        }

        /// <summary>
        /// Core write path. The whole body runs through the executor, and the transaction is named
        /// after toolName, so each edit shows under that name in Revit's undo history.
        /// </summary>
        private Task<RevitWriteResult> RunInTransactionAsync(
            string toolName,
            Func<UIApplication, (int Affected, long[] ElementIds, string Summary)> mutate)
        {
            return _executor.RunOnRevitAsync(app =>
            {
                // The transaction needs a document before mutate runs, so a missing document
                // throws here, outside the try block, and is not turned into a failed result by
                // this method.
                var doc = (app.ActiveUIDocument
                    ?? throw new InvalidOperationException("No active Revit document.")).Document;

                using (var tx = new Transaction(doc, toolName))
                {
                    tx.Start();
                    try
                    {
                        var (affected, ids, summary) = mutate(app);
                        // A commit that Revit itself rolls back is turned into an exception, so it
                        // follows the same failure path as an error inside mutate.
                        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the transaction during commit.");
                        _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                        return new RevitWriteResult(true, affected, summary, ids);
                    }
                    catch (Exception ex)
                    {
                        // Only a transaction still in the Started state is rolled back. After a
                        // failed commit the transaction has already ended, so RollBack is skipped.
                        if (tx.GetStatus() == TransactionStatus.Started)
                        {
                            tx.RollBack();
                        }
                        _log.Error($"[Tool.{toolName}] rolled back.", ex);
                        // Failures report 0 affected, null ids and the exception message as the
                        // summary; the exception object itself goes only to the log.
                        return new RevitWriteResult(false, 0, ex.Message, null);
                    }
                }
            });
        }
    }
}
