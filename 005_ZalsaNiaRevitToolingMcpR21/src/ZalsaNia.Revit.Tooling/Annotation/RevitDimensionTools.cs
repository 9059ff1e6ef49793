/*
 * Turns a JSON batch of dimension requests into linear dimensions in a Revit document and reports
 * the ids it created. InvokeAsync reads the arguments and checks every request before any Revit
 * work starts. It then passes CreateDimensions to the transaction runner and serializes the
 * summary that comes back. For each request, CreateDimensions resolves a view, takes the line
 * direction from the two points and asks FindReference for one reference per element. That
 * direction decides which family centre plane or planar face is picked.
 * FindBestPlanarFaceReference uses EnumerateSolids to reach solids nested inside instance
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;
using ZalsaNia.Revit.Tooling.Transactions;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.Annotation;

/// <summary>
/// One requested dimension. The nullable members are checked by ValidateRequests, and
/// CreateDimensions relies on that check for its null-forgiving reads. Coordinates are in Revit
/// internal feet.
/// </summary>
public sealed class RevitDimensionCreationRequest
{
    public RevitPoint? StartPoint { get; set; }
    public RevitPoint? EndPoint { get; set; }
    public long[]? ElementIds { get; set; }
    public long? DimensionStyleId { get; set; }
    public long? ViewId { get; set; }
}

/// <summary>
/// ReferenceCount is the size of the reference array the dimension was built from, which is one
/// entry per requested element id.
/// </summary>
public sealed record RevitCreatedDimensionResult(
    [property: JsonProperty("dimensionId")] long DimensionId,
    [property: JsonProperty("viewId")] long ViewId,
    [property: JsonProperty("referenceCount")] int ReferenceCount);

public sealed record RevitCreateDimensionsResult(
    [property: JsonProperty("createdCount")] int CreatedCount,
    [property: JsonProperty("dimensions")] IReadOnlyList<RevitCreatedDimensionResult> Dimensions);

public static class RevitDimensionTools
{
    /// <summary>
    /// Upper bound on requests per call, enforced in ValidateRequests; the error text there repeats
    /// the literal 100.
    /// </summary>
    private const int MaximumBatchSize = 100;

    /// <summary>
    /// The schema requires a single "dimensions" array whose items follow DimensionRequestSchema.
    /// The capabilities are passed into the definition unchanged.
    /// </summary>
    public static RevitToolDefinition CreateDimensions(
        IReadOnlyDictionary<string, string> capabilities) =>
        new(
            "create_dimensions",
            "Create linear dimensions atomically from explicit element ids and dimension lines. Coordinates use Revit internal feet; no nearby-element guessing is performed.",
            RevitToolSchemas.FromParameters([new RevitToolSchemas.SchemaProperty("dimensions", RevitToolSchemas.ArrayOf(DimensionRequestSchema()), true)]),
            RevitToolRegistry.ToolVersion,
            capabilities,
            InvokeAsync);

    private static async Task<string> InvokeAsync(RevitToolInvocationContext context)
    {
        var arguments = RevitToolJson.ReadArguments<CreateDimensionsArguments>(context.ToolName, context.ArgumentsJson, context.Log);
        // Runs outside the try block, so argument errors reach the caller without the error log
        // below and before any transaction work is started.
        ValidateRequests(arguments.Dimensions);
        try
        {
            var result = await RevitTransactionRunner.RunAsync(
                context.Executor,
                context.Log,
                context.ToolName,
                "ELTENO MCP: Create dimensions",
                document => CreateDimensions(document, arguments.Dimensions),
                value => value.CreatedCount,
                context.CancellationToken).ConfigureAwait(false);
            return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
        }
        catch (Exception exception)
        {
            context.Log.Error($"[Tool.{context.ToolName}] Dimension creation failed.", exception);
            // A bare throw rethrows the original exception with its stack trace after logging.
            throw;
        }
    }

    private static RevitCreateDimensionsResult CreateDimensions(
        Document document,
        IReadOnlyList<RevitDimensionCreationRequest> requests)
    {
        var created = new List<RevitCreatedDimensionResult>(requests.Count);
        foreach (var request in requests)
        {
            var view = ResolveView(document, request.ViewId);
            // The null-forgiving reads are sound only because ValidateRequests rejected requests
            // missing either point or having fewer than two ids.
            var start = ToXyz(request.StartPoint!);
            var end = ToXyz(request.EndPoint!);
            // Unit vector from start to end. ValidateRequests already rejected points closer than
            // 1e-6 feet, so normalizing never sees a zero-length vector.
            var direction = (end - start).Normalize();
            var references = new ReferenceArray();
            foreach (var elementId in request.ElementIds!)
            {
                var element = document.GetElement(elementId.ToElementId())
                    ?? throw new InvalidOperationException("A requested dimension element was not found.");
                // FindReference always falls back to a whole-element Reference, so each id adds
                // exactly one entry.
                references.Append(FindReference(document, element, view, direction));
            }
            if (references.Size < 2)
                throw new InvalidOperationException("At least two valid references are required for a dimension.");
            var dimension = document.Create.NewDimension(view, Line.CreateBound(start, end), references)
                ?? throw new InvalidOperationException("Revit did not create the requested dimension.");
            // The style is applied after creation, so a dimensionStyleId that is not a
            // DimensionType fails only once the dimension already exists in the document.
            if (request.DimensionStyleId.HasValue)
            {
                var type = document.GetElement(request.DimensionStyleId.Value.ToElementId()) as DimensionType
                    ?? throw new InvalidOperationException("dimensionStyleId does not identify a DimensionType.");
                dimension.DimensionType = type;
            }
            created.Add(new RevitCreatedDimensionResult(dimension.Id.ToInt64(), view.Id.ToInt64(), references.Size));
        }
        return new RevitCreateDimensionsResult(created.Count, created);
    }

    private static View ResolveView(Document document, long? viewId)
    {
        // A null id falls back to the active view. An id whose element is not a View turns into
        // null through the as-cast and is reported as not found.
        var view = viewId is null
            ? document.ActiveView
            : document.GetElement(viewId.Value.ToElementId()) as View;
        if (view is null)
            throw new InvalidOperationException("The requested dimension view was not found.");
        // Templates, 3D views, schedules, sheets, browsers, reports and internal views are refused
        // before any reference lookup.
        if (view.IsTemplate || view.ViewType is ViewType.ThreeD or ViewType.Schedule or ViewType.DrawingSheet or ViewType.ProjectBrowser or ViewType.Report or ViewType.SystemBrowser or ViewType.Internal)
            throw new InvalidOperationException("The requested view does not support linear dimensions.");
        return view;
    }

    private static Reference FindReference(Document document, Element element, View view, XYZ dimensionDirection)
    {
        // Order of preference: walls try a facing planar face, family instances try a centre
        // reference plane then a face, and grids and reference planes use the element itself. Each
        // path ends with a whole-element Reference, so this never returns null.
        if (element is Wall wall)
            return FindBestPlanarFaceReference(wall, view, dimensionDirection) ?? new Reference(wall);
        if (element is FamilyInstance familyInstance)
            return FindFamilyReference(familyInstance, dimensionDirection) ?? FindBestPlanarFaceReference(familyInstance, view, dimensionDirection) ?? new Reference(familyInstance);
        if (element is Grid or ReferencePlane)
            return new Reference(element);
        return FindBestPlanarFaceReference(element, view, dimensionDirection) ?? new Reference(element);
    }

    private static Reference? FindFamilyReference(FamilyInstance familyInstance, XYZ dimensionDirection)
    {
        // The centre plane crossing the dimension line: left/right across the family's x axis, else front/back.
        var type = Math.Abs(familyInstance.HandOrientation.DotProduct(dimensionDirection)) >= Math.Abs(familyInstance.FacingOrientation.DotProduct(dimensionDirection))
            ? FamilyInstanceReferenceType.CenterLeftRight
            : FamilyInstanceReferenceType.CenterFrontBack;
        // Returns null when the family defines no reference of that kind, which lets the caller
        // try faces next.
        return familyInstance.GetReferences(type).FirstOrDefault();
    }

    private static Reference? FindBestPlanarFaceReference(Element element, View view, XYZ dimensionDirection)
    {
        // ComputeReferences is required for face.Reference to be populated. Passing the view
        // limits the geometry to what that view shows.
        var geometry = element.get_Geometry(new Options
        {
            ComputeReferences = true,
            IncludeNonVisibleObjects = false,
            View = view
        });
        if (geometry is null)
            return null;
        Reference? best = null;
        var bestScore = 0.0;
        foreach (var solid in EnumerateSolids(geometry))
        {
            foreach (Face face in solid.Faces)
            {
                if (face is not PlanarFace planar || face.Reference is null)
                    continue;
                // The score is the absolute cosine between the face normal and the line, so both
                // opposite faces of a wall score the same. The strict comparison keeps the first
                // face found among equal scores.
                var score = Math.Abs(planar.FaceNormal.DotProduct(dimensionDirection));
                if (score <= bestScore)
                    continue;
                bestScore = score;
                best = planar.Reference;
            }
        }
        // Accepts only faces within 60 degrees of the line. A normal at 45 degrees scores about
        // 0.707 and is kept; one at 70 degrees scores about 0.342 and yields null. A face parallel
        // to the line scores 0 and is never picked, because bestScore starts at 0.
        return bestScore > 0.5 ? best : null;
    }

    private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
    {
        foreach (var item in geometry)
        {
            // Skips solids with no faces. Instance geometry is walked one level deep, so solids
            // nested more deeply are not yielded.
            if (item is Solid solid && solid.Faces is { Size: > 0 })
                yield return solid;
            if (item is not GeometryInstance instance)
                continue;
            foreach (var nested in instance.GetInstanceGeometry())
            {
                if (nested is Solid nestedSolid && nestedSolid.Faces is { Size: > 0 })
                    yield return nestedSolid;
            }
        }
    }

    private static void ValidateRequests(IReadOnlyList<RevitDimensionCreationRequest> requests)
    {
        // The property pattern also rejects a null list, which is what a missing "dimensions"
        // argument leaves in CreateDimensionsArguments.
        if (requests is not { Count: > 0 and <= MaximumBatchSize })
            throw new ArgumentException("dimensions must contain between 1 and 100 items.", "dimensions");
        foreach (var request in requests)
        {
            if (request.StartPoint is null || request.EndPoint is null)
                throw new ArgumentException("Every dimension requires startPoint and endPoint.", "dimensions");
            var dx = request.EndPoint.X - request.StartPoint.X;
            var dy = request.EndPoint.Y - request.StartPoint.Y;
            var dz = request.EndPoint.Z - request.StartPoint.Z;
            // Compares squared length to avoid a square root. 1e-12 squared means a length under
            // 1e-6 feet; for example (0,0,0) to (0,0,1e-7) gives 1e-14 and is rejected.
            if (dx * dx + dy * dy + dz * dz < 1e-12)
                throw new ArgumentException("Dimension line startPoint and endPoint must differ.", "dimensions");
            if (request.ElementIds is not { Length: >= 2 })
                throw new ArgumentException("Every dimension requires at least two elementIds.", "dimensions");
            // Duplicate ids would reference the same element twice, so any repeat fails the whole
            // batch.
            if (request.ElementIds.Distinct().Count() != request.ElementIds.Length)
                throw new ArgumentException("Dimension elementIds must be distinct.", "dimensions");
        }
    }

    private static XYZ ToXyz(RevitPoint point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Mirrors the request: both points and elementIds are required, while style and view are
    /// optional.
    /// </summary>
    private static JObject DimensionRequestSchema() => RevitToolSchemas.CreateObject(
    [
        new RevitToolSchemas.SchemaProperty("startPoint", RevitToolSchemas.PointSchema("Dimension line start point in Revit internal feet."), true),
        new RevitToolSchemas.SchemaProperty("endPoint", RevitToolSchemas.PointSchema("Dimension line end point in Revit internal feet."), true),
        new RevitToolSchemas.SchemaProperty("elementIds", RevitToolSchemas.ArrayOf(RevitToolSchemas.Integer("ElementId to reference.")), true),
        new RevitToolSchemas.SchemaProperty("dimensionStyleId", RevitToolSchemas.Integer("Optional DimensionType ElementId."), false),
        new RevitToolSchemas.SchemaProperty("viewId", RevitToolSchemas.Integer("Optional target View ElementId; defaults to active view."), false)
    ]);

    /// <summary>
    /// Target type for the raw JSON arguments. Dimensions stays null when the key is absent and is
    /// caught in ValidateRequests.
    /// </summary>
    private sealed class CreateDimensionsArguments
    {
        public List<RevitDimensionCreationRequest>? Dimensions { get; set; }
    }
}
