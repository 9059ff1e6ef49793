/*
 * Creates and queries wall-related content in the active Revit document: wall types, openings,
 * hosted doors and windows, thickness matches and wall warnings. Each write passes a mutation
 * delegate to RunInTransactionAsync. That method runs the delegate on the Revit side through the
 * executor, inside one transaction named after the tool, and converts the outcome or any exception
 * into a RevitWriteResult. Door and window placement share CreateHostedInstanceAsync. The two
 * queries run on the executor without a transaction and return lists. Every path first requires an
 * active document through RequireDocument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Create;

internal sealed class RevitWallTools
{
    private const int DefaultLimit = 200;
    /// <summary>
    /// Caps how many warnings GetWallWarningsAsync returns.
    /// </summary>
    private const int MaxLimit = 1000;
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitWallTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<RevitWriteResult> CreateWallTypeAsync(
        [Description("Name for the new wall type (must be unique).")] string name,
        [Description("Optional base WallType ElementId to copy; defaults to the first wall type.")] long? baseTypeId = null)
    {
        return RunInTransactionAsync("create_wall_type", doc =>
        {
            // A supplied id that is missing or is not a WallType throws rather than falling back.
            // Only an omitted id uses the first wall type the collector yields.
            var baseType = baseTypeId != null
                ? doc.GetElement(RevitElementIdExtensions.ToElementId(baseTypeId.Value)) as WallType
                    ?? throw new InvalidOperationException($"Wall type {baseTypeId.Value} not found.")
                : null;
            if (baseType == null)
            {
                baseType = new FilteredElementCollector(doc).OfClass(typeof(WallType))
                    .Cast<WallType>().FirstOrDefault()
                    ?? throw new InvalidOperationException("No base wall type available.");
            }
            // Duplicate makes the copy under the new name. If Revit rejects the name, the
            // exception is caught by RunInTransactionAsync and returned as a failed result.
            var newType = (WallType)baseType.Duplicate(name);
            return (1, new long[] { RevitElementIdExtensions.ToInt64(newType.Id) }, $"Created wall type '{name}'.");
        });
    }

    public Task<RevitWriteResult> DuplicateWallTypeAsync(
        [Description("WallType ElementId to duplicate.")] long wallTypeId,
        [Description("Name for the duplicate (must be unique).")] string name)
    {
        return RunInTransactionAsync("duplicate_wall_type", doc =>
        {
            var wt = (doc.GetElement(RevitElementIdExtensions.ToElementId(wallTypeId)) as WallType)
                ?? throw new InvalidOperationException($"Wall type {wallTypeId} not found.");
            var newType = (WallType)wt.Duplicate(name);
            return (1, new long[] { RevitElementIdExtensions.ToInt64(newType.Id) }, $"Duplicated wall type to '{name}'.");
        });
    }

    public Task<RevitWriteResult> CreateWallOpeningAsync(
        [Description("Host wall ElementId.")] long wallId,
        [Description("First corner X (feet).")] double x1,
        [Description("First corner Y (feet).")] double y1,
        [Description("First corner Z (feet).")] double z1,
        [Description("Opposite corner X (feet).")] double x2,
        [Description("Opposite corner Y (feet).")] double y2,
        [Description("Opposite corner Z (feet).")] double z2)
    {
        return RunInTransactionAsync("create_wall_opening", doc =>
        {
            var wall = doc.GetElement(RevitElementIdExtensions.ToElementId(wallId)) as Wall
                ?? throw new InvalidOperationException($"Wall {wallId} not found.");
            // The two points are opposite corners of the opening and are passed unchanged. The
            // created opening's id is the only affected id.
            var opening = doc.Create.NewOpening(wall, new XYZ(x1, y1, z1), new XYZ(x2, y2, z2));
            return (1, new long[] { RevitElementIdExtensions.ToInt64(opening.Id) }, $"Created opening in wall {wallId}.");
        });
    }

    public Task<RevitWriteResult> CreateDoorAsync(
        [Description("Host wall ElementId.")] long wallId,
        [Description("Door FamilySymbol ElementId.")] long doorTypeId,
        [Description("Insertion X (feet).")] double x,
        [Description("Insertion Y (feet).")] double y,
        [Description("Insertion Z (feet).")] double z)
    {
        return CreateHostedInstanceAsync("create_door", wallId, doorTypeId, x, y, z);
    }

    public Task<RevitWriteResult> CreateWindowAsync(
        [Description("Host wall ElementId.")] long wallId,
        [Description("Window FamilySymbol ElementId.")] long windowTypeId,
        [Description("Insertion X (feet).")] double x,
        [Description("Insertion Y (feet).")] double y,
        [Description("Insertion Z (feet).")] double z)
    {
        return CreateHostedInstanceAsync("create_window", wallId, windowTypeId, x, y, z);
    }

    public Task<IReadOnlyList<RevitFamilyTypeInfo>> FindWallTypesByThicknessAsync(
        [Description("Target wall thickness in feet.")] double thickness,
        [Description("Tolerance in feet (default 0.01).")] double tolerance = 0.01)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            // Matching uses the absolute value of the tolerance, so a negative tolerance acts like
            // its positive. With thickness 0.5 and tolerance 0.01, widths from 0.49 to 0.51
            // inclusive pass.
            var result = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wallType => Math.Abs(wallType.Width - thickness) <= Math.Abs(tolerance))
                .Select(wallType => new RevitFamilyTypeInfo(
                    RevitElementIdExtensions.ToInt64(wallType.Id), wallType.FamilyName, wallType.Name, wallType.Category?.Name))
                .ToList();

            _log.Debug($"[Tool.find_wall_types_by_thickness] thickness={thickness}, count={result.Count}.");
            return (IReadOnlyList<RevitFamilyTypeInfo>)result;
        });
    }

    public Task<IReadOnlyList<RevitWarningInfo>> GetWallWarningsAsync()
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);

            // A warning is kept when at least one of its failing elements is a Wall, yet all its
            // failing ids are reported, non-wall ones included. The cap is applied after
            // filtering, so up to MaxLimit wall warnings come back, in the order GetWarnings
            // yields them.
            var result = doc.GetWarnings()
                .Select(warning => new { warning, ids = warning.GetFailingElements() })
                .Where(entry => entry.ids.Any(id => doc.GetElement(id) is Wall))
                .Take(MaxLimit)
                .Select(entry => new RevitWarningInfo(
                    entry.warning.GetDescriptionText(), entry.ids.Select(id => RevitElementIdExtensions.ToInt64(id)).ToArray()))
                .ToList();

            _log.Debug($"[Tool.get_wall_warnings] count={result.Count}.");
            return (IReadOnlyList<RevitWarningInfo>)result;
        });
    }

    private Task<RevitWriteResult> CreateHostedInstanceAsync(string toolName, long wallId, long symbolId,
        double x, double y, double z)
    {
        return RunInTransactionAsync(toolName, doc =>
        {
            var wall = doc.GetElement(RevitElementIdExtensions.ToElementId(wallId)) as Wall
                ?? throw new InvalidOperationException($"Wall {wallId} not found.");
            var symbol = doc.GetElement(RevitElementIdExtensions.ToElementId(symbolId)) as FamilySymbol
                ?? throw new InvalidOperationException($"Family type {symbolId} not found.");
            // The family symbol must be active before an instance of it can be placed, and
            // activation happens inside the same transaction.
            if (!symbol.IsActive) symbol.Activate();

            // The level comes from the host wall, not from z. A wall whose level id does not
            // resolve to a Level throws.
            var level = doc.GetElement(wall.LevelId) as Level
                ?? throw new InvalidOperationException("Host wall has no level.");
            // The point is the insertion location and the wall is the host. The instance is
            // created as non-structural.
            var instance = doc.Create.NewFamilyInstance(new XYZ(x, y, z), symbol, wall, level,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

            return (1, new long[] { RevitElementIdExtensions.ToInt64(instance.Id) },
                $"Created {symbol.Name} in wall {wallId}.");
        });
    }

    private Task<RevitWriteResult> RunInTransactionAsync(string toolName, Func<Document, (int affected, long[] ids, string message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var doc = RequireDocument(app);
            using var tx = new Transaction(doc, toolName);
            tx.Start();
            try
            {
                // Any exception from the delegate or from Commit is caught. Rollback is attempted
                // only while the transaction is still Started, and the failure result has zero
                // affected, the exception message and null ids.
                var (affected, ids, message) = mutate(doc);
                tx.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, message, ids);
            }
            catch (Exception ex)
            {
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                return new RevitWriteResult(false, 0, ex.Message, null);
            }
        });
    }

    /// <summary>
    /// RunInTransactionAsync calls this before starting the transaction and before its try block,
    /// so a missing document does not become a failed RevitWriteResult.
    /// </summary>
    private static Document RequireDocument(UIApplication app)
        => app.ActiveUIDocument?.Document
           ?? throw new InvalidOperationException("No active Revit document.");
}
