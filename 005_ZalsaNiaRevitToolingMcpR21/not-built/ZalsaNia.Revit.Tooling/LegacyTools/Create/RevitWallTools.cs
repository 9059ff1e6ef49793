/*
 * Wall type duplication, openings, door and window placement, thickness-based type lookup and wall
 * warning listing, all run on the Revit thread through the executor against the active document.
 * Write tools pass a callback to a shared transaction runner. The runner either commits and wraps
 * the returned count, ids and summary in a RevitWriteResult, or rolls back and returns a failed
 * result with the exception message. Read tools query the document without a transaction and
 * return plain lists. Doors and windows share one hosted-placement routine that differs only in
 * the tool name and the family type supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Create;

/// <summary>
/// Revit-backed wall/opening placement and warning-inspection tools.
/// Write tools commit inside an explicit transaction; warnings are read on the Revit thread.
/// </summary>
internal sealed class RevitWallTools
{
    private const int DefaultLimit = 200;
    /// <summary>
    /// Caps how many wall warnings are returned.
    /// </summary>
    private const int MaxLimit = 1000;

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitWallTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Duplicates an existing <see cref="WallType"/> into a uniquely named type.
    /// Falls back to the first wall type in the document when no base type is given or found.
    /// </summary>
    public Task<RevitWriteResult> CreateWallTypeAsync(
        [System.ComponentModel.Description("Name for the new wall type (must be unique).")] string name,
        [System.ComponentModel.Description("Optional base WallType ElementId to copy; defaults to the first wall type.")] long? baseTypeId = null)
    {
        return RunInTransactionAsync("create_wall_type", doc =>
        {
            // When an id is given, it must resolve to a WallType or the call throws. The
            // first-wall-type fallback below runs only when no id is supplied at all.
            ElementType? baseType = baseTypeId.HasValue
                ? doc.GetElement(baseTypeId.Value.ToElementId()) as WallType
                  ?? throw new InvalidOperationException($"Wall type {baseTypeId.Value} not found.")
                : null;
            if (baseType == null)
            {
                // The fallback takes whichever WallType the collector yields first, and a document
                // with no wall types is reported as a failure.
                baseType = new FilteredElementCollector(doc)
                               .OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault()
                           ?? throw new InvalidOperationException("No base wall type available.");
            }

            // Any exception from Duplicate, such as for a name already in use, ends the
            // transaction as a rolled-back failed result carrying that message.
            var created = (WallType)baseType.Duplicate(name);
            return (1, new[] { created.Id.ToInt64() }, $"Created wall type '{name}'.");
        });
    }

    /// <summary>Duplicates an existing wall type under a new name.</summary>
    public Task<RevitWriteResult> DuplicateWallTypeAsync(
        [System.ComponentModel.Description("WallType ElementId to duplicate.")] long wallTypeId,
        [System.ComponentModel.Description("Name for the duplicate (must be unique).")] string name)
    {
        return RunInTransactionAsync("duplicate_wall_type", doc =>
        {
            // An id that is missing and an id that is not a WallType fail the same way, since the
            // as-cast yields null for both.
            var source = doc.GetElement(wallTypeId.ToElementId()) as WallType ??
                         throw new InvalidOperationException($"Wall type {wallTypeId} not found.");
            var duplicate = (WallType)source.Duplicate(name);
            return (1, new[] { duplicate.Id.ToInt64() }, $"Duplicated wall type to '{name}'.");
        });
    }

    /// <summary>Cuts a rectangular opening into the given wall.</summary>
    public Task<RevitWriteResult> CreateWallOpeningAsync(
        [System.ComponentModel.Description("Host wall ElementId.")] long wallId,
        [System.ComponentModel.Description("First corner X (feet).")] double x1,
        [System.ComponentModel.Description("First corner Y (feet).")] double y1,
        [System.ComponentModel.Description("First corner Z (feet).")] double z1,
        [System.ComponentModel.Description("Opposite corner X (feet).")] double x2,
        [System.ComponentModel.Description("Opposite corner Y (feet).")] double y2,
        [System.ComponentModel.Description("Opposite corner Z (feet).")] double z2)
    {
        return RunInTransactionAsync("create_wall_opening", doc =>
        {
            var wall = doc.GetElement(wallId.ToElementId()) as Wall ??
                       throw new InvalidOperationException($"Wall {wallId} not found.");
            // The two points are opposite corners of the rectangle in model feet. Any exception
            // from NewOpening becomes a failed result with nothing created.
            var opening = doc.Create.NewOpening(wall, new XYZ(x1, y1, z1), new XYZ(x2, y2, z2));
            return (1, new[] { opening.Id.ToInt64() }, $"Created opening in wall {wallId}.");
        });
    }

    /// <summary>Places a door-family instance hosted in the given wall.</summary>
    public Task<RevitWriteResult> CreateDoorAsync(
        [System.ComponentModel.Description("Host wall ElementId.")] long wallId,
        [System.ComponentModel.Description("Door FamilySymbol ElementId.")] long doorTypeId,
        [System.ComponentModel.Description("Insertion X (feet).")] double x,
        [System.ComponentModel.Description("Insertion Y (feet).")] double y,
        [System.ComponentModel.Description("Insertion Z (feet).")] double z)
    {
        return CreateHostedInstanceAsync("create_door", wallId, doorTypeId, x, y, z);
    }

    /// <summary>Places a window-family instance hosted in the given wall.</summary>
    public Task<RevitWriteResult> CreateWindowAsync(
        [System.ComponentModel.Description("Host wall ElementId.")] long wallId,
        [System.ComponentModel.Description("Window FamilySymbol ElementId.")] long windowTypeId,
        [System.ComponentModel.Description("Insertion X (feet).")] double x,
        [System.ComponentModel.Description("Insertion Y (feet).")] double y,
        [System.ComponentModel.Description("Insertion Z (feet).")] double z)
    {
        return CreateHostedInstanceAsync("create_window", wallId, windowTypeId, x, y, z);
    }

    /// <summary>Lists wall types whose width matches the given thickness within tolerance.</summary>
    public Task<IReadOnlyList<RevitFamilyTypeInfo>> FindWallTypesByThicknessAsync(
        [System.ComponentModel.Description("Target wall thickness in feet.")] double thickness,
        [System.ComponentModel.Description("Tolerance in feet (default 0.01).")] double tolerance = 0.01)
    {
        // This is a read only, with no transaction, and the type list is built and filtered
        // entirely on the Revit thread.
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitFamilyTypeInfo>>(app =>
        {
            Document doc = RequireDocument(app);
            // Matching is by absolute difference from the target width, and the sign of the
            // tolerance is ignored. With thickness 0.5 and tolerance 0.01, types from 0.49 to 0.51
            // feet wide match, and a tolerance of -0.01 gives the same result.
            List<RevitFamilyTypeInfo> items = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wallType => Math.Abs(wallType.Width - thickness) <= Math.Abs(tolerance))
                .Select(wallType => new RevitFamilyTypeInfo(
                    wallType.Id.ToInt64(),
                    wallType.FamilyName,
                    wallType.Name,
                    wallType.Category?.Name))
                .ToList();
            _log.Debug($"[Tool.find_wall_types_by_thickness] thickness={thickness}, count={items.Count}.");
            return items;
        });
    }

    /// <summary>Reports Revit warnings scoped to wall elements (max 1000 entries).</summary>
    public Task<IReadOnlyList<RevitWarningInfo>> GetWallWarningsAsync()
    {
        return _executor.RunOnRevitAsync<IReadOnlyList<RevitWarningInfo>>(app =>
        {
            Document doc = RequireDocument(app);
            // A warning is kept if at least one of its failing elements is a Wall, but all its
            // failing ids are reported, including non-wall elements. Take runs after that filter,
            // so the cap counts only wall warnings.
            List<RevitWarningInfo> items = doc.GetWarnings()
                .Select(warning => new
                {
                    warning,
                    ids = warning.GetFailingElements()
                })
                .Where(entry => entry.ids.Any(id => doc.GetElement(id) is Wall))
                .Take(MaxLimit)
                .Select(entry => new RevitWarningInfo(
                    entry.warning.GetDescriptionText(),
                    entry.ids.Select(id => id.ToInt64()).ToArray()))
                .ToList();
            _log.Debug($"[Tool.get_wall_warnings] count={items.Count}.");
            return items;
        });
    }

    /// <summary>
    /// The wall and the family type must both resolve to the right classes, and the wall must have
    /// a level, before anything is created. Each missing piece throws and ends in a rolled-back
    /// failed result.
    /// </summary>
    private Task<RevitWriteResult> CreateHostedInstanceAsync(string toolName, long wallId, long symbolId, double x, double y, double z)
    {
        return RunInTransactionAsync(toolName, doc =>
        {
            var wall = doc.GetElement(wallId.ToElementId()) as Wall ??
                       throw new InvalidOperationException($"Wall {wallId} not found.");
            var symbol = doc.GetElement(symbolId.ToElementId()) as FamilySymbol ??
                         throw new InvalidOperationException($"Family type {symbolId} not found.");
            // An inactive family type is activated before placement. This happens inside the open
            // transaction, so the activation is committed or rolled back together with the new
            // instance.
            if (!symbol.IsActive) symbol.Activate();
            var level = doc.GetElement(wall.LevelId) as Level ??
                        throw new InvalidOperationException("Host wall has no level.");
            // The instance is hosted by the wall, tied to the wall's level and placed at the given
            // point as a non-structural element.
            var instance = doc.Create.NewFamilyInstance(new XYZ(x, y, z), symbol, wall, level, StructuralType.NonStructural);
            return (1, new[] { instance.Id.ToInt64() }, $"Created {symbol.Name} in wall {wallId}.");
        });
    }

    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, (int affected, long[] ids, string summary)> mutate)
    {
        return _executor.RunOnRevitAsync<RevitWriteResult>(app =>
        {
            // A missing document throws before the transaction or try block exists, so it leaves
            // the callback as an exception and does not become a failed result.
            Document doc = RequireDocument(app);
            using Transaction transaction = new Transaction(doc, toolName);
            transaction.Start();
            try
            {
                (int affected, long[] ids, string summary) = mutate(doc);
                // Success is reported once Commit returns without throwing.
                transaction.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, summary, ids);
            }
            catch (Exception ex)
            {
                // Rollback runs only while the transaction is still open, so an exception thrown
                // by Commit skips it. Either way the caller gets a failed result with zero
                // affected elements and no ids.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                return new RevitWriteResult(false, 0, ex.Message, null);
            }
        });
    }

    private static Document RequireDocument(UIApplication app)
    {
        // Both a missing UI document and a UI document without a document end in the same
        // exception.
        return app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
    }
}
