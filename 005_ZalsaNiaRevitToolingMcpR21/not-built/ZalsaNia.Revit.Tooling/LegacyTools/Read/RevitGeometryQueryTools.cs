/*
 * Reads geometry and quantity data for a single element, room, roof or floor from the active Revit
 * document and returns it as plain contract records. Every public method resolves the document
 * through RequireDocument inside a lambda passed to the executor, then looks up the element by its
 * long id. A missing element, or one of the wrong kind, throws InvalidOperationException. Geometry
 * walks share two recursive helpers: Accumulate totals solid counts and volume into one mutable
 * GeometryCounts, and EnumerateSolids lazily yields solids; both descend into nested geometry
 * instances. Each successful call writes one debug line to the log before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read;

/// <summary>
/// Geometry/quantity "read" family: exposes element geometry, material-based and architectural
/// quantities — compound structure, roof properties, room surface quantities, material quantities and
/// floor boundaries — as Pascal-cased, Revit-free wire models.
/// </summary>
internal sealed class RevitGeometryQueryTools
{
    /// <summary>
    /// Each tool body runs through RunOnRevitAsync, and the class keeps no document or element
    /// state between calls.
    /// </summary>
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitGeometryQueryTools(
        IRevitExecutor executor,
        IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log      = log      ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Returns a geometry summary (solid/face/edge counts, volume, bounding box) for an element's
    /// modeled geometry.
    /// </summary>
    public Task<RevitGeometrySummary> GetElementGeometryAsync(
        [System.ComponentModel.Description("ElementId of the element whose geometry to summarize.")]
        long elementId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var element = doc.GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");

            // One counter object is passed through the recursive Accumulate so that solids inside
            // nested instances add to the same totals.
            var counts = new GeometryCounts();
            // Fine detail asks for the most detailed representation, and references are not
            // computed because only counts and volume are read.
            var geometry = element.get_Geometry(new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            });
            // A null geometry leaves every count at zero and the volume at 0.0.
            if (geometry is not null)
            {
                Accumulate(geometry, counts);
            }

            // Passing null asks for the model bounding box rather than one tied to a view, and a
            // null result yields a summary without bounds.
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            RevitBoundingBox? bounds = bbox is null
                ? null
                : new RevitBoundingBox(
                    new RevitPoint(bbox.Min.X, bbox.Min.Y, bbox.Min.Z),
                    new RevitPoint(bbox.Max.X, bbox.Max.Y, bbox.Max.Z));

            _log.Debug($"[Tool.get_element_geometry] id={elementId}, solids={counts.Solids}, volume={counts.Volume}.");
            return new RevitGeometrySummary(
                counts.Solids,
                counts.Faces,
                counts.Edges,
                counts.Volume,
                bounds);
        });
    }

    /// <summary>
    /// Returns the compound structure — ordered layers with function, material and thickness — of a
    /// host element (wall/floor/ceiling/roof), read from its type's default compound structure.
    /// </summary>
    public Task<IReadOnlyList<RevitCompoundLayer>> GetCompoundStructureAsync(
        [System.ComponentModel.Description("ElementId of a host element (wall/floor/ceiling) or its type.")]
        long elementId)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitCompoundLayer>>(app =>
        {
            var doc = RequireDocument(app);
            return ReadCompoundLayers(doc, elementId, requireRoof: false);
        });
    }

    /// <summary>
    /// Returns the compound structure (ordered layers) of a roof, read from its type.
    /// </summary>
    public Task<IReadOnlyList<RevitCompoundLayer>> GetRoofCompoundStructureAsync(
        [System.ComponentModel.Description("ElementId of a roof or its type.")]
        long roofId)
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitCompoundLayer>>(app =>
        {
            var doc = RequireDocument(app);
            return ReadCompoundLayers(doc, roofId, requireRoof: true);
        });
    }

    /// <summary>
    /// Shared by both compound-structure tools; requireRoof only adds the roof check, and after it
    /// both paths read layers the same way.
    /// </summary>
    private IReadOnlyList<RevitCompoundLayer> ReadCompoundLayers(
        Document doc,
        long elementId,
        bool requireRoof)
    {
        var element = doc.GetElement(elementId.ToElementId())
            ?? throw new InvalidOperationException($"Element {elementId} not found.");

        // Accepts a roof instance, a roof type itself, or any element whose type is a roof type,
        // and rejects anything else before the structure lookup.
        if (requireRoof && !(element is RoofBase) && !(element is RoofType) && !(doc.GetElement(element.GetTypeId()) is RoofType))
        {
            throw new InvalidOperationException($"Element {elementId} is not a roof.");
        }

        // The id may name the type directly, which is itself a HostObjAttributes, or an instance,
        // whose type is tried next. A non-host element and a type without a compound structure
        // both produce the same error message.
        var attributes = element as HostObjAttributes
            ?? doc.GetElement(element.GetTypeId()) as HostObjAttributes
            ?? throw new InvalidOperationException($"Element {elementId} has no compound structure.");
        var structure = attributes.GetCompoundStructure()
            ?? throw new InvalidOperationException($"Element {elementId} has no compound structure.");

        // The layer index is its zero-based position in GetLayers order. The material name is null
        // when the layer's material id does not resolve to a Material, and Function is the enum
        // member name as text.
        var layers = structure.GetLayers()
            .Select((layer, index) => new RevitCompoundLayer(
                index,
                layer.Function.ToString(),
                (doc.GetElement(layer.MaterialId) as Material)?.Name,
                layer.Width))
            .ToList();

        _log.Debug($"[Tool.compound_structure] element={elementId}, layers={layers.Count}.");
        return layers;
    }

    /// <summary>Returns roof properties: boundary area, perimeter and level.</summary>
    public Task<RevitRoofProperties> GetRoofPropertiesAsync(
        [System.ComponentModel.Description("ElementId of the roof.")]
        long roofId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var roof = doc.GetElement(roofId.ToElementId()) as RoofBase
                ?? throw new InvalidOperationException($"Roof {roofId} not found.");

            var typeName = (doc.GetElement(roof.GetTypeId()) as ElementType)?.Name;
            // A missing computed-area parameter reports 0.0, while a missing perimeter stays null,
            // so only perimeter can be told apart as absent rather than zero.
            var area = roof.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0.0;
            var perimeter = roof.get_Parameter(BuiltInParameter.HOST_PERIMETER_COMPUTED)?.AsDouble();
            // A level is reported only when the roof has a valid level id, and InvalidElementId
            // becomes null.
            long? levelId = roof.LevelId is { } lvl && lvl != ElementId.InvalidElementId
                ? lvl.ToInt64()
                : null;

            _log.Debug($"[Tool.get_roof_properties] id={roofId}, area={area}.");
            return new RevitRoofProperties(
                roof.Id.ToInt64(),
                typeName,
                area,
                perimeter,
                levelId);
        });
    }

    /// <summary>Returns a room's wall/floor surface quantities and volume.</summary>
    public Task<RevitRoomSurfaceQuantities> GetRoomSurfaceQuantitiesAsync(
        [System.ComponentModel.Description("ElementId of the room.")]
        long roomId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            if (doc.GetElement(roomId.ToElementId()) is not Room room)
            {
                throw new InvalidOperationException($"Room {roomId} not found.");
            }

            // Wall area is perimeter times the room's unbounded height; for example, a perimeter
            // of 40 and a height of 10 give 400.
            var height = room.UnboundedHeight;
            var wallArea = room.Perimeter * height;
            _log.Debug($"[Tool.get_room_surface_quantities] id={roomId}, floor={room.Area}, wall={wallArea}.");
            // room.Area supplies both of the first two quantities.
            return new RevitRoomSurfaceQuantities(room.Area, room.Area, wallArea, room.Volume);
        });
    }

    /// <summary>Returns per-material area and volume quantities for an element.</summary>
    public Task<IReadOnlyList<RevitMaterialQuantity>> GetMaterialQuantitiesAsync(
        [System.ComponentModel.Description("ElementId of the element whose per-material quantities to compute.")]
        long elementId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var element = doc.GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");

            // GetMaterialIds(false) excludes paint materials, and GetMaterialArea is likewise
            // called without paint, so the list holds one entry per non-paint material id of the
            // element.
            var quantities = element.GetMaterialIds(false)
                .Select(materialId => new RevitMaterialQuantity(
                    MaterialId: materialId.ToInt64(),
                    MaterialName: (doc.GetElement(materialId) as Material)?.Name ?? "(unknown)",
                    Area: SafeGet(() => element.GetMaterialArea(materialId, false), 0.0),
                    Volume: SafeGet(() => element.GetMaterialVolume(materialId), 0.0)))
                .ToList();

            _log.Debug($"[Tool.get_material_quantities] id={elementId}, materials={quantities.Count}.");
            return (IReadOnlyList<RevitMaterialQuantity>)quantities;
        });
    }

    /// <summary>Returns an opening's cut area (from the opening's width/height, else area).</summary>
    public Task<double> GetOpeningAreaAsync(
        [System.ComponentModel.Description("ElementId of the opening (door/window/opening).")]
        long elementId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            var element = doc.GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");

            // Parameters are looked up by the names "Width" and "Height", first on the instance
            // and then on its type; the type lookup is skipped when the element has no type.
            var type = doc.GetElement(element.GetTypeId());
            var width = (element.LookupParameter("Width") ?? type?.LookupParameter("Width"))?.AsDouble();
            var height = (element.LookupParameter("Height") ?? type?.LookupParameter("Height"))?.AsDouble();
            // Both values must be positive for the product to be used; for example, a width of 3
            // and a height of 7 give 21. If either value is missing or zero, the computed host
            // area is used instead, and a missing host area throws.
            var area = width is > 0 && height is > 0
                ? width.Value * height.Value
                : (element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)
                    ?? throw new InvalidOperationException($"Element {elementId} has no width/height or area."))
                    .AsDouble();

            _log.Debug($"[Tool.get_opening_area] id={elementId}, area={area}.");
            return area;
        });
    }

    /// <summary>Returns a floor's top-face boundary loop(s) as closed point rings.</summary>
    public Task<IReadOnlyList<RevitContour>> GetFloorBoundaryAsync(
        [System.ComponentModel.Description("ElementId of the floor whose top-face boundary loops to return.")]
        long floorId)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            if (doc.GetElement(floorId.ToElementId()) is not Floor floor)
            {
                throw new InvalidOperationException($"Floor {floorId} not found.");
            }

            // Keeps the largest upward-facing planar face across all solids, so a floor made of
            // several solids still yields a single top face.
            PlanarFace? topFace = null;
            // Default Options are used here, unlike the Fine detail level in
            // GetElementGeometryAsync.
            foreach (var solid in EnumerateSolids(floor.get_Geometry(new Options { ComputeReferences = false })))
            {
                foreach (Face face in solid.Faces)
                {
                    // A normal Z above 0.9 admits faces tilted up to about 25.8 degrees from
                    // horizontal (acos 0.9), so mildly sloped tops still count while side and
                    // bottom faces are excluded.
                    if (face is PlanarFace planarFace && planarFace.FaceNormal.Z > 0.9
                        && (topFace is null || planarFace.Area > topFace.Area))
                    {
                        topFace = planarFace;
                    }
                }
            }
            if (topFace is null)
            {
                throw new InvalidOperationException($"Floor {floorId} has no horizontal top face.");
            }

            // Each curve loop becomes one contour holding the start point of every curve in loop
            // order. A rectangular boundary therefore gives four points, the first point is not
            // repeated at the end, and an arc contributes only its start point.
            var contours = topFace.GetEdgesAsCurveLoops()
                .Select(loop => new RevitContour(
                    loop.Select(curve => curve.GetEndPoint(0)).Select(point => new RevitPoint(point.X, point.Y, point.Z)).ToArray()))
                .ToList();
            _log.Debug($"[Tool.get_floor_boundary] id={floorId}, loops={contours.Count}.");
            return (IReadOnlyList<RevitContour>)contours;
        });
    }

    /// <summary>
    /// Mutable accumulator shared across the Accumulate recursion; every field starts at zero.
    /// </summary>
    private sealed class GeometryCounts
    {
        public int Solids;
        public int Faces;
        public int Edges;
        public double Volume;
    }

    private static void Accumulate(GeometryElement geometry, GeometryCounts counts)
    {
        foreach (var obj in geometry)
        {
            // The 1e-9 volume floor skips zero-volume solids, so they add nothing to the solid,
            // face or edge counts.
            if (obj is Solid solid && solid.Volume > 1e-9)
            {
                counts.Solids++;
                counts.Faces += solid.Faces.Size;
                counts.Edges += solid.Edges.Size;
                counts.Volume += solid.Volume;
            }
            else if (obj is GeometryInstance instance)
            {
                // Instance geometry is returned in model coordinates and may itself contain
                // further instances, hence the recursion.
                Accumulate(instance.GetInstanceGeometry(), counts);
            }
        }
    }

    /// <summary>
    /// Lazy iterator: a null geometry yields nothing, and nested instances are flattened
    /// depth-first into the same sequence.
    /// </summary>
    private static IEnumerable<Solid> EnumerateSolids(GeometryElement? geometry)
    {
        if (geometry is null)
        {
            yield break;
        }
        foreach (var obj in geometry)
        {
            // Here the filter is face count rather than volume, so a solid that has faces but
            // negligible volume is still yielded.
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                yield return solid;
            }
            else if (obj is GeometryInstance instance)
            {
                foreach (var nested in EnumerateSolids(instance.GetInstanceGeometry()))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Throws when Revit has no open document in the UI.
    /// </summary>
    private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
        => app.ActiveUIDocument?.Document
            ?? throw new InvalidOperationException("No active Revit document.");

    /// <summary>
    /// Catches every exception type and returns the fallback; it is used only for material area and
    /// volume.
    /// </summary>
    private static T SafeGet<T>(Func<T> getter, T fallback)
    {
        try
        {
            return getter();
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
