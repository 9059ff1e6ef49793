/*
 * Creates Revit elements such as levels, grids, rooms, views, ceilings, roofs, beams, model lines
 * and room separation lines, and reports each outcome as a RevitWriteResult. Each public method
 * wraps its creation logic in a lambda that returns an (affected, ids, message) tuple and hands it
 * to RunInTransactionAsync. The Document overload resolves the active document and delegates to
 * the UIApplication overload. That overload runs on Revit through the executor, opens a
 * transaction named after the tool, commits on success and rolls back on any exception. Helper
 * methods turn RevitContour point lists into line loops, and the injected executor and log are the
 * only shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ZalsaNia.Revit.Tooling.Compatibility;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Create;

/// <summary>
/// Geometry-creation MCP tools (levels, grids, rooms, views, ceilings, roofs, structure, lines), each running inside a Revit transaction on the main thread.
/// </summary>
internal sealed class RevitCreateTools
{
    /// <summary>
    /// Every mutation goes through this executor, so each tool's Revit work runs wherever
    /// RunOnRevitAsync schedules it.
    /// </summary>
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    /// <summary>Creates the tools focused on geometry/view creation.</summary>
    public RevitCreateTools(IRevitExecutor executor, IAgentLog log)
    {
        // Null dependencies fail at construction rather than on the first tool call.
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Creates a level at an elevation.</summary>
    public Task<RevitWriteResult> CreateLevelAsync(
        [Description("Elevation in Revit internal feet.")] double elevation,
        [Description("Optional level name (must be unique).")] string? name = null)
    {
        // The elevation is passed to Level.Create unchanged, so it must already be in internal
        // feet.
        return RunInTransactionAsync("create_level", doc =>
        {
            var level = Level.Create(doc, elevation);
            // A naming failure such as a duplicate name throws inside the transaction, so the
            // runner rolls back the new level as well and reports ok=false.
            TrySetName(() => level.Name = name!, name);
            return (1, new[] { level.Id.ToInt64() }, $"Created level at {elevation} ft.");
        });
    }

    /// <summary>Creates a grid line between two points.</summary>
    public Task<RevitWriteResult> CreateGridAsync(
        [Description("Start point X (feet).")] double x1,
        [Description("Start point Y (feet).")] double y1,
        [Description("End point X (feet).")] double x2,
        [Description("End point Y (feet).")] double y2,
        [Description("Optional grid name (must be unique).")] string? name = null)
    {
        return RunInTransactionAsync("create_grid", doc =>
        {
            // Both endpoints are forced to Z = 0. If they coincide, the line cannot be created and
            // the call fails through the runner.
            var line = Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0));
            var grid = Grid.Create(doc, line);
            TrySetName(() => grid.Name = name!, name);
            return (1, new[] { grid.Id.ToInt64() }, "Created grid.");
        });
    }

    /// <summary>Creates a room at a point on a level.</summary>
    public Task<RevitWriteResult> CreateRoomAsync(
        [Description("ElementId of the level to place the room on.")] long levelId,
        [Description("Room location X (feet).")] double x,
        [Description("Room location Y (feet).")] double y)
    {
        return RunInTransactionAsync("create_room", doc =>
        {
            // A valid id that points to something other than a Level yields null from the cast and
            // is reported as not found.
            var level = doc.GetElement(levelId.ToElementId()) as Level
                        ?? throw new InvalidOperationException($"Level {levelId} not found.");
            // The room is placed at a plan UV point on the level, and a null result from NewRoom
            // becomes a failure.
            var room = doc.Create.NewRoom(level, new UV(x, y))
                       ?? throw new InvalidOperationException("Failed to create room (point may not be enclosed).");
            return (1, new[] { room.Id.ToInt64() }, $"Created room {room.Id.ToInt64()} on level '{level.Name}'.");
        });
    }

    /// <summary>Creates an isometric 3D view.</summary>
    public Task<RevitWriteResult> Create3DViewAsync(
        [Description("Optional view name (must be unique).")] string? name = null)
    {
        return RunInTransactionAsync("create_3d_view", doc =>
        {
            // Uses the first 3D ViewFamilyType in collector order, with no further preference.
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                          .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
                       ?? throw new InvalidOperationException("No 3D ViewFamilyType available.");
            var view = View3D.CreateIsometric(doc, type.Id);
            TrySetName(() => view.Name = name!, name);
            return (1, new[] { view.Id.ToInt64() }, "Created 3D view.");
        });
    }

    /// <summary>Creates a ceiling from a closed boundary loop.</summary>
    public Task<RevitWriteResult> CreateCeilingAsync(
        [Description("Closed boundary loop (≥3 points, feet).")] RevitContour contour,
        [Description("ElementId of the level.")] long levelId,
        [Description("Optional CeilingType ElementId; defaults to the first ceiling type.")] long? ceilingTypeId = null)
    {
        return RunInTransactionAsync("create_ceiling", doc =>
        {
            var level = doc.GetElement(levelId.ToElementId()) as Level
                        ?? throw new InvalidOperationException($"Level {levelId} not found.");
            // An explicit id is passed on as is. Only the default path can yield InvalidElementId,
            // which FirstElementId returns when the document has no CeilingType.
            var typeId = ceilingTypeId is { } id
                ? id.ToElementId()
                : new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).FirstElementId();
            if (typeId == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("No ceiling type available.");
            }

            // ToCurveLoop requires at least 3 points and closes the loop itself.
            var ceiling = RevitApiAdapter.Default.CreateCeiling(
                doc,
                new List<CurveLoop> { ToCurveLoop(contour) },
                typeId,
                level.Id);
            return (1, new[] { ceiling.Id.ToInt64() }, "Created ceiling.");
        });
    }

    /// <summary>Creates a footprint roof from a closed boundary loop.</summary>
    public Task<RevitWriteResult> CreateRoofAsync(
        [Description("Closed footprint loop (≥3 points, feet).")] RevitContour contour,
        [Description("ElementId of the level.")] long levelId,
        [Description("Optional RoofType ElementId; defaults to the first roof type.")] long? roofTypeId = null)
    {
        return RunInTransactionAsync("create_roof", doc =>
        {
            var level = doc.GetElement(levelId.ToElementId()) as Level
                        ?? throw new InvalidOperationException($"Level {levelId} not found.");
            // An explicit id must resolve to a RoofType or the call throws, and it never falls
            // back to the default. Without an id, the first RoofType is used, and if there is none
            // the call throws.
            var roofType = (roofTypeId is { } id
                               ? doc.GetElement(id.ToElementId()) as RoofType ?? throw new InvalidOperationException($"Roof type {id} not found.")
                               : null)
                           ?? new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().FirstOrDefault()
                           ?? throw new InvalidOperationException("No roof type available.");
            // With 2 points this array holds a single segment, and with 3 or more it forms a
            // closed footprint.
            var profile = ToCurveArray(contour);
            // The out mapping of profile curves to model curves is not needed and is discarded.
            var roof = doc.Create.NewFootPrintRoof(profile, level, roofType, out _);
            return (1, new[] { roof.Id.ToInt64() }, "Created footprint roof.");
        });
    }

    /// <summary>Places a beam family instance along a line.</summary>
    public Task<RevitWriteResult> CreateBeamAlongCurveAsync(
        [Description("Structural framing FamilySymbol ElementId (beam type).")] long beamTypeId,
        [Description("Start point X (feet).")] double x1,
        [Description("Start point Y (feet).")] double y1,
        [Description("Start point Z (feet).")] double z1,
        [Description("End point X (feet).")] double x2,
        [Description("End point Y (feet).")] double y2,
        [Description("End point Z (feet).")] double z2,
        [Description("Optional level ElementId; defaults to the first level.")] long? levelId = null)
    {
        return RunInTransactionAsync("create_beam_along_curve", doc =>
        {
            var symbol = doc.GetElement(beamTypeId.ToElementId()) as FamilySymbol
                         ?? throw new InvalidOperationException($"Beam type {beamTypeId} not found.");
            // A FamilySymbol must be active before instances of it can be placed, so an inactive
            // beam type is activated inside the same transaction.
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            // The level is resolved like the roof type: a missing explicit id throws, while an
            // absent id falls back to the first Level found.
            var level = (levelId is { } id
                            ? doc.GetElement(id.ToElementId()) as Level ?? throw new InvalidOperationException($"Level {id} not found.")
                            : null)
                        ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault()
                        ?? throw new InvalidOperationException("Document has no levels.");
            var line = Line.CreateBound(new XYZ(x1, y1, z1), new XYZ(x2, y2, z2));
            var beam = doc.Create.NewFamilyInstance(line, symbol, level, StructuralType.Beam);
            return (1, new[] { beam.Id.ToInt64() }, "Created beam.");
        });
    }

    /// <summary>Creates a model line between two points.</summary>
    public Task<RevitWriteResult> CreateLineAsync(
        [Description("Start point X (feet).")] double x1,
        [Description("Start point Y (feet).")] double y1,
        [Description("Start point Z (feet).")] double z1,
        [Description("End point X (feet).")] double x2,
        [Description("End point Y (feet).")] double y2,
        [Description("End point Z (feet).")] double z2)
    {
        return RunInTransactionAsync("create_line", doc =>
        {
            var start = new XYZ(x1, y1, z1);
            var end = new XYZ(x2, y2, z2);
            var line = Line.CreateBound(start, end);
            // A model curve must lie in its sketch plane, so the plane is built to contain the
            // line.
            var plane = SketchPlane.Create(doc, PlaneThroughLine(start, end));
            var modelLine = doc.Create.NewModelCurve(line, plane);
            return (1, new[] { modelLine.Id.ToInt64() }, "Created model line.");
        });
    }

    /// <summary>Creates room separation lines from a closed polygon boundary.</summary>
    public Task<RevitWriteResult> CreateRoomSeparationLinesAsync(
        [Description("Closed loop of points (feet) for the room separation boundary.")] RevitContour contour)
    {
        return RunInTransactionAsync("create_room_separation_lines", app =>
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            var view = uidoc.ActiveView ?? throw new InvalidOperationException("No active Revit view.");
            // Null points are treated as an empty list and end in the count error below.
            var points = contour.Points ?? Array.Empty<RevitPoint>();
            if (points.Length < 2)
            {
                throw new InvalidOperationException("Room separation lines need at least 2 points.");
            }

            // The sketch plane is horizontal at the first point's Z.
            var z = points[0].Z;
            var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
            // Two points give one separation line, and three or more give a closed loop of n
            // lines.
            var profile = ToCurveArray(contour);
            // The lines are created in the active view. The returned array is cast to ModelCurve,
            // and its count becomes the affected total.
            var lines = doc.Create.NewRoomBoundaryLines(plane, profile, view)
                           .Cast<ModelCurve>()
                           .Select(curve => curve.Id.ToInt64())
                           .ToArray();
            return (lines.Length, lines, $"Created {lines.Length} room separation line(s).");
        });
    }

    /// <summary>
    /// Builds a plane that contains the segment by taking a normal perpendicular to its direction.
    /// The reference axis is Z unless the line is nearly vertical (|dot| &gt; 0.99), where the
    /// cross product with Z would be close to zero, so X is used. Example: (0,0,0)→(10,0,0) gives
    /// direction (1,0,0) and normal (1,0,0)×(0,0,1) = (0,-1,0), the XZ plane. A vertical
    /// (0,0,0)→(0,0,5) gives (0,0,1)×(1,0,0) = (0,1,0).
    /// </summary>
    private static Plane PlaneThroughLine(XYZ start, XYZ end)
    {
        var direction = (end - start).Normalize();
        var reference = Math.Abs(direction.DotProduct(XYZ.BasisZ)) > 0.99 ? XYZ.BasisX : XYZ.BasisZ;
        return Plane.CreateByNormalAndOrigin(direction.CrossProduct(reference).Normalize(), start);
    }

    /// <summary>
    /// Builds a closed loop from the points in order. The last point must not repeat the first, or
    /// the closing segment has zero length and creation fails.
    /// </summary>
    private static CurveLoop ToCurveLoop(RevitContour contour)
    {
        var points = contour.Points ?? Array.Empty<RevitPoint>();
        if (points.Length < 3)
        {
            throw new InvalidOperationException("Contour needs at least 3 points.");
        }
        var loop = new CurveLoop();
        for (var i = 0; i < points.Length; i++)
        {
            // The modulo wraps the final segment back to the start: 4 points give 0→1, 1→2, 2→3,
            // 3→0.
            loop.Append(Line.CreateBound(ToXyz(points[i]), ToXyz(points[(i + 1) % points.Length])));
        }
        return loop;
    }

    private static CurveArray ToCurveArray(RevitContour contour)
    {
        var points = contour.Points ?? Array.Empty<RevitPoint>();
        if (points.Length < 2)
        {
            throw new InvalidOperationException("Contour needs at least 2 points.");
        }
        var array = new CurveArray();
        // With exactly 2 points the loop runs once, giving only 0→1 and not a reverse duplicate
        // 1→0. With n > 2 it runs n times and closes the shape, so 3 points give 0→1, 1→2, 2→0.
        for (var i = 0; i < (points.Length > 2 ? points.Length : 1); i++)
        {
            array.Append(Line.CreateBound(ToXyz(points[i]), ToXyz(points[(i + 1) % points.Length])));
        }
        return array;
    }

    private static XYZ ToXyz(RevitPoint point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Null, empty or whitespace names are skipped, so the element keeps the name Revit assigned.
    /// </summary>
    private static void TrySetName(Action set, string? name)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            set();
        }
    }

    /// <summary>
    /// Runs a Revit mutation + commit/rollback on the main thread, using
    /// <see cref="IRevitExecutor.RunOnRevitAsync{TResult}"/>. On any exception inside
    /// the mutation, the transaction is rolled back and an `ok=false` result is
    /// returned so MCP request handlers never propagate an uncaught exception.
    /// </summary>
    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, (int affected, long[] changedIds, string? reason)> mutate)
    {
        // Adapts document-only tools to the UIApplication runner. This throw can only fire if the
        // runner's own check passed, and it would be caught and rolled back like any other
        // failure.
        return RunInTransactionAsync(toolName, app =>
        {
            var doc = app.ActiveUIDocument?.Document
                      ?? throw new InvalidOperationException("No active Revit document.");
            return mutate(doc);
        });
    }

    /// <summary>
    /// UIApplication-based transaction runner for tools that need the active UI document or view.
    /// </summary>
    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<UIApplication, (int affected, long[] changedIds, string? reason)> mutate)
    {
        // The default token means the work cannot be cancelled once it is queued.
        return _executor.RunOnRevitAsync(app =>
        {
            // Without an active document, the call returns a failure before any transaction is
            // opened.
            if (app.ActiveUIDocument is not { } uidoc)
            {
                return new RevitWriteResult(false, 0, "No active Revit document.", null);
            }

            var doc = uidoc.Document;
            // The using declaration disposes the transaction on every return path.
            using var txn = new Transaction(doc, toolName);
            txn.Start();
            try
            {
                // Everything the tool creates happens between Start and Commit, so it is kept or
                // discarded as one unit.
                var (affected, changedIds, reason) = mutate(app);
                // A throwing Commit is caught below like a mutation failure.
                txn.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, reason, changedIds);
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still Started. After a
                // failed commit it may be in another state, and calling RollBack there could throw
                // again inside the catch.
                if (txn.GetStatus() == TransactionStatus.Started)
                {
                    txn.RollBack();
                }
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                // The exception message becomes the reason, and no changed ids are returned.
                return new RevitWriteResult(false, 0, ex.Message, null);
            }
        }, default(CancellationToken));
    }
}
