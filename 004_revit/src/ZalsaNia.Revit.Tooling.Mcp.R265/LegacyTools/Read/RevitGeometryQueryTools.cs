/*
 * Answers read-only geometry and material queries about single elements of the active Revit
 * document for the agent tool layer. Each public method hands a lambda to the executor's
 * RunOnRevitAsync, resolves the active document through RequireDocument, looks up the element by
 * id, reads Revit API values and logs a debug line before returning a contract record. A missing
 * document, a missing element or the wrong kind of element surfaces as an
 * InvalidOperationException thrown inside that lambda. The two compound-structure methods share
 * ReadCompoundLayers, while the summary and floor-boundary methods walk the geometry tree through
 * Accumulate and EnumerateSolids respectively.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Geometry и compound-structure queries для AI agent: solid/geometry summary,
    /// materialовые layers wall/floor/ceiling/roof, roof properties, опенинг area, floor boundary,
    /// computed room surfaces и per-material abs quantities. Все 8 public tool'ов = единичные Revit
    /// reads (без transaction). Никакого synthetic preview — только Revit API reads “как есть”.
    /// </summary>
    internal sealed class RevitGeometryQueryTools
    {
        /// <summary>
        /// Runs each query body on the Revit side and returns its result as a Task; every public
        /// method routes through it.
        /// </summary>
        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        /// <summary>
        /// Both dependencies are required; passing null for either throws ArgumentNullException
        /// before any query can run.
        /// </summary>
        public RevitGeometryQueryTools(IRevitExecutor executor, IAgentLog log)
        {
            this._executor = executor ?? throw new ArgumentNullException(nameof(executor));
            this._log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Summarizes solid, face and edge counts, total volume and the bounding box; the Fine
        /// detail level makes the counts come from the most detailed representation, and references
        /// are not computed because only counts are read.
        /// </summary>
        public Task<RevitGeometrySummary> GetElementGeometryAsync(
            [Description("ElementId of the element whose geometry to summarize.")] long elementId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                var element = doc.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException($"Element {elementId} not found.");

                var counts = new GeometryCounts();
                var geometry = element.get_Geometry(new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine,
                });
                // get_Geometry can return null, in which case every count and the volume stay at
                // zero.
                if (geometry is not null)
                {
                    Accumulate(geometry, counts);
                }

                // A null view asks for the model bounding box; an element without one gets a null
                // bbox in the summary.
                var box = element.get_BoundingBox(null);
                var bbox = box is null
                    ? null
                    : new RevitBoundingBox(
                        new RevitPoint(box.Min.X, box.Min.Y, box.Min.Z),
                        new RevitPoint(box.Max.X, box.Max.Y, box.Max.Z));

                this._log.Debug($"[Tool.get_element_geometry] id={elementId}, solids={counts.Solids}, volume={counts.Volume}.");
                return new RevitGeometrySummary(counts.Solids, counts.Faces, counts.Edges, counts.Volume, bbox);
            });

        /// <summary>
        /// Shares the layer reader with the roof variant but skips its roof check, so walls,
        /// floors, ceilings or their types are accepted.
        /// </summary>
        public Task<IReadOnlyList<RevitCompoundLayer>> GetCompoundStructureAsync(
            [Description("ElementId of a host element (wall/floor/ceiling) or its type.")] long elementId)
            => this._executor.RunOnRevitAsync<IReadOnlyList<RevitCompoundLayer>>(
                app => this.ReadCompoundLayers(RequireDocument(app), elementId, requireRoof: false));

        /// <summary>
        /// The roof variant rejects anything that is not a roof instance, a roof type or an element
        /// whose type is a roof type.
        /// </summary>
        public Task<IReadOnlyList<RevitCompoundLayer>> GetRoofCompoundStructureAsync(
            [Description("ElementId of a roof or its type.")] long roofId)
            => this._executor.RunOnRevitAsync<IReadOnlyList<RevitCompoundLayer>>(
                app => this.ReadCompoundLayers(RequireDocument(app), roofId, requireRoof: true));

        public Task<RevitRoofProperties> GetRoofPropertiesAsync(
            [Description("ElementId of the roof.")] long roofId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                // Only RoofBase instances pass the cast; an element of another class is reported
                // as not found, just like a missing id.
                var roof = doc.GetElement(roofId.ToElementId()) as RoofBase
                    ?? throw new InvalidOperationException($"Roof {roofId} not found.");
                var type = doc.GetElement(roof.GetTypeId()) as ElementType;
                var typeName = type?.Name;

                // Area falls back to 0 when the computed host-area parameter is absent, while
                // slope stays null, so a missing slope can be told apart from a zero one.
                var area = roof.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d;
                var slope = roof.get_Parameter(BuiltInParameter.ROOF_SLOPE)?.AsDouble();
                var rawLevelId = roof.LevelId;
                // Both a null level id and InvalidElementId map to a null level in the result.
                long? levelId = rawLevelId is null || rawLevelId == ElementId.InvalidElementId
                    ? null
                    : rawLevelId.ToInt64();

                this._log.Debug($"[Tool.get_roof_properties] id={roofId}, area={area}.");
                return new RevitRoofProperties(roof.Id.ToInt64(), typeName, area, slope, levelId);
            });

        public Task<RevitRoomSurfaceQuantities> GetRoomSurfaceQuantitiesAsync(
            [Description("ElementId of the room.")] long roomId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                var room = doc.GetElement(roomId.ToElementId()) as Autodesk.Revit.DB.Architecture.Room
                    ?? throw new InvalidOperationException($"Room {roomId} not found.");

                // Height comes from the room's unbounded height.
                var height = room.UnboundedHeight;
                // Wall area is perimeter times height; for example a 40 ft perimeter with a 9 ft
                // unbounded height gives 360 square feet, in Revit internal units.
                var floorArea = room.Area;
                var wallArea = room.Perimeter * height;

                this._log.Debug(
                    $"[Tool.get_room_surface_quantities] id={roomId}, floor={floorArea}, wall={wallArea}.");
                // Floor area is passed for both of the first two fields of the result.
                return new RevitRoomSurfaceQuantities(floorArea, floorArea, wallArea, room.Volume);
            });

        public Task<IReadOnlyList<RevitMaterialQuantity>> GetMaterialQuantitiesAsync(
            [Description("ElementId of the element whose per-material quantities to compute.")] long elementId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                var element = doc.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException($"Element {elementId} not found.");

                // false leaves paint materials out, so only the element's own materials are
                // listed; an element with none yields an empty list.
                var materialIds = element.GetMaterialIds(false);
                // Each area and volume call goes through SafeGet, so a material Revit cannot
                // measure reports 0 instead of failing the whole query; an id that does not
                // resolve to a Material is named (unknown).
                var quantities = materialIds.Select(materialId => new RevitMaterialQuantity(
                        materialId.ToInt64(),
                        (doc.GetElement(materialId) as Material)?.Name ?? "(unknown)",
                        SafeGet(() => element.GetMaterialArea(materialId, false), 0d),
                        SafeGet(() => element.GetMaterialVolume(materialId), 0d)))
                    .ToList();

                this._log.Debug($"[Tool.get_material_quantities] id={elementId}, materials={quantities.Count}.");
                return (IReadOnlyList<RevitMaterialQuantity>)quantities;
            });

        public Task<double> GetOpeningAreaAsync(
            [Description("ElementId of the opening (door/window/opening).")] long elementId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                var element = doc.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException($"Element {elementId} not found.");

                // Family instances expose Width/Height parameters, or their type does; that is the host opening size.
                var type = doc.GetElement(element.GetTypeId());
                // The instance parameter wins over the type's; when both lack it, the value is
                // null.
                var width = (element.LookupParameter("Width") ?? type?.LookupParameter("Width"))?.AsDouble();
                var height = (element.LookupParameter("Height") ?? type?.LookupParameter("Height"))?.AsDouble();
                // Both dimensions must be positive to use width times height, for example 3 ft by
                // 7 ft gives 21 square feet; otherwise the computed host-area parameter is used,
                // and if that is absent too the call throws.
                var area = width is > 0d && height is > 0d
                    ? width.Value * height.Value
                    : (element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)
                          ?? throw new InvalidOperationException($"Element {elementId} has no width/height or area.")).AsDouble();

                this._log.Debug($"[Tool.get_opening_area] id={elementId}, area={area}.");
                return area;
            });

        public Task<IReadOnlyList<RevitContour>> GetFloorBoundaryAsync(
            [Description("ElementId of the floor whose top-face boundary loops to return.")] long floorId)
            => this._executor.RunOnRevitAsync(app =>
            {
                var doc = RequireDocument(app);
                if (doc.GetElement(floorId.ToElementId()) is not Floor floor)
                {
                    throw new InvalidOperationException($"Floor {floorId} not found.");
                }

                // The floor's top face: the planar face with the greatest area among the element's
                // solids whose normal faces up (+Z). Floors can have multiple solids (slab), so we
                // scan all solids rather than just the first one.
                PlanarFace? topFace = null;
                // References are off because only face normals, areas and edges are read.
                foreach (var solid in EnumerateSolids(floor.get_Geometry(new Options
                {
                    ComputeReferences = false,
                })))
                {
                    foreach (var face in solid.Faces)
                    {
                        // A threshold of 0.9 on the unit normal's Z accepts faces tilted up to
                        // about 26 degrees from horizontal.
                        if (face is PlanarFace planar && planar.FaceNormal.Z > 0.9
                            && (topFace is null || planar.Area > topFace.Area))
                        {
                            topFace = planar;
                        }
                    }
                }

                if (topFace is null)
                {
                    throw new InvalidOperationException($"Floor {floorId} has no horizontal top face.");
                }

                // Each loop becomes a contour of its curves' start points, so a rectangle of four
                // lines yields four corners without repeating the first, and an arc contributes
                // only its start point.
                var loops = topFace.GetEdgesAsCurveLoops()
                    .Select(loop => new RevitContour(
                        loop.Select(curve => curve.GetEndPoint(0))
                            .Select(point => new RevitPoint(point.X, point.Y, point.Z))
                            .ToArray()))
                    .ToList();

                this._log.Debug($"[Tool.get_floor_boundary] id={floorId}, loops={loops.Count}.");
                return (IReadOnlyList<RevitContour>)loops;
            });

        /// <summary>
        /// Finds the HostObjAttributes that carries the compound structure and maps the layers in
        /// GetLayers order to their position, function name, material name (null when the id does
        /// not resolve to a Material) and width. A missing element, a missing host type or a null
        /// compound structure each throw.
        /// </summary>
        private IReadOnlyList<RevitCompoundLayer> ReadCompoundLayers(Document doc, long elementId, bool requireRoof)
        {
            var element = doc.GetElement(elementId.ToElementId())
                ?? throw new InvalidOperationException($"Element {elementId} not found.");

            if (requireRoof && element is not RoofBase && element is not RoofType && doc.GetElement(element.GetTypeId()) is not RoofType)
            {
                throw new InvalidOperationException($"Element {elementId} is not a roof.");
            }

            // An instance exposes the structure directly; a type exposes it via its wall/floor/roof type.
            var hostAttributes = element as HostObjAttributes ?? doc.GetElement(element.GetTypeId()) as HostObjAttributes
                ?? throw new InvalidOperationException($"Element {elementId} has no compound structure.");
            var compound = hostAttributes.GetCompoundStructure()
                ?? throw new InvalidOperationException($"Element {elementId} has no compound structure.");

            // Width stays in Revit internal units, and Function is written out as its enum member
            // name.
            var layers = compound.GetLayers()
                .Select((layer, index) => new RevitCompoundLayer(
                    index,
                    layer.Function.ToString(),
                    (doc.GetElement(layer.MaterialId) as Material)?.Name,
                    layer.Width))
                .ToList();

            this._log.Debug($"[Tool.compound_structure] element={elementId}, layers={layers.Count}.");
            return layers;
        }

        /// <summary>
        /// Walks the geometry tree depth first, adding to the shared counts; each GeometryInstance
        /// recurses into its instance geometry, so nested family geometry is counted too.
        /// </summary>
        private static void Accumulate(GeometryElement geometry, GeometryCounts counts)
        {
            foreach (var obj in geometry)
            {
                switch (obj)
                {
                    // Solids with volume at or below 1e-9 are skipped, which drops empty solids;
                    // curves, meshes and any other objects fall through the switch uncounted.
                    case Solid solid when solid.Volume > 1e-9:
                        counts.Solids++;
                        counts.Faces += solid.Faces.Size;
                        counts.Edges += solid.Edges.Size;
                        counts.Volume += solid.Volume;
                        break;
                    case GeometryInstance instance:
                        Accumulate(instance.GetInstanceGeometry(), counts);
                        break;
                }
            }
        }

        // Flattens an element's geometry tree (GeometryInstances) down to the non-empty solids.
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement? geometry)
        {
            if (geometry is null)
            {
                yield break;
            }

            foreach (var obj in geometry)
            {
                // Unlike Accumulate, a solid counts as empty here by face count rather than by
                // volume.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    yield return solid;
                    continue;
                }

                if (obj is GeometryInstance instance)
                {
                    foreach (var nested in EnumerateSolids(instance.GetInstanceGeometry()))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>
        /// Only the document of the active UI document is queried; with no document open, every
        /// tool fails with this exception.
        /// </summary>
        private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
            => (app.ActiveUIDocument?.Document)
               ?? throw new InvalidOperationException("No active Revit document.");

        // Some computed parameters (material area/volume) throw for unsupported combinations;
        // callers want a fallback value, not an exception.
        private static T SafeGet<T>(Func<T> getter, T fallback)
        {
            // Any exception type raised by the getter yields the fallback.
            try { return getter(); } catch { return fallback; }
        }

        /// <summary>
        /// Mutable totals shared by the recursive Accumulate calls for a single summary; each query
        /// creates a fresh instance.
        /// </summary>
        private sealed class GeometryCounts
        {
            public int Solids;
            public int Faces;
            public int Edges;
            public double Volume;
        }
    }
}
