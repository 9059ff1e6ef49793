/*
 * Exposes write operations on the active Revit document: creating a workset, moving elements onto
 * a workset, and changing the project's survey position. Each public method validates its input
 * and makes the edit inside a delegate. RunInTransactionAsync passes that delegate to the
 * executor, opens a named transaction on the active document, commits on success and rolls back on
 * an exception. Callers receive a RevitWriteResult in both cases. A failure inside the delegate
 * therefore comes back as a false result carrying the exception message, not as a thrown
 * exception.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Project;

/// <summary>MCP tools for project-level configuration: workshared worksets and project coordinates.</summary>
internal sealed class RevitProjectTools
{
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitProjectTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Creates a new user workset in a workshared document.</summary>
    public Task<RevitWriteResult> CreateWorksetAsync(
        [Description("Name of the new workset (must be unique).")] string name) =>
        RunInTransactionAsync("create_workset", doc =>
        {
            // This check runs inside the transaction, so RunInTransactionAsync catches the failure
            // and reports it as an unsuccessful result instead of throwing it to the caller.
            if (!doc.IsWorkshared)
            {
                throw new InvalidOperationException("Document is not workshared; cannot create a workset.");
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Workset name is required.");
            }

            var workset = Workset.Create(doc, name);
            // Reports one affected item whose id is the new workset's id, which callers can pass
            // straight to AssignWorksetAsync as worksetId.
            return (1, new long[] { workset.Id.IntegerValue }, $"Created workset '{workset.Name}' (id {workset.Id.IntegerValue}).");
        });

    /// <summary>Assigns the "Workset" parameter of each element to the target workset id.</summary>
    public Task<RevitWriteResult> AssignWorksetAsync(
        [Description("ElementIds to move to the workset.")] long[] elementIds,
        [Description("Target workset id.")] int worksetId) =>
        RunInTransactionAsync("assign_workset", doc =>
        {
            if (!doc.IsWorkshared)
            {
                throw new InvalidOperationException("Document is not workshared; cannot assign worksets.");
            }

            var assigned = new List<long>();
            // A null array is treated as empty and duplicates are collapsed: ids [5, 5, 9] are
            // tried once each as 5 and 9, and each appears at most once in the result.
            foreach (var elementId in (elementIds ?? Array.Empty<long>()).Distinct())
            {
                var element = doc.GetElement(elementId.ToElementId());
                var param = element?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                // Missing elements, elements without the workset parameter and elements where it
                // is read-only are skipped, so one of them does not fail the whole batch.
                if (param == null || param.IsReadOnly)
                {
                    continue;
                }

                // Set's return value is the only check applied to worksetId; a rejected value
                // skips that element without stopping the loop.
                if (!param.Set(worksetId)) continue;
                assigned.Add(elementId);
            }

            // Throwing here makes RunInTransactionAsync roll back, so an empty batch or one where
            // every element was skipped yields a failed result with this message.
            if (assigned.Count == 0)
            {
                throw new InvalidOperationException("No elements could be assigned to the workset.");
            }

            return (assigned.Count, assigned.ToArray(), $"Assigned workset {worksetId} to {assigned.Count} element(s).");
        });

    /// <summary>Updates the project's position (survey/coordinate offsets, true north).</summary>
    public Task<RevitWriteResult> SetProjectCoordinatesAsync(
        [Description("East/West survey offset (feet); omit to keep the current value.")] double? eastWest = null,
        [Description("North/South survey offset (feet); omit to keep the current value.")] double? northSouth = null,
        [Description("Elevation offset (feet); omit to keep the current value.")] double? elevation = null,
        [Description("Angle to true north (radians); omit to keep the current value.")] double? trueNorthAngleRadians = null) =>
        RunInTransactionAsync("set_project_coordinates", doc =>
        {
            var location = doc.ActiveProjectLocation
                ?? throw new InvalidOperationException("Active project location is not available.");
            // The position is read and written at the internal origin (XYZ.Zero), so the offsets
            // describe where that point sits in survey coordinates.
            var current = location.GetProjectPosition(XYZ.Zero)
                ?? throw new InvalidOperationException("Current project position is not available.");

            var creation = doc.Application.Create;
            // Each omitted argument falls back to the current value; for example eastWest = 10
            // with the rest omitted writes (10, current.NorthSouth, current.Elevation,
            // current.Angle).
            var position = creation.NewProjectPosition(
                eastWest ?? current.EastWest,
                northSouth ?? current.NorthSouth,
                elevation ?? current.Elevation,
                trueNorthAngleRadians ?? current.Angle);

            location.SetProjectPosition(XYZ.Zero, position);
            // No element ids are listed because the change applies to the project location as a
            // whole.
            return (1, null, "Updated project position (survey offsets / true north).");
        });

    /// <summary>Common transaction wrapper returning a structured result.</summary>
    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, (int affected, long[]? affectedIds, string message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // This runs before the try block, so a missing document is not turned into a
            // RevitWriteResult and leaves the delegate as an exception.
            var uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            // The tool name doubles as the transaction name, and the using declaration disposes
            // the transaction on either return path.
            using var transaction = new Transaction(uidoc.Document, toolName);
            transaction.Start();
            try
            {
                var (affected, affectedIds, message) = mutate(uidoc.Document);
                transaction.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={affected}.");
                return new RevitWriteResult(true, affected, message, affectedIds);
            }
            catch (Exception ex)
            {
                // The exception can come from Commit as well as from the delegate; RollBack is
                // called only while the status is still Started, so it is never called on a
                // transaction that has already ended.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }

                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                // A failure reports zero affected elements and leaves affectedIds unset, with the
                // exception message as the only detail.
                return new RevitWriteResult(false, 0, ex.Message);
            }
        });
    }
}
